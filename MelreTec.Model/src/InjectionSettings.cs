/*
 * Stores needle, barrel and injection-rate settings, with defaults set on the fields, plus result
 * and note texts kept as strings. ViscosityToForceFactor derives a multiplier from the numeric
 * settings on each read. CloneForSnapshot copies the whole object for a snapshot.
 */
using System;

namespace MelreTec.Model;

public class InjectionSettings
{
    private double _needleLength = 12.7;        //mm
    private double _needleID = 0.241;           //mm x2.7
    private double _injectionRate = 0.3;        //mm/min
    private double _barrelID = 6.35;            //mm
    private double _loadedVolume = 1.0;         //ml   
    private double _tolerance = 0.03;           //mm
    /// <summary>
    /// Unlike the other numeric fields it has no initializer, so it starts at 0.
    /// </summary>
    private double _injectionShearRate;

    internal InjectionSettings CloneForSnapshot()
    {
        // Every field is a double or a string, so a memberwise copy shares no changeable state
        // with the source.
        return (InjectionSettings)MemberwiseClone();
    }

    public double NeedleLength       //mm
    {
        get
        {
            return _needleLength;
        }
        set
        {
            _needleLength = value;
        }
    }
    public double NeedleID           //mm
    {
        get
        {
            return _needleID;
        }
        set
        {
            _needleID = value;
        }
    }

    public double BarrelID           //mm
    {
        get
        {
            return _barrelID;
        }
        set
        {
            _barrelID = value;
        }
    }
    public double InjectionRate      //mm/min
    {
        get
        {
            return _injectionRate;
        }
        set
        {
            _injectionRate = value;
        }
    }
    public double InjectionShearRate //1/min
    {
        get
        {
            return _injectionShearRate;
        }
        set
        {
            _injectionShearRate = value;
        }
    }
    public double LoadedVolume       //ml
    {
        get
        {
            return _loadedVolume;
        }
        set
        {
            _loadedVolume = value;
        }
    }
    public string NewtonianInjectionForce { get; set; }
    public string NonNewtonianInjectionForce { get; set; }
    public string PlateauViscosity { get; set; }
    public string SampleBehavior { get; set; }
    public string OnSetShearRate { get; set; }
    public string PowerLawIndex { get; set; }
    public string Offset { get; set; }
    public string ClusterSize { get; set; }
    public string InjectionTime { get; set; }
    public string Notes { get; set; }
    public double Tolerance                                     //mm
    {
        get
        {
            return _tolerance;
        }
        set
        {
            _tolerance = value;
        }
    }

    public double ViscosityToForceFactor
    {
        get
        {
            // Recomputed on each read. It is proportional to NeedleLength, InjectionRate and the
            // square of half BarrelID, and inversely proportional to the fourth power of half
            // NeedleID. With the defaults: 1.3333e-10 × 12.7 × 60000 × 0.3 × 3.175² / 0.1205⁴ ≈
            // 1.457.
            return (0.13333333333333333 / (Math.Pow(1000, 3))) * NeedleLength * (60000) * InjectionRate * Math.Pow(BarrelID / 2, 2) / Math.Pow(NeedleID / 2, 4);
        }
    }
}
