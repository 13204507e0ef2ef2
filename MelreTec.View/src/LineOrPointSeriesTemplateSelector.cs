/*
 * Chooses a chart series template for a DataSeries: bar, point or line.
 */
using DevExpress.Xpf.Charts;
using MelreTec.Model;
using System.Windows;
using System.Windows.Controls;

namespace MelreTec.View
{
    class LineOrPointSeriesTemplateSelector : DataTemplateSelector
	{
		public DataTemplate LineSeriesTemplate { get; set; }
		public DataTemplate PointSeriesTemplate { get; set; }
        public DataTemplate BarSeriesTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			var series = item as DataSeries;
            if (series == null)
                return null;
            // IsBar is checked first; only an explicit IsLine of false selects points, so every
            // other non-bar series gets the line template.
            if (series.IsBar == true)
            {
                return BarSeriesTemplate;
            }
            else if (series.IsLine == false)
            {
                return PointSeriesTemplate;
            }
            return LineSeriesTemplate;
        }
	}
}
