/*
 * Lists line shapes, each pinned to a fixed number from 0 to 3.
 */
namespace MelreTec.Model
{
    public enum LineType
    {
        Straight = 0,
        Curved = 1,
        ArrowOnEnd = 2,
        ArrowOnBothEnds =3
    }
}
