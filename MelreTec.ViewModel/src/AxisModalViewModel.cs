/*
 * Provides the view model for an axis properties dialog, editing a bound AxisViewModel in place
 * rather than a copy. It subscribes weakly to the axis's property changes and turns them into
 * change notifications for its own derived properties, title font lists and validation state.
 * Title font edits always build a new FontInfo on the axis, so the axis's FontInfo notification
 * drives the refresh of the font family, style list and selection. Validation is recomputed on
 * each relevant change, but a new error is held back from display while a number is being edited.
 * OK accepts only when the live validation passes, and both OK and Cancel unsubscribe from the
 * axis before closing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using MelreTec.Model;
using GaldeBex;

namespace MelreTec.ViewModel {
    /// <summary>
    /// Pairs a family typeface with the label shown for it in the title font style list.
    /// </summary>
    public sealed class AxisFontStyleOption {

        public AxisFontStyleOption(FamilyTypeface typeface, string displayName) {
            Typeface = typeface;
            DisplayName = displayName;
        }

        public FamilyTypeface Typeface { get; }
        public string DisplayName { get; }

    }

    /// <summary>
    /// The axis is edited directly, so Cancel leaves any changes already made on the axis; IsOKHit
    /// tells the caller which button closed the dialog.
    /// </summary>
    public class AxisModalViewModel : Caliburn.Micro.ViewAware {

        private AxisViewModel _axisViewModel;
        private FontFamily _titleFontStylesFamily;
        /// <summary>
        /// Cached style options for _titleFontStylesFamily, rebuilt only when the family changes.
        /// </summary>
        private IReadOnlyList<AxisFontStyleOption> _titleFontStyles = Array.Empty<AxisFontStyleOption>();
        private AxisFontStyleOption _selectedTitleFontStyle;
        private bool _hasInputErrors;
        private bool _isEditingNumber;
        private string _shownValidationMessage;
        /// <summary>
        /// Last seen logarithmic state of the axis, used to detect a real scale flip before
        /// resetting the side margin.
        /// </summary>
        private bool _isLogarithmic;
        public const double MinTitleFontSize = 1.0;
        public const double MaxTitleFontSize = 200.0;

        public AxisModalViewModel() {
            IsOKHit = false;
            LineThicknesses = new();
            // Offers line thicknesses 1, 2 and 3.
            for (int i = 1; i < 4; i++) LineThicknesses.Add(i);
        }

        public AxisViewModel AxisViewModel {
            get => _axisViewModel;
            // Swaps the weak subscription from the old axis to the new one; an empty property name
            // subscribes to every property change. Seeding _isLogarithmic here means attaching an
            // axis never resets its side margin.
            set {
                if (ReferenceEquals(_axisViewModel, value)) return;
                if (_axisViewModel != null)
                    PropertyChangedEventManager.RemoveHandler(_axisViewModel, OnAxisPropertyChanged, string.Empty);
                _axisViewModel = value;
                _isLogarithmic = value?.IsGraphScaleLogarithmic == true;
                if (_axisViewModel != null)
                    PropertyChangedEventManager.AddHandler(_axisViewModel, OnAxisPropertyChanged, string.Empty);
                NotifyOfPropertyChange(nameof(AxisViewModel));
                NotifyAxisStateChanged();
            }
        }

        public ReportChartData PreviewChartData { get; set; }
        public AxisViewModel PreviewOtherAxis { get; set; }
        public AutoScaleMode PreviewAutoScaleMode { get; set; }
        public bool PreviewClampXToZero { get; set; }
        public bool PreviewHasCategoricalXAxis { get; set; }

        public bool IsManualRange => AxisViewModel is { IsAxisScaleAuto: false };
        /// <summary>
        /// Major interval is editable only for a manual linear range; logarithmic scales skip it,
        /// and so does its validation.
        /// </summary>
        public bool CanEditMajorInterval => IsManualRange && !AxisViewModel.IsGraphScaleLogarithmic;
        public string WindowTitle => AxisViewModel?.IsYAxis == true ? "Y-axis properties" : "X-axis properties";
        public FontFamily TitleFontFamily {
            get => AxisViewModel?.FontInfo?.Family;
            // On a family change, keeps the nearest available style of the new family, falling
            // back to the current style, weight and stretch when the family lists no typefaces.
            set {
                var info = AxisViewModel?.FontInfo;
                if (info == null || value == null || Equals(info.Family, value)) return;
                var style = FindClosestStyle(value, info.Style, info.Stretch, info.Weight);
                ReplaceTitleFont(value, style?.Typeface.Style ?? info.Style, style?.Typeface.Stretch ?? info.Stretch,
                    style?.Typeface.Weight ?? info.Weight, info.Size, info.BrushColor);
            }
        }
        public IReadOnlyList<AxisFontStyleOption> TitleFontStyles => _titleFontStyles;
        /// <summary>
        /// The setter does not store the field; it only replaces the axis font, and the field is
        /// updated by RefreshTitleFontProperties when the axis reports the FontInfo change.
        /// </summary>
        public AxisFontStyleOption SelectedTitleFontStyle {
            get => _selectedTitleFontStyle;
            set {
                var info = AxisViewModel?.FontInfo;
                if (info == null || value == null ||
                    SameTypeface(info.Style, info.Stretch, info.Weight, value.Typeface)) return;
                ReplaceTitleFont(info.Family, value.Typeface.Style, value.Typeface.Stretch,
                    value.Typeface.Weight, info.Size, info.BrushColor);
            }
        }
        public double TitleFontSize {
            get => AxisViewModel?.FontInfo?.Size ?? 0;
            set {
                var info = AxisViewModel?.FontInfo;
                if (info == null || info.Size == value) return;
                ReplaceTitleFont(info.Family, info.Style, info.Stretch, info.Weight, value, info.BrushColor);
            }
        }
        public Color TitleFontColor {
            get => AxisViewModel?.FontInfo?.BrushColor?.Color ?? Colors.Black;
            // CloneCurrentValue gives a modifiable copy, so the existing brush, which may be
            // frozen or shared, is never changed; with no brush a new one is made.
            set {
                var info = AxisViewModel?.FontInfo;
                if (info == null || info.BrushColor?.Color == value) return;
                var brush = info.BrushColor?.CloneCurrentValue() ?? new SolidColorBrush(value);
                brush.Color = value;
                ReplaceTitleFont(info.Family, info.Style, info.Stretch, info.Weight, info.Size, brush);
            }
        }

        public bool HasInputErrors {
            get => _hasInputErrors;
            set {
                if (_hasInputErrors == value) return;
                _hasInputErrors = value;
                NotifyValidationChanged();
            }
        }

        public bool IsEditingNumber {
            get => _isEditingNumber;
            set {
                if (_isEditingNumber == value) return;
                _isEditingNumber = value;
                NotifyValidationChanged();
            }
        }

        /// <summary>
        /// Live message used for accepting; DisplayedValidationMessage may lag behind it while a
        /// number is being edited.
        /// </summary>
        public string ValidationMessage => ComputeValidationMessage();
        public string DisplayedValidationMessage => _shownValidationMessage;
        public bool CanAccept => ValidationMessage == null;
        public bool CanAcceptShown => DisplayedValidationMessage == null;

        private void OnOK() {
            // Recomputes first so the displayed message catches up with any error held back during
            // editing before the accept check.
            NotifyValidationChanged();
            if (!CanAccept) return;
            IsOKHit = true;
            DetachFromAxis();
            CloseWindow();
        }

        private void OnCancel() {
            IsOKHit = false;
            DetachFromAxis();
            CloseWindow();
        }

        public bool IsOKHit {
            get; set;
        }

        public ObservableCollection<int> LineThicknesses {
            get; set;
        }

        public ICommand OKClicked => CommandCache.GetOrCreate(this, nameof(OKClicked), _ => OnOK());
        public ICommand CancelClicked => CommandCache.GetOrCreate(this, nameof(CancelClicked), _ => OnCancel());

        /// <summary>
        /// A scale flip resets the side margin before the notifications, so validation sees the new
        /// margin.
        /// </summary>
        private void OnAxisPropertyChanged(object sender, PropertyChangedEventArgs e) {
            if (e.PropertyName == nameof(AxisViewModel.IsGraphScaleLogarithmic)) ResetSideMarginIfScaleChanged();
            if (e.PropertyName is nameof(AxisViewModel.IsGraphScaleLogarithmic)
                or nameof(AxisViewModel.IsAxisScaleAuto) or nameof(AxisViewModel.IsYAxis)) {
                NotifyAxisStateChanged();
            } else if (e.PropertyName == nameof(AxisViewModel.FontInfo)) {
                RefreshTitleFontProperties();
            } else if (e.PropertyName is nameof(AxisViewModel.AxisMin) or nameof(AxisViewModel.AxisMax)
                                        or nameof(AxisViewModel.AxisUnitsMajor)
                                        or nameof(AxisViewModel.DivisionsMinor)
                                        or nameof(AxisViewModel.SideMarginsValue)) {
                NotifyValidationChanged();
            }
        }

        /// <summary>
        /// Side margin meaning differs between linear and logarithmic scales, so an unchanged flag,
        /// including a repeated notification, leaves a user-entered margin alone.
        /// </summary>
        private void ResetSideMarginIfScaleChanged() {
            var axis = AxisViewModel;
            if (axis == null || axis.IsGraphScaleLogarithmic == _isLogarithmic) return;
            _isLogarithmic = axis.IsGraphScaleLogarithmic;
            axis.SideMarginsValue = AxisScaleResolver.AutoSideMargin(axis.AxisMin, axis.AxisMax, axis.IsGraphScaleLogarithmic);
        }

        private void NotifyAxisStateChanged() {
            NotifyOfPropertyChange(nameof(IsManualRange));
            NotifyOfPropertyChange(nameof(CanEditMajorInterval));
            NotifyOfPropertyChange(nameof(WindowTitle));
            RefreshTitleFontProperties();
        }

        /// <summary>
        /// While a number is being edited, a new error is not shown, so a half-typed value does not
        /// flash a message, but a null message clears the display at once. Example: editing with a
        /// valid range that becomes invalid keeps the old null shown until editing ends and this
        /// runs again.
        /// </summary>
        private void NotifyValidationChanged() {
            var message = ValidationMessage;
            if (!_isEditingNumber || message == null) {
                _shownValidationMessage = message;
            }
            NotifyOfPropertyChange(nameof(HasInputErrors));
            NotifyOfPropertyChange(nameof(ValidationMessage));
            NotifyOfPropertyChange(nameof(CanAccept));
            NotifyOfPropertyChange(nameof(DisplayedValidationMessage));
            NotifyOfPropertyChange(nameof(CanAcceptShown));
        }

        /// <summary>
        /// Checks run in order and the first failure wins; range, margin and interval checks apply
        /// only to a manual range. Example: DivisionsMinor of 1 reports the minor divisions message
        /// even if the range is also invalid.
        /// </summary>
        private string ComputeValidationMessage() {
            if (HasInputErrors) return "Enter valid numeric values.";
            var axis = AxisViewModel;
            if (axis == null) return "Axis settings are unavailable.";
            if (axis.DivisionsMinor is < 2 or > 100) {
                return "Minor divisions must be between 2 and 100.";
            }
            if (!double.IsFinite(TitleFontSize) || TitleFontSize < MinTitleFontSize || TitleFontSize > MaxTitleFontSize) {
                return $"Title font size must be between {MinTitleFontSize} and {MaxTitleFontSize} pixels.";
            }
            if (!IsManualRange) return null;
            if (!double.IsFinite(axis.AxisMin) || !double.IsFinite(axis.AxisMax) || !double.IsFinite(axis.SideMarginsValue)) {
                return "Axis values must be finite numbers.";
            }
            if (axis.SideMarginsValue < 0) return "Side margin cannot be negative.";
            if (axis.AxisMax <= axis.AxisMin) return "Maximum must be greater than minimum.";
            if (axis.IsGraphScaleLogarithmic && axis.AxisMin <= 0) return "Logarithmic ranges require a minimum greater than zero.";
            if (axis.IsGraphScaleLogarithmic && axis.SideMarginsValue > 1) return "Logarithmic side margin cannot exceed 1.";
            if (CanEditMajorInterval && (!double.IsFinite(axis.AxisUnitsMajor) || axis.AxisUnitsMajor <= 0)) {
                return "Major interval must be a finite number greater than zero.";
            }
            return null;
        }

        /// <summary>
        /// Always assigns a new FontInfo instead of mutating the old one, so the axis can raise a
        /// FontInfo change; callers must already have checked that the axis and its FontInfo exist.
        /// The brush is cloned so the axis never shares the caller's instance.
        /// </summary>
        private void ReplaceTitleFont(FontFamily family, FontStyle style, FontStretch stretch,
                                      FontWeight weight, double size, SolidColorBrush brush) {
            AxisViewModel.FontInfo = new ColorFont.FontInfo(family, size, style, stretch, weight,
                brush?.CloneCurrentValue());
        }

        private void RefreshTitleFontProperties() {
            var info = AxisViewModel?.FontInfo;
            var familyChanged = !Equals(_titleFontStylesFamily, info?.Family);
            if (familyChanged) {
                _titleFontStylesFamily = info?.Family;
                // Typefaces with the same style, stretch and weight are grouped so each
                // combination appears once, keeping the first typeface of each group.
                _titleFontStyles = info?.Family == null
                    ? Array.Empty<AxisFontStyleOption>()
                    : info.Family.FamilyTypefaces
                        .GroupBy(typeface => new { typeface.Style, typeface.Stretch, typeface.Weight })
                        .Select(group => new AxisFontStyleOption(group.First(), GetStyleDisplayName(group.First())))
                        .ToList();
            }
            // Null when the current font matches no listed typeface exactly, so the style picker
            // shows no selection.
            _selectedTitleFontStyle = info == null
                ? null : FindExactStyle(info.Style, info.Stretch, info.Weight);
            NotifyOfPropertyChange(nameof(TitleFontFamily));
            if (familyChanged) NotifyOfPropertyChange(nameof(TitleFontStyles));
            NotifyOfPropertyChange(nameof(SelectedTitleFontStyle));
            NotifyOfPropertyChange(nameof(TitleFontSize));
            NotifyOfPropertyChange(nameof(TitleFontColor));
            // Font size is part of validation, so font refreshes also refresh the validation
            // state.
            NotifyValidationChanged();
        }

        private AxisFontStyleOption FindExactStyle(FontStyle style, FontStretch stretch, FontWeight weight) {
            return _titleFontStyles.FirstOrDefault(option => SameTypeface(style, stretch, weight, option.Typeface));
        }

        private AxisFontStyleOption FindClosestStyle(FontFamily family, FontStyle style,
                                                      FontStretch stretch, FontWeight weight) {
            // Reuses the cached list when the family is the current one; otherwise builds the same
            // grouped list for the new family.
            var options = Equals(family, TitleFontFamily)
                ? _titleFontStyles
                : family?.FamilyTypefaces
                    .GroupBy(typeface => new { typeface.Style, typeface.Stretch, typeface.Weight })
                    .Select(group => new AxisFontStyleOption(group.First(), GetStyleDisplayName(group.First())))
                    .ToList();
            if (options == null || options.Count == 0) return null;
            var exactMatch = options.FirstOrDefault(option => SameTypeface(style, stretch, weight, option.Typeface));
            if (exactMatch != null) return exactMatch;
            // OrderBy is stable, so among equal distances the earliest option in the family's list
            // wins.
            return options
                .OrderBy(option => TypefaceDistance(style, stretch, weight, option.Typeface))
                .First();
        }

        private static bool SameTypeface(FontStyle style, FontStretch stretch, FontWeight weight,
                                         FamilyTypeface typeface) {
            return typeface != null && style == typeface.Style && stretch == typeface.Stretch &&
                   weight == typeface.Weight;
        }

        /// <summary>
        /// A style mismatch costs 100, a stretch mismatch 10 plus the OpenType stretch gap, and
        /// weight adds its OpenType weight gap. Example: asking for Italic, Normal stretch (5),
        /// weight 400 against Normal, Condensed (3), Bold (700) gives 100 + 12 + 300 = 412, so a
        /// large weight gap can outweigh a style mismatch.
        /// </summary>
        private static int TypefaceDistance(FontStyle style, FontStretch stretch, FontWeight weight,
                                            FamilyTypeface candidate) {
            int distance = 0;
            if (style != candidate.Style) distance += 100;
            if (stretch != candidate.Stretch) {
                distance += 10 + Math.Abs(stretch.ToOpenTypeStretch() - candidate.Stretch.ToOpenTypeStretch());
            }
            distance += Math.Abs(weight.ToOpenTypeWeight() - candidate.Weight.ToOpenTypeWeight());
            return distance;
        }

        private static string GetStyleDisplayName(FamilyTypeface typeface) {
            var parts = new List<string>();
            // Lists only the non-normal aspects in stretch, weight, style order; an all-normal
            // typeface is shown as Regular.
            if (typeface.Stretch != FontStretches.Normal) parts.Add(typeface.Stretch.ToString());
            if (typeface.Weight != FontWeights.Normal) parts.Add(typeface.Weight.ToString());
            if (typeface.Style != FontStyles.Normal) parts.Add(typeface.Style.ToString());
            return parts.Count == 0 ? "Regular" : string.Join(" ", parts);
        }

        /// <summary>
        /// Stops axis notifications after the dialog closes; the axis reference itself is kept.
        /// </summary>
        private void DetachFromAxis() {
            if (_axisViewModel != null)
                PropertyChangedEventManager.RemoveHandler(_axisViewModel, OnAxisPropertyChanged, string.Empty);
        }

        private void CloseWindow() {
            this.SafelyCloseWindow();
        }
    }

}
