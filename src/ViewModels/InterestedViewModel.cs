/*
 * Shows a paged, filtered list of opportunities the user marked as interested, alongside a
 * separately paged shared-history list, and runs per-row and batch actions against the API. Every
 * filter, sort and toggle change goes through a generated change hook into ReloadAsync, which
 * resets both offsets and calls LoadAsync to refetch sources, both pages and the session flags. A
 * review outcome change is applied to the session and to the local Items and Total first, then
 * sent to the server, and then published through the session with a snapshot of the row.
 * ReviewChanged events from the session update the same local list on the main thread. The batch
 * commands share BatchBusy so only one runs at a time, and they walk every matching item through
 * LoadAllAsync rather than just the visible page.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ProcurementMaui.Helpers;
using ProcurementMaui.Models;
using ProcurementMaui.Services;

namespace ProcurementMaui.ViewModels;

public partial class InterestedViewModel : BaseViewModel
{
    /// <summary>
    /// Page length for both the interested list and the shared list; CatalogFit50Async also reuses
    /// it as its item limit.
    /// </summary>
    private const int PageSize = 50;

    private readonly ApiClient _api;
    private readonly AppSession _session;
    private readonly AppUpdateService _updates;

    /// <summary>
    /// Source id sent as the source filter. It is kept in step with SelectedSource by
    /// OnSelectedSourceChanged and reconciled back in LoadAsync.
    /// </summary>
    [ObservableProperty]
    private string _source = "";

    [ObservableProperty]
    private string _region = "";

    /// <summary>
    /// Server sort key, which PickSortAsync sets to one of closing_date, relevance_score or
    /// published_date. Both the interested query and the shared query use it.
    /// </summary>
    [ObservableProperty]
    private string _sortBy = "closing_date";

    [ObservableProperty]
    private string _sortDir = "asc";

    /// <summary>
    /// Start index of the current interested page, moved in steps of PageSize and reset to zero on
    /// every reload.
    /// </summary>
    [ObservableProperty]
    private int _offset;

    /// <summary>
    /// Count reported by the last FlaggedAsync call, adjusted up or down by ApplyLocalReview so the
    /// status text stays right between reloads.
    /// </summary>
    [ObservableProperty]
    private int _total;

    /// <summary>
    /// Start index for the shared list, paged independently of Offset against SharedTotal.
    /// </summary>
    [ObservableProperty]
    private int _sharedOffset;

    [ObservableProperty]
    private int _sharedTotal;

    [ObservableProperty]
    private NamedOption? _selectedRegion;

    [ObservableProperty]
    private SourcePickerItem? _selectedSource;

    /// <summary>
    /// Progress or result text for the batch commands, kept apart from StatusMessage, which per-row
    /// actions and loads use.
    /// </summary>
    [ObservableProperty]
    private string _batchStatus = "";

    /// <summary>
    /// Set for the whole run of any batch command; while it is true the other batch commands and
    /// the per-row AI, document and review actions return at once.
    /// </summary>
    [ObservableProperty]
    private bool _batchBusy;

    [ObservableProperty]
    private bool _showShared;

    [ObservableProperty]
    private bool _hideClosed;

    /// <summary>
    /// The only status filter on at start, so the first load lists just rows still marked
    /// interested.
    /// </summary>
    [ObservableProperty]
    private bool _showActive = true;

    [ObservableProperty]
    private bool _showBid;

    [ObservableProperty]
    private bool _showMissed;

    [ObservableProperty]
    private bool _showNoFit;

    public ObservableCollection<OpportunityRow> Items { get; } = new();
    public ObservableCollection<SharedRow> SharedItems { get; } = new();
    public ObservableCollection<SourcePickerItem> Sources { get; } = new();
    public ObservableCollection<NamedOption> Regions { get; } =
        new(BrowseHelpers.RegionOptions);
    public IReadOnlyList<string> SortByOptions { get; } = BrowseHelpers.SortByOptions;
    public IReadOnlyList<string> SortDirOptions { get; } = BrowseHelpers.SortDirOptions;

    /// <summary>
    /// Points at the most recently constructed instance, which the constructor sets.
    /// </summary>
    public static InterestedViewModel? Current { get; private set; }

    public InterestedViewModel(ApiClient api, AppSession session, AppUpdateService updates)
    {
        _api = api;
        _session = session;
        _updates = updates;
        Title = "Interested";
        Current = this;
        // Lets review changes made elsewhere update this list without a full reload.
        _session.ReviewChanged += OnReviewChanged;
    }

    [RelayCommand]
    private Task AppearingAsync() => ReloadAsync();

    [RelayCommand]
    private async Task ReloadAsync()
    {
        // Both offsets go back to zero because a new filter or sort can shrink the result, and a
        // stale offset could point past the last page.
        Offset = 0;
        SharedOffset = 0;
        await LoadAsync();
    }

    [RelayCommand]
    private async Task NextPageAsync()
    {
        // Moves forward only when another item exists beyond this page: with Offset 50 and Total
        // 100, 100 >= 100 so it stays; with Offset 0 and Total 51 it moves to 50.
        if (Offset + PageSize >= Total)
        {
            return;
        }

        Offset += PageSize;
        await LoadAsync();
    }

    [RelayCommand]
    private async Task PrevPageAsync()
    {
        // Clamped so that going back from the first page reloads offset zero instead of going
        // negative.
        Offset = Math.Max(0, Offset - PageSize);
        await LoadAsync();
    }

    [RelayCommand]
    private async Task NextSharedPageAsync()
    {
        // Same end-of-list rule as NextPageAsync, checked against the shared list's own total.
        if (SharedOffset + PageSize >= SharedTotal)
        {
            return;
        }

        SharedOffset += PageSize;
        await LoadAsync();
    }

    [RelayCommand]
    private async Task PrevSharedPageAsync()
    {
        SharedOffset = Math.Max(0, SharedOffset - PageSize);
        await LoadAsync();
    }

    [RelayCommand]
    private async Task OpenBidAsync(OpportunityRow? row)
    {
        if (row is null)
        {
            return;
        }

        await BidNavigation.OpenAsync(row.Id, "overview");
    }

    [RelayCommand]
    private async Task AiFitAsync(OpportunityRow? row)
    {
        if (row is null || BatchBusy)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            // The result is written onto the row itself, so the score shows without reloading the
            // list.
            var fit = await _api.AiFitAsync(row.Id, false, true);
            row.AiScore = fit.FitScore;
            row.AiRecommendation = fit.Recommendation;
            StatusMessage = $"AI fit {fit.FitScore}/100";
        }, "Running AI fit…");
    }

    [RelayCommand]
    private async Task CollectDocsAsync(OpportunityRow? row)
    {
        if (row is null || BatchBusy)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            // Collection must come first; zip extraction is best effort, so processing still runs
            // on whatever was downloaded. Errors from collecting or processing are not caught
            // here.
            var collect = await _api.CollectDocumentsAsync(row.Id, false);
            try
            {
                await _api.ExtractDocumentZipsAsync(row.Id);
            }
            catch
            {
                // process still allowed on downloaded files
            }

            var process = await _api.ProcessDocumentsAsync(row.Id);
            // A null download count is shown as zero files.
            row.DocCount = collect.Downloaded ?? 0;
            row.ProcessedCount = process.Ok;
            StatusMessage = $"Collected {collect.Downloaded ?? 0} file(s)";
        }, "Collecting documents…");
    }

    [RelayCommand]
    private Task MarkBidAsync(OpportunityRow? row) => SetOutcomeAsync(row, "bid");

    [RelayCommand]
    private Task MarkMissedAsync(OpportunityRow? row) => SetOutcomeAsync(row, "missed");

    [RelayCommand]
    private Task MarkNoFitAsync(OpportunityRow? row) => SetOutcomeAsync(row, "no_fit");

    [RelayCommand]
    private Task ReturnActiveAsync(OpportunityRow? row) =>
        SetOutcomeAsync(row, "interested");

    /// <summary>
    /// Shared by the four outcome commands. The snapshot is taken before ApplyLocalReview can
    /// remove the row, so the row can be rebuilt and published. The local change happens before the
    /// server call, and the server's returned flags then replace the session's local guess.
    /// </summary>
    private async Task SetOutcomeAsync(OpportunityRow? row, string status)
    {
        if (row is null || BatchBusy)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            var snapshot = ReviewListHelpers.ToSnapshot(row);
            _session.ApplyFlagChange(row.Id, status);
            ApplyLocalReview(row.Id, status, snapshot);
            var flags = await _api.SetReviewAsync(row.Id, status);
            _session.ApplyFlags(flags);
            _session.PublishReview(row.Id, status, snapshot);
        });
    }

    [RelayCommand]
    private async Task RemoveAsync(OpportunityRow? row)
    {
        if (row is null || BatchBusy)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            // Unlike SetOutcomeAsync, this waits for the server to accept not_interested before it
            // removes the row locally. Clearing the star afterwards is best effort.
            var snapshot = ReviewListHelpers.ToSnapshot(row);
            _session.ApplyFlagChange(row.Id, "not_interested");
            var flags = await _api.SetReviewAsync(row.Id, "not_interested");
            _session.ApplyFlags(flags);
            try
            {
                await _api.SetFlagAsync(row.Id, false);
            }
            catch
            {
                // star may already be off
            }

            // Called without a snapshot because a not_interested status only removes the row and
            // never rebuilds it.
            ApplyLocalReview(row.Id, "not_interested");
            StatusMessage = "Removed from interested";
            _session.PublishReview(row.Id, "not_interested", snapshot);
        });
    }

    /// <summary>
    /// BeginInvokeOnMainThread posts the list update to the main thread, so Items and Total, which
    /// the UI binds to, are changed there.
    /// </summary>
    private void OnReviewChanged(ReviewChange change) =>
        MainThread.BeginInvokeOnMainThread(() => ApplyLocalReview(change.OpportunityId, change.Status, change.Snapshot));

    /// <summary>
    /// Brings Items and Total in line with one review status without refetching. A row is removed,
    /// then put back at the front from the snapshot only if the current filters would list it.
    /// Total rises only when a row is added that was not already present, and falls only when a row
    /// is removed and not re-added.
    /// </summary>
    private void ApplyLocalReview(string opportunityId, string status, OpportunityRowSnapshot? snapshot = null)
    {
        if (status == "interested")
        {
            // The old copy is removed first so that a re-added row moves to the front and is never
            // counted twice.
            var removed = ReviewListHelpers.RemoveById(Items, opportunityId);
            if (!ShowActive)
            {
                if (removed)
                {
                    Total = Math.Max(0, Total - 1);
                }

                StatusMessage = $"{Total} interested";
                return;
            }

            // Without a snapshot the row cannot be rebuilt, so an interested change from elsewhere
            // shows only after a reload.
            if (snapshot is null)
            {
                return;
            }

            var row = ReviewListHelpers.FromSnapshot(snapshot);
            row.ReviewStatus = "interested";
            ReviewListHelpers.UpsertFront(Items, row);
            // Example: the row is already listed and ShowActive is on, so removed is true, the row
            // moves to the front and Total stays the same; a row new to this list adds one.
            if (!removed)
            {
                Total += 1;
            }

            StatusMessage = $"{Total} interested";
            return;
        }

        if (status is "bid" or "missed" or "no_fit")
        {
            var removed = ReviewListHelpers.RemoveById(Items, opportunityId);
            // An outcome leaves the active list; the row is listed again only when the matching
            // filter is on.
            var listed = (status == "bid" && ShowBid)
                         || (status == "missed" && ShowMissed)
                         || (status == "no_fit" && ShowNoFit);
            if (!listed)
            {
                if (removed)
                {
                    Total = Math.Max(0, Total - 1);
                }

                // The same message is set whether or not the row is still listed, so both branches
                // report the outcome the same way.
                StatusMessage = status switch { "bid" => "Marked bid on", "missed" => "Marked missed close", _ => "Marked didn't fit" };
                return;
            }

            // Without a snapshot nothing is inserted, even when the matching filter is on.
            if (snapshot is not null)
            {
                var row = ReviewListHelpers.FromSnapshot(snapshot);
                row.ReviewStatus = status;
                ReviewListHelpers.UpsertFront(Items, row);
                if (!removed)
                {
                    Total += 1;
                }
            }

            StatusMessage = status switch { "bid" => "Marked bid on", "missed" => "Marked missed close", _ => "Marked didn't fit" };
            return;
        }

        // Any other status leaves the list unchanged here. Only these two values count as
        // leaving the interested list.
        if (status is not ("not_interested" or "none"))
        {
            return;
        }

        // A row that is not on the current page leaves Total and the message unchanged.
        if (!ReviewListHelpers.RemoveById(Items, opportunityId))
        {
            return;
        }

        Total = Math.Max(0, Total - 1);
        StatusMessage = $"{Total} interested";
    }

    /// <summary>
    /// Collects, extracts and processes documents for every item the current filters match, across
    /// all pages and one item at a time. A failure on one item is counted and the loop moves on. A
    /// failure outside the loop, such as in LoadAllAsync, ends up in BatchStatus.
    /// </summary>
    [RelayCommand]
    private async Task CollectAllAsync()
    {
        if (BatchBusy)
        {
            return;
        }

        BatchBusy = true;
        try
        {
            var all = await LoadAllAsync();
            var i = 0;
            var withDocs = 0;
            var failed = 0;
            foreach (var o in all)
            {
                i++;
                BatchStatus = $"Collecting {i}/{all.Count}: {o.Title}";
                try
                {
                    var collect = await _api.CollectDocumentsAsync(o.Id, false);
                    try
                    {
                        await _api.ExtractDocumentZipsAsync(o.Id);
                    }
                    catch
                    {
                        // nested zips optional
                    }

                    await _api.ProcessDocumentsAsync(o.Id);
                    // An item counts toward "with files" only when at least one file was
                    // downloaded. An item that processed without new downloads still counts as
                    // done, not as failed.
                    if ((collect.Downloaded ?? 0) > 0)
                    {
                        withDocs++;
                    }
                }
                catch
                {
                    failed++;
                }
            }

            // Example: 10 items, 7 with downloads and 1 throwing gives "Document collect: 7/10
            // with files, 1 failed."
            BatchStatus = failed == 0
                ? $"Document collect complete: {withDocs}/{all.Count} with files."
                : $"Document collect: {withDocs}/{all.Count} with files, {failed} failed.";
            // Reloads the visible page so document counts from the batch show up.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            BatchStatus = ex.Message;
        }
        finally
        {
            BatchBusy = false;
        }
    }

    /// <summary>
    /// Like CollectAllAsync but skips downloading: it extracts zips best effort and processes
    /// documents already present, adding up each item's Ok count.
    /// </summary>
    [RelayCommand]
    private async Task ProcessAllAsync()
    {
        if (BatchBusy)
        {
            return;
        }

        BatchBusy = true;
        try
        {
            var all = await LoadAllAsync();
            var ok = 0;
            var failed = 0;
            var i = 0;
            foreach (var o in all)
            {
                i++;
                BatchStatus = $"Processing {i}/{all.Count}: {o.Title}";
                try
                {
                    try
                    {
                        await _api.ExtractDocumentZipsAsync(o.Id);
                    }
                    catch
                    {
                        // nested zips optional
                    }

                    var process = await _api.ProcessDocumentsAsync(o.Id);
                    ok += process.Ok;
                }
                catch
                {
                    failed++;
                }
            }

            BatchStatus = failed == 0
                ? $"Document processing complete: {ok} LLM extract(s) ready."
                : $"Document processing: {ok} extract(s), {failed} failed.";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            BatchStatus = ex.Message;
        }
        finally
        {
            BatchBusy = false;
        }
    }

    [RelayCommand]
    private async Task ShowPageMenuAsync()
    {
        // The toggle labels depend on the current state, so the chosen action is matched against
        // these computed strings with when guards rather than fixed case labels.
        var sharedLabel = ShowShared ? "Hide shared history" : "Shared history";
        var closedLabel = HideClosed ? "Show closed" : "Hide closed";
        var activeLabel = ShowActive ? "Hide active" : "Show active";
        var bidLabel = ShowBid ? "Hide bid on" : "Show bid on";
        var missedLabel = ShowMissed ? "Hide missed close" : "Show missed close";
        var noFitLabel = ShowNoFit ? "Hide didn't fit" : "Show didn't fit";
        var action = await PageActions.SheetAsync(
            "Interested",
            "Help for this page",
            "Refresh",
            "Check for updates",
            "Source…",
            "Sort…",
            closedLabel,
            activeLabel,
            bidLabel,
            missedLabel,
            noFitLabel,
            "AI scores",
            "Rescore + AI",
            "Collect docs",
            "Process LLM",
            sharedLabel);
        switch (action)
        {
            case "Help for this page":
                await AppHelp.ShowContextAsync();
                break;
            case "Refresh":
                await ReloadAsync();
                break;
            case "Check for updates":
                await _updates.CheckFromUiAsync();
                break;
            case "Source…":
                await PickSourceAsync();
                break;
            case "Sort…":
                await PickSortAsync();
                break;
            // Each toggle flips one property, and the property's change hook reloads the list.
            case var _ when action == closedLabel:
                HideClosed = !HideClosed;
                break;
            case var _ when action == activeLabel:
                ShowActive = !ShowActive;
                break;
            case var _ when action == bidLabel:
                ShowBid = !ShowBid;
                break;
            case var _ when action == missedLabel:
                ShowMissed = !ShowMissed;
                break;
            case var _ when action == noFitLabel:
                ShowNoFit = !ShowNoFit;
                break;
            case "AI scores":
                await GenerateMissingAiAsync();
                break;
            case "Rescore + AI":
            case "Reprocess + AI":
                await ReprocessAllAsync(true);
                break;
            case "Collect docs":
                await CollectAllAsync();
                break;
            case "Process LLM":
                await ProcessAllAsync();
                break;
            case var _ when action == sharedLabel:
                ShowShared = !ShowShared;
                break;
        }
    }

    [RelayCommand]
    private async Task ShowItemMenuAsync(OpportunityRow? row)
    {
        if (row is null)
        {
            return;
        }

        // Each outcome entry becomes "Return to active" when the row already has that status. A
        // row holds one status, so at most one such entry appears.
        var items = new List<string> { "Open bid", "AI fit", "Collect docs" };
        items.Add(row.ReviewStatus == "bid" ? "Return to active" : "Mark bid on");
        items.Add(row.ReviewStatus == "missed" ? "Return to active" : "Mark missed close");
        items.Add(row.ReviewStatus == "no_fit" ? "Return to active" : "Mark didn't fit");
        items.Add("Remove");
        if (row.HasUrl)
        {
            items.Add("Open URL");
        }

        // Titles longer than 40 characters keep their first 37 and an ellipsis, so a 50-character
        // title becomes 38 characters.
        var action = await PageActions.SheetAsync(
            row.Title.Length <= 40 ? row.Title : row.Title[..37] + "…",
            [.. items]);
        switch (action)
        {
            case "Open bid":
                await OpenBidAsync(row);
                break;
            case "AI fit":
                await AiFitAsync(row);
                break;
            case "Collect docs":
                await CollectDocsAsync(row);
                break;
            case "Mark bid on":
                await MarkBidAsync(row);
                break;
            case "Mark missed close":
                await MarkMissedAsync(row);
                break;
            case "Mark didn't fit":
                await MarkNoFitAsync(row);
                break;
            case "Return to active":
                await ReturnActiveAsync(row);
                break;
            case "Remove":
                await RemoveAsync(row);
                break;
            case "Open URL":
                await row.OpenUrlCommand.ExecuteAsync(null);
                break;
        }
    }

    /// <summary>
    /// With no sources loaded there is nothing to offer, so the sheet is not shown.
    /// </summary>
    private async Task PickSourceAsync()
    {
        var labels = Sources.Select(s => s.Name).ToArray();
        if (labels.Length == 0)
        {
            return;
        }

        var choice = await PageActions.SheetAsync("Source", labels);
        if (choice is null)
        {
            return;
        }

        // Matches by display name, taking the first match if names repeat. Setting SelectedSource
        // starts a reload through OnSelectedSourceChanged when the Id differs from Source.
        SelectedSource = Sources.FirstOrDefault(s => s.Name == choice);
    }

    private async Task PickSortAsync()
    {
        var action = await PageActions.SheetAsync(
            "Sort by",
            "Relevance",
            "Closing date",
            "Published date",
            "Direction…");
        // Setting SortBy to a value it already has raises no change, so choosing the current sort
        // does not reload.
        switch (action)
        {
            case "Relevance":
                SortBy = "relevance_score";
                break;
            case "Closing date":
                SortBy = "closing_date";
                break;
            case "Published date":
                SortBy = "published_date";
                break;
            case "Direction…":
                await PickSortDirAsync();
                break;
        }
    }

    private async Task PickSortDirAsync()
    {
        var action = await PageActions.SheetAsync("Direction", "Descending", "Ascending");
        // Dismissing the sheet leaves SortDir unchanged.
        if (action == "Descending")
        {
            SortDir = "desc";
        }
        else if (action == "Ascending")
        {
            SortDir = "asc";
        }
    }

    [RelayCommand]
    private Task GenerateMissingAiAsync() => CatalogFitManyAsync(null);

    [RelayCommand]
    private Task CatalogFit25Async() => CatalogFitManyAsync(25);

    /// <summary>
    /// The 50-item limit reuses PageSize.
    /// </summary>
    [RelayCommand]
    private Task CatalogFit50Async() => CatalogFitManyAsync(PageSize);

    [RelayCommand]
    private Task CatalogFit100Async() => CatalogFitManyAsync(100);

    /// <summary>
    /// Scores, one at a time, matching items that have no AI fit score yet, up to an optional
    /// limit. It first checks server settings and stops with a message unless a key, an endpoint
    /// and a deployment are all set. Per-item failures are counted and skipped, and the page is
    /// reloaded afterwards.
    /// </summary>
    private async Task CatalogFitManyAsync(int? limit)
    {
        if (BatchBusy)
        {
            return;
        }

        BatchBusy = true;
        try
        {
            var ping = await _api.SettingsAsync();
            if ((!ping.HasAzureAiKey1 && !ping.HasAzureAiKey2)
                || string.IsNullOrWhiteSpace(ping.AzureAiEndpoint)
                || string.IsNullOrWhiteSpace(ping.AzureAiDeployment))
            {
                BatchStatus = "Configure Azure AI in Settings first.";
                return;
            }

            var all = await LoadAllAsync();
            // Each item is turned into an OpportunityRow only to read AiScore, using the same
            // conversion as the list display.
            var missing = all
                .Where(o => !OpportunityRow.From(o).AiScore.HasValue)
                .ToList();
            // Example: 80 unscored items with a limit of 25 scores the first 25 in the current
            // sort order.
            if (limit is { } max)
            {
                missing = missing.Take(max).ToList();
            }

            // This also covers an empty list, which reports "All 0 interested item(s)…".
            if (missing.Count == 0)
            {
                BatchStatus = $"All {all.Count} interested item(s) already have an AI fit score.";
                return;
            }

            var ok = 0;
            var failed = 0;
            var i = 0;
            foreach (var o in missing)
            {
                i++;
                BatchStatus = $"AI fit {i}/{missing.Count}: {o.Title}";
                try
                {
                    await _api.AiFitAsync(o.Id, false, true);
                    ok++;
                }
                catch
                {
                    failed++;
                }
            }

            BatchStatus = failed == 0
                ? $"AI fit complete: {ok} scored."
                : $"AI fit complete: {ok} scored, {failed} failed.";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            BatchStatus = ex.Message;
        }
        finally
        {
            BatchBusy = false;
        }
    }

    [RelayCommand]
    private async Task MineInterestedPhrasesAsync()
    {
        if (BatchBusy)
        {
            return;
        }

        BatchBusy = true;
        try
        {
            BatchStatus = "Mining phrases from Interested + strong AI fits…";
            // Results are shown as the server's message, or as a term count when it sends none. Up
            // to eight of the returned terms are then appended.
            var mined = await _api.LearnRelevanceAsync(persist: true, includeInterested: true);
            BatchStatus = string.IsNullOrWhiteSpace(mined.Message)
                ? $"Live heuristics: {mined.Terms?.Count ?? 0} term(s)"
                : mined.Message;
            if (mined.Terms is { Count: > 0 })
            {
                BatchStatus += " — " + string.Join(", ", mined.Terms.Take(8));
            }
        }
        catch (Exception ex)
        {
            BatchStatus = ex.Message;
        }
        finally
        {
            BatchBusy = false;
        }
    }

    /// <summary>
    /// Starts a server-side rescore of interested items. If the server reports it as running or in
    /// the background, it polls every 2 seconds for up to 600 rounds, about 20 minutes, and shows
    /// each phase. It reloads the list whether the job finished or the polling ran out.
    /// </summary>
    [RelayCommand]
    private async Task ReprocessAllAsync(bool refreshAi)
    {
        if (BatchBusy)
        {
            return;
        }

        BatchBusy = true;
        try
        {
            BatchStatus = refreshAi ? "Starting AI refresh for Interested…" : "Reprocessing Interested scores…";
            var started = await _api.ReprocessInterestedAsync(
                refreshAi,
                relearn: true,
                includeInterested: true,
                refreshAi: refreshAi);
            BatchStatus = started.Message;
            if (started.InProgress || started.Background)
            {
                for (var attempt = 0; attempt < 600; attempt++)
                {
                    await Task.Delay(2000);
                    var status = await _api.ReprocessInterestedStatusAsync();
                    BatchStatus = string.IsNullOrWhiteSpace(status.Message)
                        ? $"{status.Phase} {status.Current}/{status.Total}"
                        : status.Message;
                    // Polling stops as soon as the server says the job is no longer in progress.
                    if (!status.InProgress)
                    {
                        break;
                    }
                }
            }

            await LoadAsync();
        }
        catch (Exception ex)
        {
            BatchStatus = ex.Message;
        }
        finally
        {
            BatchBusy = false;
        }
    }

    /// <summary>
    /// Refetches everything the page shows. Without a session it sends the app to the connect route
    /// and loads nothing. Otherwise it refills the source picker, lines the selected source and
    /// region up with the Source and Region ids, replaces Items and SharedItems with fresh pages,
    /// and refreshes the session flags.
    /// </summary>
    private async Task LoadAsync()
    {
        if (_session.AuthNeeded)
        {
            await Shell.Current.GoToAsync("//connect");
            return;
        }

        await RunBusyAsync(async () =>
        {
            var sources = await _api.SourcesAsync();
            BrowseHelpers.FillSourcePicker(Sources, sources, false);
            // If Source matches no option, the first option is chosen. Its Id then becomes Source
            // through OnSelectedSourceChanged, which starts another reload when that Id differs.
            if (SelectedSource is null || SelectedSource.Id != Source)
            {
                SelectedSource = Sources.FirstOrDefault(s => s.Id == Source)
                                 ?? Sources.FirstOrDefault();
            }

            if (SelectedRegion is null || SelectedRegion.Id != Region)
            {
                SelectedRegion = Regions.FirstOrDefault(r => r.Id == Region)
                                 ?? Regions.FirstOrDefault();
            }

            // Same filters as LoadAllAsync, so a batch acts on exactly the items this list pages
            // through. HideClosed is inverted into includeClosed.
            var page = await _api.FlaggedAsync(
                Offset,
                PageSize,
                SortBy,
                SortDir,
                Source,
                includeClosed: !HideClosed,
                includeActive: ShowActive,
                includeBid: ShowBid,
                includeMissed: ShowMissed,
                includeNoFit: ShowNoFit,
                region: Region);
            Total = page.Total;
            // The page replaces Items entirely, undoing any local edits from ApplyLocalReview with
            // the server's view.
            Items.Clear();
            foreach (var item in page.Items)
            {
                Items.Add(OpportunityRow.From(item));
            }

            // The shared list takes only the sort settings, not the source, region or status
            // filters.
            var shared = await _api.SharedAsync(SharedOffset, PageSize, SortBy, SortDir);
            SharedTotal = shared.Total;
            SharedItems.Clear();
            foreach (var item in shared.Items)
            {
                SharedItems.Add(SharedRow.From(item));
            }

            var flags = await _api.FlagsAsync();
            _session.ApplyFlags(flags);

            StatusMessage = $"{Total} interested";
        }, "Loading interested…");
    }

    partial void OnSelectedRegionChanged(NamedOption? value)
    {
        // A null selection becomes the empty id. The equality check stops the assignment made in
        // LoadAsync from starting a reload loop.
        var next = value?.Id ?? "";
        if (Region == next)
        {
            return;
        }

        Region = next;
        _ = ReloadAsync();
    }

    /// <summary>
    /// The reload is started and not awaited; these hooks run only when the generated setter sees a
    /// changed value.
    /// </summary>
    partial void OnSortByChanged(string value) => _ = ReloadAsync();

    partial void OnSortDirChanged(string value) => _ = ReloadAsync();

    partial void OnSelectedSourceChanged(SourcePickerItem? value)
    {
        var next = value?.Id ?? "";
        if (Source == next)
        {
            return;
        }

        Source = next;
        _ = ReloadAsync();
    }

    partial void OnHideClosedChanged(bool value) => _ = ReloadAsync();

    partial void OnShowActiveChanged(bool value) => _ = ReloadAsync();

    partial void OnShowBidChanged(bool value) => _ = ReloadAsync();

    partial void OnShowMissedChanged(bool value) => _ = ReloadAsync();

    partial void OnShowNoFitChanged(bool value) => _ = ReloadAsync();

    /// <summary>
    /// Gathers every item matching the current filters by requesting pages of 100 until a page
    /// comes back empty or the running offset reaches the reported total. Example: a total of 230
    /// takes three requests, at offsets 0, 100 and 200.
    /// </summary>
    private async Task<List<OpportunityDto>> LoadAllAsync()
    {
        var all = new List<OpportunityDto>();
        var pageOffset = 0;
        const int pageSize = 100;
        while (true)
        {
            var page = await _api.FlaggedAsync(
                pageOffset,
                pageSize,
                SortBy,
                SortDir,
                Source,
                includeClosed: !HideClosed,
                includeActive: ShowActive,
                includeBid: ShowBid,
                includeMissed: ShowMissed,
                includeNoFit: ShowNoFit,
                region: Region);
            // An empty page ends the loop even when Total says more remain, so a shrinking result
            // cannot make it request forever.
            if (page.Items.Count == 0)
            {
                break;
            }

            all.AddRange(page.Items);
            // The offset advances by the number of items actually returned, not by the requested
            // page size.
            pageOffset += page.Items.Count;
            if (pageOffset >= page.Total)
            {
                break;
            }
        }

        return all;
    }
}
