/*
 * Holds the application's single theme state and exposes, as bindable properties, the brushes,
 * image paths and palettes that WPF views use for the light or dark look. ApplyTheme runs on the
 * UI dispatcher and sets CurrentTheme first. That setter recolours the model-fit brush, drops the
 * cached status brushes and raises a change notification for each theme-dependent property.
 * ApplyTheme then hands the theme name to DevExpress for the application and for each open window.
 * Most brush getters pick one of two frozen static brushes by IsDarkMode, while the pass, fail and
 * priming brushes and their preview and legend variants are built lazily from optional user base
 * colours and cached until the theme or that colour changes. RemapSeriesColor carries a series
 * colour between the light and dark eight-colour palettes, including older palettes, when the
 * theme flips.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using DevExpress.Xpf.Core;

namespace MelreTec.Common
{
    /// <summary>
    /// Implements INotifyPropertyChanged so XAML can bind to Instance. A property refreshes in the
    /// UI only when its name is raised through OnPropertyChanged, which for theme-dependent values
    /// happens in the CurrentTheme setter.
    /// </summary>
    public class ThemeManager : INotifyPropertyChanged
    {
        /// <summary>
        /// Created eagerly as the first static field. Static fields initialise in textual order, so
        /// the static brushes further down are still null while this constructor runs. The instance
        /// initialisers (_currentTheme, ModelFitBrush) touch none of them, and any new instance
        /// initialiser must keep it that way.
        /// </summary>
        private static ThemeManager _instance = new ThemeManager();

        /// <summary>
        /// Shared instance that XAML bindings and the static theme methods read; ApplyTheme and
        /// ApplyThemeToWindow work only through this instance.
        /// </summary>
        public static ThemeManager Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Starts as the light theme, so IsDarkMode is false and every getter returns its light
        /// value until ApplyTheme passes "Win11Dark".
        /// </summary>
        private string _currentTheme = "Win11Light";

        // Cached derived status brushes: built once and returned as the same instance until
        // the theme or the matching custom colour changes.
        private Brush _passColorCache;
        private Brush _failColorCache;
        private Brush _primingColorCache;

        // Per-theme user overrides. Null = default.
        private Color? _customPassColor;
        private Color? _customFailColor;
        private Color? _customPrimingColor;

        // Preview markers derived from the effective pass / fail base colour.
        private Brush _previewPassedCache;
        private Brush _previewFailedCache;

        // Cache for LegendPrimingBorderBrush (derived from _customPrimingColor).
        private Brush _legendPrimingBorderCache;

        /// <summary>
        /// Raised on whatever thread calls OnPropertyChanged; the theme setter runs inside
        /// ApplyTheme's dispatcher call, so the theme notifications arrive on the UI thread.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Settable only from inside the class; ApplyTheme is the shown path that changes it.
        /// </summary>
        public string CurrentTheme
        {
            get { return _currentTheme; }
            private set
            {
                // Re-applying the current name does nothing here: no cache is dropped and no
                // notification fires. ApplyTheme still re-themes the windows afterwards.
                if (_currentTheme != value)
                {
                    // Stored before anything else because IsDarkMode, the cache rebuilds and every
                    // notified getter read _currentTheme.
                    _currentTheme = value;
                    // Model-fit colour follows the active theme.
                    ModelFitBrush.Color = IsDarkMode
                        ? Color.FromRgb(0xFF, 0xB0, 0x74)
                        : Color.FromRgb(0xB2, 0x3A, 0x00);

                    // A theme switch recolours the derived status brushes: drop the cache so the
                    // next getter rebuilds them. Must precede OnPropertyChanged so any binding that
                    // re-reads the getter during notification sees the new theme's brush.
                    InvalidateStatusColorCaches();

                    // Each name below must match a getter exactly, and a theme-dependent property
                    // missing from this list keeps showing its old value in bound views until
                    // something else re-reads it. CurrentSeriesPalette, ModelFitBrush and the
                    // Custom*Color properties are not raised here. ModelFitBrush still updates
                    // because its single instance is recoloured in place above.
                    OnPropertyChanged("CurrentTheme");
                    OnPropertyChanged("ExitIcon");
                    OnPropertyChanged("IsDarkMode");
                    OnPropertyChanged("BackgroundBrush");
                    OnPropertyChanged("ForegroundBrush");
                    OnPropertyChanged("FooterBrush");
                    OnPropertyChanged("InputFieldBrush");
                    OnPropertyChanged("InputBorderBrush");
                    OnPropertyChanged("SegmentTrackBrush");
                    OnPropertyChanged("MutedTextBrush");
                    OnPropertyChanged("TertiaryTextBrush");
                    OnPropertyChanged("LegendPrimingBorderBrush");
                    OnPropertyChanged("InputFocusBrush");
                    OnPropertyChanged("PopUpBrush");
                    OnPropertyChanged("InfoIcon");
                    OnPropertyChanged("MeasurementDGBG");
                    OnPropertyChanged("WelcomeBG");
                    OnPropertyChanged("BorderBrush");
                    OnPropertyChanged("BorderBW");
                    OnPropertyChanged("FailColor");
                    OnPropertyChanged("PassColor");
                    OnPropertyChanged("Triangle");
                    OnPropertyChanged("PrimingColor");
                    OnPropertyChanged("PreviewGraphIcon");
                    OnPropertyChanged("SyringeIcon");
                    OnPropertyChanged("ViewWRMIcon");
                    OnPropertyChanged("GridBrush");
                    OnPropertyChanged("PreviewRawBrush");
                    OnPropertyChanged("PreviewPassedBrush");
                    OnPropertyChanged("PreviewFailedBrush");
                    OnPropertyChanged("PreviewPressure1Brush");
                    OnPropertyChanged("PreviewPressure2Brush");
                    OnPropertyChanged("PreviewPressure3Brush");
                    OnPropertyChanged("PreviewPressure4Brush");
                    OnPropertyChanged("PreviewWindowBrush");
                    OnPropertyChanged("PreviewOnsetBrush");
                    OnPropertyChanged("PreviewPlotBrush");
                    OnPropertyChanged("ToolbarStripBrush");
                    OnPropertyChanged("ToolbarStripBorderBrush");
                    OnPropertyChanged("ButtonHoverBrush");
                    OnPropertyChanged("PrimaryButtonBrush");
                    OnPropertyChanged("PrimaryButtonTextBrush");
                    OnPropertyChanged("PrimaryButtonHoverBrush");
                    OnPropertyChanged("PrimaryButtonDisabledBrush");
                    OnPropertyChanged("PrimaryButtonDisabledTextBrush");
                    OnPropertyChanged("AccentTintBrush");
                    OnPropertyChanged("AccentTextBrush");
                    OnPropertyChanged("AccentOutlineBrush");
                    OnPropertyChanged("ChipBackgroundBrush");
                    OnPropertyChanged("ChipBorderBrush");
                    OnPropertyChanged("ChipTextBrush");
                    OnPropertyChanged("WrmChipBackgroundBrush");
                    OnPropertyChanged("WrmChipForegroundBrush");
                    OnPropertyChanged("InjectabilityChipBackgroundBrush");
                    OnPropertyChanged("InjectabilityChipForegroundBrush");
                    OnPropertyChanged("IntrinsicChipBackgroundBrush");
                    OnPropertyChanged("IntrinsicChipForegroundBrush");
                    OnPropertyChanged("SeriesTreeConnectorBrush");
                    OnPropertyChanged("GridLineBrush");
                    OnPropertyChanged("RowHoverBrush");
                    OnPropertyChanged("AlternateRowBrush");
                    OnPropertyChanged("SkippedHatchBrush");
                    OnPropertyChanged("WarningTextBrush");
                    OnPropertyChanged("DangerBrush");
                    OnPropertyChanged("DangerHoverBrush");
                    OnPropertyChanged("DangerTextBrush");
                }
            }
        }

        /// <summary>
        /// Exact, case-sensitive match: only "Win11Dark" counts as dark, and every other name,
        /// including "win11dark" or any unrelated theme, gets the light values.
        /// </summary>
        public bool IsDarkMode => CurrentTheme == "Win11Dark";

        /// <summary>
        /// Image paths are returned as strings for bindings to convert. The "../Images" ones are
        /// relative to the XAML that binds them, while the "/MelreTec.View;component" ones are
        /// pack-style paths into that assembly's resources.
        /// </summary>
        public string WelcomeBG =>
            IsDarkMode ? "../Images/welcomeBackgroundDark.png" : "../Images/welcomeBackground.png";
        public string InfoIcon =>
            IsDarkMode ? "/MelreTec.View;component/Images/info.png" : "/MelreTec.View;component/Images/info-2-32.png";
        public string ExitIcon =>
            IsDarkMode ? "/MelreTec.View;component/Images/exit-32-dark.png" : "/MelreTec.View;component/Images/exit-32.png";
        public string PreviewGraphIcon =>
            IsDarkMode ? "../Images/scatter-plot-24-dark.png" : "../Images/scatter-plot-24.png";
        public string SyringeIcon =>
            IsDarkMode ? "../Images/syringeDiagramDark.png" : "../Images/syringeDiagram.png";
        public string ViewWRMIcon =>
            IsDarkMode ? "/MelreTec.View;component/Images/viewWRMDarkMode.png" : "/MelreTec.View;component/Images/viewWRM.png";

        public System.Windows.Media.Brush MeasurementDGBG =>
            IsDarkMode ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.Black;
        /// <summary>
        /// Null in light mode, so a bound target gets no brush at all rather than a light colour;
        /// FooterBrush and GridBrush follow the same pattern.
        /// </summary>
        public System.Windows.Media.Brush BackgroundBrush =>
            IsDarkMode ? DarkModeBrush : null;

        /// <summary>
        /// Lazily built. With no override it is one of the static defaults; with an override it is
        /// a new frozen brush from the row-tint or row-shade derivation of that colour for the
        /// current mode. The cache stays valid until InvalidateStatusColorCaches (theme switch) or
        /// SetCustomStatusColor(Pass) clears it, so repeated reads return the same instance.
        /// </summary>
        public System.Windows.Media.Brush PassColor
        {
            get
            {
                if (_passColorCache == null)
                {
                    if (_customPassColor.HasValue)
                    {
                        var baseColor = _customPassColor.Value;
                        _passColorCache = StatusColorDerivation.FrozenBrush(IsDarkMode
                            ? StatusColorDerivation.DarkRowShade(baseColor)
                            : StatusColorDerivation.LightRowTint(baseColor));
                    }
                    else
                    {
                        _passColorCache = IsDarkMode ? PassColorDarkMode : PassColorString;
                    }
                }
                return _passColorCache;
            }
        }

        /// <summary>
        /// Same caching as PassColor, cleared by SetCustomStatusColor(Fail) and by a theme switch.
        /// </summary>
        public System.Windows.Media.Brush FailColor
        {
            get
            {
                if (_failColorCache == null)
                {
                    if (_customFailColor.HasValue)
                    {
                        var baseColor = _customFailColor.Value;
                        _failColorCache = StatusColorDerivation.FrozenBrush(IsDarkMode
                            ? StatusColorDerivation.DarkRowShade(baseColor)
                            : StatusColorDerivation.LightRowTint(baseColor));
                    }
                    else
                    {
                        _failColorCache = IsDarkMode ? FailColorDarkMode : System.Windows.Media.Brushes.MistyRose;
                    }
                }
                return _failColorCache;
            }
        }

        public System.Windows.Media.Brush Triangle =>
            IsDarkMode ? DarkModeBrush : TriangleString;
        public System.Windows.Media.Brush ForegroundBrush =>
            IsDarkMode ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.Black;
        public System.Windows.Media.Brush BorderBW =>
            IsDarkMode ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.White;
        public System.Windows.Media.Brush FooterBrush =>
            IsDarkMode ? System.Windows.Media.Brushes.Black : null;
        public System.Windows.Media.Brush BorderBrush =>
            IsDarkMode ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.LightGray;
        public System.Windows.Media.Brush PopUpBrush =>
            IsDarkMode ? TextBlockColor : System.Windows.Media.Brushes.White;
        public System.Windows.Media.Brush InputFieldBrush =>
            IsDarkMode ? InputFieldDarkMode : System.Windows.Media.Brushes.White;
        public System.Windows.Media.Brush InputBorderBrush =>
            IsDarkMode ? InputBorderDarkMode : InputBorderLight;
        public System.Windows.Media.Brush SegmentTrackBrush =>
            IsDarkMode ? InputFieldDarkMode : SegmentTrackLight;
        public System.Windows.Media.Brush InputFocusBrush =>
            IsDarkMode ? InputFocusDarkMode : System.Windows.Media.Brushes.SteelBlue;
        public System.Windows.Media.Brush MutedTextBrush =>
            IsDarkMode ? MutedTextDarkMode : MutedTextLight;
        /// <summary>
        /// Typed SolidColorBrush so callers can read its Color; in light mode it is the same
        /// instance that MutedTextBrush returns.
        /// </summary>
        public System.Windows.Media.SolidColorBrush TertiaryTextBrush =>
            IsDarkMode ? TertiaryTextDarkMode : MutedTextLight;

        /// <summary>
        /// Derived from the same priming base colour as PrimingColor but through the marker
        /// functions rather than the row ones, so it has its own cache. Both are cleared together
        /// by SetCustomStatusColor(Priming) and by a theme switch. Without an override the light
        /// default reuses the input border brush.
        /// </summary>
        public System.Windows.Media.Brush LegendPrimingBorderBrush
        {
            get
            {
                if (_legendPrimingBorderCache == null)
                {
                    if (_customPrimingColor.HasValue)
                    {
                        var baseColor = _customPrimingColor.Value;
                        _legendPrimingBorderCache = StatusColorDerivation.FrozenBrush(IsDarkMode
                            ? StatusColorDerivation.DarkMarker(baseColor)
                            : StatusColorDerivation.LightMarker(baseColor));
                    }
                    else
                    {
                        _legendPrimingBorderCache = IsDarkMode ? LegendPrimingBorderDarkMode : InputBorderLight;
                    }
                }
                return _legendPrimingBorderCache;
            }
        }

        /// <summary>
        /// Same lazy cache pattern as PassColor, keyed on _customPrimingColor.
        /// </summary>
        public System.Windows.Media.Brush PrimingColor
        {
            get
            {
                if (_primingColorCache == null)
                {
                    if (_customPrimingColor.HasValue)
                    {
                        var baseColor = _customPrimingColor.Value;
                        _primingColorCache = StatusColorDerivation.FrozenBrush(IsDarkMode
                            ? StatusColorDerivation.DarkRowShade(baseColor)
                            : StatusColorDerivation.LightRowTint(baseColor));
                    }
                    else
                    {
                        _primingColorCache = IsDarkMode ? PrimingColorDarkMode : System.Windows.Media.Brushes.Gainsboro;
                    }
                }
                return _primingColorCache;
            }
        }

        public System.Windows.Media.Brush GridBrush =>
            IsDarkMode ? DarkModeBrush : null;

        /// <summary>
        /// Frozen makes these shared brushes immutable and usable from any thread, so one instance
        /// can back every binding in every window.
        /// </summary>
        private static readonly System.Windows.Media.SolidColorBrush DarkModeBrush =
            Frozen((Color)ColorConverter.ConvertFromString("#2d2d30"));
        private static readonly System.Windows.Media.SolidColorBrush TextBlockColor =
            Frozen((Color)ColorConverter.ConvertFromString("#333337"));
        private static readonly System.Windows.Media.SolidColorBrush PassColorString =
            Frozen((Color)ColorConverter.ConvertFromString("#D3F8D3"));
        private static readonly System.Windows.Media.SolidColorBrush PassColorDarkMode =
            Frozen((Color)ColorConverter.ConvertFromString("#324128"));
        private static readonly System.Windows.Media.SolidColorBrush FailColorDarkMode =
            Frozen((Color)ColorConverter.ConvertFromString("#4E2B2E"));

        /// <summary>
        /// The only brush here that is not frozen, and an instance member. The CurrentTheme setter
        /// changes its Color in place instead of replacing it, so anything holding this object
        /// picks up the new colour without a property-change event. Its initial colour equals the
        /// light value the setter assigns, matching the initial theme.
        /// </summary>
        public System.Windows.Media.SolidColorBrush ModelFitBrush { get; } =
            new System.Windows.Media.SolidColorBrush(Color.FromRgb(0xB2, 0x3A, 0x00));
        private static readonly System.Windows.Media.SolidColorBrush PrimingColorDarkMode =
            Frozen((Color)ColorConverter.ConvertFromString("#3b3b3f"));
        private static readonly System.Windows.Media.SolidColorBrush InputFieldDarkMode =
            Frozen((Color)ColorConverter.ConvertFromString("#3a3a3e"));
        private static readonly System.Windows.Media.SolidColorBrush InputBorderDarkMode =
            Frozen((Color)ColorConverter.ConvertFromString("#5c5c63"));

        private static readonly System.Windows.Media.SolidColorBrush InputBorderLight =
            Frozen((Color)ColorConverter.ConvertFromString("#ABADB3"));
        private static readonly System.Windows.Media.SolidColorBrush SegmentTrackLight =
            Frozen((Color)ColorConverter.ConvertFromString("#F3F4F6"));
        private static readonly System.Windows.Media.SolidColorBrush InputFocusDarkMode =
            Frozen((Color)ColorConverter.ConvertFromString("#6E8FE0"));
        private static readonly System.Windows.Media.SolidColorBrush MutedTextDarkMode =
            Frozen((Color)ColorConverter.ConvertFromString("#B8B8BE"));
        private static readonly System.Windows.Media.SolidColorBrush LegendPrimingBorderDarkMode =
            Frozen((Color)ColorConverter.ConvertFromString("#8a8a90"));
        private static readonly System.Windows.Media.SolidColorBrush TertiaryTextDarkMode =
            Frozen((Color)ColorConverter.ConvertFromString("#9E9EA5"));
        private static readonly System.Windows.Media.SolidColorBrush MutedTextLight =
            Frozen((Color)ColorConverter.ConvertFromString("#6B6B6B"));
        private static readonly System.Windows.Media.SolidColorBrush TriangleString =
            Frozen((Color)ColorConverter.ConvertFromString("#F6F6F6"));

        // 8-colour series palettes for light and dark themes.
        public static readonly string[] LightSeriesPaletteHex = new string[] {
            "#2A78D6",
            "#008300",
            "#E87BA4",
            "#EDA100",
            "#1BAF7A",
            "#EB6834",
            "#4A3AA7",
            "#E34948",
        };

        /// <summary>
        /// Index-aligned with LightSeriesPaletteHex: entry i in one theme is the counterpart of
        /// entry i in the other, which RemapSeriesColor relies on. Both must keep the same length
        /// and order. Index 1 is the same colour in both, so it maps to itself.
        /// </summary>
        public static readonly string[] DarkSeriesPaletteHex = new string[] {
            "#3987E5",
            "#008300",
            "#D55181",
            "#C98500",
            "#199E70",
            "#D95926",
            "#9085E9",
            "#E66767",
        };
        /// <summary>
        /// Parsed once at type initialisation. These must stay below the hex arrays because static
        /// fields initialise in textual order, and an array declared later would still be null
        /// here.
        /// </summary>
        public static readonly System.Windows.Media.Color[] LightSeriesPalette = ParsePalette(LightSeriesPaletteHex);
        public static readonly System.Windows.Media.Color[] DarkSeriesPalette = ParsePalette(DarkSeriesPaletteHex);

        // Previous palettes, kept only so colours chosen from them still map across a theme
        // switch. Never used as the source for any derived brush.
        private static readonly System.Windows.Media.Color[] LegacyLightSeriesPalette =
            ParsePalette(new string[] {
                "#345397", "#29AEE1", "#2F82BD", "#F71735",
                "#FF9608", "#FCCB06", "#9B26B6", "#3CB371" });
        /// <summary>
        /// Index-aligned with the legacy light palette in the same way as the current pair; both
        /// have eight entries.
        /// </summary>
        private static readonly System.Windows.Media.Color[] LegacyDarkSeriesPalette =
            ParsePalette(new string[] {
                "#6E8FE0", "#4FC3F7", "#3B82D6", "#FF5C6C",
                "#FFB74D", "#FFE14D", "#C77DDF", "#5FD48B" });

        /// <summary>
        /// Converts each entry with WPF's ColorConverter, and six-digit strings produce fully
        /// opaque colours. A malformed entry throws during static initialisation, which makes the
        /// whole type fail on first use.
        /// </summary>
        private static Color[] ParsePalette(string[] hex)
        {
            var result = new Color[hex.Length];
            for (int i = 0; i < hex.Length; i++)
            {
                result[i] = (Color)ColorConverter.ConvertFromString(hex[i]);
            }
            return result;
        }

        /// <summary>Effective 8-colour trace palette for the CURRENT theme.</summary>
        public Color[] CurrentSeriesPalette => IsDarkMode ? DarkSeriesPalette : LightSeriesPalette;

        /// <summary>
        /// Projects a trace colour across a theme switch: a series coloured from the other
        /// theme's palette (current or legacy) follows the switch; any other colour is left
        /// untouched.
        /// </summary>
        public static Color RemapSeriesColor(Color current, bool fromDark, bool toDark)
        {
            // Same mode on both sides: the colour is already right for the target theme.
            if (fromDark == toDark) return current;

            // The current palettes are tried first. For example, going light to dark, #EDA100 is
            // index 3 of the light palette, so the result is #C98500, index 3 of the dark one.
            // Array.IndexOf uses Color equality, so a palette colour whose alpha was changed is
            // not recognised.
            Color[] from = fromDark ? DarkSeriesPalette : LightSeriesPalette;
            Color[] to = toDark ? DarkSeriesPalette : LightSeriesPalette;
            int index = System.Array.IndexOf(from, current);
            if (index >= 0) return to[index];

            // Reached only for colours outside the current source palette. For example, going
            // light to dark, legacy light #F71735 at index 3 becomes legacy dark #FF5C6C, so an
            // old-palette series stays in the old set. A colour in neither source palette is
            // returned unchanged.
            Color[] legacyFrom = fromDark ? LegacyDarkSeriesPalette : LegacyLightSeriesPalette;
            Color[] legacyTo = toDark ? LegacyDarkSeriesPalette : LegacyLightSeriesPalette;
            index = System.Array.IndexOf(legacyFrom, current);
            return index >= 0 ? legacyTo[index] : current;
        }

        /// <summary>
        /// Freeze makes the brush read-only and shareable across threads. Every static brush in the
        /// class passes through here, through Hex or through Hatch.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush Frozen(Color color)
        {
            var brush = new System.Windows.Media.SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        private static readonly System.Windows.Media.SolidColorBrush PreviewRawLight =
            Hex("#8C8C94");
        private static readonly System.Windows.Media.SolidColorBrush PreviewRawDark =
            Hex("#8E8E96");
        private static readonly System.Windows.Media.SolidColorBrush PreviewPressure1Light =
            Hex("#0B4F8F");
        private static readonly System.Windows.Media.SolidColorBrush PreviewPressure1Dark =
            Hex("#5B6EDD");
        private static readonly System.Windows.Media.SolidColorBrush PreviewPressure2Light =
            Hex("#1B9E77");
        private static readonly System.Windows.Media.SolidColorBrush PreviewPressure2Dark =
            Hex("#4AEFA7");
        private static readonly System.Windows.Media.SolidColorBrush PreviewPressure3Light =
            Hex("#C8331F");
        private static readonly System.Windows.Media.SolidColorBrush PreviewPressure3Dark =
            Hex("#DA4F3A");
        private static readonly System.Windows.Media.SolidColorBrush PreviewPressure4Light =
            Hex("#C060E0");
        private static readonly System.Windows.Media.SolidColorBrush PreviewPressure4Dark =
            Hex("#FDB2E7");
        private static readonly System.Windows.Media.SolidColorBrush PreviewAnnotationLight =
            Hex("#1F1F24");
        private static readonly System.Windows.Media.SolidColorBrush PreviewAnnotationDark =
            Hex("#F2F2F5");
        /// <summary>
        /// Parse-then-freeze helper used for most static brushes; eight-digit strings carry alpha
        /// in the first byte (#AARRGGBB).
        /// </summary>
        private static System.Windows.Media.SolidColorBrush Hex(string hex)
        {
            var color = (Color)ColorConverter.ConvertFromString(hex);
            return Frozen(color);
        }
        /// <summary>
        /// Typed SolidColorBrush; in dark mode it is the same instance that BackgroundBrush
        /// returns.
        /// </summary>
        public System.Windows.Media.SolidColorBrush PreviewPlotBrush =>
            IsDarkMode ? DarkModeBrush : System.Windows.Media.Brushes.White;

        public System.Windows.Media.Brush PreviewRawBrush =>
            IsDarkMode ? PreviewRawDark : PreviewRawLight;
        /// <summary>
        /// Preview marker for the PASS status, derived from the current pass base colour.
        /// </summary>
        public System.Windows.Media.Brush PreviewPassedBrush =>
            _previewPassedCache ??= StatusColorDerivation.FrozenBrush(PreviewMarker(StatusColorKind.Pass,
                _customPassColor ?? StatusColorPresets.Classic.PassBase));
        /// <summary>
        /// Mirror of PreviewPassedBrush for the FAIL status.
        /// </summary>
        public System.Windows.Media.Brush PreviewFailedBrush =>
            _previewFailedCache ??= StatusColorDerivation.FrozenBrush(PreviewMarker(StatusColorKind.Fail,
                _customFailColor ?? StatusColorPresets.Classic.FailBase));
        public System.Windows.Media.Brush PreviewPressure1Brush =>
            IsDarkMode ? PreviewPressure1Dark : PreviewPressure1Light;
        public System.Windows.Media.Brush PreviewPressure2Brush =>
            IsDarkMode ? PreviewPressure2Dark : PreviewPressure2Light;
        public System.Windows.Media.Brush PreviewPressure3Brush =>
            IsDarkMode ? PreviewPressure3Dark : PreviewPressure3Light;
        public System.Windows.Media.Brush PreviewPressure4Brush =>
            IsDarkMode ? PreviewPressure4Dark : PreviewPressure4Light;
        /// <summary>
        /// The window and onset markers share the same two brushes.
        /// </summary>
        public System.Windows.Media.Brush PreviewWindowBrush =>
            IsDarkMode ? PreviewAnnotationDark : PreviewAnnotationLight;
        public System.Windows.Media.Brush PreviewOnsetBrush =>
            IsDarkMode ? PreviewAnnotationDark : PreviewAnnotationLight;

        /// <summary>
        /// Resolves a preview marker colour. StatusColorPresets.MarkerFor is asked first for a
        /// ready-made marker for this kind, base colour and mode; only when it returns null is the
        /// marker derived with the dark or light marker function. The result depends on IsDarkMode,
        /// which is why both preview caches are cleared on a theme switch.
        /// </summary>
        private System.Windows.Media.Color PreviewMarker(StatusColorKind kind, System.Windows.Media.Color baseColor)
        {
            var preset = StatusColorPresets.MarkerFor(kind, baseColor, IsDarkMode);
            return preset ?? (IsDarkMode ? StatusColorDerivation.DarkMarker(baseColor) : StatusColorDerivation.LightMarker(baseColor));
        }

        public System.Windows.Media.Brush ToolbarStripBrush =>
            IsDarkMode ? ToolbarStripDark : ToolbarStripLight;
        public System.Windows.Media.Brush ToolbarStripBorderBrush =>
            IsDarkMode ? System.Windows.Media.Brushes.Black : ToolbarStripBorderLight;
        public System.Windows.Media.Brush ButtonHoverBrush =>
            IsDarkMode ? ButtonHoverDark : ButtonHoverLight;
        /// <summary>
        /// The primary button colours are the same in both themes, although their names are still
        /// raised on a theme change.
        /// </summary>
        public System.Windows.Media.Brush PrimaryButtonBrush =>
            PrimaryButton;
        public System.Windows.Media.Brush PrimaryButtonTextBrush =>
            System.Windows.Media.Brushes.White;
        public System.Windows.Media.Brush PrimaryButtonHoverBrush =>
            PrimaryButtonHover;
        public System.Windows.Media.Brush PrimaryButtonDisabledBrush =>
            IsDarkMode ? PrimaryButtonDisabledDark : PrimaryButtonDisabledLight;
        public System.Windows.Media.Brush PrimaryButtonDisabledTextBrush =>
            IsDarkMode ? PrimaryButtonDisabledTextDark : PrimaryButtonDisabledTextLight;
        public System.Windows.Media.Brush AccentTintBrush =>
            IsDarkMode ? AccentTintDark : AccentTintLight;
        public System.Windows.Media.SolidColorBrush AccentTextBrush =>
            IsDarkMode ? AccentTextDark : AccentTextLight;
        public System.Windows.Media.SolidColorBrush AccentOutlineBrush =>
            IsDarkMode ? AccentOutlineDark : AccentOutlineLight;
        public System.Windows.Media.Brush ChipBackgroundBrush =>
            IsDarkMode ? ChipBackgroundDark : ChipBackgroundLight;
        public System.Windows.Media.Brush ChipBorderBrush =>
            IsDarkMode ? ChipBorderDark : ChipBorderLight;
        public System.Windows.Media.Brush ChipTextBrush =>
            IsDarkMode ? ChipTextDark : ChipTextLight;
        public System.Windows.Media.Brush WrmChipBackgroundBrush =>
            IsDarkMode ? WrmChipBackgroundDark : WrmChipBackgroundLight;
        public System.Windows.Media.Brush WrmChipForegroundBrush =>
            IsDarkMode ? WrmChipForegroundDark : WrmChipForegroundLight;
        public System.Windows.Media.Brush InjectabilityChipBackgroundBrush =>
            IsDarkMode ? InjectabilityChipBackgroundDark : InjectabilityChipBackgroundLight;
        public System.Windows.Media.Brush InjectabilityChipForegroundBrush =>
            IsDarkMode ? InjectabilityChipForegroundDark : InjectabilityChipForegroundLight;
        public System.Windows.Media.Brush IntrinsicChipBackgroundBrush =>
            IsDarkMode ? IntrinsicChipBackgroundDark : IntrinsicChipBackgroundLight;
        public System.Windows.Media.Brush IntrinsicChipForegroundBrush =>
            IsDarkMode ? IntrinsicChipForegroundDark : IntrinsicChipForegroundLight;
        public System.Windows.Media.Brush SeriesTreeConnectorBrush =>
            IsDarkMode ? SeriesTreeConnectorDark : SeriesTreeConnectorLight;
        public System.Windows.Media.Brush GridLineBrush =>
            IsDarkMode ? GridLineDark : GridLineLight;
        public System.Windows.Media.Brush RowHoverBrush =>
            IsDarkMode ? RowHoverDark : RowHoverLight;
        public System.Windows.Media.Brush AlternateRowBrush =>
            IsDarkMode ? AlternateRowDark : AlternateRowLight;
        public System.Windows.Media.Brush SkippedHatchBrush =>
            IsDarkMode ? SkippedHatchDark : SkippedHatchLight;
        public System.Windows.Media.Brush WarningTextBrush =>
            IsDarkMode ? WarningTextDark : WarningTextLight;
        public System.Windows.Media.Brush DangerBrush =>
            IsDarkMode ? DangerDark : DangerLight;
        public System.Windows.Media.Brush DangerHoverBrush =>
            IsDarkMode ? DangerHoverDark : DangerHoverLight;
        public System.Windows.Media.Brush DangerTextBrush =>
            IsDarkMode ? DangerTextDark : System.Windows.Media.Brushes.White;

        /// <summary>
        /// The raw overrides as stored by SetCustomStatusColor, which is the only code that assigns
        /// them, so a set value is always opaque. Null means the built-in default is in use.
        /// </summary>
        public Color? CustomPassColor => _customPassColor;
        public Color? CustomFailColor => _customFailColor;
        public Color? CustomPrimingColor => _customPrimingColor;

        /// <summary>
        /// Sets one status colour override, or clears it when given null. It then drops only that
        /// status's cached brushes and raises their names so bindings rebuild them on the next
        /// read.
        /// </summary>
        public void SetCustomStatusColor(StatusColorKind kind, Color? baseColor)
        {
            // Alpha is forced to 255 before comparing and storing, so overrides are always opaque
            // and two colours that differ only in alpha count as equal. For example, (A=128, 10,
            // 20, 30) is stored as (255, 10, 20, 30), and a later call with (A=40, 10, 20, 30)
            // returns early without notifications. Color is a struct, so the local copy is written
            // back to baseColor.
            if (baseColor.HasValue)
            {
                var color = baseColor.Value;
                color.A = 255;
                baseColor = color;
            }

            // A kind value outside these three cases falls through without effect.
            switch (kind)
            {
                case StatusColorKind.Pass:
                    // Nullable equality: the same colour, or null when the override is already
                    // null, exits before any cache is touched or event raised.
                    if (_customPassColor == baseColor) return;
                    _customPassColor = baseColor;
                    _passColorCache = null;
                    _previewPassedCache = null;
                    OnPropertyChanged("CustomPassColor");
                    OnPropertyChanged("PassColor");
                    OnPropertyChanged("PreviewPassedBrush");
                    break;
                case StatusColorKind.Fail:
                    if (_customFailColor == baseColor) return;
                    _customFailColor = baseColor;
                    _failColorCache = null;
                    _previewFailedCache = null;
                    OnPropertyChanged("CustomFailColor");
                    OnPropertyChanged("FailColor");
                    OnPropertyChanged("PreviewFailedBrush");
                    break;
                case StatusColorKind.Priming:
                    if (_customPrimingColor == baseColor) return;
                    _customPrimingColor = baseColor;
                    _primingColorCache = null;
                    // Priming feeds two cached brushes, so both are cleared. The preview caches
                    // stay, since they derive only from the pass and fail colours.
                    _legendPrimingBorderCache = null;
                    OnPropertyChanged("CustomPrimingColor");
                    OnPropertyChanged("PrimingColor");
                    OnPropertyChanged("LegendPrimingBorderBrush");
                    break;
            }
        }

        /// <summary>
        /// Clears every lazily built status brush; it is called only from the CurrentTheme setter,
        /// before its notifications. Any new cached theme-dependent brush must be cleared here too,
        /// or it keeps the previous theme's colour.
        /// </summary>
        private void InvalidateStatusColorCaches()
        {
            _passColorCache = null;
            _failColorCache = null;
            _primingColorCache = null;
            _previewPassedCache = null;
            _previewFailedCache = null;
            _legendPrimingBorderCache = null;
        }

        /// <summary>
        /// Applies the three overrides in turn. Each call compares and notifies on its own, so only
        /// the statuses whose colour actually changed raise events, and a null clears just that
        /// override.
        /// </summary>
        public void SetCustomStatusColors(Color? pass, Color? fail, Color? priming)
        {
            SetCustomStatusColor(StatusColorKind.Pass, pass);
            SetCustomStatusColor(StatusColorKind.Fail, fail);
            SetCustomStatusColor(StatusColorKind.Priming, priming);
        }

        // Hatch brushes for the measurement grid's skipped-section band.
        private static readonly System.Windows.Media.Brush SkippedHatchLight = Hatch("#1A000000");
        /// <summary>
        /// Hatch keeps these brushes faint by taking their alpha from the first byte of the hex
        /// string.
        /// </summary>
        private static readonly System.Windows.Media.Brush SkippedHatchDark = Hatch("#17FFFFFF");
        /// <summary>
        /// Builds a repeating diagonal stripe. With Absolute mapping the gradient axis runs from
        /// (0,0) to (4,4) in device-independent units, and Repeat tiles it. Each period along that
        /// axis, about 5.66 units long (√32), is solid colour for its first 20%, about 1.13 units,
        /// and transparent for the rest. The two stops at offset 0.2 give a hard edge instead of a
        /// fade, and the stripes run perpendicular to the (1,1) axis.
        /// </summary>
        private static System.Windows.Media.Brush Hatch(string hex)
        {
            var color = (Color)ColorConverter.ConvertFromString(hex);
            var brush = new System.Windows.Media.LinearGradientBrush();
            brush.MappingMode = System.Windows.Media.BrushMappingMode.Absolute;
            brush.SpreadMethod = System.Windows.Media.GradientSpreadMethod.Repeat;
            brush.StartPoint = new Point(0, 0);
            brush.EndPoint = new Point(4, 4);
            brush.GradientStops.Add(new System.Windows.Media.GradientStop(color, 0.0));
            brush.GradientStops.Add(new System.Windows.Media.GradientStop(color, 0.2));
            brush.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Colors.Transparent, 0.2));
            brush.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Colors.Transparent, 1.0));
            brush.Freeze();
            return brush;
        }
        private static readonly System.Windows.Media.SolidColorBrush WarningTextLight =
            Hex("#9A5B00");
        private static readonly System.Windows.Media.SolidColorBrush WarningTextDark =
            Hex("#E3A546");
        private static readonly System.Windows.Media.SolidColorBrush DangerLight =
            Hex("#C93C3C");
        private static readonly System.Windows.Media.SolidColorBrush DangerDark =
            Hex("#FF6B6B");
        private static readonly System.Windows.Media.SolidColorBrush DangerHoverLight =
            Hex("#A83232");
        private static readonly System.Windows.Media.SolidColorBrush DangerHoverDark =
            Hex("#FF8A8A");
        private static readonly System.Windows.Media.SolidColorBrush DangerTextDark =
            Hex("#1C1C1E");

        /// <summary>
        /// Switches the whole application to themeName. Dispatcher.Invoke is synchronous: a worker
        /// thread blocks until the UI thread has run the body, and on the UI thread it runs inline.
        /// Application.Current must exist.
        /// </summary>
        public static void ApplyTheme(string themeName)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Set first because the setter refreshes this class's properties, and
                // ApplyThemeToWindow reads Instance.CurrentTheme, so the windows below get the new
                // name.
                ThemeManager.Instance.CurrentTheme = themeName;
                // Sets DevExpress's application-wide theme name, which is separate from the
                // per-window names applied next.
                ApplicationThemeHelper.ApplicationThemeName = themeName;
                // Covers only windows already open; a window created later gets the theme through
                // ApplyThemeToNewWindow.
                foreach (Window window in Application.Current.Windows)
                {
                    ApplyThemeToWindow(window);
                }
                // Runs last, after every open window has been given the new name.
                DeferredThemeScope.OnThemeApplied(themeName);
            });
        }

        /// <summary>
        /// Applies the current theme to a window once it has loaded.
        /// </summary>
        public static void ApplyThemeToNewWindow(Window window)
        {
            // A null window is ignored.
            if (window == null) return;
            // The theme name is read when Loaded fires, not now, so a theme switch between this
            // call and loading is honoured. The handler is never removed.
            window.Loaded += (sender, e) => ApplyThemeToWindow(window);
        }

        /// <summary>
        /// A ThemedWindow is matched first and any other Window takes the second branch. Either
        /// way, DevExpress's SetThemeName receives Instance.CurrentTheme.
        /// </summary>
        private static void ApplyThemeToWindow(Window window)
        {
            if (window is ThemedWindow themedWindow)
            {
                DevExpress.Xpf.Core.ThemeManager.SetThemeName(themedWindow, Instance.CurrentTheme);
            }
            else
            {
                DevExpress.Xpf.Core.ThemeManager.SetThemeName(window, Instance.CurrentTheme);
            }
        }

        /// <summary>
        /// The null-conditional call skips raising when nothing is subscribed; being virtual, a
        /// subclass can intercept every notification.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        private static readonly System.Windows.Media.SolidColorBrush ToolbarStripLight =
            Hex("#fbfbfc");
        private static readonly System.Windows.Media.SolidColorBrush ToolbarStripDark =
            Hex("#333337");
        private static readonly System.Windows.Media.SolidColorBrush ToolbarStripBorderLight =
            Hex("#d6d6d6");
        private static readonly System.Windows.Media.SolidColorBrush ButtonHoverLight =
            Hex("#D1E2F1");
        private static readonly System.Windows.Media.SolidColorBrush ButtonHoverDark =
            Hex("#46464a");
        private static readonly System.Windows.Media.SolidColorBrush PrimaryButton =
            Hex("#4682B4");
        private static readonly System.Windows.Media.SolidColorBrush PrimaryButtonHover =
            Hex("#35618F");
        private static readonly System.Windows.Media.SolidColorBrush PrimaryButtonDisabledLight =
            Hex("#DFE6EE");
        /// <summary>
        /// Eight-digit values such as this one and AccentTintDark carry an alpha byte first, so in
        /// dark mode these fills are partly transparent over whatever lies beneath.
        /// </summary>
        private static readonly System.Windows.Media.SolidColorBrush PrimaryButtonDisabledDark =
            Hex("#384682B4");
        private static readonly System.Windows.Media.SolidColorBrush PrimaryButtonDisabledTextLight =
            Hex("#8A9099");
        private static readonly System.Windows.Media.SolidColorBrush PrimaryButtonDisabledTextDark =
            Hex("#8A8F96");
        private static readonly System.Windows.Media.SolidColorBrush AccentTintLight =
            Hex("#E3EDF6");
        private static readonly System.Windows.Media.SolidColorBrush AccentTintDark =
            Hex("#2E4682B4");
        private static readonly System.Windows.Media.SolidColorBrush AccentTextLight =
            Hex("#35618F");
        private static readonly System.Windows.Media.SolidColorBrush AccentTextDark =
            Hex("#9FC3E6");
        private static readonly System.Windows.Media.SolidColorBrush AccentOutlineLight =
            Hex("#4682B4");
        private static readonly System.Windows.Media.SolidColorBrush AccentOutlineDark =
            Hex("#8FB8E0");
        /// <summary>
        /// Uses the same hex values as the default pass brushes (#D3F8D3, #324128) but as separate
        /// instances, so status colour overrides leave the chips unchanged.
        /// </summary>
        private static readonly System.Windows.Media.SolidColorBrush ChipBackgroundLight =
            Hex("#D3F8D3");
        private static readonly System.Windows.Media.SolidColorBrush ChipBackgroundDark =
            Hex("#324128");
        private static readonly System.Windows.Media.SolidColorBrush ChipBorderLight =
            Hex("#b5e3b5");
        private static readonly System.Windows.Media.SolidColorBrush ChipBorderDark =
            Hex("#3e5a34");
        private static readonly System.Windows.Media.SolidColorBrush ChipTextLight =
            Hex("#2e6b2e");
        private static readonly System.Windows.Media.SolidColorBrush ChipTextDark =
            Hex("#5FD48B");
        private static readonly System.Windows.Media.SolidColorBrush WrmChipBackgroundLight =
            Hex("#D5F0EE");
        private static readonly System.Windows.Media.SolidColorBrush WrmChipBackgroundDark =
            Hex("#174A45");
        private static readonly System.Windows.Media.SolidColorBrush WrmChipForegroundLight =
            Hex("#0B5F59");
        private static readonly System.Windows.Media.SolidColorBrush WrmChipForegroundDark =
            Hex("#7FDCD2");
        private static readonly System.Windows.Media.SolidColorBrush InjectabilityChipBackgroundLight =
            Hex("#FDE7D3");
        private static readonly System.Windows.Media.SolidColorBrush InjectabilityChipBackgroundDark =
            Hex("#5A3510");
        private static readonly System.Windows.Media.SolidColorBrush InjectabilityChipForegroundLight =
            Hex("#8A4300");
        private static readonly System.Windows.Media.SolidColorBrush InjectabilityChipForegroundDark =
            Hex("#FFB870");
        private static readonly System.Windows.Media.SolidColorBrush IntrinsicChipBackgroundLight =
            Hex("#EEE3F8");
        private static readonly System.Windows.Media.SolidColorBrush IntrinsicChipBackgroundDark =
            Hex("#452F66");
        private static readonly System.Windows.Media.SolidColorBrush IntrinsicChipForegroundLight =
            Hex("#5E2A91");
        private static readonly System.Windows.Media.SolidColorBrush IntrinsicChipForegroundDark =
            Hex("#D3B5F5");

        // Tone for the series tree's connector lines.
        private static readonly System.Windows.Media.SolidColorBrush SeriesTreeConnectorLight =
            Hex("#C4C4C8");
        private static readonly System.Windows.Media.SolidColorBrush SeriesTreeConnectorDark =
            Hex("#5A5A60");

        private static readonly System.Windows.Media.SolidColorBrush GridLineLight =
            Hex("#E6E6E6");
        private static readonly System.Windows.Media.SolidColorBrush GridLineDark =
            Hex("#3B3B3F");
        private static readonly System.Windows.Media.SolidColorBrush RowHoverLight =
            Hex("#F3F4F6");
        private static readonly System.Windows.Media.SolidColorBrush RowHoverDark =
            Hex("#2C2C30");
        private static readonly System.Windows.Media.SolidColorBrush AlternateRowLight =
            Hex("#08000000");         // black at 0.03 alpha
        /// <summary>
        /// White at a low alpha, the dark-mode counterpart of the light alternate-row brush.
        /// </summary>
        private static readonly System.Windows.Media.SolidColorBrush AlternateRowDark =
            Hex("#0AFFFFFF");
    }
}
