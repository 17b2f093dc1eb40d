/*
 * Backs an inbox of unreviewed notices: it loads one page at a time from the API using the query,
 * source, region, junk and sort filters, and drops rows once they are reviewed here or elsewhere
 * through the session's ReviewChanged event. Offset, Total and Items are shared state; most
 * commands set Offset to 0 and then call LoadAsync, which also refreshes the source and region
 * pickers. Catalog Fit runs either on one row or as a batch that moves through later pages. AI
 * triage sends the listed ids in chunks of 100, and the download command gives every listed id to
 * a document pipeline.
 */
using System.Collections.ObjectModel;
using Microsoft.Maui.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ProcurementMaui.Helpers;
using ProcurementMaui.Models;
using ProcurementMaui.Services;

namespace ProcurementMaui.ViewModels;

/// <summary>Unreviewed notices stream.</summary>
public partial class InboxViewModel : BaseViewModel
{
    /// <summary>
    /// Set to the most recently constructed instance.
    /// </summary>
    public static InboxViewModel? Current { get; private set; }
    /// <summary>
    /// Serves as the page size for LoadAsync and CollectListIdsAsync, as the paging step, and as
    /// the limit for the "50" catalog and triage commands.
    /// </summary>
    private const int PageSize = 50;
    /// <summary>
    /// AssessPageAsync fits at most this many unscored rows from the current page.
    /// </summary>
    private const int CatalogPageLimit = 8;
    private readonly ApiClient _api;
    private readonly AppSession _session;
    private readonly OpportunityExplorerViewModel _explorer;
    private readonly DocumentJobWindowService _docJob;

    public InboxViewModel(ApiClient api, AppSession session, OpportunityExplorerViewModel explorer, DocumentJobWindowService docJob)
    {
        _api = api;
        _session = session;
        _explorer = explorer;
        _docJob = docJob;
        Title = "New bids";
        Current = this;
        // Reviews published through the session from anywhere reach OnReviewChanged, which removes
        // the matching row here.
        _session.ReviewChanged += OnReviewChanged;
    }

    public ObservableCollection<OpportunityRow> Items { get; } = new();
    public ObservableCollection<SourcePickerItem> Sources { get; } = new();
    public ObservableCollection<NamedOption> Regions { get; } = new(BrowseHelpers.RegionOptions);

    /// <summary>
    /// Source and Region hold the ids sent to the API. SelectedSource and SelectedRegion are the
    /// picker objects, and their change handlers keep the two in step.
    /// </summary>
    [ObservableProperty] private string _query = "";
    [ObservableProperty] private int _offset;
    [ObservableProperty] private int _total;
    [ObservableProperty] private string _source = "";
    [ObservableProperty] private string _region = "";
    [ObservableProperty] private NamedOption? _selectedRegion;
    [ObservableProperty] private bool _hideJunk = true;
    [ObservableProperty] private string _sortBy = "relevance_score";
    [ObservableProperty] private string _sortDir = "desc";
    [ObservableProperty] private SourcePickerItem? _selectedSource;

    /// <summary>
    /// The early return stops a reload loop: LoadAsync sets SelectedRegion to match Region, so the
    /// handler sees an equal id and does nothing. If Region has no matching option, LoadAsync picks
    /// the first option, and this handler then switches Region to that option's id and reloads once
    /// more.
    /// </summary>
    partial void OnSelectedRegionChanged(NamedOption? value)
    {
        var id = value?.Id ?? "";
        if (Region == id) return;
        Region = id;
        Offset = 0;
        _ = LoadAsync();
    }

    /// <summary>
    /// Any change to HideJunk restarts from the first page. LoadAsync passes 0.01 to the API when
    /// HideJunk is on and null when it is off.
    /// </summary>
    partial void OnHideJunkChanged(bool value)
    {
        Offset = 0;
        _ = LoadAsync();
    }
    [ObservableProperty] private bool _triageBusy;
    [ObservableProperty] private bool _triageVisible;
    [ObservableProperty] private string _triageStatus = "";
    [ObservableProperty] private bool _catalogBusy;
    public ObservableCollection<AiTriageRow> TriageItems { get; } = new();

