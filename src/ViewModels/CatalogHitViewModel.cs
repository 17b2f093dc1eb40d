using ProcurementMaui.Models;

namespace ProcurementMaui.ViewModels;

/// <summary>
/// One row of the catalog search window: a code-index hit, a catalog-vector hit or a past bid,
/// shown as a title and a detail line. Excerpt is the text "Use in walk" hands to the bid.
/// </summary>
public sealed class CatalogHitViewModel
{
    /// <summary>"code", "catalog" or "past".</summary>
    public string Kind { get; init; } = "";
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";
    public string Excerpt { get; init; } = "";

    public static CatalogHitViewModel From(ZallavoSearchHitDto hit, string kind)
    {
        var excerpt = (hit.Excerpt ?? "").Trim();
        // The path tells where in the code or catalog the hit sits; the excerpt is what it says.
        var detail = string.Join("\n", new[] { hit.Path, excerpt }.Where(s => !string.IsNullOrWhiteSpace(s)));
        return new CatalogHitViewModel
        {
            Kind = kind,
            Title = string.IsNullOrWhiteSpace(hit.Title) ? hit.Path ?? "(untitled)" : hit.Title,
            Detail = detail,
            Excerpt = excerpt,
        };
    }

    public static CatalogHitViewModel From(PastProposalHitDto hit)
    {
        var excerpt = (hit.Excerpt ?? "").Trim();
        // Buyer and outcome say which past bid this was and how it ended.
        var meta = string.Join(" · ", new[] { hit.Buyer, hit.Outcome }.Where(s => !string.IsNullOrWhiteSpace(s)));
        return new CatalogHitViewModel
        {
            Kind = "past",
            Title = hit.Title ?? hit.Label ?? hit.Slug,
            Detail = string.Join("\n", new[] { meta, excerpt }.Where(s => !string.IsNullOrWhiteSpace(s))),
            Excerpt = excerpt,
        };
    }
}
