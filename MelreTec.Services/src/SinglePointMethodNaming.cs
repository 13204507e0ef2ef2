using MelreTec.Model;

namespace MelreTec.Services
{
    /// <summary>
    /// Names of the single-point intrinsic-viscosity methods as exports write them.
    /// </summary>
    public static class SinglePointMethodNaming
    {
        /// <summary>
        /// Billmeyer is the tangential and Solomon-Ciuta the secant technique.
        /// </summary>
        public static string ExportLabel(SinglePointIVMethod method)
        {
            switch (method)
            {
                case SinglePointIVMethod.Billmeyer: return "Tangential";
                case SinglePointIVMethod.SolomonCiuta: return "Secant";
                default: return "Deb-Chatterjee";
            }
        }
    }
}
