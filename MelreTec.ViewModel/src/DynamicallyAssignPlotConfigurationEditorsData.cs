/*
 * Holds the graph axis data types and tick-mark setting for a grouped property editor. The public
 * setters only store values and raise no change notifications. The Set methods store a value and
 * notify bindings, so programmatic changes must go through them to show up in the editor.
 */
using Caliburn.Micro;
using System;
using System.ComponentModel.DataAnnotations;

namespace MelreTec.ViewModel {
    [MetadataType(typeof(DynamicallyAssignDataEditorsMetadata))]
    public class DynamicallyAssignPlotConfigurationEditorsData : PropertyChangedBase {
        const string Settings = "Graph Settings";
        string _xAxisDataType, _yAxisDataType, _tickMarks;
        public EventHandler PlotConfigurationEvent;

        public DynamicallyAssignPlotConfigurationEditorsData() {
            // Uses the plain setter, so no notification is raised during construction.
            TickMarks = "Major";
        }

        [Display(Name = "X-Axis Data Type", GroupName = Settings)]
        public string XAxisDataType {
            get { return _xAxisDataType; }
            set { _xAxisDataType = value; }
        }

        [Display(Name = "Y-Axis Data Type", GroupName = Settings)]
        public string YAxisDataType {
            get { return _yAxisDataType; }
            set { _yAxisDataType = value; }
        }

        [Display(Name = "Tick Marks", GroupName = Settings)]
        public string TickMarks {
            get { return _tickMarks; }
            set { _tickMarks = value; }
        }

        /// <summary>
        /// Notifies even when the value is unchanged, and raises PlotConfigurationEvent in none of
        /// these methods.
        /// </summary>
        public void SetXAxisDataType(string xAxisDataType) {
            _xAxisDataType = xAxisDataType;
            this.NotifyOfPropertyChange(nameof(XAxisDataType));
        }

        public void SetYAxisDataType(string yAxisDataType) {
            _yAxisDataType = yAxisDataType;
            this.NotifyOfPropertyChange(nameof(YAxisDataType));
        }

        /// <summary>
        /// Despite its name, this method raises property-changed for TickMarks exactly as the other
        /// Set methods do.
        /// </summary>
        public void SetTickMarksSilently(string tickMarks) {
            _tickMarks = tickMarks;
            this.NotifyOfPropertyChange(nameof(TickMarks));
        }
    }
}