    /// <summary>
    /// Works the same way as the region handler: an equal id returns early, which breaks the loop
    /// with LoadAsync's picker sync.
    /// </summary>
    partial void OnSelectedSourceChanged(SourcePickerItem? value)
    {
        var id = value?.Id ?? "";
        if (Source == id) return;
        Source = id;
        Offset = 0;
        _ = LoadAsync();
    }

    /// <summary>
    /// These computed properties are not raised automatically; LoadAsync and RemoveLocal call
    /// OnPropertyChanged for them by hand.
    /// </summary>
    public string CountLine => Total == 0 ? "No unreviewed notices" : $"{Total} unreviewed · catalog Fit uses the Roadmap inventory";
    public bool CanPrev => Offset > 0;
    /// <summary>
    /// Example: with Total 120, an Offset of 50 gives 100 &lt; 120, so next is allowed; an Offset
    /// of 100 gives 150 &lt; 120, so it is not.
    /// </summary>
    public bool CanNext => Offset + PageSize < Total;

    [RelayCommand]
    private Task AppearingAsync()
    {
        // Sets the explorer's filter to "new" only when it differs, then loads this list.
        if (!string.Equals(_explorer.Filter, "new", System.StringComparison.Ordinal))
            _explorer.Filter = "new";
        return LoadAsync();
    }
    [RelayCommand] private async Task SearchAsync() { Offset = 0; await LoadAsync(); }
    [RelayCommand] private async Task ReloadAsync() { Offset = 0; await LoadAsync(); }
    [RelayCommand] private async Task NextPageAsync() { if (!CanNext) return; Offset += PageSize; await LoadAsync(); }
    /// <summary>
    /// The previous page is clamped at zero, so an Offset of 30 goes to 0 rather than -20.
    /// </summary>
    [RelayCommand] private async Task PrevPageAsync() { Offset = Math.Max(0, Offset - PageSize); await LoadAsync(); }

    [RelayCommand]
    private async Task FetchNewAsync()
    {
        await RunBusyAsync(async () =>
        {
            // Fetches only for the selected Source, then returns to the first page so the newly
            // fetched notices can show.
            await _api.FetchSourcesAsync(false, Source);
            StatusMessage = "Fetched new notices";
            Offset = 0;
            await LoadAsync();
        }, "Fetching new…");
    }

    [RelayCommand] private async Task MarkInterestedAsync(OpportunityRow row) => await ReviewAsync(row, "interested", "Marked interested");
    [RelayCommand] private async Task MarkNotInterestedAsync(OpportunityRow row) => await ReviewAsync(row, "not_interested", "Marked not interested");
    [RelayCommand] private async Task MarkNotApplicableAsync(OpportunityRow row) => await ReviewAsync(row, "not_applicable", "Marked not applicable");

