/*
 * Progress and outcome of re-scoring interested items, optionally for one opportunity. It holds
 * rescored and AI success or failure counts, learned-term changes, errors, and background-run
 * state. Phase starts as "idle" and lists start empty, so a fresh instance reads as not yet run.
 */
namespace ProcurementMaui.Models;

/// <summary>Validate learned keywords / re-score for a single opportunity (interested).</summary>
public sealed class InterestedReprocessResultDto
{
    public string? OpportunityId { get; set; }
    public int Total { get; set; }
    public int Rescored { get; set; }
    public bool RefreshAi { get; set; }
    public int AiOk { get; set; }
    public int AiFailed { get; set; }
    public bool LearnChanged { get; set; }
    public List<string> LearnTerms { get; set; } = new();
    public string Message { get; set; } = "";
    public List<string> Errors { get; set; } = new();
    public bool Background { get; set; }
    public bool InProgress { get; set; }
    public string Phase { get; set; } = "idle";
    public int Current { get; set; }
    public string? StartedAt { get; set; }
    public string? FinishedAt { get; set; }
}
