using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ProcurementMaui.Helpers;
using ProcurementMaui.Services;

namespace ProcurementMaui.ViewModels;

/// <summary>
/// The start page: the server's address and Google sign-in. A signed-in session's token is kept,
/// so the next start connects with it once on its own (AppSession.AutoConnectAttempted) and only
/// asks for a sign-in when the server no longer accepts it.
/// </summary>
public partial class ConnectViewModel : BaseViewModel
{
    private const string TokenKey = "api_bearer_token";

    private readonly ApiClient _api;
    private readonly AppSettings _settings;
    private readonly AppSession _session;
    private readonly AppUpdateService _updates;
    private readonly HttpClient _http;

    [ObservableProperty] private string _apiBaseUrl;

    public ConnectViewModel(ApiClient api, AppSettings settings, AppSession session, AppUpdateService updates, HttpClient http)
    {
        _api = api;
        _settings = settings;
        _session = session;
        _updates = updates;
        _http = http;
        Title = "Sign in";
        _apiBaseUrl = settings.ApiBaseUrl;
    }

    /// <summary>
    /// The first time Connect shows in a run, a kept token is tried without asking; afterwards
    /// the page waits for the user.
    /// </summary>
    [RelayCommand]
    private async Task AppearingAsync()
    {
        if (_session.AutoConnectAttempted) return;
        _session.AutoConnectAttempted = true;
        var saved = await ReadSavedTokenAsync();
        if (string.IsNullOrWhiteSpace(saved)) return;
        await RunBusyAsync(() => ConnectAsync(saved, fromSaved: true), "Connecting with the saved sign-in…");
    }

    [RelayCommand]
    private Task SignInAsync() => RunBusyAsync(async () =>
    {
        var address = (ApiBaseUrl ?? "").Trim().TrimEnd('/');
        if (address.Length == 0)
        {
            StatusMessage = "Enter the API address first.";
            return;
        }
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            StatusMessage = $"\"{address}\" is not a web address; it must start with http:// or https://.";
            return;
        }

        // The browser sign-in waits minutes for its callback, so an address that does not answer
        // at all is caught here first. Any HTTP answer, even an error status, counts as reachable.
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var probe = new HttpRequestMessage(HttpMethod.Head, address + "/");
            using var _ = await _http.SendAsync(probe, HttpCompletionOption.ResponseHeadersRead, cts.Token);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Could not reach {address}: {ex.Message}";
            return;
        }

        _settings.ApiBaseUrl = address;
        ApiBaseUrl = address;
        StatusMessage = "Finish signing in with Google in your browser…";
        var result = await GoogleSignIn.AuthenticateAsync(address);
        if (!result.TryGetValue("token", out var token) || string.IsNullOrWhiteSpace(token))
        {
            var why = result.TryGetValue("error_description", out var d) && !string.IsNullOrWhiteSpace(d) ? d
                : result.TryGetValue("error", out var e) && !string.IsNullOrWhiteSpace(e) ? e
                : "no sign-in token came back";
            StatusMessage = "Sign-in refused: " + why;
            return;
        }

        await ConnectAsync(token, fromSaved: false);
    }, "Connecting…");

    /// <summary>
    /// The token counts only once the server accepts it for a real request (the review flags,
    /// which every list needs anyway). Then it is kept for the next start and the shell leaves
    /// Connect for the route the last session ended on, or the dashboard.
    /// </summary>
    private async Task ConnectAsync(string token, bool fromSaved)
    {
        _api.BearerToken = token;
        try
        {
            var flags = await _api.FlagsAsync();
            _session.ApplyFlags(flags);
        }
        catch (Exception ex)
        {
            _api.BearerToken = null;
            // Only a refusal drops the kept token; a server that is down keeps it for a retry.
            if (ex is ApiException { StatusCode: 401 or 403 })
                await SaveTokenAsync(null);
            StatusMessage = fromSaved
                ? $"The saved sign-in did not connect: {ex.Message}"
                : $"Sign-in refused by the server: {ex.Message}";
            return;
        }

        await SaveTokenAsync(token);
        _session.AuthIsDefault = fromSaved;
        _session.AuthNeeded = false;
        _session.Notify();
        StatusMessage = "Signed in.";

        var pending = _updates.ConsumePendingRestoreRoute();
        var route = NavigationMemory.IsRestorable(pending)
            ? NavigationMemory.Normalize(pending)
            : _updates.LastRememberedRoute() ?? "//dashboard";
        await Shell.Current.GoToAsync(route);
        // The one update check of the run waits until the server is known and the restored screen
        // stands, so no navigation drops its prompt. Not awaited; it fails silently and the
        // release stream retries.
        _ = _updates.CheckOnStartupAsync();
    }

    private static async Task<string?> ReadSavedTokenAsync()
    {
        try { return await SecureStorage.Default.GetAsync(TokenKey); }
        catch { return null; }
    }

    private static async Task SaveTokenAsync(string? token)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(token))
                SecureStorage.Default.Remove(TokenKey);
            else
                await SecureStorage.Default.SetAsync(TokenKey, token);
        }
        catch
        {
            // A store that cannot keep secrets only means signing in again next time.
        }
    }
}
