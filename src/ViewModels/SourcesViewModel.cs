/*
 * Loads the backend's sources into an unfiltered list and rebuilds the bound Items collection from
 * it according to the selected region. Selecting a region in the picker updates Region, which
 * re-runs the filter without another API call. Page and row menus open action sheets that lead to
 * fetch, remove, portal-link and navigation commands. Each fetch or remove runs inside
 * RunBusyAsync and then reloads through LoadCoreAsync. Its status text is set only after the
 * reload, because ApplyFilter overwrites StatusMessage with a row count. SourceRow wraps each
 * source DTO with flat display properties.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ProcurementMaui.Helpers;
using ProcurementMaui.Models;
using ProcurementMaui.Services;

namespace ProcurementMaui.ViewModels;

public partial class SourcesViewModel : BaseViewModel
{
    readonly ApiClient api;
    readonly AppSession session;
    readonly AppUpdateService updates;

    /// <summary>
    /// Region is the active filter id, and an empty string means no filter, so every row is shown.
    /// </summary>
    [ObservableProperty] string region = "";
    [ObservableProperty] NamedOption? selectedRegion;
    [ObservableProperty] string mailCheckSummary = "";
    [ObservableProperty] bool mailCheckIsHealthy = true;

    public ObservableCollection<SourceRow> Items { get; } = [];
    public ObservableCollection<NamedOption> Regions { get; } = new(BrowseHelpers.RegionOptions);
    /// <summary>
    /// _all holds every row from the last load. ApplyFilter copies the matching ones into Items, so
    /// changing the filter needs no API call.
    /// </summary>
    readonly List<SourceRow> _all = [];

    public SourcesViewModel(ApiClient api, AppSession session, AppUpdateService updates)
    {
        this.api = api;
        this.session = session;
        this.updates = updates;
        Title = "Sources";
    }

    partial void OnSelectedRegionChanged(NamedOption? value)
    {
        // A null selection maps to an empty id, which means all regions. The equality check skips
        // refiltering when LoadCoreAsync sets SelectedRegion to the region that is already active.
        var next = value?.Id ?? "";
        if (Region == next)
            return;
        Region = next;
        ApplyFilter();
    }

    [RelayCommand]
    async Task AppearingAsync()
    {
        // Navigation to the connect page happens before any API call, so the load is never
        // attempted while authentication is needed.
        if (session.AuthNeeded)
        {
            await Shell.Current.GoToAsync("//connect");
            return;
        }
        await LoadAsync();
    }

    [RelayCommand]
    async Task RefreshAsync() => await LoadAsync();

    [RelayCommand]
    async Task ShowPageMenuAsync()
    {
        // The chosen label comes back as a string and is matched against these same literals
        // below, so a label must be renamed in both places.
        var pick = await PageActions.SheetAsync("Sources", "Help for this page",
            "Refresh", "Fetch active", "Check for updates", "Back to Settings");
        if (pick is null)
            return;
        switch (pick)
        {
            case "Help for this page":
                await Helpers.AppHelp.ShowContextAsync();
                break;
            case "Refresh":
                await RefreshAsync();
                break;
            case "Fetch active":
                await FetchAllAsync();
                break;
            case "Check for updates":
                await updates.CheckFromUiAsync();
                break;
            case "Back to Settings":
                await Shell.Current.GoToAsync("//settings");
                break;
        }
    }

    [RelayCommand]
    async Task ShowItemMenuAsync(SourceRow? row)
    {
        if (row?.Source is not { } source)
            return;

        // Actions are offered only when their data exists, and Remove is always the last entry.
        var actions = new List<string>();
        if (source.CanFetch)
            actions.Add("Fetch");
        if (!string.IsNullOrWhiteSpace(source.RegisterUrl))
            actions.Add("Create / register account");
        if (!string.IsNullOrWhiteSpace(source.LoginUrl))
            actions.Add("Open login");
        // The subscribe link is offered only when its URL differs, ignoring case, from both the
        // register and login URLs. If SubscribeUrl equals RegisterUrl, only "Create / register
        // account" appears.
        if (!string.IsNullOrWhiteSpace(source.SubscribeUrl) &&
            !string.Equals(source.SubscribeUrl, source.RegisterUrl, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(source.SubscribeUrl, source.LoginUrl, StringComparison.OrdinalIgnoreCase))
            actions.Add("Open subscribe link");
        if (!string.IsNullOrWhiteSpace(source.OfficialUrl) &&
            !string.Equals(source.OfficialUrl, source.LoginUrl, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(source.OfficialUrl, source.RegisterUrl, StringComparison.OrdinalIgnoreCase))
            actions.Add("Open portal");
        actions.Add("Remove");

        var pick = await PageActions.SheetAsync(source.Name, actions.ToArray());
        if (pick is null)
            return;

        switch (pick)
        {
            case "Fetch":
                await FetchOneAsync(row);
                break;
            case "Create / register account":
                // The null-forgiving operator holds because this label was added only when the URL
                // was not blank.
                await OpenPortalAsync(source.RegisterUrl!, source.Name, source.Guidance);
                break;
            case "Open login":
                await OpenPortalAsync(source.LoginUrl!, source.Name, source.Guidance);
                break;
            case "Open subscribe link":
                await OpenPortalAsync(source.SubscribeUrl!, source.Name, source.Guidance);
                break;
            case "Open portal":
                await OpenPortalAsync(source.OfficialUrl!, source.Name, source.Guidance);
                break;
            case "Remove":
                await RemoveAsync(row);
                break;
        }
    }

    static Task OpenPortalAsync(string url, string? title, string? guidance) =>
        PortalBrowser.OpenAsync(url, title, guidance);

    [RelayCommand]
    async Task OpenRegisterAsync(SourceRow? row)
    {
        if (row?.Source is not { } source)
            return;
        var url = source.RegisterUrl;
        if (string.IsNullOrWhiteSpace(url))
            return;
        await OpenPortalAsync(url, source.Name, source.Guidance);
    }

    [RelayCommand]
    async Task OpenLoginAsync(SourceRow? row)
    {
        if (row?.Source is not { } source)
            return;
        // LoginUrl falls back to OfficialUrl only when it is null. A blank LoginUrl does not fall
        // back, so the method stops at the blank check.
        var url = source.LoginUrl ?? source.OfficialUrl;
        if (string.IsNullOrWhiteSpace(url))
            return;
        await OpenPortalAsync(url, source.Name, source.Guidance);
    }

    [RelayCommand]
    Task FetchAllAsync() => RunBusyAsync(async () =>
    {
        await api.FetchSourcesAsync(showDue: false);
        // The reload rewrites StatusMessage with the row count, so the result is shown after it.
        await LoadCoreAsync();
        StatusMessage = "Source fetch requested";
    }, "Fetching active sources…");

    [RelayCommand]
    Task FetchOneAsync(SourceRow? row)
    {
        // Rows whose source cannot fetch return a completed task without entering the busy state.
        if (row?.Source is not { CanFetch: true } source)
            return Task.CompletedTask;
        return RunBusyAsync(async () =>
        {
            StatusMessage = $"Fetching {source.Name}…";
            var result = await api.FetchSourcesAsync(showDue: false, source: source.Id);
            // A missing "added" or "errors" property counts as 0, but a present property that is
            // not an integer makes GetInt32 throw.
            var added = result.TryGetProperty("added", out var a) ? a.GetInt32() : 0;
            var errs = result.TryGetProperty("errors", out var e) ? e.GetInt32() : 0;
            // The reload runs before the status is set, because ApplyFilter inside it writes the
            // row count to StatusMessage.
            await LoadCoreAsync();
            StatusMessage = errs > 0
                ? $"{source.Name}: fetch finished with errors (added {added})"
                : $"{source.Name}: fetch finished (added {added})";
        }, $"Fetching {source.Name}…");
    }

    [RelayCommand]
    async Task RemoveAsync(SourceRow? row)
    {
        if (row?.Source is not { } source)
            return;
        // The count in the prompt comes from the cached runtime data of the last load. The message
        // after removal uses the server's Deleted value instead.
        var count = source.Runtime?.RecordCount ?? 0;
        // A cancelled confirmation returns before any busy state or API call.
        if (!await PageActions.ConfirmAsync(
                "Remove source",
                $"Remove all stored data for \"{source.Name}\"?\n\nThis deletes {count} opportunity record(s) and clears source status.\nThis cannot be undone.",
                "Remove"))
            return;

        await RunBusyAsync(async () =>
        {
            var result = await api.RemoveSourceAsync(source.Id);
            await LoadCoreAsync();
            StatusMessage = $"Removed {result.Deleted} opportunities from {source.Name}";
        }, "Removing…");
    }

    /// <summary>
    /// Commands that already run inside RunBusyAsync call LoadCoreAsync directly instead of this
    /// wrapper.
    /// </summary>
    Task LoadAsync() => RunBusyAsync(LoadCoreAsync);

    async Task LoadCoreAsync()
    {
        // This keeps the picker in step with Region. If Region is not among the options, the first
        // option is selected, and OnSelectedRegionChanged then changes Region to that option's id.
        if (SelectedRegion is null || SelectedRegion.Id != Region)
            SelectedRegion = Regions.FirstOrDefault(r => r.Id == Region) ?? Regions.FirstOrDefault();

        _all.Clear();
        foreach (var source in await api.SourcesAsync())
            _all.Add(SourceRow.From(source));
        ApplyFilter();

        // A failed mail-check request is caught so that it does not fail the whole load. The
        // summary is cleared, but MailCheckIsHealthy keeps its previous value.
        try
        {
            var mail = await api.MailCheckStatusAsync();
            MailCheckSummary = string.IsNullOrWhiteSpace(mail.Summary) ? "" : mail.Summary!;
            // Only "ok" and "checking" count as healthy, and any other state, including null,
            // shows as unhealthy.
            MailCheckIsHealthy = mail.State is "ok" or "checking";
        }
        catch
        {
            MailCheckSummary = "";
        }
    }

    void ApplyFilter()
    {
        Items.Clear();
        foreach (var row in _all)
        {
            // Regions are compared ignoring case, so Region "eu" keeps a source whose region is
            // "EU".
            if (string.IsNullOrWhiteSpace(Region) ||
                string.Equals(row.Source.Region, Region, StringComparison.OrdinalIgnoreCase))
                Items.Add(row);
        }
        StatusMessage = string.IsNullOrWhiteSpace(Region)
            ? $"{Items.Count} sources"
            : $"{Items.Count} sources in {Region}";
    }
}

/// <summary>
/// Row model for the Sources page. Wraps a backend source with derived display
/// strings so DataTemplates can bind simple properties instead of nesting.
/// </summary>
public sealed class SourceRow
{
    public required SourceInfoDto Source { get; init; }

    public string Name => Source.Name;
    public string State => Source.State;
    public string? Reason => Source.Reason;
    public string? Guidance => Source.Guidance;

    /// <summary>
    /// Short status line. When a login is already stored in Settings we don't
    /// nag the user about registering.
    /// </summary>
    public string? DetailLine
    {
        // CredentialsConfigured true adds "Login stored". False adds the registration hint only
        // when a login or register URL exists, and null adds nothing. Guidance wins over Reason.
        // For example, false with a LoginUrl and Guidance "Use SSO" gives "Register & store login
        // in Settings — Use SSO". With no parts the result is "", so HasDetail is false.
        get
        {
            var parts = new List<string>();
            if (Source.CredentialsConfigured == true)
                parts.Add("Login stored");
            else if (Source.CredentialsConfigured == false &&
                     (!string.IsNullOrWhiteSpace(Source.LoginUrl) || !string.IsNullOrWhiteSpace(Source.RegisterUrl)))
                parts.Add("Register & store login in Settings");

            if (!string.IsNullOrWhiteSpace(Source.Guidance))
                parts.Add(Source.Guidance!);
            else if (!string.IsNullOrWhiteSpace(Source.Reason))
                parts.Add(Source.Reason!);

            return string.Join(" — ", parts);
        }
    }
    public string? LastError => Source.Runtime?.LastError;
    public bool CanFetch => Source.CanFetch;
    public bool HasDetail => !string.IsNullOrWhiteSpace(DetailLine);
    public bool HasRegister => !string.IsNullOrWhiteSpace(Source.RegisterUrl);
    public bool HasLogin => !string.IsNullOrWhiteSpace(Source.LoginUrl);

    /// <summary>
    /// This picks the first non-null timestamp in the order success, started, error. An empty
    /// string is not null, so it stops the fallback.
    /// </summary>
    public string LastRunAt =>
        Source.Runtime?.LastSuccessAt ?? Source.Runtime?.LastStartedAt ?? Source.Runtime?.LastErrorAt ?? "";

    /// <summary>
    /// An em dash marks a source that has never run.
    /// </summary>
    public string LastRunColumn =>
        string.IsNullOrWhiteSpace(LastRunAt) ? "—" : RelativeTime.Format(LastRunAt);

    public string LastRunDateColumn =>
        string.IsNullOrWhiteSpace(LastRunAt) ? "" : RelativeTime.FormatDateColumn(LastRunAt);

    public string LastPullPrimary
    {
        get
        {
            // "—" is returned only when there is neither an added count nor a run time. Otherwise
            // a missing count shows as "0 added", and 1234 shows as "1,234 added" under an en-US
            // culture.
            var added = Source.Runtime?.RecordsAdded;
            if (!added.HasValue && string.IsNullOrWhiteSpace(LastRunAt))
                return "—";
            return $"{added ?? 0:N0} added";
        }
    }

    public string LastPullDetail
    {
        get
        {
            var seen = Source.Runtime?.RecordsSeen;
            // Only a positive seen count is shown, and zero or null gives an empty string.
            return seen is > 0 ? $"{seen:N0} seen" : "";
        }
    }

    /// <summary>
    /// A source without runtime data shows a total of 0.
    /// </summary>
    public string TotalColumn => (Source.Runtime?.RecordCount ?? 0).ToString("N0");

    public static SourceRow From(SourceInfoDto source) => new() { Source = source };
}
