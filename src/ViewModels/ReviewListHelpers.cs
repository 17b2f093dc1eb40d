using System.Collections.ObjectModel;
using ProcurementMaui.Models;
using ProcurementMaui.Services;

namespace ProcurementMaui.ViewModels;

/// <summary>
/// Keeps the review lists (New bids, Interested, All, the explorer) in step without a reload: a
/// reviewed row travels between screens as a snapshot and is removed or re-added by id.
/// </summary>
public static class ReviewListHelpers
{
    public static OpportunityRowSnapshot ToSnapshot(OpportunityRow row) => new()
    {
        Id = row.Id,
        Title = row.Title,
        Url = row.Url,
        Organization = row.Organization,
        SourceName = row.SourceName,
        NoticeType = row.NoticeType,
        PublishedDate = row.PublishedDate,
        ClosingDate = row.ClosingDate,
        Description = row.Description,
        RelevanceScore = row.RelevanceScore,
        RelevanceBand = row.RelevanceBand,
        AiScore = row.AiScore,
        AiRecommendation = row.AiRecommendation,
    };

    /// <summary>
    /// Rebuilds the row through OpportunityRow.From so its derived strings (relative dates, score
    /// line) are computed as for a loaded row; the AI score is set afterwards.
    /// </summary>
    public static OpportunityRow FromSnapshot(OpportunityRowSnapshot snapshot)
    {
        var row = OpportunityRow.From(new OpportunityDto
        {
            Id = snapshot.Id,
            Title = snapshot.Title,
            Url = snapshot.Url,
            Organization = snapshot.Organization,
            SourceName = snapshot.SourceName,
            NoticeType = snapshot.NoticeType,
            PublishedDate = snapshot.PublishedDate,
            ClosingDate = snapshot.ClosingDate,
            Description = snapshot.Description,
            RelevanceScore = snapshot.RelevanceScore,
            RelevanceBand = snapshot.RelevanceBand,
        });
        row.AiScore = snapshot.AiScore;
        row.AiRecommendation = snapshot.AiRecommendation;
        return row;
    }

    /// <summary>Removes every row with this id; true when at least one was there.</summary>
    public static bool RemoveById(ObservableCollection<OpportunityRow> items, string id)
    {
        var removed = false;
        for (var i = items.Count - 1; i >= 0; i--)
        {
            if (!string.Equals(items[i].Id, id, StringComparison.Ordinal))
                continue;
            items.RemoveAt(i);
            removed = true;
        }
        return removed;
    }

    /// <summary>Puts the row first, dropping any other row with the same id.</summary>
    public static void UpsertFront(ObservableCollection<OpportunityRow> items, OpportunityRow row)
    {
        RemoveById(items, row.Id);
        items.Insert(0, row);
    }
}
