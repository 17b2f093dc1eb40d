/*
 * Backs a page that lists past proposals, searches them, and edits the outcome and notes of one of
 * them. Loading fills Items, while a search fills Hits with at most eight results. Picking a list
 * item or a search hit fetches that proposal in full by slug and copies its fields into the
 * editable properties and Timeline. Saving or adding a note writes to the API, then refreshes
 * Selected and reloads the list so both views show the change.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ProcurementMaui.Models;
using ProcurementMaui.Services;

namespace ProcurementMaui.ViewModels;

public partial class LibraryViewModel : BaseViewModel
{
    /// <summary>
    /// Outcome values offered for a proposal; "unknown" is also what ApplySelected uses when a
    /// record has no outcome.
    /// </summary>
    public static readonly string[] OutcomeOptions = { "unknown", "pipeline", "no-bid", "submitted", "shortlisted", "awarded", "declined", "lost", "withdrawn" };
    private readonly ApiClient _api;
    private readonly AppSession _session;

    public ObservableCollection<PastProposalDto> Items { get; } = new();
    public ObservableCollection<PastProposalHitDto> Hits { get; } = new();
    public ObservableCollection<PastProposalNoteDto> Timeline { get; } = new();

    [ObservableProperty] private string _query = "";
    [ObservableProperty] private PastProposalDto? _selected;
    [ObservableProperty] private string _outcome = "unknown";
    [ObservableProperty] private string _outcomeNotes = "";
    [ObservableProperty] private string _notes = "";
    [ObservableProperty] private string _newNote = "";
    /// <summary>
    /// Set only from whether the last fetched record was non-null.
    /// </summary>
    [ObservableProperty] private bool _hasSelection;
    [ObservableProperty] private bool _hasHits;

    public LibraryViewModel(ApiClient api, AppSession session)
    {
        _api = api;
        _session = session;
        Title = "Library";
    }

    [RelayCommand]
    private async Task AppearingAsync()
    {
        // When the session needs sign-in, the page goes to the connect route and does not load.
        if (_session.AuthNeeded)
        {
            await Shell.Current.GoToAsync("//connect");
            return;
        }
        await LoadAsync();
    }

    [RelayCommand] private async Task RefreshAsync() => await LoadAsync();

    [RelayCommand]
    private async Task SearchAsync()
    {
        // A blank or whitespace query clears old hits without calling the API.
        if (string.IsNullOrWhiteSpace(Query))
        {
            Hits.Clear();
            HasHits = false;
            return;
        }
        await RunBusyAsync(async () =>
        {
            // Hits are cleared before the request so earlier results never sit beside new ones.
            Hits.Clear();
            var hits = await _api.LibrarySearchAsync(Query, 8);
            foreach (var d in hits.Items) Hits.Add(d);
            HasHits = Hits.Count > 0;
            // For example, one hit gives "1 hit" and three give "3 hits".
            StatusMessage = $"{Hits.Count} hit{(Hits.Count == 1 ? "" : "s")}";
        });
    }

    [RelayCommand]
    private async Task SelectAsync(PastProposalDto? item)
    {
        // Entries without a slug are ignored because the slug is the only key used to fetch the
        // full record.
        if (string.IsNullOrWhiteSpace(item?.Slug))
        {
            return;
        }
        await OpenSlugAsync(item.Slug!);
    }

    [RelayCommand]
    private async Task OpenHitAsync(PastProposalHitDto hit)
    {
        if (string.IsNullOrWhiteSpace(hit?.Slug))
        {
            return;
        }
        await OpenSlugAsync(hit.Slug);
    }

    /// <summary>
    /// Fetches the server copy rather than reusing the list entry, so Timeline and notes come from
    /// the full record.
    /// </summary>
    public async Task OpenSlugAsync(string slug)
    {
        await RunBusyAsync(async () =>
        {
            var full = await _api.LibraryProposalAsync(slug);
            Selected = full;
            HasSelection = full != null;
            if (full != null)
                ApplySelected(full);
        });
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (Selected == null) return;

        await RunBusyAsync(async () =>
        {
            // Sends the three edited fields; the returned record replaces Selected and its values
            // are reapplied, so server-side normalisation shows in the editors.
            var updated = await _api.UpdateLibraryProposalAsync(Selected.Slug, Outcome, OutcomeNotes, Notes);
            Selected = updated;
            ApplySelected(updated!);
            StatusMessage = "Saved";
            await LoadListAsync();
        });
    }

    [RelayCommand]
    private async Task AddNoteAsync()
    {
        if (Selected == null || string.IsNullOrWhiteSpace(NewNote)) return;

        await RunBusyAsync(async () =>
        {
            await _api.AddLibraryNoteAsync(Selected.Slug, NewNote);
            NewNote = "";
            StatusMessage = "Note added";
            // Reopening the record pulls the new note into Timeline, and reloading the list keeps
            // the list in step.
            await OpenSlugAsync(Selected.Slug);
            await LoadListAsync();
        });
    }

    private async Task LoadAsync()
    {
        await RunBusyAsync(async () =>
        {
            await LoadListAsync();
            StatusMessage = $"{Items.Count} past proposal{(Items.Count == 1 ? "" : "s")}";
        });
    }

    private async Task LoadListAsync()
    {
        // Has no busy wrapper of its own, so callers run it inside RunBusyAsync.
        Items.Clear();
        var page = await _api.LibraryProposalsAsync();
        foreach (var d in page.Items) Items.Add(d);
    }

    private void ApplySelected(PastProposalDto item)
    {
        // A blank outcome maps to "unknown" and null notes map to empty strings, so the bound
        // editors always get strings.
        Outcome = string.IsNullOrWhiteSpace(item.Outcome) ? "unknown" : item.Outcome!;
        OutcomeNotes = item.OutcomeNotes ?? "";
        Notes = item.Notes ?? "";
        Timeline.Clear();
        foreach (var n in item.Timeline) Timeline.Add(n);
    }

    [RelayCommand] private async Task ShowPageMenuAsync()
    {
        // The sheet returns the chosen label or null when dismissed, and a null choice does
        // nothing.
        var action = await Helpers.PageActions.SheetAsync("Library", "Help for this page", "Refresh");
        switch (action)
        {
            case "Help for this page": await Helpers.AppHelp.ShowContextAsync(); break;
            case "Refresh": await RefreshAsync(); break;
            case null: break;
        }
    }
}

/// <summary>
/// Messenger note that a past proposal was saved somewhere else; an open Library page reloads its
/// list when it gets one.
/// </summary>
public sealed record ProposalSavedMessage;
