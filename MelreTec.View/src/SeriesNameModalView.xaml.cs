/*
 * A themed window that gives both logical and keyboard focus to the series name text box once it
 * loads, so typing goes straight into it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DevExpress.Xpf.Core;

namespace MelreTec.View;

public partial class SeriesNameModalView : ThemedWindow
{
    public SeriesNameModalView()
    {
        InitializeComponent();
    }

    private void SeriesNameEditor_OnLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox textBox)
        {
            textBox.Focus();
            Keyboard.Focus(textBox);
        }
    }
}
