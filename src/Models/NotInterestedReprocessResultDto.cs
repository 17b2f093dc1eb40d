/*
 * Re-score run over not_interested rows: totals, how many resurfaced with their ids and sample
 * titles, the threshold used, errors, and background progress. ClearIfMatch defaults to true and
 * Phase to "idle"; list fields start empty rather than null.
 */
namespace ProcurementMaui.Models;

/// <summary>Re-score not_interested inbox rows against current rules; optionally restore.</summary>
public sealed class NotInterestedReprocessResultDto
{
    public string? OpportunityId { get; set; }
    public bool ClearIfMatch { get; set; } = true;
    public int Total { get; set; }
    public int Rescored { get; set; }
    public int Resurfaced { get; set; }
    public double Threshold { get; set; }
    public List<string> ResurfacedIds { get; set; } = new();
    public List<string> SampleTitles { get; set; } = new();
    public string Message { get; set; } = "";
    public List<string> Errors { get; set; } = new();
    public bool Background { get; set; }
    public bool InProgress { get; set; }
    public string Phase { get; set; } = "idle";
    public int Current { get; set; }
    public string? StartedAt { get; set; }
    public string? FinishedAt { get; set; }
}
