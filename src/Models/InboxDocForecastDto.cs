/*
 * Forecast over inbox documents: total, likely-skip, ready and public counts, a majority-skip
 * flag, warning text and per-group breakdown.
 */
namespace ProcurementMaui.Models;

public sealed class InboxDocForecastDto
{
    public int Total { get; set; }
    public int LikelySkip { get; set; }
    public int Ready { get; set; }
    public int PublicCount { get; set; }
    public bool MajorityLikelySkip { get; set; }
    public string Warning { get; set; } = "";
    public List<InboxDocForecastGroupDto> Groups { get; set; } = new();
}
