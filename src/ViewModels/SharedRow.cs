using ProcurementMaui.Helpers;
using ProcurementMaui.Models;

namespace ProcurementMaui.ViewModels;

/// <summary>
/// One row of Interested's shared history: a notice someone on the team reviewed, with who and
/// when when the server says (Details reviewed_by / reviewed_at). Display only.
/// </summary>
public sealed class SharedRow
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string? Organization { get; init; }
    public string ReviewStatus { get; init; } = "";
    public string ReviewedBy { get; init; } = "";
    public string ReviewedAt { get; init; } = "";
    public string ClosingRelative { get; init; } = "";

    /// <summary>"interested" shows as "Interested", "no_fit" as "Didn't fit".</summary>
    public string StatusLabel => ReviewStatus switch
    {
        "" => "",
        "bid" => "Bid on",
        "missed" => "Missed close",
        "no_fit" => "Didn't fit",
        _ => char.ToUpperInvariant(ReviewStatus[0]) + ReviewStatus[1..].Replace('_', ' ')
    };

    /// <summary>Blank parts are dropped, e.g. "Interested · ana · 2d ago · City of X".</summary>
    public string Meta => string.Join(" · ", new[]
    {
        StatusLabel,
        ReviewedBy,
        RelativeTime.Format(ReviewedAt),
        Organization,
        ClosingRelative
    }.Where(s => !string.IsNullOrWhiteSpace(s)));

    public static SharedRow From(OpportunityDto item)
    {
        string Detail(string key) => item.Details is not null && item.Details.TryGetValue(key, out var v) ? v?.Trim() ?? "" : "";
        return new SharedRow
        {
            Id = item.Id,
            Title = string.IsNullOrWhiteSpace(item.Title) ? item.Id : item.Title,
            Organization = item.Organization,
            ReviewStatus = Detail("review_status"),
            ReviewedBy = Detail("reviewed_by"),
            ReviewedAt = Detail("reviewed_at"),
            ClosingRelative = RelativeTime.FormatUntilDue(item.ClosingDate) ?? ""
        };
    }
}
