namespace MelreTec.Common
{
    /// <summary>
    /// The three row statuses whose colour the user can override.
    /// </summary>
    public enum StatusColorKind
    {
        Pass,
        Fail,
        Priming
    }
}
