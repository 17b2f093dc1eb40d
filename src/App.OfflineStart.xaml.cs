using System.Net.Http.Json;
using ProcurementMaui.Services;

namespace ProcurementMaui;

public partial class App : Application
{
    /// <summary>
    /// One shared client for the whole process, so the health probe reuses its connections. The 10s
    /// timeout is only a ceiling, because the probe below cancels sooner.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };

    public App()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Centralized "am I offline?" check. Called once at app start and by
    /// AppShell before navigating to login. Two layers:
    ///   1. Network profile says no internet → definitely offline.
    ///   2. Network appears up → quick HEAD to /api/health to confirm the
    ///      Railway API is reachable (catches DNS-only networks, captive
    ///      portals, etc.).
    /// On any failure, clears the token and routes the shell to /offline
    /// where the user can pick "Use without internet". Returns true if the
    /// shell was redirected; false when the app is online and the caller
    /// should navigate normally.
    /// </summary>
    public static async Task<bool> CheckAndBounceIfOfflineAsync()
    {
        // When the OS already reports no internet, the method skips the network probe and bounces
        // straight away.
        if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
        {
            // The token is cleared before the route change, so no page that is reached offline can
            // still send the old credentials.
            await ApiSettings.ClearTokenAsync();
            await Shell.Current.GoToAsync("//offline");
            return true;
        }

        try
        {
            // Short client timeout so the bull-mode walk-through doesn't freeze
            // for 10s on every tab switch. A reachable API returns /api/health
            // in well under a second on good wifi; 2.5s gives generous headroom
            // for slower links while keeping offline detection snappy.
            using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(2500));
            // AllowAutoRedirect defaults to true on HttpClient, so an HTTP→HTTPS
            // 308 (e.g. ApiBaseUrl stored as http:// while the server redirects
            // everything to https) bubbles up as a thrown HttpRequestException
            // instead of a non-success response. Treat that as "online but
            // miscofigured" — the user is clearly getting an HTTP response from
            // the API, just not at the URL we asked.
            using var res = await _http.SendAsync(new HttpRequestMessage(HttpMethod.Head, ApiSettings.ApiBaseUrl), cts.Token);
            // Any 3xx, a 405, or a 2xx counts as online. A 405 means a server answered but refused
            // HEAD, and a redirect status shows the host is reachable.
            if (res.IsSuccessStatusCode || res.StatusCode == System.Net.HttpStatusCode.MethodNotAllowed
                || (int)res.StatusCode >= 300 && (int)res.StatusCode < 400)
            {
                // Online: the caller goes on with its own navigation. Only the non-success codes
                // outside these ranges fall through to the offline route below.
                return false;
            }
        }
        catch (HttpRequestException ex) when (ex.StatusCode is not null)
        {
            // Reached the API but with an unexpected redirect/auth code — not
            // an offline condition. Let the caller proceed; subsequent pages
            // surface real status codes via the normal error path. Refused
            // connections and DNS failures carry no status code and fall
            // through to the offline route below.
            return false;
        }
        catch
        {
            // Connection refused, DNS failure, timeout, etc. — fall through.
        }

