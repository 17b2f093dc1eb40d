namespace ProcurementMaui.Models;

/// <summary>
/// Catalog fit for one notice. AutoReview or ReviewStatus of "not_applicable" means the server
/// has already dismissed the notice, so callers drop the row instead of showing a score.
/// </summary>
public sealed class AiFitBriefDto
{
    public int? FitScore { get; set; }
    public string? Recommendation { get; set; }
    public string? FitWhy { get; set; }
    public string? Rationale { get; set; }
    public string? DisplaySummary { get; set; }
    public string? AutoReview { get; set; }
    public string? ReviewStatus { get; set; }
    public bool DocsFetched { get; set; }
}

public sealed class AiTriageResponseDto
{
    public List<AiTriageItemDto> Items { get; set; } = new();
    public string? Message { get; set; }
    public List<string> Errors { get; set; } = new();
}

public sealed class AiTriageItemDto
{
    public string OpportunityId { get; set; } = "";
    public string Title { get; set; } = "";
    public int? FitScore { get; set; }
    public string? Recommendation { get; set; }
    public string? Rationale { get; set; }
    /// <summary>
    /// The server's suggestion only; nothing is dismissed until the user applies the selection.
    /// </summary>
    public bool DismissSuggested { get; set; }
}

/// <summary>
/// Flags may be absent; callers then fall back to the ids they sent.
/// </summary>
public sealed class AiTriageApplyResultDto
{
    public int Updated { get; set; }
    public string? Message { get; set; }
    public FlagsResponseDto? Flags { get; set; }
}
