using System.Collections.Generic;
using System.Windows.Media;

namespace MelreTec.Common
{
    /// <summary>
    /// The one-tap library of PASS/FAIL palettes. Classic is the program's own default; the others
    /// stay distinguishable under the common colour-vision deficiencies. Priming has no preset.
    /// </summary>
    public static class StatusColorPresets
    {
        public static readonly StatusColorPreset Classic = new StatusColorPreset(
            "Classic",
            "The default green for pass and red for fail.",
            true,
            Color.FromRgb(0x2E, 0x9E, 0x44),
            Color.FromRgb(0xD6, 0x45, 0x45));

        public static readonly IReadOnlyList<StatusColorPreset> All = new[]
        {
            Classic,
            new StatusColorPreset(
                "Blue / Orange",
                "Stays apart for red-green colour blindness.",
                false,
                Color.FromRgb(0x1F, 0x77, 0xB4),
                Color.FromRgb(0xE6, 0x7E, 0x0E)),
            new StatusColorPreset(
                "Teal / Vermilion",
                "Colour-blind safe pair that keeps the green-for-pass, red-for-fail reading.",
                false,
                Color.FromRgb(0x00, 0x9E, 0x73),
                Color.FromRgb(0xD5, 0x5E, 0x00)),
            new StatusColorPreset(
                "Blue / Magenta",
                "Differs in lightness as well as hue, so it also reads in greyscale prints.",
                false,
                Color.FromRgb(0x00, 0x72, 0xB2),
                Color.FromRgb(0xCC, 0x79, 0xA7)),
        };

        /// <summary>
        /// The marker of the first preset whose base colour for this kind is exactly baseColor, or
        /// null when no preset uses that colour (Priming never matches).
        /// </summary>
        public static Color? MarkerFor(StatusColorKind kind, Color baseColor, bool dark)
        {
            foreach (var preset in All)
            {
                if ((kind == StatusColorKind.Pass && preset.PassBase == baseColor)
                    || (kind == StatusColorKind.Fail && preset.FailBase == baseColor))
                {
                    return preset.Marker(kind, dark);
                }
            }
            return null;
        }
    }

    /// <summary>
    /// One PASS/FAIL palette: its two base colours and the markers derived from them.
    /// </summary>
    public class StatusColorPreset
    {
        public StatusColorPreset(string name, string rationale, bool isClassic, Color passBase, Color failBase)
        {
            Name = name;
            Rationale = rationale;
            IsClassic = isClassic;
            PassBase = passBase;
            FailBase = failBase;
        }

        public string Name { get; }
        public string Rationale { get; }
        public bool IsClassic { get; }
        public Color PassBase { get; }
        public Color FailBase { get; }

        /// <summary>
        /// The marker for the kind in the given theme. Priming, which no preset holds, derives from
        /// the neutral grey base #808080.
        /// </summary>
        public Color Marker(StatusColorKind kind, bool dark)
        {
            var baseColor = kind == StatusColorKind.Pass ? PassBase
                : kind == StatusColorKind.Fail ? FailBase
                : Color.FromRgb(0x80, 0x80, 0x80);
            return dark ? StatusColorDerivation.DarkMarker(baseColor) : StatusColorDerivation.LightMarker(baseColor);
        }
    }
}
