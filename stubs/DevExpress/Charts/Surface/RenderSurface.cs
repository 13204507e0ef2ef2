// Plain stand-in for the DevExpress WPF chart's drawing surface interfaces used by marker models.
using System.Windows;
using System.Windows.Media;

namespace DevExpress.Xpf.Charts.Surface
{
    public interface IRenderContext
    {
        void DrawEllipse(Brush brush, Pen pen, Point center, double radiusX, double radiusY);

        void DrawGeometry(Brush brush, Pen pen, Geometry geometry);

        void DrawRectangle(Brush brush, Pen pen, Rect rectangle);

        void PushTransform(Transform transform);

        void Pop();
    }

    public interface IPresentation
    {
        Rect Bounds { get; }
    }
}
