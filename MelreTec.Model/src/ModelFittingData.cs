/*
 * Holds the state of one curve-fit setup and raises Caliburn.Micro change notifications for it:
 * the selected model, its descriptive texts and axis labels, up to five parameter values with
 * fixed flags, solver settings and the fit outcome. Setting ModelType calls UpdateModelInfo, which
 * rewrites the names, visibilities, axis types and additional-output label for that model, so
 * those values are reset whenever the model changes. Static curve functions evaluate each model,
 * with overloads that substitute held parameters from an initial-value array. Extrapolate
 * evaluates the current model with ParamValues. CloneForSnapshot produces a copy whose arrays and
 * Field are independent of the source.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Caliburn.Micro;

namespace MelreTec.Model
{
    /// <summary>
    /// Parameter slots are index-aligned across ParamVisibilities, ParamNames, ParamValues and
    /// ParamFixed: slot i of each describes the same model parameter, in the order the curve
    /// functions take their arguments.
    /// </summary>
    public class ModelFittingData : PropertyChangedBase
    {
        #region Constants

        /// <summary>
        /// Fixes the length of every parameter array. The initializers in UpdateModelInfo list
        /// exactly this many elements, and C# rejects a sized initializer whose element count
        /// differs, so changing this value means editing each of them.
        /// </summary>
        private const int MAX_NUM_PARAMETERS = 5;

        #endregion

        #region Private Variables

        private bool _isEnabled;
        private bool _allowIntrinsicSeries;
        private ModelFitType _modelType;
        private ModelFitType[] _availableModels;
        private string _xDataType;
        private string _yDataType;
        private string _preferredAxesText;
        private bool _useXRange;
        private double _fitXMin;
        private double _fitXMax;


        private string _modelFunctionName;
        private string _modelFunctionDescription;
        private string _modelParameterDescription;
        private string _modelImageSource;

        /// <summary>
        /// Only the slots a model uses are true; trailing unused slots stay false.
        /// </summary>
        private bool[] _paramVisibilities;
        private string[] _paramNames;
        private double[] _paramValues;
        /// <summary>
        /// Same shape as the fixedArray argument the curve overloads take: a true entry marks that
        /// slot as held.
        /// </summary>
        private bool[] _paramFixed;
        private double _tolerance;
        private int _iterations;
        private double _rSquared;

        /// <summary>
        /// Extra labelled result; only the Ross Minton case in UpdateModelInfo makes it visible,
        /// under the name k/v.
        /// </summary>
        private Field _additionalOutput;

        /// <summary>
        /// Also drives ConvergenceColor; only the exact texts Converged and Not Converged produce a
        /// color.
        /// </summary>
        private string _convergenceString;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes the ModelFittingData class with default values
        /// </summary>
        public ModelFittingData()
        {
            // The ModelType setter below assigns IsEnabled again, deriving it from the model.
            IsEnabled = false;
            // Values and fixed flags start as five zeros and five false entries. UpdateModelInfo
            // never replaces these two arrays, so values survive model changes.
            ParamValues = new double[MAX_NUM_PARAMETERS];
            ParamFixed = new bool[MAX_NUM_PARAMETERS];
            // Must come before the ModelType assignment. The ModelType setter calls
            // UpdateModelInfo, which writes AdditionalOutput.Name and Visibility and would
            // otherwise dereference a null field.
            AdditionalOutput = new Field();
            Tolerance = 1E-7;
            Iterations = 10000;
            RSquared = 0;
            // N/A matches neither convergence text, so ConvergenceColor starts as null.
            ConvergenceString = "N/A";
            ModelType = ModelFitType.None;
            // A one-element array whose single entry is the enum's default value.
            AvailableModels = new ModelFitType[1];
            // These empty values overwrite what the ModelType setter just produced. The closing
            // UpdateModelInfo call re-derives every model-dependent field, so the object ends up
            // consistent with ModelType.
            XDataType = string.Empty;
            YDataType = string.Empty;
            UseXRange = false;
            FitXMin = 0;
            FitXMax = 0;
            UpdateModelInfo();
        }

        /// <summary>
        /// Copy constructor.  Copies all value-type fields and strings, and
        /// clones the arrays and the additional output field, so the resulting
        /// object shares no mutable state with the source.
        /// </summary>
        private ModelFittingData(ModelFittingData source)
        {
            // Fields are written directly rather than through the properties. No change
            // notifications fire during the copy, and UpdateModelInfo is not re-run, so names and
            // texts set on the source after a model change are kept.
            _isEnabled = source._isEnabled;
            _allowIntrinsicSeries = source._allowIntrinsicSeries;
            _modelType = source._modelType;
            // The null-conditional Clone keeps a null array null instead of throwing. Clone makes
            // a new array, so later element writes on either object do not show through to the
            // other.
            _availableModels = (ModelFitType[])source._availableModels?.Clone();
            _xDataType = source._xDataType;
            _yDataType = source._yDataType;
            _preferredAxesText = source._preferredAxesText;
            _useXRange = source._useXRange;
            _fitXMin = source._fitXMin;
            _fitXMax = source._fitXMax;
            // Strings are immutable, so sharing the references is enough.
            _modelFunctionName = source._modelFunctionName;
            _modelFunctionDescription = source._modelFunctionDescription;
            _modelParameterDescription = source._modelParameterDescription;
            _modelImageSource = source._modelImageSource;
            _paramVisibilities = (bool[])source._paramVisibilities?.Clone();
            _paramNames = (string[])source._paramNames?.Clone();
            _paramValues = (double[])source._paramValues?.Clone();
            _paramFixed = (bool[])source._paramFixed?.Clone();
            _tolerance = source._tolerance;
            _iterations = source._iterations;
            _rSquared = source._rSquared;
            // The nested Field is duplicated as well, so edits to the snapshot's additional output
            // do not reach the source.
            _additionalOutput = source._additionalOutput?.CloneForSnapshot();
            _convergenceString = source._convergenceString;
            // Carries over whether the source raises change notifications.
            IsNotifying = source.IsNotifying;
        }

        /// <summary>
        /// Creates a snapshot copy of this instance.
        /// </summary>
        internal ModelFittingData CloneForSnapshot()
        {
            return new ModelFittingData(this);
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// IsEnabled
        /// </summary>
        public bool IsEnabled
        {
            get { return _isEnabled; }
            set
            {
                // The ModelType setter also writes this, so a manual value lasts only until the
                // model changes.
                _isEnabled = value;
                NotifyOfPropertyChange("IsEnabled");
            }
        }

        /// <summary>
        /// Allow Intrinsic Series creation
        /// </summary>
        public bool AllowIntrinsicSeries
        {
            get { return _allowIntrinsicSeries; }
            set
            {
                _allowIntrinsicSeries = value;
                NotifyOfPropertyChange("AllowIntrinsicSeries");
            }
        }

        /// <summary>
        /// Model Fit Type
        /// </summary>
        public ModelFitType ModelType
        {
            get { return _modelType; }
            set {
                _modelType = value;
                // Any model other than None turns IsEnabled on.
                IsEnabled = (ModelType != ModelFitType.None);
                NotifyOfPropertyChange("ModelType");
                // IsNoneType and IsNotNoneType are computed from ModelType and have no setters.
                // Their notifications must be raised here, or listeners would keep stale values.
                NotifyOfPropertyChange("IsNoneType");
                NotifyOfPropertyChange("IsNotNoneType");

                // Rewrites names, texts, axis types, visibilities and the additional-output label
                // for the new model; ParamValues and ParamFixed are left as they were. Example:
                // switching from Cross to PowerLaw keeps the values in slots 2 and 3 but hides
                // them.
                UpdateModelInfo();
            }
        }

        /// <summary>
        /// Array of available model types for the select model window
        /// </summary>
        public ModelFitType[] AvailableModels
        {
            get { return _availableModels; }
            set
            {
                _availableModels = value;
                NotifyOfPropertyChange("AvailableModels");
            }
        }

        /// <summary>
        /// X-Axis Data Type for Curve Fitting and Graphing
        /// </summary>
        public string XDataType
        {
            // UpdateModelInfo overwrites this on every model change, as it does YDataType and
            // PreferredAxesText.
            get { return _xDataType; }
            set
            {
                _xDataType = value;  
                NotifyOfPropertyChange("XDataType");
            }
        }

        /// <summary>
        /// Y-Axis Data Type for Curve Fitting and Graphing
        /// </summary>
        public string YDataType
        {
            get { return _yDataType; }
            set
            {
                _yDataType = value;
                NotifyOfPropertyChange("YDataType");
            }
        }

        /// <summary>
        /// Allowed data for graphing
        /// </summary>
        public string PreferredAxesText
        {
            get { return _preferredAxesText; }
            set
            {
                _preferredAxesText = value;
                NotifyOfPropertyChange("PreferredAxesText");
            }
        }

        /// <summary>
        /// Apply curve fit only to user defined X-Range
        /// </summary>
        public bool UseXRange
        {
            get { return _useXRange; }
            set
            {
                _useXRange = value;
                NotifyOfPropertyChange("UseXRange");
            }
        }

        /// <summary>
        /// Minimum value of X-Range
        /// </summary>
        public double FitXMin
        {
            get { return _fitXMin; }
            set
            {
                _fitXMin = value;
                NotifyOfPropertyChange("FitXMin");
            }
        }

        /// <summary>
        /// Maximim value of X-Range
        /// </summary>
        public double FitXMax
        {
            get { return _fitXMax; }
            set
            {
                _fitXMax = value;
                NotifyOfPropertyChange("FitXMax");
            }
        }

        /// <summary>
        /// Is Not None Type
        /// </summary>
        public bool IsNotNoneType
        {
            get
            {
                return (ModelType != ModelFitType.None);
            }
        }

        /// <summary>
        /// Is None Type
        /// </summary>
        public bool IsNoneType
        {
            get
            {
                return (ModelType == ModelFitType.None);
            }
        }

        /// <summary>
        /// Filepath of image representing the selected curve fit model
        /// </summary>
        public string ModelImageSource
        {
            get { return _modelImageSource; }
            set
            {
                _modelImageSource = value;
                NotifyOfPropertyChange("ModelImageSource");
            }
        }

        /// <summary>
        /// Model Function Name 
        /// </summary>
        public string ModelFunctionName
        {
            get { return _modelFunctionName; }
            set
            {
                _modelFunctionName = value;
                NotifyOfPropertyChange("ModelFunctionName");
            }
        }

        /// <summary>
        /// Model Function Description
        /// </summary>
        public string ModelFunctionDescription
        {
            get { return _modelFunctionDescription; }
            set
            {
                _modelFunctionDescription = value;
                NotifyOfPropertyChange("ModelFunctionDescription");
            }
        }

        /// <summary>
        /// Model Parameter Description with format: psPARAMNAME Variable Description
        /// </summary>
        public string ModelParameterDescription
        {
            get { return _modelParameterDescription; }
            set
            {
                _modelParameterDescription = value;
                NotifyOfPropertyChange("ModelParameterDescription");
            }
        }

        /// <summary>
        /// Visibilities of the parameters
        /// </summary>
        public bool[] ParamVisibilities
        {
            get { return _paramVisibilities; }
            set
            {
                _paramVisibilities = value;
                NotifyOfPropertyChange("ParamVisibilities");
            }
        }

        /// <summary>
        /// Parameter names
        /// </summary>
        public string[] ParamNames
        {
            get { return _paramNames;}
            set { _paramNames = value;  NotifyOfPropertyChange("ParamNames"); }
        }

        /// <summary>
        /// Parameter values
        /// </summary>
        public double[] ParamValues
        {
            get { return _paramValues; }
            set { _paramValues = value;  NotifyOfPropertyChange("ParamValues"); }
        }

        /// <summary>
        /// Parameter fixed flags
        /// </summary>
        public bool[] ParamFixed
        {
            get { return _paramFixed; }
            set { _paramFixed = value;  NotifyOfPropertyChange("ParamFixed"); }
        }

        /// <summary>
        /// Curve fitting tolerance
        /// </summary>
        public double Tolerance
        {
            get { return _tolerance; }
            set { _tolerance = value;  NotifyOfPropertyChange("Tolerance"); }
        }

        /// <summary>
        /// Curve fitting iterations
        /// </summary>
        public int Iterations
        {
            get { return _iterations; }
            set { _iterations = value;  NotifyOfPropertyChange("Iterations"); }
        }

        /// <summary>
        /// R-Squared
        /// </summary>
        public double RSquared
        {
            get { return _rSquared; }
            set { _rSquared = value;  NotifyOfPropertyChange("RSquared"); }
        }

        /// <summary>
        /// Additional ouptut parameters
        /// </summary>
        public Field AdditionalOutput
        {
            get { return _additionalOutput; }
            set { _additionalOutput = value;  NotifyOfPropertyChange("AdditionalOutput"); }
        }

        /// <summary>
        /// Color of the Convergence Bullet
        /// </summary>
        public SolidColorBrush ConvergenceColor
        {
            get
            {
                // Exact, case-sensitive comparison, and a new brush is built on every read. Any
                // other text, including the initial N/A, yields null.
                if (ConvergenceString == "Not Converged") return new SolidColorBrush(Colors.Red);
                else if (ConvergenceString == "Converged") return new SolidColorBrush(Colors.LimeGreen);
                else return null;
            }
        }

        /// <summary>
        /// Convergence String
        /// </summary>
        public string ConvergenceString
        {
            get
            {
                return _convergenceString;
            }
            set
            {
                _convergenceString = value;
                NotifyOfPropertyChange("ConvergenceString");
                // ConvergenceColor is computed from this string and has no setter, so its change
                // is announced here.
                NotifyOfPropertyChange("ConvergenceColor");
            }
        }

        #endregion

        #region Nested Class - Additional Output Field

        /// <summary>
        /// One named numeric output with its own visibility, each property notifying on its own.
        /// UpdateModelInfo changes this instance in place rather than replacing it, so the
        /// AdditionalOutput reference stays the same and no AdditionalOutput notification is raised
        /// on model changes.
        /// </summary>
        public class Field : PropertyChangedBase
        {

            private string _name;
            public string Name
            {
                get { return _name; }
                set
                {
                    _name = value;
                    NotifyOfPropertyChange("Name");
                }
            }


            private double _value;
            public double Value
            {
                get { return _value;}
                set
                {
                    _value = value;
                    NotifyOfPropertyChange("Value");
                }
            }


            private Visibility _visibility;
            public Visibility Visibility
            {
                get {  return _visibility;}
                set
                {
                    _visibility = value;
                    NotifyOfPropertyChange("Visibility");
                }
            }

            /// <summary>
            /// Defaults to an empty name, zero value and collapsed visibility.
            /// </summary>
            public Field()
            {
                Name = "";
                Value = 0;
                Visibility = Visibility.Collapsed;
            } 

            public Field(string name, double value, bool visible)
            {
                Name = name;
                Value = value;
                // False maps to Collapsed, which takes no layout space, rather than Hidden.
                Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            }

            /// <summary>
            /// Shallow copy constructor
            /// </summary>
            private Field(Field source)
            {
                // Writes the backing fields directly, so copying raises no notifications.
                _name = source._name;
                _value = source._value;
                _visibility = source._visibility;
                IsNotifying = source.IsNotifying;
            }

            /// <summary>
            /// Creates a snapshot clone of this field node.
            /// </summary>
            internal Field CloneForSnapshot()
            {
                return new Field(this);
            }
        }

        #endregion

        #region Curve Fitting

        /// <summary>
        /// For each slot whose fixedArray entry is true, the value passed in is discarded and the
        /// matching initalValues entry is used instead, so that parameter cannot move. Both arrays
        /// need at least two entries. Example: fixedArray {false, true}, initalValues {0, 30}, b =
        /// 45: the curve is evaluated with b = 30.
        /// </summary>
        public static double ArrheniusCurve(double a, double b, double x, bool[] fixedArray, double[] initalValues)
        {
            // Use current or initial values depending on whether value is being held fixed
            if (fixedArray[0]) a = initalValues[0];
            if (fixedArray[1]) b = initalValues[1];

            return ArrheniusCurve(a, b, x);
        }

        /// <summary>
        /// Evaluates a·exp(b / (R·T)). Here x is a temperature in °C shifted to kelvin by adding
        /// 273.15, and 8.314e-3 is the gas constant in kJ/(mol·K), so b is in kJ/mol. A larger b
        /// raises the value at every temperature, and more strongly at low temperature. With b = 0
        /// the result is a at every x.
        /// </summary>
        public static double ArrheniusCurve(double a, double b, double x)
        {
            return a * Math.Exp(b / (8.314e-3 * (x + 273.15)));
        }

        /// <summary>
        /// Plain second-degree polynomial; with a = 0 it reduces to the line b·x + c. Example: a =
        /// 1, b = 2, c = 3, x = 2 gives 4 + 4 + 3 = 11.
        /// </summary>
        public static double QuadraticCurve(double a, double b, double c, double x)
        {
            return a * x * x + b * x + c;
        }

        /// <summary>
        /// Same held-parameter substitution as the Arrhenius overload, over three slots; both
        /// arrays need at least three entries.
        /// </summary>
        public static double QuadraticCurve(double a, double b, double c, double x, bool[] fixedArray, double[] initalValues)
        {
            // Use current or initial values depending on whether value is being held fixed
            if (fixedArray[0]) a = initalValues[0];
            if (fixedArray[1]) b = initalValues[1];
            if (fixedArray[2]) c = initalValues[2];

            return QuadraticCurve(a, b, c, x);
        }

        /// <summary>
        /// Computes mv·exp(iv·x / (1 − f·x)). At x = 0 it returns mv, and the exponent grows
        /// without bound as x approaches 1/f from below. Example: mv = 1, iv = 0.01, f = 0.001, x =
        /// 100: the exponent is 1 / 0.9 ≈ 1.111, so the result is about 3.04.
        /// </summary>
        public static double RossMintonModelCurve(double mv, double iv, double f, double x)
        {
            return mv * Math.Exp( (iv * x) / (1 - (f * x)) );
        }

        /// <summary>
        /// Held slots 0 to 2 take their initalValues entries; both arrays need at least three
        /// entries.
        /// </summary>
        public static double RossMintonModelCurve(double mv, double iv, double f, double x, bool[] fixedArray, double[] initalValues)
        {
            // Use current or initial values depending on whether value is being held fixed
            if (fixedArray[0]) mv = initalValues[0];
            if (fixedArray[1]) iv = initalValues[1];
            if (fixedArray[2]) f = initalValues[2];

            return RossMintonModelCurve(mv, iv, f, x);
        }

        /// <summary>
        /// Evaluates d + (a − d) / (1 + (x·c)^b). At x = 0 with positive b the power is 0, so the
        /// result is a; as x·c grows with positive b, the result approaches d. Example: a = 100, b
        /// = 1, c = 0.1, d = 1, x = 10: the power is 1, so 1 + 99 / 2 = 50.5. A negative x·c with
        /// non-integer b makes Math.Pow return NaN.
        /// </summary>
        public static double FourParameterLogisticCurve(double a, double b, double c, double d, double x)
        {
            return d + ((a - d) / (1 + Math.Pow(x * c, b)));
        }

        /// <summary>
        /// Four held slots; both arrays need at least four entries.
        /// </summary>
        public static double FourParameterLogisticCurve(double a, double b, double c, double d, double x, bool[] fixedArray, double[] initalValues)
        {
            // Use current or initial values depending on whether value is being held fixed
            if (fixedArray[0]) a = initalValues[0];
            if (fixedArray[1]) b = initalValues[1];
            if (fixedArray[2]) c = initalValues[2];
            if (fixedArray[3]) d = initalValues[3];

            return FourParameterLogisticCurve(a, b, c, d, x);
        }

        /// <summary>
        /// Raises the four-parameter denominator to the power g; with g = 1 it matches
        /// FourParameterLogisticCurve on the first four arguments. Example: a = 100, b = 1, c =
        /// 0.1, d = 1, g = 2, x = 10: 1 + 99 / 2² = 25.75.
        /// </summary>
        public static double FiveParameterLogisticCurve(double a, double b, double c, double d, double g, double x)
        {
            return d + (a - d) / Math.Pow(1 + Math.Pow(x * c, b), g);
        }

        /// <summary>
        /// All five slots can be held; both arrays need at least five entries.
        /// </summary>
        public static double FiveParameterLogisticCurve(double a, double b, double c, double d, double g, double x, bool[] fixedArray, double[] initalValues)
        {
            // Use current or initial values depending on whether value is being held fixed
            if (fixedArray[0]) a = initalValues[0];
            if (fixedArray[1]) b = initalValues[1];
            if (fixedArray[2]) c = initalValues[2];
            if (fixedArray[3]) d = initalValues[3];
            if (fixedArray[4]) g = initalValues[4];

            return FiveParameterLogisticCurve(a, b, c, d, g, x);
        }

        /// <summary>
        /// Computes k·x^(n−1), the viscosity form of the power law. Example: k = 2, n = 0.5, x = 4
        /// gives 2·4^(−0.5) = 1. With n = 1 the result is k at every positive x.
        /// </summary>
        public static double PowerLawViscosityCurve(double k, double n, double x)
        {
            // Power laws are undefined at zero shear rate
            if (x <= 0.0) return double.NaN;

            return k * Math.Pow(x, n - 1);
        }

        /// <summary>
        /// Two held slots; both arrays need at least two entries.
        /// </summary>
        public static double PowerLawViscosityCurve(double k, double n, double x, bool[] fixedArray, double[] initalValues)
        {
            // Use current or initial values depending on whether value is being held fixed
            if (fixedArray[0]) k = initalValues[0];
            if (fixedArray[1]) n = initalValues[1];

            return PowerLawViscosityCurve(k, n, x);
        }

        /// <summary>
        /// Evaluates the selected model at x using ParamValues in slot order, with no fixed-flag
        /// substitution. ParamValues must hold at least GetParameterCount(ModelType) entries. For
        /// None, or any model type without a case here, the result stays 0.0. Example: PowerLaw
        /// with ParamValues {2, 0.5, …} and x = 4 gives 1, while x = 0 gives NaN.
        /// </summary>
        public double Extrapolate(double x)
        {
            double[] param = ParamValues;
            double y = 0.0;

            switch (ModelType)
            {
                case ModelFitType.Cross:
                    // Cross uses the four-parameter logistic form, with slots η0, n, k and η∞ as
                    // named in UpdateModelInfo.
                    y = FourParameterLogisticCurve(param[0], param[1], param[2], param[3],x);
                    break;
                case ModelFitType.CarreauYasuda:
                    // Carreau-Yasuda uses the five-parameter form; its slot names η0, a, λ, η∞ and
                    // n map to a, b, c, d and g.
                    y = FiveParameterLogisticCurve(param[0], param[1], param[2], param[3], param[4], x);
                    break;
                case ModelFitType.PowerLaw:
                    y = PowerLawViscosityCurve(param[0], param[1], x);
                    break;
                case ModelFitType.RossMinton:
                    y = RossMintonModelCurve(param[0], param[1], param[2], x);
                    break;
                case ModelFitType.Quadratic:
                    y = QuadraticCurve(param[0], param[1], param[2], x);
                    break;
                case ModelFitType.Arrhenius:
                    y = ArrheniusCurve(param[0], param[1], x);
                    break;
                default:
                    break;
            }

            return y;
        }

        #endregion

        #region Curve Fitting Instructions

        //Initializes the descriptive strings, axis types and parameter visibilities
        // for the currently selected model type.
        public void UpdateModelInfo()
        {
            // Every branch assigns the same set of properties, and each assignment raises its own
            // notification. A new case must set all of them, or values from the previous model
            // remain. ParamVisibilities and ParamNames get fresh arrays on each call, while
            // ParamValues, ParamFixed and AdditionalOutput.Value are not touched.
            switch (ModelType)
            {
                // None hides every slot and leaves all five names null.
                case (ModelFitType.None):

                    ModelFunctionName = "None Model";
                    ModelFunctionDescription = "This is an empty function.";
                    ModelImageSource = "";
                    XDataType = "";
                    YDataType = "";
                    PreferredAxesText = "Any";
                    ParamVisibilities = new bool[MAX_NUM_PARAMETERS] { false, false, false, false, false };
                    ParamNames = new string[MAX_NUM_PARAMETERS];
                    ModelParameterDescription = "N/A";
                    AdditionalOutput.Name = string.Empty;
                    AdditionalOutput.Visibility = Visibility.Collapsed;

                    break;

                case (ModelFitType.Cross):

                    ModelFunctionName = "Cross Model";

                    ModelFunctionDescription = "4-parameter model used to describe the viscosity behavior of shear thinning" +
                                       " fluids across a wide range of shear rates.";

                    ModelImageSource = "/MelreTec.View;component/Images/cross-graph.png";
                    XDataType = "Shear Rate (1/s)";
                    YDataType = "Viscosity (mPa-S)";
                    PreferredAxesText = "Viscosity vs Shear Rate";

                    ParamVisibilities = new bool[MAX_NUM_PARAMETERS] { true, true, true, true, false };
                    // Names follow the argument order of FourParameterLogisticCurve (η0 → a, n →
                    // b, k → c, η∞ → d), not the order of the description text below. The fifth
                    // slot is blank and hidden.
                    ParamNames = new string[MAX_NUM_PARAMETERS] { "η0", "n", "k", "η∞", "" };
                    ModelParameterDescription = "n - This parameter defines the dependency of viscosity on shear rate in the power-law region.\n" +
                                      "η0 - This parameter represents the viscosity at very low shear rates.\n" +
                                      "η∞ - This parameter represents the viscosity at very high shear rates.\n" +
                                      "k - This parameter is a time constant that influences the transition between the Newtonian and shear thinning regions. It is inversely proportional to the shear rate at onset of shear thinning";

                    AdditionalOutput.Name = string.Empty;
                    AdditionalOutput.Visibility = Visibility.Collapsed;

                    break;

                case ModelFitType.CarreauYasuda:

                    ModelFunctionName = "Carreau-Yasuda Model";

                    ModelFunctionDescription = "5-parameter model used to describe the viscosity behavior of shear " +
                                                    "thinning fluids across a wide range of shear rates.";

                    ModelImageSource = "/MelreTec.View;component/Images/carreau-yasuda-graph.png";

                    XDataType = "Shear Rate (1/s)";
                    YDataType = "Viscosity (mPa-S)";
                    PreferredAxesText = "Viscosity vs Shear Rate";

                    ParamVisibilities = new bool[MAX_NUM_PARAMETERS] { true, true, true, true, true };
                    // Slot order matches FiveParameterLogisticCurve: η0 → a, a → b, λ → c, η∞ → d,
                    // n → g.
                    ParamNames = new string[MAX_NUM_PARAMETERS] { "η0", "a", "λ", "η∞", "n" };
                    ModelParameterDescription = "a - This parameter controls the sharpness of the transition between the Newtonian and shear thinning regions. A higher value results in a sharper transition.\n" +
                                    "η0 - This parameter represents the viscosity at very low shear rates.\n" +
                                    "η∞ - This parameter represents the viscosity at very high shear rates.\n" +
                                    "λ - This parameter is a time constant that influences the transition between the Newtonian and shear thinning regions. It is inversely proportional to the shear rate at onset of shear thinning.\n" +
                                    "n - This parameter defines the dependency of viscosity on shear rate in the power-law region.";

                    AdditionalOutput.Name = string.Empty;
                    AdditionalOutput.Visibility = Visibility.Collapsed;

                    break;


                case ModelFitType.PowerLaw:

                    ModelFunctionName = "Power Law (Ostwald–de–Waele)";

                    ModelFunctionDescription = "2-parameter model that describes the relationship between viscosity (η) and " +
                                                    "shear rate (γ̇) for non-Newtonian fluids with the equation η = K·γ̇ⁿ⁻¹";

                    ModelImageSource = "/MelreTec.View;component/Images/power-law-graph.png";

                    XDataType = "Shear Rate (1/s)";
                    YDataType = "Viscosity (mPa-S)";
                    PreferredAxesText = "Viscosity vs Shear Rate";

                    ParamVisibilities = new bool[MAX_NUM_PARAMETERS] { true, true, false, false, false };
                    // K and n feed the k and n arguments of PowerLawViscosityCurve; the other
                    // three slots are hidden.
                    ParamNames = new string[MAX_NUM_PARAMETERS] { "K", "n", "", "", "" };

                    ModelParameterDescription = "K - This parameter is the Flow Consistency Index, a measure of a fluid's viscous properties.\n" +
                                    "n - This parameter is the Power Law Constant (n < 1 shear-thinning, n > 1 shear-thickening, n = 1 Newtonian).";

                    AdditionalOutput.Name = string.Empty;
                    AdditionalOutput.Visibility = Visibility.Collapsed;

                    break;

                case ModelFitType.RossMinton:


                    ModelFunctionName = "Ross Minton Model";

                    ModelFunctionDescription = "Also known as the generalized Mooney equation, this model is commonly used" +
                                               " to describe the concentration-dependent viscosity behavior of protein solutions.";

                    ModelImageSource = "/MelreTec.View;component/Images/ross-minton.png";

                    XDataType = "Concentration (mg/mL)";
                    YDataType = "Viscosity (mPa-S)";
                    PreferredAxesText = "Viscosity vs Concentration";

                    ParamVisibilities = new bool[MAX_NUM_PARAMETERS] { true, true, true, false, false };
                    // Slots map to the mv, iv and f arguments of RossMintonModelCurve.
                    ParamNames = new string[MAX_NUM_PARAMETERS] { "η_s", "[η]", "(k/v)[η]", "", "" };
                    ModelParameterDescription = "η_s - This parameter represents the solvent, or buffer, viscosity.\n" +
                                    "[η] -  This parameter is the intrinsic viscosity.\n" +
                                    "k - This parameter is the crowding factor, which accounts for short-range intermolecular interactions.\n" +
                                    "v - This is the Simha shape parameter, which describes the shape of macromolecules in solution. For a perfect sphere, v = 2.5. For non-spherical particles, v > 2.5.";

                    // The only model that shows the additional output; its name is set here, but
                    // its Value is not.
                    AdditionalOutput.Name = "k/v";
                    AdditionalOutput.Visibility = Visibility.Visible; 

                    break;

                case ModelFitType.Quadratic:
                    ModelFunctionName = "Quadratic Model";

                    ModelFunctionDescription = "This model is a second-degree polynomial equation that can be used to describe the concentration-dependent viscosity behavior of protein solutions. Fixing the A parameter to zero converts this model to a linear one.";

                    ModelImageSource = "/MelreTec.View;component/Images/Quadratic.png";

                    XDataType = "Concentration (mg/mL)";
                    YDataType = "Viscosity (mPa-S)";
                    PreferredAxesText = "Viscosity vs Concentration";

                    ParamVisibilities = new bool[MAX_NUM_PARAMETERS] { true, true, true, false, false };
                    // A, B and C map to the a, b and c arguments of QuadraticCurve. Holding A
                    // fixed with an initial value of zero gives the linear fit the description
                    // mentions.
                    ParamNames = new string[MAX_NUM_PARAMETERS] { "A", "B", "C", "", "" };
                    ModelParameterDescription = "A: This parameter is the quadratic coefficient. It affects the curvature of the parabola.\n" +
                                "B: This parameter is the linear coefficient. It influences the linear component of the curve.\n" +
                                "C: This parameter is the constant term or y-intercept.";

                    AdditionalOutput.Name = string.Empty;
                    AdditionalOutput.Visibility = Visibility.Collapsed;

                    break;

                case ModelFitType.Arrhenius:
                    ModelFunctionName = "Arrhenius Model";

                    ModelFunctionDescription = "This model, similar to the Andrade model, describes the temperature-dependent viscosity behavior of protein solutions. It can be used for predicting viscosity as a function of temperature.";

                    ModelImageSource = "/MelreTec.View;component/Images/Arrhenius.png";

                    // ArrheniusCurve reads x as °C and adds 273.15.
                    XDataType = "Chip Temperature (C)";
                    YDataType = "Viscosity (mPa-S)";
                    PreferredAxesText = "Viscosity vs Temperature";

                    ParamVisibilities = new bool[MAX_NUM_PARAMETERS] { true, true, false, false, false };
                    // A and E_a map to the a and b arguments of ArrheniusCurve.
                    ParamNames = new string[MAX_NUM_PARAMETERS] { "A", "E_a", "", "", "" };
                    ModelParameterDescription = "A : This parameter is a pre-exponential factor specific to the sample measured.\n" +
                                                "E_a: This parameter is analogous to the activation energy in the Arrhenius equation.";

                    AdditionalOutput.Name = string.Empty;
                    AdditionalOutput.Visibility = Visibility.Collapsed;

                    break;

                // Any enum value without its own case lands here: all slots are hidden, names are
                // null, and the Cross image is reused.
                default:

                    ModelFunctionName = "Undefined Model";
                    ModelFunctionDescription = "Undefine Model";
                    ModelImageSource = "/MelreTec.View;component/Images/cross-graph.png";
                    XDataType = "";
                    YDataType = "";
                    PreferredAxesText = "";
                    ParamVisibilities = new bool[MAX_NUM_PARAMETERS] { false, false, false, false, false };
                    ParamNames = new string[MAX_NUM_PARAMETERS];
                    ModelParameterDescription = "Undefined Parameters";
                    AdditionalOutput.Name = string.Empty;
                    AdditionalOutput.Visibility = Visibility.Collapsed;

                    break;
            }
        }

        #endregion

        #region Parameters

        /// <summary>
        /// Get parameter count for a given model.
        /// </summary>
        public static int GetParameterCount(ModelFitType modelType)
        {
            // Each count equals the number of true entries UpdateModelInfo puts in
            // ParamVisibilities for that model, and the number of ParamValues slots Extrapolate
            // reads. None and unknown values give 0.
            switch (modelType)
            {
                case ModelFitType.Cross: return 4;
                case ModelFitType.CarreauYasuda: return 5;
                case ModelFitType.PowerLaw: return 2;
                case ModelFitType.RossMinton: return 3;
                case ModelFitType.Quadratic: return 3;
                case ModelFitType.Arrhenius: return 2;
                case ModelFitType.None:
                default: return 0;
            }
        }
        #endregion
    }
}
