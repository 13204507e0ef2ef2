/*
 * Holds a list of measurement summary rows for a modal window and offers one command that closes
 * that window through SafelyCloseWindow.
 */
using Caliburn.Micro;
using MelreTec.Common;
using MelreTec.Model;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace MelreTec.ViewModel
{
    public class WRMSeriesModalViewModel : ViewAware
    {
        public WRMSeriesModalViewModel (List<MeasurementSummaryData> wrmData)
        {
            WRMData = wrmData;
        }


        /// <summary>
        /// The setter raises no change notification.
        /// </summary>
        public List<MeasurementSummaryData> WRMData { get; set; }

        public ICommand CloseClicked
        {
            get
            {
                return CommandCache.GetOrCreate(this, nameof(CloseClicked), _ =>
                {
                    CloseWindow();
                });
            }
        }

        void CloseWindow()
        {
            this.SafelyCloseWindow();
        }
    }

}
