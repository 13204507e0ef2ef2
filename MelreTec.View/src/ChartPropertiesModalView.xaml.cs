/*
 * Code-behind for a themed modal window that edits chart properties. Escape closes it, and each
 * font button opens a ColorFontDialog to edit one of three font settings on the view model. The
 * clicked button's Tag picks the setting: "Legend", "Annotation", or anything else, including no
 * Tag, for the title. The dialog starts from the current value of that setting and writes back
 * only when it is confirmed and returns a font.
 */
using ColorFont;
using DevExpress.Xpf.Core;
using MelreTec.ViewModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

#nullable enable

namespace MelreTec.View
{
    /// <summary>
    /// Interaction logic for ChartPropertiesModalView.xaml
    /// </summary>
    public partial class ChartPropertiesModalView : ThemedWindow
    {
        public ChartPropertiesModalViewModel? ViewModel => DataContext as ChartPropertiesModalViewModel;
        public ChartPropertiesModalView()
        {
            InitializeComponent();
        }

        private void HandleEsc(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
        }

        private void ChartTitleFontClicked(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button)
            {
                return;
            }

            // A missing Tag leaves tag null, which falls through to the title branch in both
            // places where the Tag is tested.
            string? tag = button.Tag?.ToString();

            ColorFontDialog colorFontDialog = new ColorFontDialog();
            // Setting Owner ties the dialog to this window so it stays above it while open.
            colorFontDialog.Owner = this;

            if (tag == "Legend")
            {
                colorFontDialog.Font = ViewModel.LegendFontInfo;
            }
            else if (tag == "Annotation")
            {
                colorFontDialog.Font = ViewModel.AnnotationFontInfo;
            }
            else
            {
                colorFontDialog.Font = ViewModel.TitleFontInfo;
            }

            // ShowDialog returns a nullable bool, and only an explicit true counts as
            // confirmation, so cancelling or closing the dialog leaves the view model unchanged.
            if (colorFontDialog.ShowDialog() == true)
            {
                ColorFont.FontInfo newFont = colorFontDialog.Font;

                if (newFont != null)
                {
                    if (tag == "Legend")
                    {
                        ViewModel.LegendFontInfo = newFont;
                    }
                    else if (tag == "Annotation")
                    {
                        ViewModel.AnnotationFontInfo = newFont;
                    }
                    else
                    {
                        ViewModel.TitleFontInfo = newFont;
                    }
                }
            }
        }
    }
}
