/*
 * Lists error bar kinds; STDV, not None, is the default value zero.
 */
namespace MelreTec.Model
{
    public enum ErrorBarType
    {
        STDV,
        Range,
        None
    }
}