    [RelayCommand]
    private async Task CatalogFitAsync(OpportunityRow row)
    {
        // IsFitting marks the row while its fit runs, and the finally block clears it even when
        // the call throws. Errors go to StatusMessage instead of being rethrown, so a batch run
        // carries on past a failed row.
        if (row == null) return;
        row.IsFitting = true;
        try
        {
            var brief = await _api.AiFitAsync(row.Id, refresh: false, allowFetch: true);
            // A case-insensitive "not_applicable" in either AutoReview or ReviewStatus takes the
            // row out of the inbox instead of scoring it. The row is then flagged in the session,
            // removed locally, and the explorer reloads.
            if (string.Equals(brief.AutoReview, "not_applicable", System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(brief.ReviewStatus, "not_applicable", System.StringComparison.OrdinalIgnoreCase))
            {
                _session.ApplyFlagChange(row.Id, "not_applicable");
                RemoveLocal(row.Id);
                StatusMessage = $"{row.Title}: not applicable" + (brief.DocsFetched ? " (checked documents)" : "") + $" · {brief.FitWhy ?? brief.Recommendation}";
                await _explorer.ReloadCommand.ExecuteAsync(null);
                return;
            }
            row.ApplyFit(brief);
            StatusMessage = $"{row.Title}: catalog Fit {brief.FitScore}/100 · {brief.Recommendation}" + (brief.DocsFetched ? " · documents reviewed" : "");
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            row.IsFitting = false;
        }
    }

    [RelayCommand]
    private async Task AssessPageAsync()
    {
        // Only rows without an AiScore are picked; the count found becomes the limit for the batch
        // run.
        var targets = Items.Where(r => !r.AiScore.HasValue).Take(CatalogPageLimit).ToList();
        if (targets.Count == 0)
        {
            StatusMessage = "Every row on this page already has a catalog Fit";
            return;
        }
        await CatalogFitManyAsync(targets.Count);
    }

    [RelayCommand] private Task CatalogFitAllAsync() => CatalogFitManyAsync(null);
    [RelayCommand] private Task CatalogFit25Async() => CatalogFitManyAsync(25);
    [RelayCommand] private Task CatalogFit50Async() => CatalogFitManyAsync(PageSize);
    [RelayCommand] private Task CatalogFit100Async() => CatalogFitManyAsync(100);

    private async Task CatalogFitManyAsync(int? limit)
    {
        // CatalogBusy stops a second batch from starting while one is running. A null limit
        // becomes int.MaxValue, which means the run continues until no pages remain.
        if (CatalogBusy) return;
        CatalogBusy = true;
        var remaining = limit ?? int.MaxValue;
        var done = 0;
        var failed = 0;
        // The tried set is keyed by id and lasts across page changes, so a row that failed is not
        // tried again after a reload.
        var tried = new HashSet<string>();
        try
        {
            while (remaining > 0)
            {
                // Rows already scored, still being fitted or already tried in this run are skipped,
                // so a pass over the page never scores a row twice and a failed fit is not retried.
                // When nothing is left on this page, the loop advances a page and reloads instead
                // of ending early.
                var targets = Items.Where(r => !r.AiScore.HasValue && !r.IsFitting && !tried.Contains(r.Id)).Take(remaining).ToList();
                if (targets.Count == 0)
                {
                    // Reaching the end of the eligible rows on this page moves Offset forward, so
                    // the visible page changes as the batch goes on. The run stops when there is
                    // no next page or the new page is empty.
                    if (!CanNext)
                        break;
                    Offset += PageSize;
                    await LoadAsync();
                    if (Items.Count == 0)
                        break;
                    continue;
                }
                foreach (var row in targets)
                {
                    StatusMessage = $"Catalog Fit {done + 1}…";
                    tried.Add(row.Id);
                    await CatalogFitAsync(row);
                    // Done counts attempts, not successes. A row that was removed as not
                    // applicable is no longer in Items, so it is not counted as failed. Example:
                    // 10 tried, 2 removed and 1 still unscored gives "10 notice(s), 1 failed".
                    done++;
                    // A row still listed without a score got no fit (the call failed or gave none).
                    if (!row.AiScore.HasValue && Items.Contains(row))
                        failed++;
                    remaining--;
                    if (remaining <= 0)
                        break;
                }
            }
            StatusMessage = done == 0 ? "Every listed notice already has a catalog Fit" : $"Catalog Fit on {done} notice(s)" + (failed > 0 ? $", {failed} failed" : "");
        }
        finally
        {
            CatalogBusy = false;
        }
    }

    [RelayCommand]
    private async Task OpenBidAsync(OpportunityRow row)
    {
        if (row == null) return;
        // Opens the bid on its "overview" section.
        await BidNavigation.OpenAsync(row.Id, "overview");
    }

    /// <summary>
    /// RunAiTriage and InboxTriage50 both use PageSize, so they are the same 50-id run.
    /// </summary>
    [RelayCommand] private Task RunAiTriageAsync() => RunAiTriageLimitedAsync(PageSize);
    [RelayCommand] private Task InboxTriageAllAsync() => RunAiTriageLimitedAsync(null);
    [RelayCommand] private Task InboxTriage25Async() => RunAiTriageLimitedAsync(25);
    [RelayCommand] private Task InboxTriage50Async() => RunAiTriageLimitedAsync(PageSize);
    [RelayCommand] private Task InboxTriage100Async() => RunAiTriageLimitedAsync(100);

    [RelayCommand]
    private async Task DownloadProcessListAsync()
    {
        // A null limit collects every id in the list across all API pages, not just the visible
        // page.
        var ids = await CollectListIdsAsync(null);
        if (ids.Count == 0)
        {
            StatusMessage = "No notices in the list to download";
            return;
        }
        try
        {
            var status = await _api.StartInboxDocPipelineAsync(ids);
            StatusMessage = string.IsNullOrWhiteSpace(status.Message) ? $"Downloading documents for {ids.Count} notice(s)…" : status.Message;
            // The session is notified before the job window opens.
            _session.NotifyDocJob();
            await _docJob.ShowAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
    }

    private async Task RunAiTriageLimitedAsync(int? limit)
    {
        // Example: 250 ids are sent as chunks of 100, 100 and 50. Rows are added after each chunk,
        // so on an exception the rows from chunks that already finished stay in TriageItems.
        var sampleIds = await CollectListIdsAsync(limit);
        if (sampleIds.Count == 0)
        {
            StatusMessage = "No notices in the list to triage";
            return;
        }

        TriageBusy = true;
        TriageVisible = true;
        TriageStatus = $"Asking Azure AI to review {sampleIds.Count} notices against the catalog…";
        TriageItems.Clear();
        try
        {
            var remaining = sampleIds.ToList();
            AiTriageResponseDto? last = null;
            while (remaining.Count > 0)
            {
                var chunk = remaining.Take(100).ToList();
                remaining.RemoveRange(0, chunk.Count);
                last = await _api.AiTriageAsync(chunk, chunk.Count);
                foreach (var item in last.Items)
                    TriageItems.Add(AiTriageRow.From(item, item.DismissSuggested));
            }
            // Only the last chunk's message is kept; without one, the status counts all rows
            // gathered.
            TriageStatus = last?.Message ?? $"Reviewed {TriageItems.Count} notices";
            StatusMessage = TriageStatus;
            Offset = 0;
            await LoadAsync();
        }
        catch (Exception ex)
        {
            TriageStatus = ex.Message;
            StatusMessage = ex.Message;
        }
        finally
        {
            TriageBusy = false;
        }
    }

    /// <summary>All notice ids in the current list (across API pages unless <paramref name="limit"/> is set).</summary>
    private async Task<List<string>> CollectListIdsAsync(int? limit)
    {
        // Starts with the visible rows and then pages the API from offset 0 with the same filters
        // as LoadAsync. The seen set drops blank ids and repeats, so visible rows that appear
        // again in API pages are not added twice. Example: a cap of 25 on a full page returns
        // after 25 rows without any API call.
        var cap = limit ?? int.MaxValue;
        var ids = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var item in Items)
        {
            if (string.IsNullOrWhiteSpace(item.Id) || !seen.Add(item.Id))
                continue;
            ids.Add(item.Id);
            if (ids.Count >= cap)
                return ids;
        }

        var pageOffset = 0;
        while (ids.Count < cap)
        {
            var page = await _api.OpportunitiesAsync(
                Query, pageOffset, PageSize, SortBy, SortDir, Source, false, "", true,
                HideJunk ? 0.01 : null, Region);
            if (page.Items.Count == 0)
                break;
            foreach (var item in page.Items)
            {
                if (string.IsNullOrWhiteSpace(item.Id) || !seen.Add(item.Id))
                    continue;
                ids.Add(item.Id);
                if (ids.Count >= cap)
                    return ids;
            }
            // Advances by the number of items received, not by PageSize, and stops once it reaches
            // the server's Total.
            pageOffset += page.Items.Count;
            if (pageOffset >= page.Total)
                break;
        }
        return ids;
    }

    [RelayCommand]
    private void SelectSuggestedDismiss()
    {
        foreach (var item in TriageItems)
            item.Selected = item.DismissSuggested;
    }

    [RelayCommand]
    private void ClearTriageSelection()
    {
        foreach (var item in TriageItems)
            item.Selected = false;
    }

    [RelayCommand]
    private void CloseTriagePanel()
    {
        TriageVisible = false;
        TriageItems.Clear();
        TriageStatus = "";
    }

    [RelayCommand]
    private async Task ApplyTriageDismissAsync()
    {
        var selected = TriageItems.Where(r => r.Selected).Select(r => r.OpportunityId).ToList();
        if (selected.Count == 0)
        {
            StatusMessage = "Select at least one notice to mark not interested";
            return;
        }

        await RunBusyAsync(async () =>
        {
            var result = await _api.AiTriageApplyAsync(selected);
            // Uses the server's list of not-interested ids when it has any, and otherwise the
            // selected ids.
            var marked = result.Flags?.NotInterestedIds?.Count > 0
                ? result.Flags.NotInterestedIds
                : selected;
            _session.ApplyBulkStatus(marked, "not_interested");
            StatusMessage = string.IsNullOrWhiteSpace(result.Message)
                ? $"Marked {result.Updated} as not interested"
                : result.Message;
            CloseTriagePanel();
            Offset = 0;
            await LoadAsync();
            await _explorer.ReloadCommand.ExecuteAsync(null);
        }, $"Marking {selected.Count} as not interested…");
    }

    private async Task ReviewAsync(OpportunityRow row, string status, string done)
    {
        if (row == null) return;
        await RunBusyAsync(async () =>
        {
            // The snapshot is taken before the row is removed, so the published review still
            // carries the row's data.
            var snapshot = ReviewListHelpers.ToSnapshot(row);
            // The session and list change only once the server has stored the review, so a failed
            // call leaves the row and its flag as they were.
            var flags = await _api.SetReviewAsync(row.Id, status);
            _session.ApplyFlagChange(row.Id, status);
            RemoveLocal(row.Id);
            // The flags returned by the server are applied after the local flag change and the
            // removal.
            _session.ApplyFlags(flags);
            StatusMessage = done;
            _session.PublishReview(row.Id, status, snapshot);
            await _explorer.ReloadCommand.ExecuteAsync(null);
        });
    }

    private void OnReviewChanged(ReviewChange change)
    {
        var status = change.Status;
        // Only these six statuses take a row out of the inbox; any other status leaves it listed.
        if (status != "interested" && status != "not_interested" && status != "bid" && status != "missed" && status != "no_fit" && status != "not_applicable")
            return;
        // The removal is dispatched to the main thread because Items is a bound collection.
        MainThread.BeginInvokeOnMainThread(() => RemoveLocal(change.OpportunityId));
    }

    private void RemoveLocal(string opportunityId)
    {
        // Total goes down only when RemoveById reports a removal, so a repeat removal of the same
        // id leaves the count alone. Math.Max keeps Total from going below zero.
        if (!ReviewListHelpers.RemoveById(Items, opportunityId))
            return;
        Total = Math.Max(0, Total - 1);
        OnPropertyChanged(nameof(CountLine));
        OnPropertyChanged(nameof(CanNext));
        OnPropertyChanged(nameof(CanPrev));
    }

    private async Task LoadAsync()
    {
        // When the session needs authentication, the app navigates to the connect route and
        // nothing is loaded.
        if (_session.AuthNeeded)
        {
            await Shell.Current.GoToAsync("//connect");
            return;
        }
        await RunBusyAsync(async () =>
        {
            // Sources are fetched again on every load, and the picker selection is matched to
            // Source. When no option matches, the first one is used.
            var srcList = await _api.SourcesAsync();
            BrowseHelpers.FillSourcePicker(Sources, srcList);
            if (SelectedSource == null || SelectedSource.Id != Source)
                SelectedSource = Sources.FirstOrDefault(s => s.Id == Source) ?? Sources.FirstOrDefault();
            if (SelectedRegion == null || SelectedRegion.Id != Region)
                SelectedRegion = Regions.FirstOrDefault(r => r.Id == Region) ?? Regions.FirstOrDefault();
            // Uses the same arguments as CollectListIdsAsync, so the batch and triage commands see
            // the same list as this page.
            var page = await _api.OpportunitiesAsync(
                Query, Offset, PageSize, SortBy, SortDir, Source, false, "", true,
                HideJunk ? 0.01 : null, Region);
            Total = page.Total;
            Items.Clear();
            foreach (var item in page.Items)
                Items.Add(OpportunityRow.From(item));
            StatusMessage = HideJunk ? $"{Total} unreviewed (no-match hidden)" : $"{Total} unreviewed";
            OnPropertyChanged(nameof(CountLine));
            OnPropertyChanged(nameof(CanNext));
            OnPropertyChanged(nameof(CanPrev));
        }, "Loading new bids…");
    }
}
