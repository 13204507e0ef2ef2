using Caliburn.Micro;
using Microsoft.Win32;
using MelreTec.Model;
using MelreTec.ViewModel.Shell;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace MelreTec.ViewModel
{
    /// <summary>
    ///Modal dialog displayed when the "Create report" command is clicked.
    /// It collects the report metadata. The images it shows come from the
    /// chart and the summary table that are already on the ProcessWorkflow
    /// screen, so no preview is rendered here.
    /// </summary>
    public class ReportSetupModalViewModel : ViewAware
    {
        private static readonly IReadOnlyList<ReportSeriesChoice> NoSeries = new List<ReportSeriesChoice>();

        /// <summary>
        /// Seeds the fields from the stored preferences. This overload never marks the report as
        /// file-backed.
        /// </summary>
        public ReportSetupModalViewModel(string detectedReportTypeName, string xAxisTitle, string yAxisTitle,
            IReadOnlyList<ReportSeriesChoice> series = null, bool isEditMode = false)
            : this(detectedReportTypeName, xAxisTitle, yAxisTitle, ReportPreferenceStore.Load(), series, isEditMode)
        {
        }

        /// <summary>
        /// preferences may be null. The fields then open blank with auto-scaling on.
        /// </summary>
        public ReportSetupModalViewModel(string detectedReportTypeName, string xAxisTitle, string yAxisTitle,
            ReportPreferences preferences, IReadOnlyList<ReportSeriesChoice> series = null, bool isEditMode = false,
            bool isFileBacked = false)
        {
            IsEditMode = isEditMode;
            IsFileBacked = isFileBacked;
            DetectedReportTypeName = detectedReportTypeName;
            XAxisTitle = xAxisTitle;
            YAxisTitle = yAxisTitle;

            // The fields always open showing what the given preferences hold, falling back to blank
            // when there are none.
            Reporter = preferences?.Reporter ?? string.Empty;
            ImageUrl = preferences?.LogoPath ?? string.Empty;
            AutoScaleGraph = preferences?.AutoScaleGraph ?? true;

            // The axis fields open expanded whenever auto-scaling is off.
            ExpandAdditionalOptions = !AutoScaleGraph;
            // Stays false unless CreateClicked passes its check, so closing the window any other
            // way reads as a cancel.
            IsValid = false;

            // A null series list becomes the shared empty list. HasSeriesChoices is then false,
            // CanCreate is true, and IncludedSeriesIds is null.
            Series = series ?? NoSeries;
            foreach (var choice in Series)
            {
                // CanCreate depends on every row's IsIncluded, so each row's change has to
                // re-raise it.
                choice.PropertyChanged += SeriesChoiceChanged;
            }
        }

        /// <summary>
        /// True when this modal is shown to edit a saved report, rather than to create a new one.
        /// </summary>
        public bool IsEditMode { get; }

        /// <summary>
        /// True when the report being edited is backed by a report file, so Save updates that file.
        /// When false, edit mode is still possible but the edited report is treated as unsaved.
        /// </summary>
        public bool IsFileBacked { get; }

        public string DialogTitle => IsEditMode ? "Edit report" : "New report";

        public string DialogDescription
        {
            get
            {
                // A file-backed report gets this text whether or not edit mode is set.
                if (IsFileBacked)
                {
                    return "Update the details saved in this report file";
                }

                return IsEditMode ? "Update the details and regenerate this report" : "Compile your data into an easy-to-export report";
            }
        }

        /// <summary>
        /// The same wording pair as DialogTitle, so the button always matches the dialog's mode.
        /// </summary>
        public string ConfirmButtonText => IsEditMode ? "Save changes" : "Create report";

        public string AxisTitlesDescription => IsEditMode
            ? "Saved with this report — edit them to change how they appear in the report."
            : "Read from the current plot — edit them to change how they appear in the report.";

        public string SeriesDescription => IsEditMode
            ? "Pre-ticked to match this report. The selected series drives the template and always stays in."
            : "Pre-ticked to match the plot. The selected series drives the template and always stays in.";

        public string Title { get; set; }

        public string Reporter { get; set; }

        public string ImageUrl { get; set; }

        public bool AutoScaleGraph { get; set; }

        public string XAxisTitle { get; set; }

        public string YAxisTitle { get; set; }

        public string DetectedReportTypeName { get; }

        public bool ExpandAdditionalOptions { get; }

        /// <summary>
        /// Read after the modal closes — false means the user cancelled.
        /// </summary>
        public bool IsValid { get; set; }

        /// <summary>
        /// Every group the user may choose between. Empty when the report type always uses all
        /// of them (single-series analyses), in which case the picker isn't shown.
        /// </summary>
        public IReadOnlyList<ReportSeriesChoice> Series { get; }

        /// <summary>
        /// Two choices with one ticked give HasSeriesChoices true and CanCreate true. With zero
        /// choices there is no picker, and CanCreate is always true.
        /// </summary>
        public bool HasSeriesChoices => Series.Count > 0;

        /// <summary>
        /// The series to build the report from, chosen here rather than by re-deriving it, so
        /// the report matches exactly what the user was shown. Null when the report has no
        /// series choice to make (single-series analyses), which tells the caller to let the
        /// report decide for itself.
        /// </summary>
        public IReadOnlyCollection<string> IncludedSeriesIds => HasSeriesChoices
            ? Series.Where(s => s.IsIncluded).Select(s => s.SeriesId).ToList()
            : null;

        /// <summary>
        /// No series ticked means there is nothing to report on, so the button is
        /// refused until at least one series is ticked.
        /// </summary>
        public bool CanCreate => !HasSeriesChoices || Series.Any(s => s.IsIncluded);

        public System.Windows.Input.ICommand CreateClicked => CommandCache.GetOrCreate(this, "CreateClicked", new Action<object>(o =>
        {
            // Checked again so an invocation while nothing is ticked leaves IsValid false and the
            // dialog open.
            if (!CanCreate)
            {
                return;
            }

            // Set before closing, because the caller reads it only after the window has closed.
            IsValid = true;

            // Only remembered for a new report. "Edit report" shows the report's own reporter and
            // logo, which are saved with that report — promoting them to the app-wide default
            // silently would leak that report's details into every report that follows.
            //
            // Saved the moment "Create report" is pressed, before the report is built, so the
            // default is kept even if the build then fails.
            if (!IsEditMode)
            {
                ReportPreferenceStore.Save(Reporter, ImageUrl, AutoScaleGraph);
            }

            this.SafelyCloseWindow();
        }));

        public System.Windows.Input.ICommand CancelClicked => CommandCache.GetOrCreate(this, "CancelClicked", new Action<object>(o =>
        {
            // IsValid is left untouched, which is how the caller sees a cancel.
            this.SafelyCloseWindow();
        }));

        public System.Windows.Input.ICommand ClearLogoClicked => CommandCache.GetOrCreate(this, "ClearLogoClicked", new Action<object>(o =>
        {
            // Reporter and ImageUrl are plain auto-properties, so the view only sees this change
            // through an explicit notification.
            ImageUrl = string.Empty;
            NotifyOfPropertyChange(nameof(ImageUrl));
        }));

        public System.Windows.Input.ICommand SelectLogoClicked => CommandCache.GetOrCreate(this, "SelectLogoClicked", new Action<object>(o =>
        {
            var fileDialog = new OpenFileDialog
            {
                Multiselect = false,
                Filter = "Image Files(*.JPG;*.JPEG;*.PNG)|*.JPG;*.JPEG;*.PNG",
                Title = "Please select a *.jpeg image file to import"
            };

            var result = fileDialog.ShowDialog();
            // ShowDialog returns a nullable bool. Null or false means the picker was dismissed,
            // and the current logo is kept.
            if (result == true)
            {
                ImageUrl = fileDialog.FileName;
                NotifyOfPropertyChange(nameof(ImageUrl));
            }
        }));

        private void SeriesChoiceChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only IsIncluded affects CanCreate. Other property changes are ignored.
            if (e.PropertyName == nameof(ReportSeriesChoice.IsIncluded))
            {
                NotifyOfPropertyChange(nameof(CanCreate));
            }
        }
    }

    /// <summary>
    /// One group the user may tick into or out of the report. Carries the group's name and
    /// colour along purely so the picker can be shown without reaching back into the grid.
    /// </summary>
    public sealed class ReportSeriesChoice : PropertyChangedBase
    {
        private bool _isIncluded;

        /// <summary>
        /// markerModel is optional and only used for the picker preview. A non-null lockReason
        /// forces the row in, whatever isIncluded says.
        /// </summary>
        public ReportSeriesChoice(string seriesId, string groupName, Brush color, bool isIncluded, string lockReason,
            object markerModel = null)
        {
            SeriesId = seriesId;
            GroupName = groupName;
            Color = color;
            MarkerModel = markerModel;

            // A locked series is forced in, so it must also show as ticked.
            _isIncluded = isIncluded || lockReason != null;
            LockReason = lockReason;
        }

        public string SeriesId { get; }

        public string GroupName { get; }

        public Brush Color { get; }

        /// <summary>
        /// The group's marker colour/shape/size/outline, for the picker's pip preview. The pip
        /// itself lives in the view (it's a chart marker, not a brush), which resolves the
        /// model to the marker actually plotted.
        /// </summary>
        public object MarkerModel { get; }

        public bool IsIncluded
        {
            get => _isIncluded;
            set
            {
                // No change — and in particular no re-notification — when bound TwoWay, so
                // ticking a row can't be echoed straight back into the collection.
                if (_isIncluded == value)
                {
                    return;
                }

                _isIncluded = value;
                NotifyOfPropertyChange(nameof(IsIncluded));
            }
        }

        /// <summary>
        /// Why this series is included and can't be changed. Null when it can be toggled freely.
        /// </summary>
        public string LockReason { get; }

        /// <summary>
        /// Whether the row may be ticked in or out. Drives IsEnabled rather than just hiding the
        /// check box, so a locked series still reads as part of the report — and still shows why
        /// it is there, in the tooltip.
        /// </summary>
        public bool CanToggle => LockReason == null;
    }
}
