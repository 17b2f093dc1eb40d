using CommunityToolkit.Mvvm.ComponentModel;
using ProcurementMaui.Models;

namespace ProcurementMaui.ViewModels;

/// <summary>
/// One row of the AI triage panel (New bids, All). Selected is the check box: the rows the server
/// suggests dismissing start checked, and Apply dismiss marks the checked ones not interested.
/// </summary>
public partial class AiTriageRow : ObservableObject
{
    [ObservableProperty] private bool _selected;

    public string OpportunityId { get; init; } = "";
    public string Title { get; init; } = "";
    public string Rationale { get; init; } = "";
    public int? FitScore { get; init; }
    public string Recommendation { get; init; } = "";
    public bool DismissSuggested { get; init; }

    /// <summary>"skip · 12", "match · 80": the AI's call, then its score when it gave one.</summary>
    public string ChipText =>
        (string.IsNullOrWhiteSpace(Recommendation) ? (DismissSuggested ? "dismiss" : "keep") : Recommendation)
        + (FitScore is { } s ? $" · {s}" : "");

    public static AiTriageRow From(AiTriageItemDto item, bool dismissSuggested) => new()
    {
        OpportunityId = item.OpportunityId,
        Title = string.IsNullOrWhiteSpace(item.Title) ? item.OpportunityId : item.Title,
        Rationale = item.Rationale?.Trim() ?? "",
        FitScore = item.FitScore,
        Recommendation = item.Recommendation?.Trim().ToLowerInvariant() ?? "",
        DismissSuggested = dismissSuggested,
        Selected = dismissSuggested,
    };
}
