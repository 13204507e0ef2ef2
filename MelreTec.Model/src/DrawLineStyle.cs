/*
 * Lists three stroke patterns; Solid is first, so default(DrawLineStyle) is Solid.
 */
namespace MelreTec.Model
{
    public enum DrawLineStyle
    {
        Solid,
        Dashed,
        Dotted
    }
}
