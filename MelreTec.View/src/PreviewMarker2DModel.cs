/*
 * Draws one of four small preview mark shapes at each chart series point, centered in the point's
 * layout bounds, as a DevExpress 2D marker model. The point color, with its alpha scaled by the
 * point's opacity, fills the shape, and the theme's preview plot brush color outlines the halo
 * shapes. Brushes, pens and shape geometries are frozen and kept in static fields, so every
 * instance and every draw reuses them. Copies made through CreateObject and CreateObjectForClone
 * keep the same mark kind.
 */
using System.Collections.Generic;
using DevExpress.Xpf.Charts;
using DevExpress.Xpf.Charts.Native;
using DevExpress.Xpf.Charts.Surface;
using MelreTec.Common;
using System.Windows;
using System.Windows.Media;

namespace MelreTec.View;

public sealed class PreviewMarker2DModel : PredefinedMarker2DModel
{
    /// <summary>
    /// Shared by all instances, and entries are never removed, so one frozen brush is kept for each
    /// distinct color ever drawn.
    /// </summary>
    private static readonly Dictionary<Color, SolidColorBrush> BrushCache = new();
    private static readonly Dictionary<(Color Color, double Thickness), Pen> PenCache = new();
    /// <summary>
    /// Both shapes are defined around the origin and moved to the point center at draw time: the
    /// diamond's corners sit 5.56 from the center, while the triangle spans y 7 to 17 and so
    /// appears below the point.
    /// </summary>
    private static readonly Geometry Diamond = Frozen(Geometry.Parse("M 0,-5.56 L 5.56,0 0,5.56 -5.56,0 Z"));
    private static readonly Geometry Triangle = Frozen(Geometry.Parse("M -6,17 L 6,17 0,7 Z"));

    private readonly PreviewMark _mark;

    /// <summary>
    /// A parameterless construction draws the halo circle.
    /// </summary>
    public PreviewMarker2DModel()
        : this(PreviewMark.HaloCircle)
    {
    }

    public PreviewMarker2DModel(PreviewMark mark)
    {
        _mark = mark;
    }

    public override string ModelName => "Preview " + _mark.ToString();

    protected override bool IsRenderable => true;

    /// <summary>
    /// Passing _mark keeps the shape on copies; the base constructor would otherwise fall back to
    /// the halo circle.
    /// </summary>
    protected override ChartDependencyObject CreateObject() => new PreviewMarker2DModel(_mark);

    protected override Marker2DModel CreateObjectForClone() => new PreviewMarker2DModel(_mark);

    protected override ModelControl CreateModelControl() => null;

    protected override void Draw(IRenderContext context, SeriesPointPresentationData presentationData,
        IPresentation layout)
    {
        Color color = presentationData.PointColor;
        // Fades the fill with the point, e.g. alpha 255 at opacity 0.5 gives 127, since the byte
        // cast truncates 127.5.
        color.A = (byte)(color.A * presentationData.Opacity);
        Rect bounds = layout.Bounds;
        // For bounds at (10, 20) sized 8 by 8, the center is (14, 24).
        Point center = new(bounds.X + bounds.Width / 2.0, bounds.Y + bounds.Height / 2.0);
        Color plotColor = ThemeManager.Instance.PreviewPlotBrush.Color;
        switch (_mark)
        {
            case PreviewMark.HaloCircle:
                // Radius 3 filled circle with a 1-unit outline in the plot color.
                context.DrawEllipse(GetBrush(color), GetPen(plotColor, 1), center, 3, 3);
                break;
            case PreviewMark.HaloDiamond:
                // The translation lands the origin-based geometry on the point, and Pop removes it
                // so later drawing is unaffected.
                context.PushTransform(new TranslateTransform(center.X, center.Y));
                context.DrawGeometry(GetBrush(color), GetPen(plotColor, 1.5), Diamond);
                context.Pop();
                break;
            case PreviewMark.HollowSquare:
                // Outline only, no fill; offsetting by half of 8.75 keeps the square centered.
                context.DrawRectangle(null, GetPen(color, 1.25),
                    new Rect(center.X - 4.375, center.Y - 4.375, 8.75, 8.75));
                break;
            case PreviewMark.OffsetTriangle:
                context.PushTransform(new TranslateTransform(center.X, center.Y));
                // A filled triangle with no outline.
                context.DrawGeometry(GetBrush(color), null, Triangle);
                context.Pop();
                break;
        }
    }

    private static SolidColorBrush GetBrush(Color color)
    {
        if (!BrushCache.TryGetValue(color, out SolidColorBrush brush))
        {
            brush = new SolidColorBrush(color);
            brush.Freeze();
            BrushCache[color] = brush;
        }
        return brush;
    }

    private static Pen GetPen(Color color, double thickness)
    {
        // The key includes thickness, so one color at 1 and at 1.5 yields two pens that share one
        // cached brush.
        if (!PenCache.TryGetValue((color, thickness), out Pen pen))
        {
            pen = new Pen(GetBrush(color), thickness) { LineJoin = PenLineJoin.Miter };
            pen.Freeze();
            PenCache[(color, thickness)] = pen;
        }
        return pen;
    }

    /// <summary>
    /// Freezing makes the geometry unchangeable, so the static instances can be shared by every
    /// draw.
    /// </summary>
    private static Geometry Frozen(Geometry geometry)
    {
        geometry.Freeze();
        return geometry;
    }
}
