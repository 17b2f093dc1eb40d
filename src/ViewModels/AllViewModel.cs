/*
 * Drives the screen that lists all opportunities: it pages a server-side list 100 rows at a time,
 * using the query, source, region, sort and hide filters held in its observable properties.
 * Search, paging, fetch and bulk-dismiss commands reset Offset where needed and then call
 * LoadAsync, which rebuilds Items and Total from ApiClient. The change hooks at the end reset
 * Offset to 0 and reload whenever a filter or sort property really changes. Review decisions go to
 * AppSession first, then to the server, and are then published so other screens follow. The view
 * also listens to AppSession.ReviewChanged to drop rows reviewed elsewhere, while AI triage
 * results sit in TriageItems until the user applies a selection.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls;
using ProcurementMaui.Helpers;
using ProcurementMaui.Services;
using ProcurementMaui.Views;

namespace ProcurementMaui.ViewModels;

public partial class AllViewModel : BaseViewModel
{
    /// <summary>
    /// Points at the most recently constructed instance, since the constructor overwrites it each
    /// time.
    /// </summary>
    public static AllViewModel? Current { get; private set; }

    /// <summary>
    /// Rows of the current page only; cleared and refilled by LoadAsync, and shrunk in place by
    /// ApplyLocalReview.
    /// </summary>
    public ObservableCollection<OpportunityRow> Items { get; } = new();
    public ObservableCollection<SourcePickerItem> Sources { get; } = new();
    /// <summary>
    /// Built as a copy of the shared region option list, so the shared list itself is not changed
    /// here.
    /// </summary>
    public ObservableCollection<NamedOption> Regions { get; } = new(BrowseHelpers.RegionOptions);
    public ObservableCollection<AiTriageRow> TriageItems { get; } = new();

    /// <summary>
    /// One page holds this many rows; the same number drives the request limit, Next/Prev paging
    /// and CatalogFit100.
    /// </summary>
    private const int PageSize = 100;
    private readonly ApiClient _api;
    private readonly AppSession _session;
    private readonly AppUpdateService _updates;

    [ObservableProperty]
    private string _query = "";

    /// <summary>
    /// Zero-based index, in the server's result order, of the first row on the current page.
    /// </summary>
    [ObservableProperty]
    private int _offset;

    /// <summary>
    /// Count reported by the server for the current filters; lowered locally by one for each row
    /// hidden after a review.
    /// </summary>
    [ObservableProperty]
    private int _total;

    /// <summary>
    /// Source id sent to the API; empty means no source filter. Kept in sync with SelectedSource by
    /// OnSelectedSourceChanged and LoadAsync.
    /// </summary>
    [ObservableProperty]
    private string _source = "";

    /// <summary>
    /// Region id sent to the API; empty means no region filter. Mirrors SelectedRegion the same way
    /// Source mirrors SelectedSource.
    /// </summary>
    [ObservableProperty]
    private string _region = "";

    [ObservableProperty]
    private NamedOption? _selectedRegion;

    [ObservableProperty]
    private bool _hideReviewed = true;

    [ObservableProperty]
    private bool _hideJunk = true;

    [ObservableProperty]
    private string _sortBy = "closing_date";

    [ObservableProperty]
    private string _sortDir = "asc";

    [ObservableProperty]
    private SourcePickerItem? _selectedSource;

    [ObservableProperty]
    private bool _triageBusy;

    [ObservableProperty]
    private bool _triageVisible;

    [ObservableProperty]
    private string _triageStatus = "";

    public IReadOnlyList<string> SortByOptions { get; } = BrowseHelpers.SortByOptions;
    public IReadOnlyList<string> SortDirOptions { get; } = BrowseHelpers.SortDirOptions;

    public AllViewModel(ApiClient api, AppSession session, AppUpdateService updates)
    {
        _api = api;
        _session = session;
        _updates = updates;
        Title = "All";
        Current = this;
        // Subscribing here lets reviews published by sibling screens remove rows from this list
        // too.
        _session.ReviewChanged += OnReviewChanged;
    }

    [RelayCommand]
    private Task AppearingAsync()
    {
        // Takes the session's stored preference; if the value differs, OnHideReviewedChanged also
        // starts a load of its own.
        HideReviewed = _session.HideReviewed;
        return LoadAsync();
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        Offset = 0;
        await LoadAsync();
    }

    [RelayCommand]
    private async Task ClearAsync()
    {
        Query = "";
        Source = "";
        Region = "";
        SelectedSource = Sources.FirstOrDefault();
        SelectedRegion = Regions.FirstOrDefault();
        Offset = 0;
        await LoadAsync();
    }

    [RelayCommand]
    private async Task ReloadAsync()
    {
        Offset = 0;
        await LoadAsync();
    }

    [RelayCommand]
    private async Task NextPageAsync()
    {
        // Paging stops when the next page would start at or past Total: with Offset 200 and Total
        // 250, 300 >= 250 returns; with Offset 100, the move to 200 goes ahead.
        if (Offset + PageSize >= Total)
            return;

        Offset += PageSize;
        await LoadAsync();
    }

    [RelayCommand]
    private async Task PrevPageAsync()
    {
        // Clamped at zero: Offset 50 goes to 0, not -50.
        Offset = Math.Max(0, Offset - PageSize);
        await LoadAsync();
    }

    [RelayCommand]
    private async Task FetchNewAsync()
    {
        await RunBusyAsync(async () =>
        {
            // The same endpoint serves both fetch and reconcile, chosen by the reconcile flag; the
            // status text treats a blank Source as all sources.
            await _api.FetchSourcesAsync(reconcile: false, Source);
            StatusMessage = string.IsNullOrWhiteSpace(Source) ? "Fetched new notices" : $"Fetched new notices from {Source}";
            Offset = 0;
            await LoadAsync();
        }, "Fetching new…");
    }

    [RelayCommand]
    private async Task ReconcileAsync()
    {
        await RunBusyAsync(async () =>
        {
            await _api.FetchSourcesAsync(reconcile: true, Source);
            StatusMessage = string.IsNullOrWhiteSpace(Source)
                ? "Full reconciliation started"
                : $"Full reconciliation for {Source}";
            Offset = 0;
            await LoadAsync();
        }, "Reconciling…");
    }

    [RelayCommand]
    private async Task DismissLowAsync()
    {
        await RunBusyAsync(async () =>
        {
            // Heuristic cut-off used both in the request and in the messages, where it is
            // formatted without decimals.
            const double threshold = 35;
            // The first call omits dryRun: false and is used only for its Matched count, which
            // decides whether to ask at all; the second call passes dryRun: false and its Updated
            // count is reported.
            var preview = await _api.BulkDismissAsync(
                source: Source,
                threshold: threshold,
                onlyUnreviewed: true);
            if (preview.Matched <= 0)
            {
                StatusMessage = $"No unreviewed items below heuristic {threshold:0}";
                return;
            }

            var ok = await PageActions.ConfirmAsync(
                "Dismiss low",
                $"Mark {preview.Matched} unreviewed item(s) below heuristic {threshold:0} as not interested?",
                "OK");
            if (!ok)
            {
                StatusMessage = "Dismiss low cancelled";
                return;
            }

            var result = await _api.BulkDismissAsync(
                source: Source,
                threshold: threshold,
                onlyUnreviewed: true,
                dryRun: false);
            StatusMessage = result.Updated > 0
                ? $"Marked {result.Updated} below {threshold:0} as not interested"
                : "No items dismissed";
            Offset = 0;
            await LoadAsync();
        }, "Dismissing low…");
    }

    [RelayCommand]
    private async Task DismissClosedAsync()
    {
        await RunBusyAsync(async () =>
        {
            var preview = await _api.BulkDismissAsync(
                source: Source,
                onlyUnreviewed: true,
                dismissClosed: true);
            if (preview.Matched <= 0)
            {
                StatusMessage = "No unreviewed closed items";
                return;
            }

            var ok = await PageActions.ConfirmAsync(
                "Dismiss closed",
                $"Mark {preview.Matched} unreviewed closed item(s) as not interested?",
                "OK");
            if (!ok)
            {
                StatusMessage = "Dismiss closed cancelled";
                return;
            }

            var result = await _api.BulkDismissAsync(
                source: Source,
                onlyUnreviewed: true,
                dryRun: false,
                dismissClosed: true);
            // Returned ids are pushed into the session as not_interested so other screens see the
            // change before the reload below.
            if (result.Ids.Count > 0)
                _session.ApplyBulkStatus(result.Ids, "not_interested");
            StatusMessage = result.Updated > 0
                ? $"Marked {result.Updated} closed item(s) as not interested"
                : "No unreviewed closed items dismissed";
            Offset = 0;
            await LoadAsync();
        }, "Dismissing closed…");
    }

    [RelayCommand]
    private async Task RunAiTriageAsync()
    {
        // Sends at most the first 50 rows of the page; rows with a blank id are dropped after the
        // cut, so fewer than 50 ids can go out.
        var ids = Items.Take(50).Select(o => o.Id).Where(id => !string.IsNullOrWhiteSpace(id)).ToList();
        if (ids.Count == 0)
        {
            StatusMessage = "No opportunities on this page to review";
            return;
        }

        TriageBusy = true;
        TriageVisible = true;
        TriageStatus = $"Asking Azure AI to review {ids.Count} opportunities…";
        // Clearing before the call empties the panel while the request runs; it is cleared again
        // after the await so only this result's rows are shown.
        TriageItems.Clear();
        // Not wrapped in RunBusyAsync; its own try/finally makes sure TriageBusy is reset even
        // when the call throws.
        try
        {
            var result = await _api.AiTriageAsync(ids, 50);
            TriageItems.Clear();
            foreach (var item in result.Items)
            {
                TriageItems.Add(AiTriageRow.From(item, item.DismissSuggested));
            }

            TriageStatus = result.Message;
            if (result.Errors.Count > 0)
                TriageStatus += " · " + string.Join("; ", result.Errors.Take(2));
            StatusMessage = result.Message;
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

    [RelayCommand]
    private void SelectSuggestedDismiss()
    {
        foreach (var row in TriageItems)
            row.Selected = row.DismissSuggested;
    }

    [RelayCommand]
    private void ClearTriageSelection()
    {
        foreach (var row in TriageItems)
            row.Selected = false;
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
        // Only rows the user ticked are sent; nothing is sent when none are ticked.
        var selected = TriageItems.Where(r => r.Selected).Select(r => r.OpportunityId).ToList();
        if (selected.Count == 0)
        {
            StatusMessage = "Select at least one opportunity to mark not interested";
            return;
        }

        await RunBusyAsync(async () =>
        {
            StatusMessage = $"Marking {selected.Count} as not interested…";
            var result = await _api.AiTriageApplyAsync(selected);
            // Prefers the ids the server reports as not_interested; when that list is null or
            // empty, the session is updated with the ids that were sent.
            var ids = result.Flags?.NotInterestedIds is { Count: > 0 }
                ? result.Flags.NotInterestedIds
                : selected;
            _session.ApplyBulkStatus(ids, "not_interested");
            StatusMessage = string.IsNullOrWhiteSpace(result.Message)
                ? $"Marked {result.Updated} as not interested"
                : result.Message;
            CloseTriagePanel();
            Offset = 0;
            await LoadAsync();
        }, $"Marking {selected.Count} as not interested…");
    }

    [RelayCommand]
    private async Task MarkInterestedAsync(OpportunityRow? row)
    {
        if (row is null)
            return;

        await RunBusyAsync(async () =>
        {
            // The snapshot is taken before any state changes, so the published review carries the
            // row as it was.
            var snapshot = ReviewListHelpers.ToSnapshot(row);
            // The session is updated before the server call, and the row is removed locally; the
            // flags returned by SetReviewAsync then replace the session's view.
            _session.ApplyFlagChange(row.Id, "interested");
            ApplyLocalReview(row.Id, HideReviewed);
            var flags = await _api.SetReviewAsync(row.Id, "interested");
            _session.ApplyFlags(flags);
            StatusMessage = "Marked interested";
            _session.PublishReview(row.Id, "interested", snapshot);
        });
    }

    [RelayCommand]
    private async Task MarkNotInterestedAsync(OpportunityRow? row)
    {
        if (row is null)
            return;

        await RunBusyAsync(async () =>
        {
            var snapshot = ReviewListHelpers.ToSnapshot(row);
            // Same sequence as MarkInterestedAsync, with the not_interested status.
            _session.ApplyFlagChange(row.Id, "not_interested");
            ApplyLocalReview(row.Id, HideReviewed);
            var flags = await _api.SetReviewAsync(row.Id, "not_interested");
            _session.ApplyFlags(flags);
            StatusMessage = "Marked not interested";
            _session.PublishReview(row.Id, "not_interested", snapshot);
        });
    }

    [RelayCommand]
    private async Task MarkNotApplicableAsync(OpportunityRow? row)
    {
        if (row is null)
            return;

        await RunBusyAsync(async () =>
        {
            var snapshot = ReviewListHelpers.ToSnapshot(row);
            // Same sequence as MarkInterestedAsync, with the not_applicable status.
            _session.ApplyFlagChange(row.Id, "not_applicable");
            ApplyLocalReview(row.Id, HideReviewed);
            var flags = await _api.SetReviewAsync(row.Id, "not_applicable");
            _session.ApplyFlags(flags);
            StatusMessage = "Marked not applicable";
            _session.PublishReview(row.Id, "not_applicable", snapshot);
        });
    }

    private bool ApplyAutoNotApplicable(Models.AiFitBriefDto brief, OpportunityRow row)
    {
        // If Catalog Fit reported not_applicable (as auto review or current
        // review status), publish it so other screens update immediately.
        var auto = brief.AutoReview ?? "";
        // Null fields are read as empty strings, so a brief with neither field set returns false.
        var current = brief.ReviewStatus ?? "";
        // Either field matching not_applicable, ignoring case, is enough; when this returns true,
        // the caller skips storing the fit score for that row.
        if (!string.Equals(auto, "not_applicable", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(current, "not_applicable", StringComparison.OrdinalIgnoreCase))
            return false;

        var snapshot = ReviewListHelpers.ToSnapshot(row);
        _session.ApplyFlagChange(row.Id, "not_applicable");
        _session.PublishReview(row.Id, "not_applicable", snapshot);
        return true;
    }

    /// <summary>
    /// Surface review status from sibling screens.
    /// </summary>
    private void OnReviewChanged(ReviewChange change)
    {
        // Only the listed review statuses are acted on; any other status string is ignored.
        switch (change.Status)
        {
            case "interested":
            case "not_interested":
            case "not_applicable":
            case "bid":
            case "missed":
            case "no_fit":
            case "none":
                break;
            default:
                return;
        }

        // Items feeds the bound list, so the removal is posted to the main thread whatever thread
        // raised the event.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            ApplyLocalReview(change.OpportunityId, HideReviewed);
        });
    }

    private void ApplyLocalReview(string opportunityId, bool hideWhenReviewed)
    {
        // With reviewed rows shown, a review leaves the row in place and Total unchanged.
        if (!hideWhenReviewed)
            return;

        // RemoveById's result guards the count: an id that is not on this page, or was already
        // removed, leaves Total alone.
        if (!ReviewListHelpers.RemoveById(Items, opportunityId))
            return;

        // Clamped so Total never goes below zero: 120 becomes 119, while 0 stays 0.
        Total = Math.Max(0, Total - 1);
    }

    [RelayCommand]
    private async Task AiFitAsync(OpportunityRow? row)
    {
        if (row is null)
            return;

        await RunBusyAsync(async () =>
        {
            var brief = await _api.AiFitAsync(row.Id, false, true);
            // A not_applicable answer is published instead of scored, so the row keeps its
            // previous AiScore.
            if (ApplyAutoNotApplicable(brief, row))
            {
                StatusMessage = $"{row.Title}: not applicable";
                return;
            }
            row.AiScore = brief.FitScore;
            row.AiRecommendation = brief.Recommendation;
            StatusMessage = $"Catalog Fit {brief.FitScore}/100";
        }, "Running AI fit…");
    }

    [RelayCommand]
    private Task CatalogFitAllAsync() => CatalogFitManyAsync(null);

    [RelayCommand]
    private Task CatalogFit25Async() => CatalogFitManyAsync(25);

    [RelayCommand]
    private Task CatalogFit50Async() => CatalogFitManyAsync(50);

    [RelayCommand]
    private Task CatalogFit100Async() => CatalogFitManyAsync(PageSize);

    /// <summary>
    /// A null limit covers every unscored row on the page; 25, 50 or PageSize caps the batch.
    /// </summary>
    private async Task CatalogFitManyAsync(int? limit)
    {
        // When IsBusy is already true, no batch is started.
        if (IsBusy)
            return;

        await RunBusyAsync(async () =>
        {
            // Only rows without a score are taken, in page order: with 100 rows, 30 already scored
            // and a limit of 25, the first 25 of the 70 unscored rows are processed.
            var pending = Items.Where(r => r.AiScore is null).Take(limit ?? int.MaxValue).ToList();
            if (pending.Count == 0)
            {
                StatusMessage = "Every listed notice already has a catalog Fit";
                return;
            }

            var done = 0;
            // Rows are scored one at a time, each awaiting its own request, so the status counter
            // advances as each finishes.
            foreach (var row in pending)
            {
                StatusMessage = $"Catalog Fit {done + 1}/{pending.Count}…";
                var brief = await _api.AiFitAsync(row.Id, false, true);
                // Rows answered as not applicable are published and skipped without counting
                // toward done, and their AiScore stays null.
                if (ApplyAutoNotApplicable(brief, row))
                    continue;
                row.AiScore = brief.FitScore;
                row.AiRecommendation = brief.Recommendation;
                done++;
            }

            StatusMessage = $"Catalog Fit on {done} notice(s)";
        }, "Catalog Fit…");
    }

    [RelayCommand]
    private async Task OpenBidAsync(OpportunityRow? row)
    {
        if (row is null)
            return;

        await BidNavigation.OpenAsync(row.Id, "overview");
    }

    [RelayCommand]
    private async Task ShowPageMenuAsync()
    {
        // The hide/show label changes with HideReviewed, so it cannot be a constant case label and
        // is matched in the default branch.
        var hideLabel = HideReviewed ? "Show reviewed" : "Hide reviewed";
        var choice = await PageActions.SheetAsync("All", "Help for this page", "Search", "Check for updates", "Clear", "Source…", "Sort…", hideLabel, "Get new", "Reconcile", "AI triage…", "AI review top 50", "Dismiss low", "Dismiss closed");
        switch (choice)
        {
            case "Help for this page":
                await AppHelp.ShowContextAsync();
                break;
            case "Search":
                await SearchAsync();
                break;
            case "Check for updates":
                await _updates.CheckFromUiAsync();
                break;
            case "Clear":
                await ClearAsync();
                break;
            case "Source…":
                await PickSourceAsync();
                break;
            case "Sort…":
                await PickSortAsync();
                break;
            // A null or unmatched choice falls through every check and does nothing.
            default:
                if (choice == hideLabel)
                {
                    // Flipping the flag runs OnHideReviewedChanged, which stores the preference in
                    // the session and starts a load before SearchAsync runs.
                    HideReviewed = !HideReviewed;
                    await SearchAsync();
                }
                else
                {
                    switch (choice)
                    {
                        case "Get new":
                            await FetchNewAsync();
                            break;
                        case "Reconcile":
                            await ReconcileAsync();
                            break;
                        case "AI triage…":
                            // This entry toggles the panel: it closes an open panel and runs a
                            // triage only when the panel is hidden. "AI review top 50" always runs
                            // one.
                            if (TriageVisible)
                                CloseTriagePanel();
                            else
                                await RunAiTriageAsync();
                            break;
                        case "AI review top 50":
                            await RunAiTriageAsync();
                            break;
                        case "Dismiss low":
                            await DismissLowAsync();
                            break;
                        case "Dismiss closed":
                            await DismissClosedAsync();
                            break;
                    }
                }
                break;
        }
    }

    [RelayCommand]
    private async Task ShowItemMenuAsync(OpportunityRow? row)
    {
        if (row is null)
            return;

        // "Skip" maps to not interested; "Open URL" is offered only when the row has a URL.
        var actions = new List<string> { "Open bid", "Interested", "Skip", "Not applicable", "AI fit" };
        if (row.HasUrl)
            actions.Add("Open URL");

        // Titles over 40 characters are cut to 37 plus an ellipsis, so a 60-character title shows
        // as 38 characters.
        var choice = await PageActions.SheetAsync(row.Title.Length > 40 ? row.Title[..37] + "…" : row.Title, actions.ToArray());
        switch (choice)
        {
            case "Open bid":
                await OpenBidAsync(row);
                break;
            case "Interested":
                await MarkInterestedAsync(row);
                break;
            case "Skip":
                await MarkNotInterestedAsync(row);
                break;
            case "Not applicable":
                await MarkNotApplicableAsync(row);
                break;
            case "AI fit":
                await AiFitAsync(row);
                break;
            case "Open URL":
                await row.OpenUrlCommand.ExecuteAsync(null);
                break;
        }
    }

    private async Task PickSourceAsync()
    {
        var options = Sources.Select(s => s.Name).ToArray();
        if (options.Length == 0)
            return;

        var choice = await PageActions.SheetAsync("Source", options);
        if (choice is null)
            return;

        // Matches on display name and takes the first match; the choice comes from this same list,
        // so a match is found.
        SelectedSource = Sources.FirstOrDefault(s => s.Name == choice);
        await SearchAsync();
    }

    private async Task PickSortAsync()
    {
        const string Relevance = "Relevance";
        const string Closing = "Closing date";
        const string Published = "Published date";
        const string Direction = "Direction…";

        // Each label maps to the API sort key; picking the current sort changes nothing, because
        // the generated setter only calls OnSortByChanged when the value differs.
        var pick = await PageActions.SheetAsync("Sort by", Relevance, Closing, Published, Direction);
        switch (pick)
        {
            case Relevance:
                SortBy = "relevance_score";
                break;
            case Closing:
                SortBy = "closing_date";
                break;
            case Published:
                SortBy = "published_date";
                break;
            case Direction:
                await PickSortDirAsync();
                break;
        }
    }

    private async Task PickSortDirAsync()
    {
        const string Desc = "Descending";
        const string Asc = "Ascending";
        // A dismissed sheet matches neither label and leaves SortDir as it was.
        var pick = await PageActions.SheetAsync("Direction", Desc, Asc);
        if (pick == Desc)
            SortDir = "desc";
        else if (pick == Asc)
            SortDir = "asc";
    }

    private async Task LoadAsync()
    {
        // When the session needs sign-in, the app goes to the connect route and no data is
        // requested.
        if (_session.AuthNeeded)
        {
            await Shell.Current.GoToAsync("//connect");
            return;
        }

        await RunBusyAsync(async () =>
        {
            // Sources are refetched on every load so the picker reflects the server's current
            // list.
            var sources = await _api.SourcesAsync();
            BrowseHelpers.FillSourcePicker(Sources, sources, false);
            // If Source names an id that is no longer listed, the first entry is chosen; when that
            // entry's id differs, OnSelectedSourceChanged switches Source and starts another load.
            if (SelectedSource is null || SelectedSource.Id != Source)
                SelectedSource = Sources.FirstOrDefault(s => s.Id == Source) ?? Sources.FirstOrDefault();
            if (SelectedRegion is null || SelectedRegion.Id != Region)
                SelectedRegion = Regions.FirstOrDefault(r => r.Id == Region) ?? Regions.FirstOrDefault();

            // With HideJunk on, this minimum score is sent so rows the status text calls no-match
            // are left out; with it off, no minimum is sent.
            const double includedOnlyMinScore = 0.01;
            var page = await _api.OpportunitiesAsync(
                query: Query,
                offset: Offset,
                limit: PageSize,
                sortBy: SortBy,
                sortDir: SortDir,
                source: Source,
                onlyOpen: false,
                closedWithinDays: "",
                hideReviewed: HideReviewed,
                minScore: HideJunk ? includedOnlyMinScore : null,
                region: Region);

            Total = page.Total;
            // Rows are replaced only after the page has arrived, so a failed request leaves the
            // previous page on screen.
            Items.Clear();
            foreach (var item in page.Items)
                Items.Add(OpportunityRow.From(item));
            StatusMessage = HideJunk
                ? $"{Total} open opportunities (no-match hidden)"
                : $"{Total} open opportunities";
        }, "Loading…");
    }

    partial void OnSelectedRegionChanged(NamedOption? value)
    {
        // A null selection means no region filter.
        var id = value?.Id ?? "";
        // Returns early when the id already matches, which keeps LoadAsync's own SelectedRegion
        // assignment from starting a second load.
        if (Region == id)
            return;
        Region = id;
        Offset = 0;
        // The load is started without awaiting, because generated change hooks are synchronous
        // void methods.
        _ = LoadAsync();
    }

    partial void OnHideReviewedChanged(bool value)
    {
        // Stored in the session so the choice carries over; AppearingAsync reads it back.
        _session.SetHideReviewed(value);
        Offset = 0;
        _ = LoadAsync();
    }

    partial void OnHideJunkChanged(bool value)
    {
        Offset = 0;
        _ = LoadAsync();
    }

    partial void OnSortByChanged(string value)
    {
        Offset = 0;
        _ = LoadAsync();
    }

    partial void OnSortDirChanged(string value)
    {
        Offset = 0;
        _ = LoadAsync();
    }

    partial void OnSelectedSourceChanged(SourcePickerItem? value)
    {
        var id = value?.Id ?? "";
        // Same guard as OnSelectedRegionChanged: setting a selection whose id equals Source does
        // not start another load.
        if (Source == id)
            return;
        Source = id;
        Offset = 0;
        _ = LoadAsync();
    }
}
