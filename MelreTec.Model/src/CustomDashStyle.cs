using System;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using Newtonsoft.Json;

namespace MelreTec.Model
{
    #region Definitions

    /// <summary>
    /// Adds a brush to what is currently a dashed line only structure.
    /// </summary>
    [Serializable]
    public class CustomDashStyle
    {
        public CustomDashStyle()
        {
            // Defaults to a blue line. Brushes.Blue is a shared frozen brush.
            Brush = Brushes.Blue;
            IsLine = true;
        }
        public SolidColorBrush Brush { get; set; }

        /// <summary>
        /// DashStyle is not serialized to JSON and is null after deserialization unless set.
        /// </summary>
        [JsonIgnore]
        public DashStyle DashStyle { get; set; }
        
        public bool IsLine { get; set; }
    }
    #endregion
}
