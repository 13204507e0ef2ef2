/*
 * Carries four plain numeric filter thresholds for an editor; public fields raise no change
 * notifications.
 */
using Caliburn.Micro;
using System.ComponentModel.DataAnnotations;

namespace MelreTec.ViewModel {
    [MetadataType(typeof(DynamicallyAssignDataEditorsMetadata))]
    public class DynamicallyAssignedFilterEditorsData : PropertyChangedBase {
        public double MinimumRsquared, MaximumDeviation, RSD, MaxiumumPressure;

        public DynamicallyAssignedFilterEditorsData() {
        }

        /// <summary>
        /// A field-by-field copy of all four thresholds; other must not be null.
        /// </summary>
        public DynamicallyAssignedFilterEditorsData(DynamicallyAssignedFilterEditorsData other) {
            MinimumRsquared = other.MinimumRsquared;
            MaximumDeviation = other.MaximumDeviation;
            RSD = other.RSD;
            MaxiumumPressure = other.MaxiumumPressure;
        }
    }
}
