using System;

namespace MelreTec.Model
{
    /// <summary>
    /// The instrument that produced a measurement. The instruments use different failure codes, so
    /// Unknown keeps the texts that cover every meaning.
    /// </summary>
    public enum MeasurementInstrument
    {
        Unknown,
        Initium,
        MVROCII,
        MicroViscPro
    }

    public static class MeasurementInstruments
    {
        /// <summary>
        /// The instrument a chip ID names: one containing "Initium" is Initium, one containing
        /// "VROC" is m-VROC II (case-insensitive). Any other chip ID, or none, is Unknown.
        /// </summary>
        public static MeasurementInstrument FromChipId(string chipId)
        {
            if (string.IsNullOrWhiteSpace(chipId))
            {
                return MeasurementInstrument.Unknown;
            }
            if (chipId.IndexOf("Initium", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return MeasurementInstrument.Initium;
            }
            if (chipId.IndexOf("VROC", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return MeasurementInstrument.MVROCII;
            }
            return MeasurementInstrument.Unknown;
        }
    }
}
