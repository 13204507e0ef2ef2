namespace MelreTec.Model
{
    /// <summary>
    /// Fit models for the summary overlay. 0 (None) is the no-model value.
    /// </summary>
    public enum ModelFitType
    {
        /// <summary>
        /// Keep None first so the default value 0 stays the no-model value.
        /// </summary>
        None,
        Cross,
        CarreauYasuda,
        PowerLaw,
        /// <summary>Ross-Minton model.</summary>
        RossMinton,
        /// <summary>Quadratic model.</summary>
        Quadratic,
        /// <summary>Arrhenius model.</summary>
        Arrhenius,
    }
}
