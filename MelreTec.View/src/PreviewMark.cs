/*
 * Lists four mark shapes, valued 0 to 3 in declaration order.
 */
namespace MelreTec.View
{
    public enum PreviewMark
    {
        /// <summary>
        /// Being zero, this is the default of any unassigned PreviewMark.
        /// </summary>
        HaloCircle,
        HaloDiamond,
        HollowSquare,
        OffsetTriangle
    }
}
