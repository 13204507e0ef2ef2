/*
 * Backs a modal dialog for segment averaging settings. The view binds to the grouping flags and
 * margins, and Reset restores the class constants. Apply checks the choice, writes an audit event
 * describing it and closes the window. IsContinueClicked becomes true only when Apply succeeds, so
 * it tells the caller whether the settings were accepted.
 */
using System;
using System.Windows.Input;
using Caliburn.Micro;
using CommonServiceLocator;
using MelreTec.Repositories;
using MelreTec.Services;

namespace MelreTec.ViewModel
{
    public class AverageModalViewModel : ViewAware
    {
        private readonly IAuditRepository _auditRepository;


        public bool IsContinueClicked { get; set; }


        public ICommand ApplyClicked
            => CommandCache.GetOrCreate(this, nameof(ApplyClicked), _ => CloseWindow());

        public ICommand ResetToDefaultsClicked
            => CommandCache.GetOrCreate(this, nameof(ResetToDefaultsClicked), _ => ResetToDefaults());


        public AverageModalViewModel()
        {
            // The audit repository is resolved from the global service locator at construction, so
            // a locator must be set up before this view model is created.
            _auditRepository = ServiceLocator.Current.GetInstance<IAuditRepository>();
        }

        public const bool DefaultGroupByAll = false;
        public const bool DefaultGroupByTemperature = true;
        public const bool DefaultGroupByShearRate = true;
        public const double DefaultTempMargin = 0.1;   
        public const double DefaultShearMargin = 1;

        /// <summary>
        /// Backing fields start at false and zero. The default constants apply only once
        /// ResetToDefaults runs or a caller assigns them.
        /// </summary>
        private bool _groupByAll;
        private bool _groupByTemperature;
        private bool _groupByShearRate;
        private double _tempMargin;
        private double _shearMargin;
        private bool _groupByMargin;

        public bool GroupByMargin
        {
            get => _groupByMargin;
            set
            {
                _groupByMargin = value;
                NotifyOfPropertyChange(nameof(GroupByMargin));
            }
        }

        public bool GroupByAll
        {
            get => _groupByAll;
            set
            {
                _groupByAll = value;
                NotifyOfPropertyChange(nameof(GroupByAll));
                // Setting GroupByAll also sets GroupByMargin to the opposite value. The
                // GroupByMargin setter does not touch GroupByAll, so the link runs one way only.
                GroupByMargin = !value;
            }
        }

        public bool GroupByTemperature
        {
            get => _groupByTemperature;
            set
            {
                _groupByTemperature = value;
                NotifyOfPropertyChange(nameof(GroupByTemperature));
            }
        }

        public bool GroupByShearRate
        {
            get => _groupByShearRate;
            set
            {
                _groupByShearRate = value;
                NotifyOfPropertyChange(nameof(GroupByShearRate));
            }
        }

        public double TempMargin
        {
            get => _tempMargin;
            set
            {
                _tempMargin = value;
                NotifyOfPropertyChange(nameof(TempMargin));
            }
        }

        public double ShearMargin
        {
            get => _shearMargin;
            set
            {
                _shearMargin = value;
                NotifyOfPropertyChange(nameof(ShearMargin));
            }
        }

        private void ResetToDefaults()
        {
            // Because GroupByAll is assigned first, its setter also sets GroupByMargin to true
            // when the default of false is applied.
            GroupByAll = DefaultGroupByAll;
            GroupByTemperature = DefaultGroupByTemperature;
            GroupByShearRate = DefaultGroupByShearRate;
            TempMargin = DefaultTempMargin;
            ShearMargin = DefaultShearMargin;
        }

        private void CloseWindow()
        {
            // Margin grouping needs at least one criterion. Without one, an information dialog is
            // shown and the method returns with the window still open and IsContinueClicked
            // unchanged.
            if (GroupByMargin && !GroupByShearRate && !GroupByTemperature)
            {
                var dialogService = new DialogService();
                dialogService.ShowInformation("Select a grouping criterion", "Select at least one criterion (shear rate or chip temperature) to group by margin.");
                return;
            }

            // With GroupByAll false, both criteria on and the default margins, the text becomes
            // "Updated segment averaging settings: Group by margin, Shear Rate margin: 1%,
            // Temperature margin: 0.1°C"; the numbers are formatted with the current culture.
            string message = "Updated segment averaging settings: ";

            if (GroupByAll)
            {
                message += "Group by all segments";
            }
            else
            {
                message += "Group by margin";
                if (GroupByShearRate)
                {
                    message += $", Shear Rate margin: {ShearMargin}%";
                }
                if (GroupByTemperature)
                {
                    message += $", Temperature margin: {TempMargin}°C";
                }
            }
            string userName = System.Environment.UserName;
            // The audit entry is written before the flag is set and the window is closed, and it
            // records the current process user name.
            _auditRepository.AddAuditEvent("SegmentAveragingSettingsChanged", userName, message, null);

            IsContinueClicked = true;
            this.SafelyCloseWindow();
        }
    }
}
