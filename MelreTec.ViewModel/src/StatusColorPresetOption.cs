/*
 * Holds one named pass/fail colour choice with its rationale and brushes for previewing each
 * colour.
 */
using System.Windows.Media;

namespace MelreTec.ViewModel
{
    public sealed class StatusColorPresetOption
    {
        public string Name { get; set; }
        public string Rationale { get; set; }
        public Color? Pass { get; set; }
        public Color? Fail { get; set; }
        public Brush PassSwatch { get; set; }
        public Brush FailSwatch { get; set; }
    }
}
