/*
 * Backs the opportunity list: a filter string picks one of five server queries, and LoadAsync
 * fetches up to 80 rows, narrows them by the search text where needed, and merges them into Items
 * by Id. Changing Filter saves it to preferences and starts a load, while filter commands on an
 * unchanged filter reload in place. Selection is kept as both SelectedId and SelectedItem, and
 * Highlight copies it onto each row's IsSelected after every change or load. Review commands go
 * through the API, update session flags, reload, then either keep the selection or move to the
 * interested list.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using ProcurementMaui.Helpers;
using ProcurementMaui.Models;
using ProcurementMaui.Services;

namespace ProcurementMaui.ViewModels;

/// <summary>Left list: New, Interested, All, Bidding, or Closed.</summary>
public partial class OpportunityExplorerViewModel : ObservableObject
{
    /// <summary>
    /// Filters are compared ordinally, and any value not listed here falls into the interested case
    /// in both FilterTitle and LoadAsync.
    /// </summary>
    public const string FilterNew = "new";
    public const string FilterInterested = "interested";
    public const string FilterAll = "all";
    public const string FilterBidding = "bid";
    public const string FilterClosed = "closed";

    private readonly ApiClient _api;
    private readonly AppSession _session;
    /// <summary>
    /// Set only after a successful load, so EnsureLoadedAsync loads again after a failure, and
    /// ReloadAsync clears it to force a fetch.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Each load takes the next number, so a request that returns after a newer load has started
    /// can tell that its page is stale.
    /// </summary>
    private int _loadVersion;

    public OpportunityExplorerViewModel(ApiClient api, AppSession session)
    {
        _api = api;
        _session = session;
    }

    public ObservableCollection<OpportunityRow> Items { get; } = new();

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _filter = FilterInterested;
    [ObservableProperty] private string _query = "";
    [ObservableProperty] private string _status = "Choose a list";
    [ObservableProperty] private OpportunityRow? _selectedItem;
    [ObservableProperty] private string _selectedId = "";

    /// <summary>
    /// These flags and FilterTitle are computed from Filter, so OnFilterChanged raises their change
    /// notifications by hand.
    /// </summary>
    public bool IsNew => Filter == FilterNew;
    public bool IsInterested => Filter == FilterInterested;
    public bool IsAll => Filter == FilterAll;
    public bool IsBidding => Filter == FilterBidding;
    public bool IsClosed => Filter == FilterClosed;

    public string FilterTitle => Filter switch
    {
        FilterNew => "New",
        FilterAll => "All",
        FilterBidding => "Bidding",
        FilterClosed => "Closed",
        _ => "Interested",
    };

    /// <summary>
    /// The load is not awaited, so its errors show up only in Status through LoadAsync's own catch.
    /// </summary>
    partial void OnFilterChanged(string value)
    {
        OnPropertyChanged(nameof(IsNew));
        OnPropertyChanged(nameof(IsInterested));
        OnPropertyChanged(nameof(IsAll));
        OnPropertyChanged(nameof(IsBidding));
        OnPropertyChanged(nameof(IsClosed));
        OnPropertyChanged(nameof(FilterTitle));
        Preferences.Default.Set("last_explorer_filter", value);
        _ = LoadAsync();
    }

    public async Task EnsureLoadedAsync()
    {
        // When the session needs sign-in, nothing is fetched and _loaded stays false.
        if (_session.AuthNeeded || _loaded) return;
        await LoadAsync();
    }

    [RelayCommand]
    public async Task ReloadAsync()
    {
        _loaded = false;
        await LoadAsync();
    }

    [RelayCommand]
    private async Task ShowNewAsync()
    {
        // Navigation to the inbox route runs on the main thread and is skipped when there is no
        // Shell.
        await SetFilterAsync(FilterNew);
        if (Shell.Current != null)
            await MainThread.InvokeOnMainThreadAsync(() => Shell.Current.GoToAsync("//inbox"));
    }

    [RelayCommand]
    private Task ShowInterestedAsync() => SetFilterAsync(FilterInterested);

    [RelayCommand]
    private Task ShowAllAsync() => SetFilterAsync(FilterAll);

    [RelayCommand]
    private Task ShowBiddingAsync() => SetFilterAsync(FilterBidding);

    [RelayCommand]
    private Task ShowClosedAsync() => SetFilterAsync(FilterClosed);

    /// <summary>
    /// A null or blank parameter falls back to the interested list.
    /// </summary>
    [RelayCommand]
    private Task SetFilterAsync(string? value)
        => ApplyFilterAsync(string.IsNullOrWhiteSpace(value) ? FilterInterested : value);

    private async Task ApplyFilterAsync(string filter)
    {
        // Assigning the current value would not raise OnFilterChanged, so an unchanged filter
        // loads directly; for example, pressing Bidding while already on Bidding refreshes the
        // list.
        if (string.Equals(Filter, filter, StringComparison.Ordinal))
            await LoadAsync();
        else
            Filter = filter;
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        await LoadAsync();
    }

    [RelayCommand]
    private async Task OpenAsync(OpportunityRow? row)
    {
        // The id is stored in preferences and the row highlighted before navigating to its
        // overview tab.
        if (row is null) return;
        SelectedItem = row;
        SelectedId = row.Id;
        Preferences.Default.Set("last_selected_opportunity", row.Id);
        Highlight();
        await BidNavigation.OpenAsync(row.Id, "overview");
    }

    [RelayCommand]
    private Task OpenSelectedAsync() => OpenAsync(SelectedItem);

    [RelayCommand]
    private Task MarkInterestedAsync() => SetReviewAsync(FilterInterested);

    [RelayCommand]
    private Task MarkNotInterestedAsync() => SetReviewAsync("not_interested");

    [RelayCommand]
    private Task MarkNotApplicableAsync() => SetReviewAsync("not_applicable");

    private async Task SetReviewAsync(string status)
    {
        if (SelectedItem is null)
        {
            await PageActions.AlertAsync("Opportunity", "Select an opportunity in the left list first.");
            return;
        }

        try
        {
            await ApplyReviewAndRefreshAsync(SelectedItem.Id, status);
        }
        catch (Exception ex)
        {
            // ApplyReviewAndRefreshAsync has already put the message in Status and rethrows, so
            // catching here keeps the command from faulting.
            Status = ex.Message;
        }
    }

    /// <summary>Applies review, reloads list, keeps selection when still visible for the current filter.</summary>
    public async Task<bool> ApplyReviewAndRefreshAsync(string? opportunityId, string status)
    {
        // A blank id returns true without calling the API.
        if (string.IsNullOrWhiteSpace(opportunityId))
            return true;

        try
        {
            IsBusy = true;
            var flags = await _api.SetReviewAsync(opportunityId, status);
            _session.ApplyFlags(flags);
            // The row is captured before the reload because the new review status may drop it from
            // Items.
            var snapshot = Items.FirstOrDefault(i => i.Id == opportunityId);
            if (snapshot != null)
                _session.PublishReview(opportunityId, status, ReviewListHelpers.ToSnapshot(snapshot));
            await LoadAsync();

            // Returns true when the row still belongs to the current filter, such as marking
            // interested while on Interested; returns false when it drops out, such as
            // not_interested on Interested, which clears the selection and routes to the
            // interested page.
            if (Items.Any(i => i.Id == opportunityId))
            {
                SelectId(opportunityId);
                return true;
            }

            ClearSelection();
            // Changing Filter here starts another load through OnFilterChanged.
            if (!string.Equals(Filter, FilterInterested, StringComparison.Ordinal))
                Filter = FilterInterested;
            if (Shell.Current != null)
                await MainThread.InvokeOnMainThreadAsync(() => Shell.Current.GoToAsync("//interested"));
            return false;
        }
        catch (Exception ex)
        {
            Status = ex.Message;
            throw;
        }
        finally
        {
            IsBusy = false;
        }
    }

    public void SelectId(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return;
        SelectedId = id;
        // If the id is not in Items, the previous SelectedItem is kept, so the two selection
        // properties can disagree until the next load.
        SelectedItem = Items.FirstOrDefault(i => i.Id == id) ?? SelectedItem;
        Highlight();
    }

    public void ClearSelection()
    {
        SelectedId = "";
        SelectedItem = null;
        Highlight();
    }

    private async Task LoadAsync()
    {
        if (_session.AuthNeeded) return;
        // The number is taken before the await and checked after it, so only the most recent
        // request updates Items.
        var version = ++_loadVersion;
        try
        {
            IsBusy = true;
            OpportunityPageDto page = Filter switch
            {
                FilterNew =>
                    await _api.OpportunitiesAsync(Query, 0, 80, "relevance_score", "desc", "",
                        new_only: true, min_relevance: 0.01),
                FilterAll =>
                    await _api.OpportunitiesAsync(Query, 0, 80, "closing_date", "asc", "",
                        new_only: false),
                FilterBidding =>
                    await _api.FlaggedAsync(0, 80, "closing_date", "asc", "",
                        interested: true, show_interested: false, show_bid: true, show_not_responding: false,
                        include_closed: false),
                FilterClosed =>
                    await _api.FlaggedAsync(0, 80, "closing_date", "desc", "",
                        interested: true, show_interested: false, show_bid: true, show_not_responding: true,
                        include_closed: true),
                _ =>
                    await _api.FlaggedAsync(0, 80, "closing_date", "asc", "",
                        interested: false, show_interested: true, show_bid: false, show_not_responding: false,
                        include_closed: false),
            };
            // A load started later (another filter or search) owns the list; this page is stale.
            if (version != _loadVersion) return;
            // The flagged queries take no search text, so for these lists the query is matched
            // locally, case-insensitively, against title and organization; Total stays the server
            // count and can exceed the filtered item count.
            if (Filter is FilterInterested or FilterBidding or FilterClosed && !string.IsNullOrWhiteSpace(Query))
            {
                var q = Query.Trim();
                page = new OpportunityPageDto
                {
                    Total = page.Total,
                    Items = page.Items.Where(o =>
                        (o.Title?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false) ||
                        (o.Organization?.Contains(q, StringComparison.OrdinalIgnoreCase) ?? false)).ToList(),
                };
            }

            // Rows are merged keyed by Id rather than replacing the collection.
            CollectionMerge.ByKey(Items, page.Items.Select(OpportunityRow.From), row => row.Id);

            if (!string.IsNullOrWhiteSpace(SelectedId))
            {
                // Re-resolved after the merge; becomes null if the selected row is gone, while
                // SelectedId keeps its value.
                SelectedItem = Items.FirstOrDefault(i => i.Id == SelectedId);
                Highlight();
            }

            // For example, 12 rows on the Bidding filter give "12 in bidding".
            Status = $"{Items.Count} in {FilterTitle.ToLowerInvariant()}";
            _loaded = true;
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Matches against SelectedId, not SelectedItem, so a selection made by id still highlights
    /// after rows are rebuilt.
    /// </summary>
    private void Highlight()
    {
        foreach (var row in Items)
            row.IsSelected = row.Id == SelectedId;
    }
}
