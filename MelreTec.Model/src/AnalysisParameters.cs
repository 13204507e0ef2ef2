/*
 * Holds one analysis parameter's identity, name, units and five column texts, with placeholder
 * texts and a DevExpress input mask for the fifth column. Setting ParamId, ParamName or Units
 * invokes ParameterUpdateEvent with null event arguments. The column, placeholder and mask
 * properties change without any notification.
 */
using System;
using DevExpress.Xpf.Editors;

namespace MelreTec.Model;
public class AnalysisParameters
{
    /// <summary>
    /// This is a public delegate field, not an event, so any holder can replace or invoke it. Null
    /// means nobody is notified.
    /// </summary>
    public EventHandler ParameterUpdateEvent;

    private string _paramId;
    public string ParamId
    {
        get
        {
            return _paramId;
        }
        set
        {
            _paramId = value;
            ParameterUpdateEvent?.Invoke(this, null);
        }
    }

    private string _paramName;
    public string ParamName
    {
        get
        {
            return _paramName;
        }
        set
        {
            _paramName = value;
            ParameterUpdateEvent?.Invoke(this, null);
        }
    }
    private string _units;
    public string Units
    {
        get
        {
            return _units;
        }
        set
        {
            _units = value;
            ParameterUpdateEvent?.Invoke(this, null);
        }
    }
    public string FirstColumn { get; set; }
    public string SecondColumn { get; set; }
    public string ThirdColumn { get; set; }
    public string FourthColumn { get; set; }
    public string FifthColumn { get; set; }

    public string FirstColumnNullText { get; set; }
    public string SecondColumnNullText { get; set; }
    public string ThirdColumnNullText { get; set; }
    public string FifthColumnNullText { get; set; }

    public MaskType FifthColumnMask { get; set; }

    /// <summary>
    /// Copies every field shallowly, then drops the handler. Without that, setting names on the
    /// snapshot would notify the original's subscribers.
    /// </summary>
    internal AnalysisParameters CloneForSnapshot()
    {
        var analysisParameters = (AnalysisParameters)MemberwiseClone();
        analysisParameters.ParameterUpdateEvent = null;
        return analysisParameters;
    }

}
