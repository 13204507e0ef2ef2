/*
 * Holds intrinsic viscosity fits for one series by the Huggins, Kraemer and Martin methods, each
 * with IV, slope, constant, R² and Rh. It also holds further IV and Rh values with NaN flags, an
 * optional molecular weight and the temperature.
 */
namespace MelreTec.Model;

public class IntrinsicViscosityResults
{
    /// <summary>
    /// Members are decimals, bools, a nullable double and a string, so a memberwise copy is
    /// independent of the source.
    /// </summary>
    internal IntrinsicViscosityResults CloneForSnapshot()
    {
        return (IntrinsicViscosityResults)MemberwiseClone();
    }

    public string SeriesName { get; set; }
    // Huggins
    public decimal HugginsIV { get; set; }
    public decimal HugginsSlope { get; set; }
    public decimal HugginsConstant { get; set; }
    public decimal HugginsRSquared { get; set; }
    public decimal HugginsRh { get; set; }

    // Kraemer
    public decimal KraemerIV { get; set; }
    public decimal KraemerSlope { get; set; }
    public decimal KraemerConstant { get; set; }
    public decimal KraemerRSquared { get; set; }
    public decimal KraemerRh { get; set; }

    // Martin
    public decimal MartinIV { get; set; }
    public decimal MartinSlope { get; set; }
    public decimal MartinConstant { get; set; }
    public decimal MartinRSquared { get; set; }
    public decimal MartinRh { get; set; }

    // Hidly
    public decimal SolomonIV { get; set; }
    public decimal BillmeyerIV { get; set; }
    public decimal DebChatterjeeIV { get; set; }
    /// <summary>
    /// decimal has no NaN value, so a NaN outcome for these three results can only be recorded
    /// through these flags.
    /// </summary>
    public bool BillmeyerIsNaN { get; set; }
    public bool SolomonIsNaN { get; set; }
    public bool DebChatterjeeIsNaN { get; set; }

    // Hidly Rh
    public decimal SolomonRh { get; set; }
    public decimal BillmeyerRh { get; set; }
    public decimal DebChatterjeeRh { get; set; }

    // Molecular weight
    public double? MolecularWeight { get; set; }

    public decimal Temperature { get; set; }
}
