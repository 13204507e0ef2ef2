/*
 * Holds the injection-settings values edited in a grouped property editor and tells the plot to
 * refresh whenever one of them changes. Each editable property setter stores the value, raises
 * property-changed for bindings, then publishes an InjectionPlotConfigurationEvent on the UI
 * thread through the shared event aggregator. Every setter except Arguments skips all of this when
 * the value is unchanged. SetInjectionRate, SetInjectionShearRate and Copy write the backing
 * fields directly, so they update bindings without publishing any event.
 */
using Caliburn.Micro;
using MelreTec.Events;
using MelreTec.Model;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;

namespace MelreTec.ViewModel {
    [MetadataType(typeof(DynamicallyAssignDataEditorsMetadata))]
    public class DynamicallyAssignInjectionSettingsEditorsData : PropertyChangedBase {
        /// <summary>
        /// Must be assigned before any property setter runs, because the setters publish through
        /// it.
        /// </summary>
        readonly IEventAggregator _eventAggregator;
        ObservableCollection<PlotPoint> _values;
        double _needleID = 0.241;
        /// <summary>
        /// Only _loadedVolume gets the initializer here; the other four start at 0 because a C#
        /// initializer binds to its own declarator only.
        /// </summary>
        double _needleLength, _injectionRate, _injectionShearRate, _barrelID, _loadedVolume = 1;
        double[] _arguments;
        /// <summary>
        /// The aggregator is stored before Arguments is assigned, because the Arguments setter
        /// publishes an event; constructing an instance therefore always publishes one
        /// configuration event.
        /// </summary>
        public DynamicallyAssignInjectionSettingsEditorsData(IEventAggregator eventAggregator) {
            _eventAggregator = eventAggregator;
            Values = new ObservableCollection<PlotPoint>();
            Arguments = new double[] { 0.9856, 0.998, 0.9551, 0.28, 0.9551, 0.9, 0.05, 0.999, 0.9998, 0.04 };
        }

        /// <summary>
        /// Unlike the other setters, there is no equality check, so every assignment, even of the
        /// same array, notifies and publishes. Changing an element inside the array raises nothing.
        /// </summary>
        public double[] Arguments {
            get { return _arguments; }
            set {
                _arguments = value;
                NotifyOfPropertyChange(nameof(Arguments));
                PublishConfiguration();
            }
        }
        public double NeedleLength {
            get { return _needleLength; }
            set {
                if (_needleLength == value) return;
                _needleLength = value;
                NotifyOfPropertyChange(nameof(NeedleLength));
                PublishConfiguration();
            }
        }
        public double NeedleID {
            get { return _needleID; }
            set {
                if (_needleID == value)
                    return;
                _needleID = value;
                NotifyOfPropertyChange(nameof(NeedleID));
                PublishConfiguration();
            }
        }
        public double BarrelID {
            get { return _barrelID; }
            set {
                if (_barrelID == value)
                    return;
                _barrelID = value;
                NotifyOfPropertyChange(nameof(BarrelID));
                PublishConfiguration();
            }
        }
        public double LoadedVolume {
            get { return _loadedVolume; }
            set {
                if (_loadedVolume == value) return;
                _loadedVolume = value;
                NotifyOfPropertyChange(nameof(LoadedVolume));
                PublishConfiguration();
            }
        }
        public double InjectionRate {
            get { return _injectionRate; }
            set {
                if (_injectionRate == value) return;
                _injectionRate = value;
                NotifyOfPropertyChange(nameof(InjectionRate));
                PublishConfiguration();
            }
        }
        /// <summary>
        /// The only setter that publishes with InjectionRateChanged = false, so plot subscribers
        /// can tell a shear-rate edit apart from the other edits.
        /// </summary>
        public double InjectionShearRate {
            get { return _injectionShearRate; }
            set {
                if (_injectionShearRate == value) return;
                _injectionShearRate = value;
                NotifyOfPropertyChange(nameof(InjectionShearRate));
                PublishConfiguration(false);
            }
        }
        /// <summary>
        /// Equals falls back to reference comparison for the collection, so assigning a new but
        /// identical collection still notifies. This setter never publishes a configuration event.
        /// </summary>
        public ObservableCollection<PlotPoint> Values {
            get { return _values; }
            set {
                if (Equals(_values, value)) return;
                _values = value;
                NotifyOfPropertyChange(nameof(Values));
            }
        }
        /// <summary>
        /// Writes the field and notifies without publishing, so a programmatic update refreshes the
        /// editor but does not trigger another plot configuration; it notifies even when the value
        /// is unchanged.
        /// </summary>
        public void SetInjectionShearRate(double shearRate) {
            _injectionShearRate = shearRate;
            NotifyOfPropertyChange(nameof(InjectionShearRate));
        }
        public void SetInjectionRate(double injectionRate) {
            _injectionRate = injectionRate;
            NotifyOfPropertyChange(nameof(InjectionRate));
        }
        /// <summary>
        /// Bypasses the setters, so all six properties refresh in the editor but no plot event is
        /// published; PublishConfiguration can be called afterwards if a refresh is wanted.
        /// Arguments and Values are left untouched.
        /// </summary>
        public void Copy(InjectionSettings settings) {
            _needleLength = settings.NeedleLength;
            NotifyOfPropertyChange(nameof(NeedleLength));
            _needleID = settings.NeedleID;
            NotifyOfPropertyChange(nameof(NeedleID));
            _barrelID = settings.BarrelID;
            NotifyOfPropertyChange(nameof(BarrelID));
            _loadedVolume = settings.LoadedVolume;
            NotifyOfPropertyChange(nameof(LoadedVolume));
            _injectionRate = settings.InjectionRate;
            NotifyOfPropertyChange(nameof(InjectionRate));
            _injectionShearRate = settings.InjectionShearRate;
            NotifyOfPropertyChange(nameof(InjectionShearRate));
        }
        /// <summary>
        /// Defaults to true, so every caller except the InjectionShearRate setter reports the
        /// change as an injection-rate change.
        /// </summary>
        public void PublishConfiguration(bool injectionRateChanged = true) {
            _eventAggregator.PublishOnUIThread(new InjectionPlotConfigurationEvent() { InjectionRateChanged = injectionRateChanged });
        }


    }
}
