// Plain stand-in for the DevExpress WPF application theme helper: it only keeps the name set.
namespace DevExpress.Xpf.Core
{
    public static class ApplicationThemeHelper
    {
        public static string ApplicationThemeName { get; set; }
    }
}
