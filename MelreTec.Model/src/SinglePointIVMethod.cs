namespace MelreTec.Model
{
    /// <summary>
    /// Single-point method for the intrinsic viscosity.
    /// </summary>
    public enum SinglePointIVMethod
    {
        /// <summary>Billmeyer single-point equation.</summary>
        Billmeyer,
        /// <summary>Solomon-Ciuta single-point equation.</summary>
        SolomonCiuta,
        /// <summary>Deb-Chatterjee single-point equation.</summary>
        DebChatterjee
    }
}
