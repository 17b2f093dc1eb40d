using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ProcurementMaui.Services;

namespace ProcurementMaui.ViewModels;

/// <summary>
/// The catalog search tool window: one query against the Zallavo code index, the catalog
/// vectors and the past bids. A hit can be handed to the bid's requirement walk.
/// </summary>
public sealed partial class CatalogSearchViewModel : ObservableObject
{
    private const int HitLimit = 8;

    private readonly ApiClient _api;
    private BidWorkspaceViewModel? _bid;

    [ObservableProperty] private string _query = "";
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _busy;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPickedExcerpt))]
    private string _pickedExcerpt = "";

    public CatalogSearchViewModel(ApiClient api)
    {
        _api = api;
    }

    public ObservableCollection<CatalogHitViewModel> CodeHits { get; } = new();
    public ObservableCollection<CatalogHitViewModel> CatalogHits { get; } = new();
    public ObservableCollection<CatalogHitViewModel> PastHits { get; } = new();

    public bool HasCodeHits => CodeHits.Count > 0;
    public bool HasCatalogHits => CatalogHits.Count > 0;
    public bool HasPastHits => PastHits.Count > 0;
    public bool HasPickedExcerpt => !string.IsNullOrWhiteSpace(PickedExcerpt);

    /// <summary>The service closes the window.</summary>
    public event Action? CloseRequested;

    /// <summary>
    /// Points the tool at a proposal. A seed query (for example the requirement on screen) is
    /// filled in and searched at once.
    /// </summary>
    public void Attach(BidWorkspaceViewModel bid, string? seedQuery)
    {
        _bid = bid;
        PickedExcerpt = "";
        if (string.IsNullOrWhiteSpace(seedQuery))
            return;
        Query = seedQuery.Trim();
        _ = SearchCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        var q = (Query ?? "").Trim();
        if (q.Length == 0)
        {
            Status = "Type a module, capability or requirement to search for.";
            return;
        }

        Busy = true;
        Status = "Searching…";
        try
        {
            var result = await _api.ZallavoSearchAsync(q, HitLimit);
            Fill(CodeHits, result.Code.Select(h => CatalogHitViewModel.From(h, "code")));
            Fill(CatalogHits, result.Catalog.Select(h => CatalogHitViewModel.From(h, "catalog")));
            Fill(PastHits, result.PastProposals.Select(CatalogHitViewModel.From));
            Status = CodeHits.Count + CatalogHits.Count + PastHits.Count == 0
                ? $"Nothing found for \"{q}\"."
                : $"{CodeHits.Count} code · {CatalogHits.Count} catalog · {PastHits.Count} past bids";
        }
        catch (Exception ex)
        {
            Status = "Search failed: " + ex.Message;
        }
        finally
        {
            Busy = false;
            OnPropertyChanged(nameof(HasCodeHits));
            OnPropertyChanged(nameof(HasCatalogHits));
            OnPropertyChanged(nameof(HasPastHits));
        }
    }

    /// <summary>
    /// "Use in walk": the hit's text goes into the bid's walk input, under anything already typed
    /// there, so it can be sent with the answer for the current requirement.
    /// </summary>
    [RelayCommand]
    private void UseHit(CatalogHitViewModel? hit)
    {
        if (hit is null)
            return;
        var text = string.IsNullOrWhiteSpace(hit.Excerpt) ? hit.Title : $"{hit.Title}: {hit.Excerpt}";
        PickedExcerpt = text;
        if (_bid is null)
        {
            Status = "No proposal is attached to this window.";
            return;
        }

        var current = _bid.WalkInput ?? "";
        _bid.WalkInput = string.IsNullOrWhiteSpace(current) ? text : current.TrimEnd() + "\n" + text;
        Status = $"Added to the walk: {hit.Title}";
    }

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke();

    private static void Fill(ObservableCollection<CatalogHitViewModel> target, IEnumerable<CatalogHitViewModel> hits)
    {
        target.Clear();
        foreach (var hit in hits)
            target.Add(hit);
    }
}
