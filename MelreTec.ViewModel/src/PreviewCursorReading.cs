/*
 * Pairs a label with display text; both are set once by the constructor and are read-only
 * afterwards.
 */
using Caliburn.Micro;
using MelreTec.Model;

namespace MelreTec.ViewModel
{
    public sealed class PreviewCursorReading
    {
        public PreviewCursorReading(string label, string valueText)
        {
            Label = label;
            ValueText = valueText;
        }

        public string Label { get; }
        public string ValueText { get; }
    }
}
