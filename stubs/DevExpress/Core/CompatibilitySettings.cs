// Plain stand-in for the DevExpress WPF compatibility switches: it only keeps the values set.
namespace DevExpress.Xpf.Core
{
    public static class CompatibilitySettings
    {
        public static bool AllowThemePreload { get; set; }
    }
}
