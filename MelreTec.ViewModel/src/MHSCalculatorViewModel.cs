/*
 * Converts intrinsic-viscosity values into molecular weights by inverting [η] = K·M^a, so each
 * output is ([η]/K)^(1/a), with K and a entered as text in Constant and AValue. The constructor
 * fills one of two sets of three input values depending on the single-point flag, records them for
 * the reset commands, and then calculates. Any change to Constant, AValue or an input value runs
 * UpdateCalculations again, which writes the matching MHSVal properties, so the outputs follow
 * every edit. The copy commands put a rounded output on the clipboard.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using Caliburn.Micro;
using MelreTec.Model;
using MelreTec.Services;

namespace MelreTec.ViewModel
{
    public class MHSCalculatorViewModel : PropertyChangedBase
    {
        /// <summary>
        /// Chooses which three inputs and outputs are active: Billmeyer, Solomon and DebChatterjee
        /// when true; Huggins, Kraemer and Martin when false.
        /// </summary>
        private bool _isSinglePoint;
        private double _intrinsicViscosityHuggins;
        private double _intrinsicViscosityKraemer;
        private double _intrinsicViscosityMartin;
        private double _intrinsicViscosityBillmeyer;
        private double _intrinsicViscositySolomon;
        private double _intrinsicViscosityDebChatterjee;

        /// <summary>
        /// Values loaded by the constructor and restored by the Reset commands; the set for the
        /// mode that was not loaded stays at 0.
        /// </summary>
        private double _initialHuggins, _initialKraemer, _initialMartin,
               _initialBillmeyer, _initialSolomon, _initialDebChatterjee;

        private double _MHSValHuggins;
        private double _MHSValKraemer;
        private double _MHSValMartin;
        private double _MHSValBillmeyer;
        private double _MHSValSolomon;
        private double _MHSValDebChatterjee;

        public bool IsSinglePoint
        {
            get => _isSinglePoint;
            set
            {
                _isSinglePoint = value;
                NotifyOfPropertyChange(nameof(IsSinglePoint));
                // IsMultiPoint has no setter of its own, so its change is raised here to keep
                // bindings on it current.
                NotifyOfPropertyChange(nameof(IsMultiPoint));
            }
        }

        public bool IsMultiPoint => !IsSinglePoint;

        /// <summary>
        /// With both defaults at 1, each output equals its intrinsic viscosity, e.g. an input of
        /// 75.4 gives 75.4.
        /// </summary>
        private const string DefaultConstant = "1";
        private const string DefaultAValue = "1";

        private string _constant = DefaultConstant;
        private string _aValue = DefaultAValue;

        public string Constant
        {
            get => _constant;
            set
            {
                // Equal text skips both the notification and the recalculation. The text is stored
                // as typed and parsed only in UpdateCalculations, so unparsable text is kept in
                // the box and makes every output 0.
                if (_constant != value)
                {
                    _constant = value;
                    NotifyOfPropertyChange(nameof(Constant));
                    UpdateCalculations();
                }
            }
        }

        public string AValue
        {
            get => _aValue;
            set
            {
                if (_aValue != value)
                {
                    _aValue = value;
                    NotifyOfPropertyChange(nameof(AValue));
                    UpdateCalculations();
                }
            }
        }

        public double IntrinsicViscHuggins
        {
            get => _intrinsicViscosityHuggins;
            set
            {
                // All six input properties follow this pattern: only a changed value notifies and
                // recalculates, so assigning the value already held does nothing.
                if (_intrinsicViscosityHuggins != value)
                {
                    _intrinsicViscosityHuggins = value;
                    NotifyOfPropertyChange(nameof(IntrinsicViscHuggins));
                    UpdateCalculations();
                }
            }
        }

        public double IntrinsicViscKraemer
        {
            get => _intrinsicViscosityKraemer;
            set
            {
                if (_intrinsicViscosityKraemer != value)
                {
                    _intrinsicViscosityKraemer = value;
                    NotifyOfPropertyChange(nameof(IntrinsicViscKraemer));
                    UpdateCalculations();
                }
            }
        }

        public double IntrinsicViscMartin
        {
            get => _intrinsicViscosityMartin;
            set
            {
                if (_intrinsicViscosityMartin != value)
                {
                    _intrinsicViscosityMartin = value;
                    NotifyOfPropertyChange(nameof(IntrinsicViscMartin));
                    UpdateCalculations();
                }
            }
        }

        public double IntrinsicViscBillmeyer
        {
            get => _intrinsicViscosityBillmeyer;
            set
            {
                if (_intrinsicViscosityBillmeyer != value)
                {
                    _intrinsicViscosityBillmeyer = value;
                    NotifyOfPropertyChange(nameof(IntrinsicViscBillmeyer));
                    UpdateCalculations();
                }
            }
        }

        public double IntrinsicViscSolomon
        {
            get => _intrinsicViscositySolomon;
            set
            {
                if (_intrinsicViscositySolomon != value)
                {
                    _intrinsicViscositySolomon = value;
                    NotifyOfPropertyChange(nameof(IntrinsicViscSolomon));
                    UpdateCalculations();
                }
            }
        }

        public double IntrinsicViscDebChatterjee
        {
            get => _intrinsicViscosityDebChatterjee;
            set
            {
                if (_intrinsicViscosityDebChatterjee != value)
                {
                    _intrinsicViscosityDebChatterjee = value;
                    NotifyOfPropertyChange(nameof(IntrinsicViscDebChatterjee));
                    UpdateCalculations();
                }
            }
        }

        public double MHSValHuggins
        {
            get => _MHSValHuggins;
            set
            {
                // UpdateCalculations writes the outputs on every run, and each write raises a
                // change notification even when the value is unchanged.
                _MHSValHuggins = value;
                NotifyOfPropertyChange(nameof(MHSValHuggins));
            }
        }

        public double MHSValKraemer
        {
            get => _MHSValKraemer;
            set
            {
                _MHSValKraemer = value;
                NotifyOfPropertyChange(nameof(MHSValKraemer));
            }
        }

        public double MHSValBillmeyer
        {
            get => _MHSValBillmeyer;
            set
            {
                _MHSValBillmeyer = value;
                NotifyOfPropertyChange(nameof(MHSValBillmeyer));
            }
        }

        public double MHSValMartin
        {
            get => _MHSValMartin;
            set
            {
                _MHSValMartin = value;
                NotifyOfPropertyChange(nameof(MHSValMartin));
            }
        }

        public double MHSValSolomon
        {
            get => _MHSValSolomon;
            set
            {
                _MHSValSolomon = value;
                NotifyOfPropertyChange(nameof(MHSValSolomon));
            }
        }

        public double MHSValDebChatterjee
        {
            get => _MHSValDebChatterjee;
            set
            {
                _MHSValDebChatterjee = value;
                NotifyOfPropertyChange(nameof(MHSValDebChatterjee));
            }
        }

        public MHSCalculatorViewModel(IntrinsicViscosityResults results, bool isSinglePoint = false)
        {
            // Set before the inputs so that the recalculations fired by the input setters below
            // already use the right mode.
            IsSinglePoint = isSinglePoint;
            if (results != null)
            {
                if (isSinglePoint)
                {
                    // Results arrive as decimal and are cast to double; each setter recalculates
                    // only when the value differs from the default 0.
                    IntrinsicViscBillmeyer = (double)results.BillmeyerIV;
                    IntrinsicViscSolomon = (double)results.SolomonIV;
                    IntrinsicViscDebChatterjee = (double)results.DebChatterjeeIV;

                    _initialBillmeyer = IntrinsicViscBillmeyer;
                    _initialSolomon = IntrinsicViscSolomon;
                    _initialDebChatterjee = IntrinsicViscDebChatterjee;
                }
                else
                {
                    IntrinsicViscHuggins = (double)results.HugginsIV;
                    IntrinsicViscKraemer = (double)results.KraemerIV;
                    IntrinsicViscMartin = (double)results.MartinIV;

                    _initialHuggins = IntrinsicViscHuggins;
                    _initialKraemer = IntrinsicViscKraemer;
                    _initialMartin = IntrinsicViscMartin;
                }
            }

            // Runs unconditionally, so the outputs reflect the final inputs even when no input
            // setter fired, e.g. when results is null.
            UpdateCalculations();
        }

        // Copy Methods

        public ICommand CopyClickedH => CommandCache.GetOrCreate(this, nameof(CopyClickedH), 
            _ => CopyHugginsVal());

        public void CopyHugginsVal()
        {
            CopyValue(MHSValHuggins);
        }

        public ICommand CopyClickedK => CommandCache.GetOrCreate(this, nameof(CopyClickedK), 
            _ => CopyKraemerVal());

        public void CopyKraemerVal()
        {
            CopyValue(MHSValKraemer);
        }

        public ICommand CopyClickedBillmeyer => CommandCache.GetOrCreate(this, nameof(CopyClickedBillmeyer), 
            _ => CopyValue(MHSValBillmeyer));

        public ICommand CopyClickedMartin => CommandCache.GetOrCreate(this, nameof(CopyClickedMartin), 
            _ => CopyValue(MHSValMartin));

        public ICommand CopyClickedSolomon => CommandCache.GetOrCreate(this, nameof(CopyClickedSolomon), 
            _ => CopyValue(MHSValSolomon));

        public ICommand CopyClickedDebChatterjee => CommandCache.GetOrCreate(this, nameof(CopyClickedDebChatterjee), 
            _ => CopyValue(MHSValDebChatterjee));

        /// <summary>
        /// F0 rounds to a whole number in the current culture, e.g. 14212900.4 is copied as
        /// 14212900. Clipboard.SetText throws ExternalException when the clipboard cannot be
        /// opened; that case shows a warning dialog instead of leaving the command handler.
        /// </summary>
        private static void CopyValue(double value) 
        {
            try
            {
                Clipboard.SetText(value.ToString("F0")); 
            }
            catch (ExternalException)
            {
                new DialogService().ShowWarning("Copy error", "Could not copy to the clipboard. Please try again.");
            }
        }

        // Reset to Load Methods

        public ICommand ResetConstantCommand => CommandCache.GetOrCreate(this, nameof(ResetConstantCommand), 
            _ => Constant = DefaultConstant);

        /// <summary>
        /// Both reset commands go through the property setters, so the outputs recalculate unless
        /// the text already equals "1".
        /// </summary>
        public ICommand ResetAValueCommand => CommandCache.GetOrCreate(this, nameof(ResetAValueCommand), 
            _ => AValue = DefaultAValue);

        public ICommand ResetHugginsCommand => CommandCache.GetOrCreate(this, nameof(ResetHugginsCommand),
            _ => ResetHuggins());

        public ICommand ResetKraemerCommand => CommandCache.GetOrCreate(this, nameof(ResetKraemerCommand),
            _ => ResetKraemer());

        public ICommand ResetBillmeyerCommand => CommandCache.GetOrCreate(this, nameof(ResetBillmeyerCommand),
            _ => ResetBillmeyer());

        public ICommand ResetMartinCommand => CommandCache.GetOrCreate(this, nameof(ResetMartinCommand),
            _ => ResetMartin());

        public ICommand ResetSolomonCommand => CommandCache.GetOrCreate(this, nameof(ResetSolomonCommand),
            _ => ResetSolomon());

        public ICommand ResetDebChatterjeeCommand => CommandCache.GetOrCreate(this, nameof(ResetDebChatterjeeCommand),
            _ => ResetDebChatterjee());

        /// <summary>
        /// Each reset writes the value captured in the constructor through its setter, so the
        /// output recalculates; for the mode that was not loaded this value is 0, which yields an
        /// output of 0.
        /// </summary>
        private void ResetHuggins() => IntrinsicViscHuggins = _initialHuggins;
        private void ResetKraemer() => IntrinsicViscKraemer = _initialKraemer;
        private void ResetBillmeyer() => IntrinsicViscBillmeyer = _initialBillmeyer;
        private void ResetMartin() => IntrinsicViscMartin = _initialMartin;
        private void ResetSolomon() => IntrinsicViscSolomon = _initialSolomon;
        private void ResetDebChatterjee() => IntrinsicViscDebChatterjee = _initialDebChatterjee;

        // Calculate

        public void UpdateCalculations()
        {
            // Parse user inputs safely
            if (!double.TryParse(Constant, out var k) || k <= 0 ||
                !double.TryParse(AValue, out var a) || a == 0.0)
            {
                // If parse fails or inputs invalid, reset to something safe
                MHSValHuggins = 0;
                MHSValKraemer = 0;
                MHSValMartin = 0;
                MHSValBillmeyer = 0;
                MHSValSolomon = 0;
                MHSValDebChatterjee = 0;
                return;
            }

            // Reaching here requires Constant to parse as a positive number and AValue as any
            // nonzero number, negatives included; double.TryParse uses the current culture, so
            // whether a decimal comma or point is accepted depends on regional settings. Only the
            // active mode's three outputs are written, and the other three keep their previous
            // values, whereas invalid input above zeroes all six.
            if (IsSinglePoint)
            {
                MHSValBillmeyer = CalculateMhsMolecularWeight(IntrinsicViscBillmeyer, k, a);
                MHSValSolomon = CalculateMhsMolecularWeight(IntrinsicViscSolomon, k, a);
                MHSValDebChatterjee = CalculateMhsMolecularWeight(IntrinsicViscDebChatterjee, k, a);
            }
            else
            {
                // Worked example with K = 0.02 and a = 0.5: 75.4 / 0.02 = 3770, raised to 1 / 0.5
                // = 2 gives 14,212,900.
                MHSValHuggins = CalculateMhsMolecularWeight(IntrinsicViscHuggins, k, a);
                MHSValKraemer = CalculateMhsMolecularWeight(IntrinsicViscKraemer, k, a);
                MHSValMartin = CalculateMhsMolecularWeight(IntrinsicViscMartin, k, a);
            }
        }
        /// <summary>
        /// Returns 0 instead of NaN or infinity whenever no usable result exists: a nonpositive
        /// viscosity or constant, a zero exponent, or an overflow in either step.
        /// </summary>
        private static double CalculateMhsMolecularWeight(double intrinsicViscosity, double constantValue, double aValue)
        {
            if (intrinsicViscosity <= 0 || constantValue <= 0 || aValue == 0.0)
                return 0;

            double baseValue = intrinsicViscosity / constantValue;
            // A positive viscosity divided by a very small constant can overflow to infinity, e.g.
            // 1e300 / 1e-300.
            if (baseValue <= 0 || double.IsNaN(baseValue) || double.IsInfinity(baseValue))
                return 0;

            // A small exponent can also overflow: a = 0.01 turns 3770 into 3770^100, which is
            // beyond double range and so returns 0.
            double result = Math.Pow(baseValue, 1.0 / aValue);
            if (double.IsNaN(result) || double.IsInfinity(result))
                return 0;

            return result;
        }
    }
}
