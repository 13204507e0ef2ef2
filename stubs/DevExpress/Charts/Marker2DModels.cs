// Plain stand-in for the DevExpress WPF chart marker models: plain classes that name a marker shape
// and draw nothing. They carry no WPF state, so models and view models can create them anywhere.
using DevExpress.Xpf.Charts.Native;
using DevExpress.Xpf.Charts.Surface;

namespace DevExpress.Xpf.Charts
{
    /// <summary>
    /// Root of the chart's copyable objects; here a plain class.
    /// </summary>
    public abstract class ChartDependencyObject
    {
        /// <summary>
        /// Makes a new, empty object of the same kind.
        /// </summary>
        protected virtual ChartDependencyObject CreateObject()
        {
            return (ChartDependencyObject)System.Activator.CreateInstance(GetType());
        }
    }

    public abstract class Marker2DModel : ChartDependencyObject
    {
        public abstract string ModelName { get; }

        protected virtual bool IsRenderable => false;

        protected virtual Marker2DModel CreateObjectForClone()
        {
            return (Marker2DModel)CreateObject();
        }

        protected virtual ModelControl CreateModelControl()
        {
            return null;
        }

        protected virtual void Draw(IRenderContext context, SeriesPointPresentationData presentationData,
            IPresentation layout)
        {
        }
    }

    public abstract class PredefinedMarker2DModel : Marker2DModel
    {
    }

    public class CircleMarker2DModel : PredefinedMarker2DModel
    {
        public override string ModelName => "Circle";
    }

    public class CrossMarker2DModel : PredefinedMarker2DModel
    {
        public override string ModelName => "Cross";
    }

    public class DiamondMarker2DModel : PredefinedMarker2DModel
    {
        public override string ModelName => "Diamond";
    }

    public class DollarMarker2DModel : PredefinedMarker2DModel
    {
        public override string ModelName => "Dollar";
    }

    public class PolygonMarker2DModel : PredefinedMarker2DModel
    {
        public override string ModelName => "Polygon";
    }

    public class RingMarker2DModel : PredefinedMarker2DModel
    {
        public override string ModelName => "Ring";
    }

    public class SquareMarker2DModel : PredefinedMarker2DModel
    {
        public override string ModelName => "Square";
    }

    public class StarMarker2DModel : PredefinedMarker2DModel
    {
        public override string ModelName => "Star";
    }

    public class TriangleMarker2DModel : PredefinedMarker2DModel
    {
        public override string ModelName => "Triangle";
    }
}
