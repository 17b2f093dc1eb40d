namespace ProcurementMaui.Models;

/// <summary>
/// One notice in the inbox document pipeline. The links let the user finish by hand what the
/// download could not: a signup page or the buyer's own site.
/// </summary>
public sealed class DocumentJobItemDto
{
    public string OpportunityId { get; set; } = "";
    public string Title { get; set; } = "";
    public string Status { get; set; } = "";
    public string? Message { get; set; }
    public string? Url { get; set; }
    public string? SignupUrl { get; set; }
    public bool HasBuyer { get; set; }
    public string? BuyerUrl { get; set; }
}
