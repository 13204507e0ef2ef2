/*
 * EventArgs subclass carrying solvent and media viscosities, a molecular weight, and the
 * UseMolecularWeight flag.
 */
using System;
    
namespace MelreTec.Events
{
    public class IntrinsicPlotConfigurationEvent : EventArgs
    {
        public double SolventViscosity { get; set; }
        public double MediaViscosity { get; set; }
        public double MolecularWeight { get; set; }
        public bool UseMolecularWeight { get; set; }
    }
}
