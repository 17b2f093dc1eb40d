namespace ProcurementMaui.Models;

/// <summary>
/// One procurement notice as the list endpoints and the bid workspace send it.
/// </summary>
public sealed class OpportunityDto
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Url { get; set; }
    public string? Organization { get; set; }
    public string? Source { get; set; }
    public string? SourceName { get; set; }
    public string? NoticeType { get; set; }
    public string? Category { get; set; }
    public string? NormalizedStatus { get; set; }
    public string? PublishedDate { get; set; }
    public string? ClosingDate { get; set; }
    public string? Description { get; set; }
    public string? ReferenceNumber { get; set; }
    public string? SolicitationNumber { get; set; }
    public string? ProcurementNumber { get; set; }
    public string? Region { get; set; }
    public string? Jurisdiction { get; set; }
    public string? ContactName { get; set; }
    public string? ContactEmail { get; set; }
    public string? ContactPhone { get; set; }
    public string? Unspsc { get; set; }
    public string? Gsin { get; set; }
    public double RelevanceScore { get; set; }
    public string? RelevanceBand { get; set; }
    public List<string> RelevanceReasons { get; set; } = new();
    /// <summary>
    /// Server-side extras keyed in snake_case (review_status, buyer_url, ai_fit_json, counts…).
    /// Every value is a string, counts included, so the rows parse numbers themselves.
    /// </summary>
    public Dictionary<string, string> Details { get; set; } = new();
}

/// <summary>
/// Total counts the whole filtered set; Items holds only the requested page.
/// </summary>
public sealed class OpportunityPageDto
{
    public int Total { get; set; }
    public List<OpportunityDto> Items { get; set; } = new();
}

/// <summary>
/// Either one change (OpportunityId and Status set) or a full snapshot of every review set;
/// AppSession.ApplyFlags tells them apart by OpportunityId.
/// </summary>
public sealed class FlagsResponseDto
{
    public string? OpportunityId { get; set; }
    public string? Status { get; set; }
    public List<string> InterestedIds { get; set; } = new();
    public List<string> NotInterestedIds { get; set; } = new();
    public List<string> FlaggedIds { get; set; } = new();
    public List<string> BidIds { get; set; } = new();
    public List<string> MissedIds { get; set; } = new();
    public List<string> NoFitIds { get; set; } = new();
    public List<string> NotApplicableIds { get; set; } = new();
}

/// <summary>
/// A dry run fills Matched only; a real run also reports Updated and the Ids it changed.
/// </summary>
public sealed class BulkDismissResultDto
{
    public int Matched { get; set; }
    public int Updated { get; set; }
    public List<string> Ids { get; set; } = new();
}
