// Plain stand-in for the DevExpress MVVM helper namespace DevExpress.Mvvm.Native. The code imports
// the namespace but calls nothing in it, so it holds only this internal marker.
namespace DevExpress.Mvvm.Native
{
    internal static class NamespaceAnchor
    {
    }
}
