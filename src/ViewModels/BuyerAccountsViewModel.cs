/*
 * Loads the buyer sites from the server into a private master list and copies the rows that pass
 * the chosen filter into Items, which the page binds. Filtering works only on that master list;
 * only load, save and password clear call the server. Save and clear send one row and write the
 * server's reply back into that same row through Apply. The summary line is always counted from
 * the master list, so it reflects every loaded site whatever the filter shows. Appearing sends the
 * user to the connect route instead of loading while the session still needs a sign-in.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ProcurementMaui.Helpers;
using ProcurementMaui.Models;
using ProcurementMaui.Services;

namespace ProcurementMaui.ViewModels;

/// <summary>
/// Buyer e-tendering sites found behind aggregator listings, with the login stored for each in the
/// vault. Filters are local; only load, save and clear call the server.
/// </summary>
public partial class BuyerAccountsViewModel : BaseViewModel
{
    private readonly ApiClient _api;
    private readonly AppSession _session;
    /// <summary>
    /// Holds every loaded row; Items holds references to the same instances, so an edit in a
    /// visible row is also the row kept here.
    /// </summary>
    private readonly List<BuyerAccountRow> _all = [];
    /// <summary>
    /// Starts true so the summary adds no vault warning before the first load answers.
    /// </summary>
    private bool _vaultConfigured = true;

    public ObservableCollection<BuyerAccountRow> Items { get; } = [];

    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private string _error = "";
    [ObservableProperty] private bool _showNeeds;
    [ObservableProperty] private bool _showReady;
    /// <summary>
    /// True at start, so the first load lists every row, matching the two other flags being false.
    /// </summary>
    [ObservableProperty] private bool _showAll = true;

    public BuyerAccountsViewModel(ApiClient api, AppSession session)
    {
        _api = api;
        _session = session;
        Title = "Buyer accounts";
    }

    [RelayCommand]
    private async Task AppearingAsync()
    {
        if (_session.AuthNeeded)
        {
            await Shell.Current.GoToAsync("//connect");
            // Returning here means no load is tried while the session needs a sign-in.
            return;
        }
        await LoadAsync();
    }

    [RelayCommand]
    private Task RefreshAsync() => LoadAsync();

    [RelayCommand]
    private void ShowNeedsOnly() => SetFilter(needs: true, ready: false);

    [RelayCommand]
    private void ShowReadyOnly() => SetFilter(needs: false, ready: true);

    [RelayCommand]
    private void ShowEverything() => SetFilter(needs: false, ready: false);

    [RelayCommand]
    private Task OpenSignupAsync(BuyerAccountRow? row) =>
        row is null ? Task.CompletedTask : PortalBrowser.OpenAsync(row.SignupUrl ?? row.BuyerUrl, row.Name, row.Guidance);

    [RelayCommand]
    private Task OpenLoginAsync(BuyerAccountRow? row) =>
        row is null ? Task.CompletedTask : PortalBrowser.OpenAsync(row.LoginUrl ?? row.BuyerUrl, row.Name, row.Guidance);

    [RelayCommand]
    private Task OpenBuyerAsync(BuyerAccountRow? row) =>
        row is null ? Task.CompletedTask : PortalBrowser.OpenAsync(row.BuyerSiteUrl, row.Name, row.Guidance);

    [RelayCommand]
    private async Task SaveAsync(BuyerAccountRow? row)
    {
        if (row is null) return;
        // Only the username is required; the password may be left blank.
        if (string.IsNullOrWhiteSpace(row.Username))
        {
            StatusMessage = $"Enter a username for {row.Name} first";
            return;
        }
        await RunBusyAsync(async () =>
        {
            // A blank password keeps the one already in the vault.
            var site = await _api.SaveBuyerAccountAsync(row.Id, row.Username.Trim(), row.Password ?? "");
            row.Apply(site);
            StatusMessage = site.HasPassword ? $"Login stored for {row.Name}" : $"Username stored for {row.Name}";
            // Recounts without re-filtering, so a row stays listed even if its new state no longer
            // matches the filter. For example, under "needs account" a row whose save clears
            // NeedsAccount stays visible until the filter changes or the list reloads.
            UpdateSummary();
        }, $"Saving {row.Name}…");
    }

    [RelayCommand]
    private async Task ClearPasswordAsync(BuyerAccountRow? row)
    {
        if (row is null) return;
        await RunBusyAsync(async () =>
        {
            var site = await _api.ClearBuyerAccountPasswordAsync(row.Id);
            row.Apply(site);
            StatusMessage = $"Password cleared for {row.Name}";
            UpdateSummary();
        }, $"Clearing {row.Name}…");
    }

    private Task LoadAsync() => RunBusyAsync(async () =>
    {
        Error = "";
        try
        {
            // The request runs before anything is cleared, so a failure leaves _all and Items
            // untouched.
            var result = await _api.BuyerAccountsAsync();
            _all.Clear();
            foreach (var site in result.Items)
                _all.Add(BuyerAccountRow.From(site));
            _vaultConfigured = result.VaultConfigured;
            ApplyFilter();
            StatusMessage = "";
        }
        catch (Exception ex)
        {
            // The red line under the filters carries load failures; the list keeps what it had.
            Error = ex.Message;
        }
    }, "Loading buyer sites…");

    private void SetFilter(bool needs, bool ready)
    {
        ShowNeeds = needs;
        ShowReady = ready;
        // Exactly one of the three flags ends up true; ShowAll is set only when neither narrower
        // filter is.
        ShowAll = !needs && !ready;
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        Items.Clear();
        foreach (var row in _all)
        {
            // With both flags false every row passes; ShowNeeds keeps rows with NeedsAccount,
            // ShowReady keeps rows with both a username and a stored password.
            if (ShowNeeds && !row.NeedsAccount) continue;
            if (ShowReady && !row.HasStoredLogin) continue;
            Items.Add(row);
        }
        UpdateSummary();
    }

    private void UpdateSummary()
    {
        var needs = _all.Count(r => r.NeedsAccount);
        // Example: 12 loaded, 3 shown, 5 needing an account gives "3 of 12 buyer sites · 5 need an
        // account"; one site drops the plural s.
        Summary = $"{Items.Count} of {_all.Count} buyer site{(_all.Count == 1 ? "" : "s")} · {needs} need an account"
                  + (_vaultConfigured ? "" : " · vault not configured");
    }
}

/// <summary>
/// One buyer site as the row template shows it. Username and Password are edited in place and
/// sent by Save; the password itself never comes back from the server, only HasPassword.
/// </summary>
public partial class BuyerAccountRow : ObservableObject
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Host { get; init; } = "";
    public string? BuyerUrl { get; init; }
    public string? SignupUrl { get; init; }
    public string? LoginUrl { get; init; }
    public string? Notes { get; init; }
    public string? ReusesGroupName { get; init; }
    public int NoticeCount { get; init; }
    public string? SampleTitle { get; init; }

    /// <summary>
    /// These three fields feed StatusLine, so each change tells the bound status label to re-read
    /// it, including the changes made by Apply.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusLine))]
    private bool _needsAccount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusLine))]
    private string _username = "";

    [ObservableProperty] private string _password = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusLine))]
    private bool _hasPassword;

    public bool HasReuse => !string.IsNullOrWhiteSpace(ReusesGroupName);
    public bool HasSignup => !string.IsNullOrWhiteSpace(SignupUrl);
    public bool HasLogin => !string.IsNullOrWhiteSpace(LoginUrl);
    /// <summary>
    /// Needs both a stored password and a non-blank username; a password alone does not count.
    /// </summary>
    public bool HasStoredLogin => HasPassword && !string.IsNullOrWhiteSpace(Username);

    /// <summary>The buyer's own site; a host without a URL is opened over https.</summary>
    public string? BuyerSiteUrl =>
        !string.IsNullOrWhiteSpace(BuyerUrl) ? BuyerUrl
        : string.IsNullOrWhiteSpace(Host) ? null : "https://" + Host;

    /// <summary>
    /// The first match wins, so a row with a stored login reads "Login stored" even when
    /// NeedsAccount is also true.
    /// </summary>
    public string StatusLine =>
        HasStoredLogin ? "Login stored"
        : NeedsAccount ? "Needs account"
        : !string.IsNullOrWhiteSpace(Username) ? "Username only"
        : HasReuse ? "Shared login"
        : "No login stored";

    public string CountLine => $"{NoticeCount:N0} notice{(NoticeCount == 1 ? "" : "s")}";

    public string SampleLine => SampleTitle ?? "";

    /// <summary>Shown in the notice browser next to the buyer's page.</summary>
    public string Guidance => HasReuse
        ? $"Uses the {ReusesGroupName} login — sign in with that account; do not create a second password."
        : "Create a supplier account or sign in, then store the username and password on Buyer accounts.";

    /// <summary>
    /// A blank name falls back to the host, and a null username becomes an empty string, so the
    /// row's text fields are not null.
    /// </summary>
    public static BuyerAccountRow From(AggregatorSourceDto site) => new()
    {
        Id = site.Id,
        Name = string.IsNullOrWhiteSpace(site.Name) ? site.Host : site.Name,
        Host = site.Host,
        BuyerUrl = site.BuyerUrl,
        SignupUrl = site.SignupUrl,
        LoginUrl = site.LoginUrl,
        Notes = site.Notes,
        ReusesGroupName = site.ReusesGroupName,
        NoticeCount = site.NoticeCount,
        SampleTitle = site.SampleTitle,
        NeedsAccount = site.NeedsAccount,
        Username = site.Username ?? "",
        HasPassword = site.HasPassword,
    };

    /// <summary>Takes the server's answer after a save or clear; the typed password is dropped.</summary>
    public void Apply(AggregatorSourceDto site)
    {
        Username = site.Username ?? "";
        HasPassword = site.HasPassword;
        NeedsAccount = site.NeedsAccount;
        // Emptying the typed password means a later Save without retyping sends an empty password.
        Password = "";
    }
}
