/*
 * Opens the viewer at 100% zoom on a document loaded from a file URI built by joining a fixed
 * folder and file name.
 */
using DevExpress.Xpf.Core;
using MelreTec.ViewModel;
using System;

namespace MelreTec.View
{
    public partial class TipsModalView : ThemedWindow
    {
        public TipsModalViewModel ViewModel => DataContext as TipsModalViewModel;

        public TipsModalView()
        {
            InitializeComponent();

            Viewer.ZoomFactor = 1.0;
            var path = "C:\\\\ProgramData\\\\MelreTec Clariti\\\\";
            var filename = "ClaritiUserManual.pdf";
            var url = "file:///" + path + filename;
            Viewer.DocumentSource = new Uri(url); 
        }
    }
}
