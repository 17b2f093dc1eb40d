namespace ProcurementMaui.Models;

/// <summary>
/// The product catalog as Fit sees it. OperatorFacts and TrustOps may be embedded, which spares
/// the screen two more calls; when null, they are fetched on their own.
/// </summary>
public sealed class ZallavoFeatureCatalogDto
{
    public string? Markdown { get; set; }
    public int CapabilityCount { get; set; }
    public int FactCount { get; set; }
    public string? Source { get; set; }
    public string? InventoryWatermark { get; set; }
    public string? Message { get; set; }
    public ZallavoOperatorFactsDto? OperatorFacts { get; set; }
    public ZallavoTrustOpsDto? TrustOps { get; set; }
}

public sealed class ZallavoOperatorFactsDto
{
    public string? Text { get; set; }
    public int EntryCount { get; set; }
    public string? UpdatedAt { get; set; }
    public string? Message { get; set; }
}

/// <summary>
/// Answered and Total come from the server, not from counting Questions.
/// </summary>
public sealed class ZallavoTrustOpsDto
{
    public List<ZallavoTrustOpsQuestionDto> Questions { get; set; } = new();
    public int Answered { get; set; }
    public int Total { get; set; }
    public string? Message { get; set; }
}

/// <summary>
/// Stance is one of yes, no, partial or unknown; the whole list is sent back on save.
/// </summary>
public sealed class ZallavoTrustOpsQuestionDto
{
    public string Id { get; set; } = "";
    public string Question { get; set; } = "";
    public string Stance { get; set; } = "unknown";
    public string? Notes { get; set; }
}

/// <summary>
/// Refresh is present only when the save asked for a rescore.
/// </summary>
public sealed class ZallavoFactsSaveResultDto
{
    public ZallavoOperatorFactsDto? OperatorFacts { get; set; }
    public ZallavoFeatureCatalogDto? Catalog { get; set; }
    public InterestedReprocessResultDto? Refresh { get; set; }
}

public sealed class ZallavoTrustOpsSaveResultDto
{
    public ZallavoTrustOpsDto? Questionnaire { get; set; }
    public ZallavoFeatureCatalogDto? Catalog { get; set; }
    public InterestedReprocessResultDto? Refresh { get; set; }
}

public sealed class ZallavoAskResultDto
{
    public string? Answer { get; set; }
    public string? Message { get; set; }
    public string? Model { get; set; }
}

/// <summary>
/// One hit from the code index or the catalog vectors; Excerpt is what a walk can quote.
/// </summary>
public sealed class ZallavoSearchHitDto
{
    public string Title { get; set; } = "";
    public string? Path { get; set; }
    public string? Excerpt { get; set; }
    public double Score { get; set; }
}