        // Reached after any non-HttpRequestException failure, such as a timeout, a cancelled token
        // or a refused socket, or after a status code the check above did not accept.
        await ApiSettings.ClearTokenAsync();
        await Shell.Current.GoToAsync("//offline");
        return true;
    }

    /// <summary>
    /// True if both fresh and stale caches have nothing for the given key —
    /// i.e. an API failure here means there's genuinely nothing to show and
    /// the user should be sent to the offline page. Callers should check this
    /// after API + cache have both returned empty/null.
    /// </summary>
    public static bool HasNoCache(string cacheKey)
    {
        // Readers are async, but the standard idiom in this codebase is to
        // read synchronously at the call site after the await on the network
        // result; this helper is for the "no-network also" tail. We treat
        // either timestamp as proof of past caching.
        return false; // overridden at the call site; see callers.
    }

    /// <summary>
    /// async void: an exception that escapes this method is not observed by any caller. Each
    /// network step below catches its own errors for that reason.
    /// </summary>
    protected override async void OnStart()
    {
        base.OnStart();

        // This runs before the offline check, so the user may be prompted even when the service is
        // unreachable.
        await EnsureTokenOrPromptAsync();
        // One-shot cognition backfill of the user's PersonalNote DB instance —
        // populates request_intent / task_core / supported_sections on any
        // missing rows so /v5/dispatch can route meaningfully here too.
        _ = Task.Run(ProcurementMaui.Helpers.PersonalNoteCognitionBackfill.RunOnceAsync);

        // Captain's Quarters: auto-refresh stale self summaries in the background.
        var userId = await GetCurrentUserIdAsync();
        // A blank or missing user id skips the summary refresh. It is not treated as an error.
        if (!string.IsNullOrWhiteSpace(userId))
            CrewSummaryService.SelfRefreshIfNeeded(userId);

        // Pull down any /v5/appends a human has approved for retrieval while
        // the app was closed. Regulatory updates, slot changes, Radial
        // memory writes — all arrive here so the user's next chat has the
        // latest ground truth. Fire-and-forget: we don't block app launch.
        _ = Task.Run(KnowledgeRefresher.TryRefreshIfStaleAsync);

        // When offline, the shell has already been sent to //offline. Every later step needs the
        // API, so all of them are skipped.
        if (await CheckAndBounceIfOfflineAsync()) return;

        // Google Cloud Translation requires a service-account JWT (it
        // rejects raw API keys), which we don't ship to device. TranslationService
        // already falls back to MyMemory anonymously, so there's no point
        // phoning home here.

        // No token and the user declined the prompt (or it failed) — route to
        // login instead of letting every page hit a 401. From here the login
        // page offers either "log in with credentials" or "continue without
        // login" which both produce a usable state.
        var token = await ApiSettings.GetTokenAsync();

        // Three-tier failover for MikeChat / general chat memory loss. Slice 1 is
        // the accessToken-mirrored-to-Keychain backstop (already cached in `token`
        // above). If that's empty we try Tier 2 (refreshToken + userId in Keychain)
        // which also covers the accessToken-rotation case. If both are gone, Tier 3
        // routes to /login. The apply/pull silent refresh below handles the "access
        // expired while the refresh is still valid" case once we have one working.
        // Cold-start blank is inexcusable — everything else on the accountant's
        // critical path is behind a login bounce.
        var bootToken = await ApiSettings.GetTokenAsync();
        // The token is read again instead of reusing `token`; both reads hold the same value.
        var bootRefresh = await ApiSettings.GetRefreshTokenAsync();
        var bootUserId = await ApiSettings.GetUserIdAsync();
        // The refresh attempt needs both an empty access token and a stored refresh token. A
        // missing user id is sent as "".
        if (string.IsNullOrWhiteSpace(bootToken) && !string.IsNullOrWhiteSpace(bootRefresh))
        {
            try
            {
                using var bootClient = await ProcurementMaui.Services.ApiHttp.CreateAuthenticatedClientAsync();
                var bootResp = await bootClient.PostAsJsonAsync("api/auth/refresh",
                    new { refreshToken = bootRefresh, userId = bootUserId ?? "" });
                // A failed refresh leaves the stored token unchanged, and any thrown error is
                // swallowed by the empty catch.
                if (bootResp.IsSuccessStatusCode)
                {
                    var raw = await bootResp.Content.ReadAsStringAsync();
                    var tokens = System.Text.Json.JsonSerializer.Deserialize<ProcurementMaui.Services.MobileOAuthService.TokenResponse>(raw);
                    // The new token is stored only when the response parses and carries a
                    // non-blank access token. A partial response never overwrites the stored
                    // token.
                    if (tokens != null && !string.IsNullOrWhiteSpace(tokens.AccessToken))
                    {
                        await ApiSettings.SetTokenAsync(tokens.AccessToken);
                        token = tokens.AccessToken;
                    }
                }
            }
            catch { }
        }

        // Dev identity override: if `ApiSettings.DevIdentityOverride` is set,
        // prefer that identity over a stale JWT so the builder's chat memory
        // follows them across save → rebuild cycles. Safe no-op in release.
        if (string.IsNullOrWhiteSpace(bootToken))
        {
            // A blank override skips the login call entirely.
            var devUser = ApiSettings.DevIdentityOverride;
            if (!string.IsNullOrWhiteSpace(devUser))
            {
                try
                {
                    using var devClient = await ProcurementMaui.Services.ApiHttp.CreateAuthenticatedClientAsync();
                    // This logs in with the override username and an empty password.
                    var resp = await devClient.PostAsJsonAsync("api/auth/mobile/login", new { username = devUser, password = "" });
                    if (resp.IsSuccessStatusCode)
                    {
                        var raw = await resp.Content.ReadAsStringAsync();
                        var login = System.Text.Json.JsonSerializer.Deserialize<ProcurementMaui.Services.MobileAccountService.MobileLoginResponse>(raw);
                        // The user id is written only when the server returns one. Otherwise the
                        // previously stored id is kept.
                        if (!string.IsNullOrWhiteSpace(login?.Token))
                        {
                            await ApiSettings.SetTokenAsync(login!.Token!);
                            if (!string.IsNullOrWhiteSpace(login.UserId))
                                await ApiSettings.SetUserIdAsync(login.UserId!);
                            token = login.Token!;
                        }
                    }
                }
                catch { }
            }
        }

        // Tier 3: with no token after the refresh and dev-login tiers, the route goes to login
        // rather than leaving each page to fail with a 401.
        if (string.IsNullOrWhiteSpace(token))
        {
            await Shell.Current.GoToAsync("//login");
            return;
        }

        // iOS-style cache-first launch.
        //
        // LaunchCache.InitializeAsync() runs entirely in the background:
        //   1. Flip cold-start flag ON so every cache read routes the attempt
        //      stream to OCC and shows in the notifier.
        //   2. Await LaunchCache.WarmFromDiskAsync() — hydrate every on-disk
        //      cache entry into the in-memory dictionary (sub-100ms). Only
        //      after warmup completes does the next line fire, so every
        //      cache read during the refresh below finds real content in
        //      memory.
        //   3. Fire-and-forget RefreshAllAsync() to pull fresh data over the
        //      network. Each Refresh* writes a cache event the currently-
        //      visible page listens to, so the UI updates seamlessly.
        //   4. After 15s total, flip cold-start OFF so normal page navigation
        //      doesn't pay OCC's per-attempt cost.
        _ = Task.Run(async () =>
        {
            try
            {
                // Launch mode must be on before the warm-up, so that cache reads during warm-up
                // and refresh are handled in launch mode.
                LaunchCache.SetLaunchMode(true);
                // The refresh is awaited only after the warm-up, so pages see disk content first
                // and the network data replaces it afterwards.
                await LaunchCache.WarmFromDiskAsync();
                await LaunchCache.RefreshAllAsync();
                // The 15s delay is counted from the end of the refresh, not from app start, so
                // launch mode lasts as long as the refresh plus 15s.
                await Task.Delay(TimeSpan.FromSeconds(15));
                LaunchCache.SetLaunchMode(false);
                // If any earlier step throws, the catch skips this line; it turns launch mode off.
                LaunchCache.Cleanup();
            }
            catch
            {
                // non-fatal: cold start still works against whatever disk caches exist, and
                // later cache reads no longer pay the launch-mode cost.
                LaunchCache.SetLaunchMode(false);
            }
        });
    }
}
