// Plain stand-in for the DevExpress WPF editors' mask kind enumeration.
namespace DevExpress.Xpf.Editors
{
    public enum MaskType
    {
        None,
        RegEx
    }
}
