namespace MelreTec.Services
{
    /// <summary>
    /// Contains all the threshold values used for behavior determination.
    /// Created once when needed, replacing dozens of individual method parameters.
    /// </summary>
    public sealed class BehaviorThresholds
    {
        /// <summary>
        /// All thresholds are init-only and can be set only through an object initializer such as
        /// the one in FromArray.
        /// </summary>
        public double NewtonianThreshold { get; init; }
        public double RSquaredThreshold { get; init; }
        public double FullThinningThreshold { get; init; }
        public double MinimumLogDifference { get; init; }
        public double MixedPlateauThreshold { get; init; }
        public double MixedOnsetShearThreshold { get; init; }
        public double MixedPercentDifference { get; init; }
        public double EdgeCaseLowShearThreshold { get; init; }
        public double EdgeCaseHighShearThreshold { get; init; }
        public double EdgeCasePercentDifference { get; init; }

        /// <summary>
        /// Creates a BehaviorThresholds instance from the settings array.
        /// Array order must match the AppendixThresholds enum.
        /// </summary>
        /// <param name="arguments">
        /// The thresholds argument.
        /// </param>
        /// <returns>
        /// A <see cref="BehaviorThresholds"/>?
        /// </returns>
        public static BehaviorThresholds? FromArray(double[]? arguments)
        {
            //must strictly match AppendixThresholds definitions.
            if (arguments == null || arguments.Length != 10)
            {
            // Null, or any length other than exactly ten, gives null rather than partial defaults,
            // so callers must handle missing thresholds.
            return null;
            }

            // Positions are fixed, from index 0 for NewtonianThreshold to index 9 for
            // EdgeCasePercentDifference. Every entry is a double, so reordering the source array
            // swaps thresholds without any error.
            return new BehaviorThresholds
            {   //0-indexing 
                NewtonianThreshold = arguments[0], 
                RSquaredThreshold = arguments[1],  
                FullThinningThreshold = arguments[2],  
                MinimumLogDifference = arguments[3],  
                MixedPlateauThreshold = arguments[4],  
                MixedOnsetShearThreshold = arguments[5],  
                MixedPercentDifference = arguments[6],  
                EdgeCaseLowShearThreshold = arguments[7], 
                EdgeCaseHighShearThreshold = arguments[8], 
                EdgeCasePercentDifference = arguments[9]   
            };
        }
    }
}
