/*
 * Row shape for the MeasurementProtocol table: protocol ID, temperature margin and rate type ID.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace MelreTec.Model
{
    [Table("MeasurementProtocol")]
    public class MeasurementProtocolData
    {
        public int MeasurementProtocolId { get; set; }
        public double TempMargin { get; set; }
        public int MeasurementRateTypeId { get; set; }
    }
}
