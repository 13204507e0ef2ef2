/*
 * Holds the editable settings of one chart axis (scale bounds and steps, tick marks, major and
 * minor grid lines, colours, label text, font and angle) as bindable properties that raise change
 * notifications. Each colour property rebuilds a matching SolidColorBrush when set, so views can
 * bind to either form. The constructor fills in defaults and then picks theme-dependent axis and
 * font colours. It also registers with WPF's PropertyChangedEventManager, a weak event manager, so
 * that later dark/light switches replace those colours only while they still hold the previous
 * theme's default. CloneForEdit makes an independent draft for a dialog, and ApplyAppearanceFrom
 * copies only the draft's appearance settings back. Dash styles are always mapped onto entries of
 * the DashStyles list.
 */
using Caliburn.Micro;
using ColorFont;
using MelreTec.Common;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace MelreTec.ViewModel
{
    public class AxisViewModel : PropertyChangedBase
    {
        /// <summary>
        /// Records which theme the current default colours were chosen for. It starts false, so the
        /// first ApplyThemeDefaults treats black as the previous default.
        /// </summary>
        private bool _lastThemeWasDark;

        private bool _isAxisScaleAuto;
        private bool _gridLinesMajorVisible;
        private Color _gridLinesMajorColor;

        /// <summary>
        /// Rebuilt by the GridLinesMajorColor setter each time that colour changes; it is normally
        /// not set on its own.
        /// </summary>
        private SolidColorBrush _gridLinesMajorBrush;

        private DashStyle _gridLinesMajorDashStyle;
        private int _gridLinesMajorLineThickness;
        private bool _tickmarksMajorVisible;
        private bool _gridLinesMinorVisible;
        private System.Windows.Media.Color _gridLinesMinorColor;
        private SolidColorBrush _gridLinesMinorBrush;
        private DashStyle _gridLinesMinorDashStyle;
        private int _gridLinesMinorLineThickness;
        private bool _tickmarksMinorVisible;
        private bool _isGraphScaleLogarithmic;
        private System.Windows.Media.Color _axisColor;
        private SolidColorBrush _axisBrush;
        /// <summary>
        /// Stored as an int, so the double Angle setter truncates toward zero, e.g. 45.7 is kept as
        /// 45.
        /// </summary>
        private int _angle;
        private bool _isYAxis;
        private FontInfo _fontInfo;


        private string _axisLabel;

        private double _sideMarginsValue;

        /// <summary>
        /// Nullable mirrors of _axisMin and _axisMax. Null means no explicit bound, while the
        /// non-nullable field keeps its last value.
        /// </summary>
        private double? _minValue;
        private double? _maxValue;

        private double _axisMin;
        private double _axisMax;
        private double _axisUnitsMajor;
        private int _divisionsMinor;

        public ObservableCollection<DashStyle> DashStyles { get; set; }

        public AxisViewModel()
        {
            _gridLinesMajorVisible = true;
            // Set through the property rather than the field so that the matching brush is created
            // as well.
            GridLinesMajorColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFA5A5A5");
            _gridLinesMinorVisible = true;
            GridLinesMinorColor = System.Windows.Media.Colors.LightGray;
            _isAxisScaleAuto = true;
            _tickmarksMinorVisible = true;
            _tickmarksMajorVisible = true;
            _gridLinesMinorLineThickness = _gridLinesMajorLineThickness = 1;
            _isGraphScaleLogarithmic = false;
            // Black is set before ApplyThemeDefaults runs. With _lastThemeWasDark still false,
            // black matches the "old default", so in dark mode it is swapped to white.
            AxisColor = System.Windows.Media.Colors.Black;
            _angle = 0;
            _fontInfo = new FontInfo
            {
                Family = new System.Windows.Media.FontFamily("Segoe UI"),
                Size = 20,
                Style = System.Windows.FontStyles.Normal,
                Stretch = System.Windows.FontStretches.Normal,
                Weight = System.Windows.FontWeights.Normal,
                BrushColor = new SolidColorBrush(System.Windows.Media.Colors.Black),
                
            };


            // Initialize DashStyles
            DashStyles = new ObservableCollection<DashStyle>
            {
                System.Windows.Media.DashStyles.Solid,
                System.Windows.Media.DashStyles.Dash,
                System.Windows.Media.DashStyles.DashDot,
                System.Windows.Media.DashStyles.Dot,
                System.Windows.Media.DashStyles.DashDotDot
            };

            // Set defaults
            _gridLinesMajorDashStyle = DashStyles[1];
            // Both grid line styles start as DashStyles[1], the Dash preset. The fields are
            // written directly, so ResolveDashStyle and notifications are skipped.
            _gridLinesMinorDashStyle = DashStyles[1];

            // Apply defaults based on current theme
            ApplyThemeDefaults();

            // Handle live theme changes
            PropertyChangedEventManager.AddHandler(ThemeManager.Instance, OnThemePropertyChanged, string.Empty);

        }

        /// <summary>
        /// The handler is registered with an empty property name, which subscribes it to every
        /// change on the theme manager, so it filters here for the two theme-related properties.
        /// </summary>
        private void OnThemePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ThemeManager.IsDarkMode) || e.PropertyName == nameof(ThemeManager.CurrentTheme))
            {
                ApplyThemeDefaults();
            }
        }

        /// <summary>
        /// Replaces the axis colour and the label font colour only where they still equal the
        /// previous theme's default: black for light, white for dark. Colours the user picked
        /// survive a theme switch. Example: switching to dark turns a black axis white, while a red
        /// axis stays red.
        /// </summary>
        private void ApplyThemeDefaults()
        {
            bool isDark = ThemeManager.Instance.IsDarkMode;

            var oldDefault = _lastThemeWasDark ? Colors.White : Colors.Black;
            var newDefault = isDark ? Colors.White : Colors.Black;

            if (_axisColor == oldDefault)
            {
                AxisColor = newDefault;
            }

            // A new FontInfo is assigned rather than the brush being changed in place, so the
            // FontInfo setter raises a notification and bindings refresh.
            if (FontInfo?.BrushColor != null && FontInfo.BrushColor.Color == oldDefault)
            {
                FontInfo = new FontInfo
                {
                    Family = FontInfo.Family,
                    Size = FontInfo.Size,
                    Style = FontInfo.Style,
                    Stretch = FontInfo.Stretch,
                    Weight = FontInfo.Weight,
                    BrushColor = new SolidColorBrush(newDefault)
                };
            }

            // Updated only after both comparisons, so the next switch compares against the colour
            // just applied.
            _lastThemeWasDark = isDark;
        }

        /// <summary>
        /// Assigning a value also moves AxisMin and notifies it. Assigning null clears only this
        /// mirror and leaves AxisMin unchanged.
        /// </summary>
        public double? MinValue
        {
            get => _minValue;
            set
            {
                _minValue = value;
                if (value.HasValue)
                {
                    _axisMin = value.Value;
                    NotifyOfPropertyChange(nameof(AxisMin));
                }
                NotifyOfPropertyChange(nameof(MinValue));
            }
        }

        /// <summary>
        /// Same pairing as MinValue: a value moves AxisMax, while null leaves AxisMax as it was.
        /// </summary>
        public double? MaxValue
        {
            get => _maxValue;
            set
            {
                _maxValue = value;
                if (value.HasValue)
                {
                    _axisMax = value.Value;
                    NotifyOfPropertyChange(nameof(AxisMax));
                }
                NotifyOfPropertyChange(nameof(MaxValue));
            }
        }

        public double Angle
        {
            get { return _angle; }
            set
            {
                _angle = (int)value;
                NotifyOfPropertyChange(() => Angle);
            }
        }

        /// <summary>
        /// True exactly when Angle is 0. Setting false stores 90. The notification for Angle comes
        /// from the Angle setter, and this setter adds its own.
        /// </summary>
        public bool IsAxisLabelVertical
        {
            get { return Angle == 0; }
            set
            {
                if (value)
                    Angle = 0;
                else
                    Angle = 90;
                NotifyOfPropertyChange(() => IsAxisLabelVertical);
            }
        }

        /// <summary>
        /// Writes both backing fields directly instead of going through the MinValue setter, so the
        /// two setters never call each other. After any assignment MinValue is non-null.
        /// </summary>
        public double AxisMin
        {
            get { return _axisMin; }
            set
            {
                _axisMin = value;
                _minValue = value; // Keep in sync
                NotifyOfPropertyChange(nameof(AxisMin));
                NotifyOfPropertyChange(nameof(MinValue));
            }
        }

        /// <summary>
        /// Mirror of AxisMin for the upper bound; MaxValue becomes non-null after any assignment.
        /// </summary>
        public double AxisMax
        {
            get { return _axisMax; }
            set
            {
                _axisMax = value;
                _maxValue = value; // Keep in sync
                NotifyOfPropertyChange(nameof(AxisMax));
                NotifyOfPropertyChange(nameof(MaxValue));
            }
        }

        public double AxisUnitsMajor
        {
            get { return _axisUnitsMajor; }
            set
            {
                _axisUnitsMajor = value;
                NotifyOfPropertyChange(() => AxisUnitsMajor);
            }
        }

        public int DivisionsMinor
        {
            get { return _divisionsMinor; }
            set
            {
                _divisionsMinor = value;
                NotifyOfPropertyChange(() => DivisionsMinor);
            }
        }

        public double SideMarginsValue
        {
            get { return _sideMarginsValue; }
            set
            {
                _sideMarginsValue = value;
                NotifyOfPropertyChange(() => SideMarginsValue);
            }
        }

        public bool IsAxisScaleAuto
        {
            get { return _isAxisScaleAuto; }
            set
            {
                _isAxisScaleAuto = value;
                NotifyOfPropertyChange(() => IsAxisScaleAuto);
            }
        }

        public bool TickmarksMinorVisible
        {
            get { return _tickmarksMinorVisible; }
            set
            {
                _tickmarksMinorVisible = value;
                NotifyOfPropertyChange(() => TickmarksMinorVisible);
            }
        }

        public bool TickmarksMajorVisible
        {
            get { return _tickmarksMajorVisible; }
            set
            {
                _tickmarksMajorVisible = value;
                NotifyOfPropertyChange(() => TickmarksMajorVisible);
            }
        }

        public bool GridLinesMajorVisible
        {
            get { return _gridLinesMajorVisible; }
            set
            {
                _gridLinesMajorVisible = value;
                NotifyOfPropertyChange(() => GridLinesMajorVisible);
            }
        }

        public System.Windows.Media.Color GridLinesMajorColor
        {
            get { return _gridLinesMajorColor; }
            set
            {
                _gridLinesMajorColor = value;
                GridLinesMajorBrush = new SolidColorBrush(_gridLinesMajorColor);
                NotifyOfPropertyChange(() => GridLinesMajorColor);
            }
        }

        public SolidColorBrush GridLinesMajorBrush
        {
            get { return _gridLinesMajorBrush; }
            set
            {
                _gridLinesMajorBrush = value;
                NotifyOfPropertyChange(() => GridLinesMajorBrush);
            }
        }

        /// <summary>
        /// The incoming style is swapped for an equal entry of DashStyles, so the stored value is
        /// the same object as a list entry.
        /// </summary>
        public DashStyle GridLinesMajorDashStyle
        {
            get { return _gridLinesMajorDashStyle; }
            set
            {
                _gridLinesMajorDashStyle = ResolveDashStyle(value);
                NotifyOfPropertyChange(() => GridLinesMajorDashStyle);
            }
        }

        public int GridLinesMajorLineThickness
        {
            get { return _gridLinesMajorLineThickness; }
            set
            {
                _gridLinesMajorLineThickness = value;
                NotifyOfPropertyChange(() => GridLinesMajorLineThickness);
            }
        }

        public bool GridLinesMinorVisible
        {
            get { return _gridLinesMinorVisible; }
            set
            {
                _gridLinesMinorVisible = value;
                NotifyOfPropertyChange(() => GridLinesMinorVisible);
            }
        }

        public DashStyle GridLinesMinorDashStyle
        {
            get { return _gridLinesMinorDashStyle; }
            set
            {
                _gridLinesMinorDashStyle = ResolveDashStyle(value);
                NotifyOfPropertyChange(() => GridLinesMinorDashStyle);
            }
        }

        public int GridLinesMinorLineThickness
        {
            get { return _gridLinesMinorLineThickness; }
            set
            {
                _gridLinesMinorLineThickness = value;
                NotifyOfPropertyChange(() => GridLinesMinorLineThickness);
            }
        }

        public System.Windows.Media.Color GridLinesMinorColor
        {
            get { return _gridLinesMinorColor; }
            set
            {
                _gridLinesMinorColor = value;
                GridLinesMinorBrush = new SolidColorBrush(_gridLinesMinorColor);
                NotifyOfPropertyChange(() => GridLinesMinorColor);
            }
        }

        public SolidColorBrush GridLinesMinorBrush
        {
            get { return _gridLinesMinorBrush; }
            set
            {
                _gridLinesMinorBrush = value;
                NotifyOfPropertyChange(() => GridLinesMinorBrush);
            }
        }

        public bool IsGraphScaleLogarithmic
        {
            get { return _isGraphScaleLogarithmic; }
            set
            {
                _isGraphScaleLogarithmic = value;
                NotifyOfPropertyChange(() => IsGraphScaleLogarithmic);
            }
        }

        public System.Windows.Media.Color AxisColor
        {
            get { return _axisColor; }
            set
            {
                _axisColor = value;
                AxisBrush = new SolidColorBrush(_axisColor);
                NotifyOfPropertyChange(() => AxisColor);
            }
        }

        public SolidColorBrush AxisBrush
        {
            get { return _axisBrush; }
            set
            {
                _axisBrush = value;
                NotifyOfPropertyChange(() => AxisBrush);
            }
        }

        public bool IsYAxis
        {
            get { return _isYAxis; }
            set
            {
                _isYAxis = value;
                NotifyOfPropertyChange(() => IsYAxis);
            }
        }

        public FontInfo FontInfo
        {
            get { return _fontInfo; }
            set
            {
                _fontInfo = value;
                NotifyOfPropertyChange(() => FontInfo);
            }
        }

        public string AxisLabel
        {
            get { return _axisLabel; }
            set
            {
                _axisLabel = value;
                NotifyOfPropertyChange(() => AxisLabel);
            }
        }

        /// <summary>
        /// Copies a computed scale into the axis. Because the AxisMin and AxisMax setters also fill
        /// MinValue and MaxValue, both are non-null afterwards.
        /// </summary>
        public void ApplyScale(AxisScale scale)
        {
            IsGraphScaleLogarithmic = scale.IsLogarithmic;
            IsAxisScaleAuto = scale.IsAuto;
            
            AxisMin = scale.Min;
            AxisMax = scale.Max;

            SideMarginsValue = scale.SideMargin;
            AxisUnitsMajor = scale.MajorStep;
            DivisionsMinor = scale.MinorDivisions;
        }

        /// <summary>
        /// The new instance runs the constructor (defaults, theme colours, theme subscription)
        /// before the initializer overwrites it. Cloned dash styles are resolved into the copy's
        /// own DashStyles list. MinValue and MaxValue come last so their nullness is kept: AxisMin
        /// first sets _minValue, then a null MinValue clears it again without touching AxisMin.
        /// </summary>
        public AxisViewModel CloneForEdit()
        {
            return new AxisViewModel
            {
                AxisMin = AxisMin,
                AxisMax = AxisMax,
                AxisUnitsMajor = AxisUnitsMajor,
                DivisionsMinor = DivisionsMinor,
                SideMarginsValue = SideMarginsValue,
                IsAxisScaleAuto = IsAxisScaleAuto,
                IsGraphScaleLogarithmic = IsGraphScaleLogarithmic,
                TickmarksMajorVisible = TickmarksMajorVisible,
                TickmarksMinorVisible = TickmarksMinorVisible,
                GridLinesMajorVisible = GridLinesMajorVisible,
                GridLinesMinorVisible = GridLinesMinorVisible,
                GridLinesMajorColor = GridLinesMajorColor,
                GridLinesMinorColor = GridLinesMinorColor,
                GridLinesMajorDashStyle = GridLinesMajorDashStyle?.Clone(),
                GridLinesMinorDashStyle = GridLinesMinorDashStyle?.Clone(),
                GridLinesMajorLineThickness = GridLinesMajorLineThickness,
                GridLinesMinorLineThickness = GridLinesMinorLineThickness,
                AxisColor = AxisColor,
                IsYAxis = IsYAxis,
                FontInfo = CloneFontInfo(FontInfo),
                AxisLabel = AxisLabel,
                Angle = Angle,
                Tab1Header = Tab1Header,
                Tab2Header = Tab2Header,
                MinValue = MinValue,
                MaxValue = MaxValue
            };
        }

        /// <summary>
        /// Copies label, font, colours, angle, tick marks and grid line settings from an edited
        /// draft. Scale bounds, steps, the auto and logarithmic flags, IsYAxis and the tab headers
        /// are left untouched. A null draft does nothing.
        /// </summary>
        public void ApplyAppearanceFrom(AxisViewModel draft)
        {
            if (draft == null)
            {
                return;
            }

            AxisLabel = draft.AxisLabel;
            FontInfo = CloneFontInfo(draft.FontInfo);
            AxisColor = draft.AxisColor;
            Angle = draft.Angle;
            TickmarksMajorVisible = draft.TickmarksMajorVisible;
            TickmarksMinorVisible = draft.TickmarksMinorVisible;
            GridLinesMajorVisible = draft.GridLinesMajorVisible;
            GridLinesMajorColor = draft.GridLinesMajorColor;
            GridLinesMajorDashStyle = draft.GridLinesMajorDashStyle?.Clone();
            GridLinesMajorLineThickness = draft.GridLinesMajorLineThickness;
            GridLinesMinorVisible = draft.GridLinesMinorVisible;
            GridLinesMinorColor = draft.GridLinesMinorColor;
            GridLinesMinorDashStyle = draft.GridLinesMinorDashStyle?.Clone();
            GridLinesMinorLineThickness = draft.GridLinesMinorLineThickness;
        }

        /// <summary>
        /// Returns a new FontInfo whose brush is cloned, so changing the copy's brush does not
        /// alter the source. Family, size, style, stretch and weight are copied by assignment. Null
        /// input gives null.
        /// </summary>
        private static FontInfo CloneFontInfo(FontInfo source)
        {
            if (source == null)
            {
                return null;
            }

            return new FontInfo
            {
                Family = source.Family,
                Size = source.Size,
                Style = source.Style,
                Stretch = source.Stretch,
                Weight = source.Weight,
                BrushColor = source.BrushColor?.Clone()
            };
        }

        /// <summary>
        /// Returns the first DashStyles entry that matches by offset and dash pattern. If none
        /// matches, the style is appended to the list and returned, so the list can grow. Null
        /// styles, or a null list, pass through unchanged.
        /// </summary>
        private DashStyle ResolveDashStyle(DashStyle style)
        {
            if (style == null || DashStyles == null)
            {
                return style;
            }

            foreach (var candidate in DashStyles)
            {
                if (DashStylesMatch(candidate, style))
                {
                    return candidate;
                }
            }

            // Because DashStyles is an ObservableCollection, adding to it notifies anything bound
            // to the list.
            DashStyles.Add(style);
            return style;
        }

        /// <summary>
        /// Two styles match when their offsets are equal and their Dashes sequences have the same
        /// length and equal elements in order, compared with exact double equality. Example: the
        /// Dash preset and its Clone() match.
        /// </summary>
        private static bool DashStylesMatch(DashStyle first, DashStyle second)
        {
            if (first == null || second == null ||
                first.Offset != second.Offset ||
                first.Dashes.Count != second.Dashes.Count)
            {
                return false;
            }

            for (int i = 0; i < first.Dashes.Count; i++)
            {
                if (first.Dashes[i] != second.Dashes[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Plain auto-properties without change notification; CloneForEdit copies them, but
        /// ApplyAppearanceFrom does not.
        /// </summary>
        public string Tab1Header { get; set; }

        public string Tab2Header { get; set; }
    }
}
