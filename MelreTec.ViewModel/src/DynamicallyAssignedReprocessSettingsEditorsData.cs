/*
 * Carries reprocessing limits, nullable manual overrides, fit figures and a mode flag as public
 * fields, which raise no change notifications.
 */
using Caliburn.Micro;
using System.ComponentModel.DataAnnotations;

namespace MelreTec.ViewModel {
    [MetadataType(typeof(DynamicallyAssignDataEditorsMetadata))]
    public class DynamicallyAssignedReprocessSettingsEditorsData : PropertyChangedBase {
        public double MaxA, MaxB, DeltaViscOverViscPctOnSet, MaxFailPct;
        /// <summary>
        /// For each override, null means no override is set, which is distinct from an override of
        /// 0.
        /// </summary>
        public double? //this is the Manual Overrides fields
            MinReprocessRSquaredOverride,
            DeltaViscOverViscPctOverride,
            MaxFailPctOverride,
            MaxCumMinCumDiffOverride;

        public double Slope, MSE, WindowFactor;
        public bool IsSmart;

        public DynamicallyAssignedReprocessSettingsEditorsData() {
        }

        /// <summary>
        /// Copies all twelve fields, so the new instance can be edited without changing other. Null
        /// overrides stay null. Any field added to the class must also be added here or it is lost
        /// on copy.
        /// </summary>
        public DynamicallyAssignedReprocessSettingsEditorsData(DynamicallyAssignedReprocessSettingsEditorsData other) {
            DeltaViscOverViscPctOverride = other.DeltaViscOverViscPctOverride;
            MaxFailPctOverride = other.MaxFailPctOverride;
            MinReprocessRSquaredOverride = other.MinReprocessRSquaredOverride;
            MaxCumMinCumDiffOverride = other.MaxCumMinCumDiffOverride;
            MaxA = other.MaxA;
            MaxB = other.MaxB;
            DeltaViscOverViscPctOnSet = other.DeltaViscOverViscPctOnSet;
            MaxFailPct = other.MaxFailPct;
            Slope = other.Slope;
            MSE = other.MSE;
            WindowFactor = other.WindowFactor;
            IsSmart = other.IsSmart;
        }
    }
}
