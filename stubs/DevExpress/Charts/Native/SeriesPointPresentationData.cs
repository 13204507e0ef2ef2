// Plain stand-in for the DevExpress WPF chart's per-point drawing data handed to a marker model.
using System.Windows.Media;

namespace DevExpress.Xpf.Charts.Native
{
    public class SeriesPointPresentationData
    {
        public Color PointColor { get; set; }

        public double Opacity { get; set; }
    }
}
