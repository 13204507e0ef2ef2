/*
 * Reads and writes the default preview chart type in application settings, accepting only names
 * listed in PreviewGraphViewModel.AllChartTypes.
 */
using System;
using System.Linq;
using MelreTec.ViewModel.Properties;

namespace MelreTec.ViewModel
{
    public static class PreviewChartPreferenceStore
    {
        public static string Load()
        {
            var chartType = Settings.Default.DefaultPreviewChartType;
            if (PreviewGraphViewModel.AllChartTypes.Contains(chartType))
            {
                return chartType;
            }

            // An unrecognised stored value falls back to the first chart type.
            return PreviewGraphViewModel.AllChartTypes[0];
        }

        public static void Save(string chartType)
        {
            if (!PreviewGraphViewModel.AllChartTypes.Contains(chartType))
            {
                return;
            }

            // Settings are saved only when the value changes, so repeated calls with the same type
            // write nothing.
            if (Settings.Default.DefaultPreviewChartType != chartType)
            {
                Settings.Default.DefaultPreviewChartType = chartType;
                Settings.Default.Save();
            }
        }
    }
}
