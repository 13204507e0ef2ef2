namespace MelreTec.Common
{
    /// <summary>
    /// The program's theme-following message box. The express settings screens import it by
    /// alias; none of them calls a member of it.
    /// </summary>
    public static class ThemedMessageBox
    {
    }
}
