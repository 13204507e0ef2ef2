/*
 * Holds a run's chip channel dimensions and pressure limit. ShearRateToFlowRateFactor is width ×
 * depth² / 100000, e.g. 2 × 50² / 100000 = 0.05.
 */
namespace MelreTec.Model;

public class JobRunInfoData
{
    public string JobId { get; set; }
    public int RunUserId { get; set; }
    public double MaxPressure_Pa { get; set; }
    public double ChannelWidth_mm { get; set; }
    public double ChannelDepth_um { get; set; }
    public string ChipId { get; set; }
    public double ShearRateToFlowRateFactor => ChannelWidth_mm * ChannelDepth_um * ChannelDepth_um / 100000;
}
