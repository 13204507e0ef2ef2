/*
 * Pairs a caption with a chart marker model and an image that JSON serialization skips.
 */
using System;
using DevExpress.Xpf.Charts;
using Newtonsoft.Json;

namespace MelreTec.Model
{
    [Serializable]
    public class ModelType
    {
        public string Caption { get; set; }
        public Marker2DModel Model { get; set; }
        [JsonIgnore]
        public object Image { get; set; }
    }
}
