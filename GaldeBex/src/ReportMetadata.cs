/*
 * A settable holder for optional axis labels, image path, reporter, title and a graph auto-scale
 * flag.
 */
namespace GaldeBex;

public class ReportMetadata
{
    public string? XAxis { get; set; }

    public string? YAxis { get; set; }

    public string? ImageUrl { get; set; }

    public string? Reporter { get; set; }

    public string? Title { get; set; }

    public bool AutoScaleGraph { get; set; }
}
