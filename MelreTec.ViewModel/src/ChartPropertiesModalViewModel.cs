/*
 * Holds the editable settings for a chart properties dialog: border, legend, title, annotation,
 * plot-area and line-drawing options, with defaults set in the constructor. Each colour setter
 * also builds a matching SolidColorBrush, and each setter raises change notification through
 * Caliburn.Micro's ViewAware base for binding. The view model listens to the ThemeManager
 * singleton, and on a theme change ApplyThemeDefaults swaps only the colours and fonts still at
 * the old theme's default. User-chosen colours are kept. OK runs through OnOK, which sets IsOKHit
 * and closes the window, so the flag tells the caller whether the dialog was confirmed.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ColorFont;
using MelreTec.Common;
using MelreTec.Model;

namespace MelreTec.ViewModel
{
    public class ChartPropertiesModalViewModel : Caliburn.Micro.ViewAware
    {
        /// <summary>
        /// Parsed once when the type is first used. This is the background that ApplyThemeDefaults
        /// treats as the dark-theme default, where White is the light-theme default.
        /// </summary>
        private static readonly Color DarkModeBackgroundColor =
            (Color)ColorConverter.ConvertFromString("#2d2d30");

        /// <summary>
        /// Records the theme that the current defaults were built for, so ApplyThemeDefaults can
        /// tell which colours still hold the old defaults. It starts false, so the constructor's
        /// white and black defaults count as light-theme values.
        /// </summary>
        private bool _lastThemeWasDark;

        private Color _chartBorderColor;
        private SolidColorBrush _chartBorderBrush;
        private int _chartBorderThickness;
        private SolidColorBrush _domainBorderBrush;
        private bool _domainBorderVisible;
        private Color _legendBorderColor;
        private SolidColorBrush _legendBorderBrush;
        private int _legendBorderThickness;
        private Color _legendBackgroundColor;
        private SolidColorBrush _legendBackgroundBrush;
        private string _legendItemsOrientation;
        private ObservableCollection<string> _legendItemsOrientations;
        private ObservableCollection<int> _borderThicknesses;
        private FontInfo _legendFontInfo;
        private bool _legendVisible;
        private string _legendTitle;
        private bool _annotationVisible;
        private string _annotationTitle;
        private Color _annotationBorderColor;
        private SolidColorBrush _annotationBorderBrush;
        private int _annotationBorderThickness;
        private Color _annotationBackgroundColor;
        private SolidColorBrush _annotationBackgroundBrush;
        private FontInfo _annotationFontInfo;
        private Color _plotAreaBackgroundColor;
        private SolidColorBrush _plotAreaBackgroundBrush;
        private bool _enableLineDrawing;
        private Color _lineDrawingColor;
        private SolidColorBrush _lineDrawingBrush;
        private int _lineDrawingThickness;
        private bool _isDrawingMode;
        private string _titleContent;
        private FontInfo _titleFontInfo;
        private string _titleDock;
        private ObservableCollection<string> _titleDockOptions;
        private DrawLineStyle _drawLineStyle;
        private LineType _lineType;

        /// <summary>
        /// Sets light-theme defaults first. ApplyThemeDefaults then moves them to the current
        /// theme, so the colour assignments must come before that call.
        /// </summary>
        public ChartPropertiesModalViewModel()
        {
            // Only OnOK sets this to true, so it stays false if the window is closed any other
            // way.
            IsOKHit = false;

            ChartBorderColor = Colors.DarkGray;
            ChartBorderThickness = 1;
            DomainBorderVisible = true;

            // These are the choices offered for the thickness properties. The thickness setters
            // accept any int, including values not in this list.
            BorderThicknesses = new ObservableCollection<int>
            {
                1, 2, 3, 4, 5
            };

            PlotAreaBackgroundColor = Colors.White;

            LegendTitle = string.Empty;
            LegendBorderColor = Colors.Black;
            LegendBorderThickness = 1;
            LegendBackgroundColor = Colors.White;
            // The default font for the legend. Its black brush is the value ApplyThemeDefaults
            // compares against, so it is replaced on a theme change only while it stays black or
            // white.
            LegendFontInfo = new FontInfo
            {
                Family = new FontFamily("Segoe UI"),
                Size = 16,
                Style = FontStyles.Normal,
                Stretch = FontStretches.Normal,
                Weight = FontWeights.Normal,
                BrushColor = new SolidColorBrush(Colors.Black)
            };
            LegendVisible = true;
            LegendItemsOrientation = "Vertical";
            // Orientation and dock values are plain strings, so a selected value must match one of
            // these entries exactly for a bound list to show it.
            LegendItemsOrientations = new ObservableCollection<string>
            {
                "Vertical",
                "Horizontal"
            };

            TitleDock = "Top";
            TitleDockOptions = new ObservableCollection<string>
            {
                "Bottom",
                "Top"
            };

            TitleFontInfo = new FontInfo
            {
                Family = new FontFamily("Segoe UI"),
                Size = 20,
                Style = FontStyles.Normal,
                Stretch = FontStretches.Normal,
                Weight = FontWeights.Normal,
                BrushColor = new SolidColorBrush(Colors.Black)
            };

            AnnotationVisible = false;
            AnnotationTitle = string.Empty;
            AnnotationBorderColor = Colors.Black;
            AnnotationBorderThickness = 1;
            AnnotationBackgroundColor = Colors.White;
            AnnotationFontInfo = new FontInfo
            {
                Family = new FontFamily("Segoe UI"),
                Size = 16,
                Style = FontStyles.Normal,
                Stretch = FontStretches.Normal,
                Weight = FontWeights.Normal,
                BrushColor = new SolidColorBrush(Colors.Black)
            };

            LineDrawingColor = Colors.Black;
            LineDrawingThickness = 2;
            EnableLineDrawing = false;
            IsDrawingMode = false;
            DrawLineStyle = DrawLineStyle.Solid;

            // Because _lastThemeWasDark is still false here, a dark theme at construction turns
            // every white background to the dark colour and every black foreground to white. The
            // foreground event fires, but no handler can be attached yet, so nothing receives it.
            ApplyThemeDefaults();

            // The weak event manager avoids a strong reference from the singleton's event to this
            // instance. The empty property name subscribes to every property change, and the
            // handler filters them.
            PropertyChangedEventManager.AddHandler(ThemeManager.Instance, OnThemePropertyChanged, string.Empty);
        }

        private void OnThemePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the two theme-related properties trigger a refresh. Other ThemeManager changes
            // are ignored.
            if (e.PropertyName == nameof(ThemeManager.IsDarkMode)
                || e.PropertyName == nameof(ThemeManager.CurrentTheme))
            {
                ApplyThemeDefaults();
            }
        }

        /// <summary>
        /// Compares each colour with the previous theme's default and replaces it only when they
        /// match. For example, a legend background still White becomes the dark colour when dark
        /// mode turns on, while one the user set to Red stays Red. Brush-backed colours go through
        /// their setters, so the brushes and notifications update too.
        /// </summary>
        private void ApplyThemeDefaults()
        {
            var isDark = ThemeManager.Instance.IsDarkMode;

            // The old defaults come from the stored flag rather than the current theme, because by
            // now ThemeManager already reports the new one.
            var oldBg = _lastThemeWasDark ? DarkModeBackgroundColor : Colors.White;
            var oldFg = _lastThemeWasDark ? Colors.White : Colors.Black;

            // When the theme has not changed, the new values equal the old ones, so every matched
            // colour is set to itself and no foreground event is raised.
            var newBg = isDark ? DarkModeBackgroundColor : Colors.White;
            var newFg = isDark ? Colors.White : Colors.Black;

            // Reads the backing fields directly so the comparison does not trigger any getter
            // logic. The chart border and domain border are not part of these theme checks.
            if (_plotAreaBackgroundColor == oldBg)
                PlotAreaBackgroundColor = newBg;
            if (_legendBackgroundColor == oldBg)
                LegendBackgroundColor = newBg;
            if (_legendBorderColor == oldFg)
                LegendBorderColor = newFg;
            if (_annotationBackgroundColor == oldBg)
                AnnotationBackgroundColor = newBg;
            if (_annotationBorderColor == oldFg)
                AnnotationBorderColor = newFg;
            if (_lineDrawingColor == oldFg)
                LineDrawingColor = newFg;

            // Fonts are replaced with a copy instead of having their brush changed in place.
            // Assigning a new FontInfo goes through the setter and raises its change notification.
            // A null font or brush is skipped.
            if (_legendFontInfo?.BrushColor != null
                && _legendFontInfo.BrushColor.Color == oldFg)
                LegendFontInfo = CloneFontWithColor(_legendFontInfo, newFg);

            if (_titleFontInfo?.BrushColor != null
                && _titleFontInfo.BrushColor.Color == oldFg)
                TitleFontInfo = CloneFontWithColor(_titleFontInfo, newFg);

            if (_annotationFontInfo?.BrushColor != null
                && _annotationFontInfo.BrushColor.Color == oldFg)
                AnnotationFontInfo = CloneFontWithColor(_annotationFontInfo, newFg);

            // Must be updated after all comparisons. Setting it earlier would make the next call
            // compute the old defaults from the wrong theme.
            _lastThemeWasDark = isDark;

            // Raised only when the foreground default actually flips between black and white,
            // passing the old and new colours.
            if (oldFg != newFg)
                ThemeForegroundChanged?.Invoke(oldFg, newFg);
        }

        /// <summary>
        /// Gives subscribers the old and new foreground defaults, in that order, so they can
        /// recolour their own items that still use the old one.
        /// </summary>
        public event Action<Color, Color> ThemeForegroundChanged;

        /// <summary>
        /// Copies family, size, style, stretch and weight, and gives the copy a new brush of the
        /// requested colour. The source font is left unchanged.
        /// </summary>
        private static FontInfo CloneFontWithColor(FontInfo src, Color color)
        {
            return new FontInfo
            {
                Family = src.Family,
                Size = src.Size,
                Style = src.Style,
                Stretch = src.Stretch,
                Weight = src.Weight,
                BrushColor = new SolidColorBrush(color)
            };
        }

        /// <summary>
        /// Enum values are read once per type and shared. The LineTypes and LineStyles properties
        /// return the same array instance on every call.
        /// </summary>
        private static readonly Array s_lineTypes = Enum.GetValues(typeof(LineType));
        private static readonly Array s_lineStyles = Enum.GetValues(typeof(DrawLineStyle));
        public Array LineTypes => s_lineTypes;

        /// <summary>
        /// Not set in the constructor, so it starts at the enum's default value.
        /// </summary>
        public LineType LineType
        {
            get => _lineType;
            set
            {
                _lineType = value;
                NotifyOfPropertyChange(nameof(LineType));
            }
        }

        public DrawLineStyle DrawLineStyle
        {
            get => _drawLineStyle;
            set
            {
                _drawLineStyle = value;
                NotifyOfPropertyChange(nameof(DrawLineStyle));
            }
        }

        public Array LineStyles => s_lineStyles;

        #region Chart Border
        /// <summary>
        /// Setting the colour also replaces ChartBorderBrush, so the brush notification is raised
        /// before the colour's. No setter in this class checks for an equal value, so assigning the
        /// same colour still raises both notifications.
        /// </summary>
        public Color ChartBorderColor
        {
            get { return _chartBorderColor; }
            set
            {
                _chartBorderColor = value;
                ChartBorderBrush = new SolidColorBrush(_chartBorderColor);
                NotifyOfPropertyChange(nameof(ChartBorderColor));
            }
        }

        public SolidColorBrush ChartBorderBrush
        {
            get { return _chartBorderBrush; }
            set
            {
                _chartBorderBrush = value;
                NotifyOfPropertyChange(nameof(ChartBorderBrush));
            }
        }

        public SolidColorBrush DomainBorderBrush
        {
            get { return _domainBorderBrush; }
            set
            {
                _domainBorderBrush = value;
                NotifyOfPropertyChange(nameof(DomainBorderBrush));
            }
        }

        /// <summary>
        /// Visibility is shown by swapping the brush between Transparent and Black rather than by
        /// hiding anything. The brush is fixed black and does not follow ChartBorderColor or the
        /// theme.
        /// </summary>
        public bool DomainBorderVisible
        {
            get { return _domainBorderVisible; }
            set
            {
                _domainBorderVisible = value;
                if (!value)
                {
                    DomainBorderBrush = new SolidColorBrush(Colors.Transparent);
                }
                else
                {
                    DomainBorderBrush = new SolidColorBrush(Colors.Black);
                }
                NotifyOfPropertyChange(nameof(DomainBorderVisible));
            }
        }

        public int ChartBorderThickness
        {
            get { return _chartBorderThickness; }
            set
            {
                _chartBorderThickness = value;
                NotifyOfPropertyChange(nameof(ChartBorderThickness));
            }
        }
        #endregion

        #region Legend
        public Color LegendBorderColor
        {
            get { return _legendBorderColor; }
            set
            {
                _legendBorderColor = value;
                LegendBorderBrush = new SolidColorBrush(_legendBorderColor);
                NotifyOfPropertyChange(nameof(LegendBorderColor));
            }
        }

        public SolidColorBrush LegendBorderBrush
        {
            get { return _legendBorderBrush; }
            set
            {
                _legendBorderBrush = value;
                NotifyOfPropertyChange(nameof(LegendBorderBrush));
            }
        }

        public FontInfo LegendFontInfo
        {
            get { return _legendFontInfo; }
            set
            {
                _legendFontInfo = value;
                NotifyOfPropertyChange(nameof(LegendFontInfo));
            }
        }

        /// <summary>
        /// Raises a second notification for LegendVisibility, because that property is computed
        /// from the same field and has no setter of its own.
        /// </summary>
        public bool LegendVisible
        {
            get { return _legendVisible; }
            set
            {
                _legendVisible = value;
                NotifyOfPropertyChange(nameof(LegendVisible));
                NotifyOfPropertyChange(nameof(LegendVisibility));
            }
        }

        /// <summary>
        /// Uses Collapsed rather than Hidden, so a hidden legend takes no layout space.
        /// </summary>
        public Visibility LegendVisibility => _legendVisible ? Visibility.Visible : Visibility.Collapsed;

        public string LegendTitle
        {
            get { return _legendTitle; }
            set
            {
                _legendTitle = value;
                NotifyOfPropertyChange(nameof(LegendTitle));
                NotifyOfPropertyChange(nameof(LegendTitleVisible));
            }
        }

        /// <summary>
        /// A whitespace-only legend title counts as no title. AnnotationTitleVisible uses
        /// IsNullOrEmpty, so an annotation title of spaces still counts as visible.
        /// </summary>
        public bool LegendTitleVisible => !string.IsNullOrWhiteSpace(_legendTitle);

        public int LegendBorderThickness
        {
            get { return _legendBorderThickness; }
            set
            {
                _legendBorderThickness = value;
                NotifyOfPropertyChange(nameof(LegendBorderThickness));
            }
        }

        public Color LegendBackgroundColor
        {
            get { return _legendBackgroundColor; }
            set
            {
                _legendBackgroundColor = value;
                LegendBackgroundBrush = new SolidColorBrush(_legendBackgroundColor);
                NotifyOfPropertyChange(nameof(LegendBackgroundColor));
            }
        }

        public string LegendItemsOrientation
        {
            get { return _legendItemsOrientation; }
            set
            {
                _legendItemsOrientation = value;
                NotifyOfPropertyChange(nameof(LegendItemsOrientation));
            }
        }

        public ObservableCollection<string> LegendItemsOrientations
        {
            get { return _legendItemsOrientations; }
            set
            {
                _legendItemsOrientations = value;
                NotifyOfPropertyChange(nameof(LegendItemsOrientations));
            }
        }

        public ObservableCollection<int> BorderThicknesses
        {
            get { return _borderThicknesses; }
            set
            {
                _borderThicknesses = value;
                NotifyOfPropertyChange(nameof(BorderThicknesses));
            }
        }

        public SolidColorBrush LegendBackgroundBrush
        {
            get { return _legendBackgroundBrush; }
            set
            {
                _legendBackgroundBrush = value;
                NotifyOfPropertyChange(nameof(LegendBackgroundBrush));
            }
        }
        #endregion

        #region Draw Lines
        /// <summary>
        /// Turning drawing off also leaves drawing mode. Turning it on does not enter drawing mode.
        /// </summary>
        public bool EnableLineDrawing
        {
            get { return _enableLineDrawing; }
            set
            {
                _enableLineDrawing = value;
                NotifyOfPropertyChange(nameof(EnableLineDrawing));

                // Automatically turn off drawing mode if EnableLineDrawing is disabled
                if (!value && IsDrawingMode)
                {
                    IsDrawingMode = false;
                }
            }
        }

        public Color LineDrawingColor
        {
            get { return _lineDrawingColor; }
            set
            {
                _lineDrawingColor = value;
                LineDrawingBrush = new SolidColorBrush(_lineDrawingColor);
                NotifyOfPropertyChange(nameof(LineDrawingColor));
            }
        }

        public SolidColorBrush LineDrawingBrush
        {
            get { return _lineDrawingBrush; }
            set
            {
                _lineDrawingBrush = value;
                NotifyOfPropertyChange(nameof(LineDrawingBrush));
            }
        }

        public int LineDrawingThickness
        {
            get { return _lineDrawingThickness; }
            set
            {
                _lineDrawingThickness = value;
                NotifyOfPropertyChange(nameof(LineDrawingThickness));
            }
        }

        public bool IsDrawingMode
        {
            get { return _isDrawingMode; }
            set
            {
                _isDrawingMode = value;
                NotifyOfPropertyChange(nameof(IsDrawingMode));
            }
        }
        #endregion

        #region Annotations

        /// <summary>
        /// Notifies AnnotationVisibility too, because that value is derived from this field.
        /// </summary>
        public bool AnnotationVisible
        {
            get { return _annotationVisible; }
            set
            {
                _annotationVisible = value;
                NotifyOfPropertyChange(nameof(AnnotationVisible));
                NotifyOfPropertyChange(nameof(AnnotationVisibility));
            }
        }

        public Visibility AnnotationVisibility => _annotationVisible ? Visibility.Visible : Visibility.Collapsed;

        public string AnnotationTitle
        {
            get { return _annotationTitle; }
            set
            {
                _annotationTitle = value;
                NotifyOfPropertyChange(nameof(AnnotationTitle));
                NotifyOfPropertyChange(nameof(AnnotationTitleVisible));
            }
        }

        /// <summary>
        /// True for any non-empty string, including whitespace.
        /// </summary>
        public bool AnnotationTitleVisible => !string.IsNullOrEmpty(_annotationTitle);

        public Color AnnotationBorderColor
        {
            get { return _annotationBorderColor; }
            set
            {
                _annotationBorderColor = value;
                AnnotationBorderBrush = new SolidColorBrush(value);
                NotifyOfPropertyChange(nameof(AnnotationBorderColor));
            }
        }

        public SolidColorBrush AnnotationBorderBrush
        {
            get { return _annotationBorderBrush; }
            set
            {
                _annotationBorderBrush = value;
                NotifyOfPropertyChange(nameof(AnnotationBorderBrush));
            }
        }

        public int AnnotationBorderThickness
        {
            get { return _annotationBorderThickness; }
            set
            {
                _annotationBorderThickness = value;
                NotifyOfPropertyChange(nameof(AnnotationBorderThickness));
            }
        }

        public Color AnnotationBackgroundColor
        {
            get { return _annotationBackgroundColor; }
            set
            {
                _annotationBackgroundColor = value;
                AnnotationBackgroundBrush = new SolidColorBrush(value);
                NotifyOfPropertyChange(nameof(AnnotationBackgroundColor));
            }
        }

        public SolidColorBrush AnnotationBackgroundBrush
        {
            get { return _annotationBackgroundBrush; }
            set
            {
                _annotationBackgroundBrush = value;
                NotifyOfPropertyChange(nameof(AnnotationBackgroundBrush));
            }
        }

        public FontInfo AnnotationFontInfo
        {
            get { return _annotationFontInfo; }
            set
            {
                _annotationFontInfo = value;
                NotifyOfPropertyChange(nameof(AnnotationFontInfo));
            }
        }

        #endregion

        #region Plot Area
        public Color PlotAreaBackgroundColor
        {
            get { return _plotAreaBackgroundColor; }
            set
            {
                _plotAreaBackgroundColor = value;
                PlotAreaBackgroundBrush = new SolidColorBrush(_plotAreaBackgroundColor);
                NotifyOfPropertyChange(nameof(PlotAreaBackgroundColor));
            }
        }

        public SolidColorBrush PlotAreaBackgroundBrush
        {
            get { return _plotAreaBackgroundBrush; }
            set
            {
                _plotAreaBackgroundBrush = value;
                NotifyOfPropertyChange(nameof(PlotAreaBackgroundBrush));
            }
        }
        #endregion

        #region Chart Title

        public string TitleContent
        {
            get { return _titleContent; }
            set
            {
                _titleContent = value;
                NotifyOfPropertyChange(nameof(TitleContent));
            }
        }

        public string TitleDock
        {
            get { return _titleDock; }
            set
            {
                _titleDock = value;
                NotifyOfPropertyChange(nameof(TitleDock));
            }
        }

        public ObservableCollection<string> TitleDockOptions
        {
            get { return _titleDockOptions; }
            set
            {
                _titleDockOptions = value;
                NotifyOfPropertyChange(nameof(TitleDockOptions));
            }
        }

        public FontInfo TitleFontInfo
        {
            get { return _titleFontInfo; }
            set
            {
                _titleFontInfo = value;
                NotifyOfPropertyChange(nameof(TitleFontInfo));
            }
        }
        #endregion
        /// <summary>
        /// Set by OnOK. The constructor resets it, so each new dialog instance starts unconfirmed.
        /// </summary>
        public bool IsOKHit { get; set; }

        /// <summary>
        /// The command comes from CommandCache, keyed by this instance and the property name. Its
        /// parameter is ignored when it runs.
        /// </summary>
        public ICommand OKClicked => CommandCache.GetOrCreate(this, nameof(OKClicked), _ => OnOK());

        /// <summary>
        /// The flag is set before the window closes, so it is already true when the close happens.
        /// </summary>
        private void OnOK()
        {
            IsOKHit = true;
            this.SafelyCloseWindow();
        }
    }
}
