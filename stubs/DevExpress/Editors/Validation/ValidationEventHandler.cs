// Plain stand-in for the DevExpress WPF editors' validation handler type.
namespace DevExpress.Xpf.Editors.Validation
{
    public delegate void ValidationEventHandler(object sender, ValidationEventArgs e);
}
