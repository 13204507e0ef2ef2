/*
 * Keeps a temperature tolerance text box to non-negative decimal numbers written in the current
 * culture. Typed characters are filtered in PreviewTextInput, and PreviewKeyDown lets editing keys
 * and clipboard shortcuts through while blocking Space. Pasting turns clipboard text into a number
 * formatted in the current culture, or cancels the paste.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;

namespace MelreTec.View
{
    public partial class ExportOptionsModalView : DevExpress.Xpf.Core.ThemedWindow
    {
        public ExportOptionsModalView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A character is accepted only if it is a digit, or if it is the culture's decimal
        /// separator and the text does not already hold one. Anything else, including a minus sign,
        /// is swallowed. An empty composition tests '\0' and falls through to rejection.
        /// </summary>
        private void TemperatureTolerance_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var textBox = sender as System.Windows.Controls.TextBox;
            if (textBox == null)
            {
                e.Handled = true;
                return;
            }

            if (char.IsDigit(e.Text.Length > 0 ? e.Text[0] : '\0'))
            {
                e.Handled = false;
                return;
            }

            var decimalSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            if (e.Text == "." || e.Text == ",")
            {
                // only the active culture's separator is typeable, so a value like
                // "0,7" can never be ambiguous with a bare "07"
                if (e.Text != decimalSeparator)
                {
                    e.Handled = true;
                    return;
                }

                var currentText = textBox.Text ?? string.Empty;
                // Text that the typed character will replace is removed first. With "1,5" fully
                // selected, typing "," is therefore allowed, because the remaining text is empty.
                if (textBox.SelectionLength > 0)
                {
                    currentText = currentText.Remove(textBox.SelectionStart, textBox.SelectionLength);
                }

                if (currentText.Contains(decimalSeparator))
                {
                    e.Handled = true;
                    return;
                }

                e.Handled = false;
                return;
            }

            e.Handled = true;
        }

        /// <summary>
        /// Editing keys, and Ctrl+V, C, X or A when Control is the only modifier, are let through.
        /// Space is marked handled, and any other key is left unhandled for the text-input filter.
        /// </summary>
        private void TemperatureTolerance_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Back || e.Key == Key.Delete ||
                e.Key == Key.Left || e.Key == Key.Right ||
                e.Key == Key.Tab || e.Key == Key.Home || e.Key == Key.End)
            {
                e.Handled = false;
                return;
            }

            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                if (e.Key == Key.V || e.Key == Key.C || e.Key == Key.X || e.Key == Key.A)
                {
                    e.Handled = false;
                    return;
                }
            }

            if (e.Key == Key.Space)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// The paste is cancelled for non-text data, blank text, text that does not parse, or a
        /// negative value. Otherwise the payload is replaced with the reformatted number.
        /// </summary>
        private void TemperatureTolerance_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (!e.DataObject.GetDataPresent(DataFormats.Text))
            {
                e.CancelCommand();
                return;
            }

            var pasteText = e.DataObject.GetData(DataFormats.Text) as string;
            if (string.IsNullOrWhiteSpace(pasteText))
            {
                e.CancelCommand();
                return;
            }

            var separator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            // Both '.' and ',' become the culture separator, so " 2.5 " pasted in a ','-culture
            // becomes "2,5" and parses as 2.5. A grouped value such as "1,234.5" ends up with two
            // separators and is rejected.
            var normalized = pasteText.Trim().Replace(".", separator).Replace(",", separator);

            if (!double.TryParse(normalized, NumberStyles.Float, CultureInfo.CurrentCulture, out var pastedValue))
            {
                e.CancelCommand();
                return;
            }

            if (pastedValue < 0)
            {
                e.CancelCommand();
                return;
            }

            // parsed culture-aware above, so the value is formatted back in the
            // same culture before it lands in the TextBox
            var formatted = pastedValue.ToString(CultureInfo.CurrentCulture);
            e.DataObject = new DataObject(DataFormats.Text, formatted);
        }
    }
}
