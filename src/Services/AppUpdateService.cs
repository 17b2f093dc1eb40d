using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using ProcurementMaui.Helpers;
using ProcurementMaui.Models;

namespace ProcurementMaui.Services;

/// <summary>
/// Checks for new desktop builds and applies them in-place:
/// runs the full Inno Setup installer in silent mode then relaunches.
/// New releases are announced over a server event stream and checked once at startup.
/// </summary>
public sealed class AppUpdateService : IDisposable
{
    /// <summary>True when the server build is newer than the installed app.</summary>
    public static bool IsUpdateFor(DesktopReleaseDto release, string platform, string localVersion)
    {
        var pkg = AppUpdatePlatform.SelectPackage(release, platform);
        var remote = AppUpdatePlatform.PackageVersion(pkg);
        // No matching package, or a package without a version, means no update is offered.
        if (remote is null || pkg is null) return false;
        // Never offer the Windows installer to an Android client
        if (AppUpdatePlatform.IsAndroid(platform) &&
            AppUpdatePlatform.LooksLikeWindows(pkg.Filename, pkg.Url, pkg.Platform))
            return false;
        return IsRemoteNewer(localVersion, remote);
    }

    /// <summary>Pref: route to reopen on the next launch after an update.</summary>
    public const string PendingRouteKey    = "pending_restore_route";
    /// <summary>Pref: last visited Shell route, restored on next launch.</summary>
    public const string LastShellRouteKey  = "last_shell_route";

    private readonly ApiClient _api;
    private readonly AppSettings _settings;
    private bool _startupCheckDone;
    private readonly CancellationTokenSource _listenCts = new();
    private bool _listening;
    private readonly SemaphoreSlim _promptGate = new(1, 1);
    /// <summary>
    /// The event stream is held open indefinitely, so no request timeout applies. Only _listenCts
    /// (via Dispose) ends a read.
    /// </summary>
    private readonly HttpClient _sseHttp = new()
    {
        Timeout = Timeout.InfiniteTimeSpan,
    };
    private string? _promptedVersion;
    private string? _readyPackagePath;
    private DesktopReleasePackageDto? _readyPackage;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    /// <summary>True on platforms that support in-app update.</summary>
    private static bool PlatformSupported => true;

    internal static string CurrentRuntimePlatform()
    {
        return "windows";
    }

    public AppUpdateService(ApiClient api, AppSettings settings)
    {
        _api = api;
        _settings = settings;
        // The User-Agent is fixed once here, using the version read at construction.
        _sseHttp.DefaultRequestHeaders.TryAddWithoutValidation(
            "User-Agent", AppUpdatePlatform.UserAgent(LocalVersionString, CurrentRuntimePlatform()));
    }

    public string LocalVersionString
    {
        get
        {
            // The version stamped in the running exe wins over the manifest version. A candidate
            // that normalises to "0.0.0" or blank is skipped in favour of the next.
            string?[] candidates = { VersionFromRunningFile(), AppInfoVersion() };
            for (var i = 0; i < candidates.Length; i++)
            {
                var normalized = NormalizeDisplayVersion(candidates[i]!);
                if (!string.IsNullOrWhiteSpace(normalized) && normalized != "0.0.0")
                    return normalized;
            }
            // Neither source gave a usable version; any published release will compare as newer.
            return "0.0.0";
        }
    }

    // ── Route memory ────────────────────────────────────────────────────────────

    /// <summary>Saves the currently open Shell route so the app reopens there after an update.</summary>
    public void RememberCurrentRoute()
    {
        try
        {
            var loc = Shell.Current?.CurrentState?.Location?.OriginalString;
            if (string.IsNullOrWhiteSpace(loc)) return;
            // Shell absolute routes start with "//": "main/bids" becomes "//main/bids" and "/x"
            // becomes "//x".
            if (!loc.StartsWith("//", StringComparison.Ordinal)) loc = "//" + loc.TrimStart('/');
            Preferences.Default.Set(LastShellRouteKey, WithoutModalSegments(loc));
        }
        catch { /* best-effort */ }
    }

    /// <summary>Arms the pending-restore flag so the next launch opens the saved route.</summary>
    public void SavePendingRestoreRoute(string? route = null)
    {
        // Refreshed first, so the fallback below uses the page open right now.
        RememberCurrentRoute();
        var loc = route;
        if (string.IsNullOrWhiteSpace(loc))
            loc = Preferences.Default.Get(LastShellRouteKey, "");
        if (string.IsNullOrWhiteSpace(loc)) return;
        Preferences.Default.Set(PendingRouteKey, loc);
    }

    /// <summary>
    /// Read and clear the pending route in one shot.
    /// One-shot: returns null on subsequent launches so we don't loop.
    /// </summary>
    public string? ConsumePendingRestoreRoute()
    {
        if (!Preferences.Default.ContainsKey(PendingRouteKey)) return null;
        var route = Preferences.Default.Get(PendingRouteKey, "");
        // Removed before returning, so a launch that fails while restoring does not restore again.
        Preferences.Default.Remove(PendingRouteKey);
        return string.IsNullOrWhiteSpace(route) ? null : route;
    }

    /// <summary>
    /// Returns the last visited Shell route if it is valid and restorable, otherwise null.
    /// </summary>
    public string? LastRememberedRoute()
    {
        var raw = WithoutModalSegments(Preferences.Default.Get(LastShellRouteKey, ""));
        if (!NavigationMemory.IsRestorable(raw)) return null;
        return NavigationMemory.Normalize(raw);
    }

    /// <summary>
    /// A modal page (the update prompt itself) shows in the Shell location as an implicit
    /// "D_FAULT_…" segment, which Shell cannot navigate to; the page underneath is what to reopen.
    /// </summary>
    private static string WithoutModalSegments(string route) =>
        string.Join("/", route.Split('/').Where(p => !p.StartsWith("D_FAULT_", StringComparison.Ordinal)));

    /// <summary>Remember that the user dismissed an update for this version (skip auto-prompt).</summary>
    public void Dismiss(string remoteVersion)
    {
        // Stored trimmed, matching the trimmed remote version compared in MaybePromptAsync.
        if (!string.IsNullOrWhiteSpace(remoteVersion))
            Preferences.Default.Set(AppUpdatePlatform.DismissedPreferenceKey(CurrentRuntimePlatform()), remoteVersion.Trim());
    }

    // ── Check ───────────────────────────────────────────────────────────────────

    public async Task<AppUpdateCheckResult> CheckAsync(CancellationToken ct = default)
    {
        var local = LocalVersionString;

        DesktopReleaseDto release;
        try
        {
            release = await _api.DesktopReleaseAsync(ct);
        }
        catch (Exception ex)
        {
            // A failed fetch, including cancellation, comes back as a message rather than an
            // exception.
            return new AppUpdateCheckResult
            {
                UpdateAvailable = false,
                LocalVersion = local,
                Message = $"Could not check for updates: {ex.Message}",
            };
        }

        var platform = CurrentRuntimePlatform();
        var pkg = AppUpdatePlatform.SelectPackage(release, platform);
        var remote = AppUpdatePlatform.PackageVersion(pkg);
        if (remote is null)
        {
            return new AppUpdateCheckResult
            {
                UpdateAvailable = false,
                LocalVersion = local,
                Release = release,
                Package = pkg,
                Message = PlatformSupported
                    ? $"No {AppUpdatePlatform.KindLabel(platform)} is published on the server yet."
                    : "In-app updates are supported on Windows and Android.",
            };
        }

        // The message still reports a newer remote even where UpdateAvailable is forced false.
        var raw = IsUpdateFor(release, platform, local);
        // Don't show the prompt overlay on unsupported platforms
        var newer = raw && PlatformSupported;
        var msg = raw
            ? $"{AppUpdatePlatform.KindLabel(platform)} {remote} is available (you have {local})."
            : $"You are up to date ({local} {AppUpdatePlatform.KindLabel(platform)}).";
        return new AppUpdateCheckResult
        {
            UpdateAvailable = newer,
            LocalVersion = local,
            RemoteVersion = remote,
            Release = release,
            Package = pkg,
            Message = msg,
        };
    }

    // ── Push — SSE from server ──────────────────────────────────────────────

    /// <summary>Start listening to the server's release-event stream in the background.</summary>
    public void StartListening()
    {
        if (_listening || !PlatformSupported) return;
        _listening = true;
        // Runs detached on the thread pool. ListenLoopAsync handles its own errors and runs until
        // Dispose cancels _listenCts.
        _ = Task.Run(() => ListenLoopAsync(_listenCts.Token));
    }

    /// <summary>
    /// Starts the background SSE listener and performs the one-time startup check.
    /// </summary>
    public async Task CheckOnStartupAsync(CancellationToken ct = default)
    {
        StartListening();
        // StartListening runs before this guard, so every call makes sure the listener is running.
        // The check itself happens once per service instance.
        if (_startupCheckDone) return;
        _startupCheckDone = true;

        // Skip the check + prompt where in-app updates are not supported.
        if (!PlatformSupported) return;

        try
        {
            var check = await CheckAsync(ct);
            await MaybePromptAsync(check);
        }
        catch { /* silent — we'll try again via the SSE push or the user's manual check */ }
    }

    /// <summary>Called from Settings → "Check for updates" button.</summary>
    public async Task CheckFromUiAsync(CancellationToken ct = default)
    {
        AppUpdateCheckResult check;
        try
        {
            check = await CheckAsync(ct);
        }
        catch (Exception ex)
        {
            await PageActions.AlertAsync("Check for updates", ex.Message);
            return;
        }

        if (!check.UpdateAvailable || check.Package is null)
        {
            await PageActions.AlertAsync("Check for updates",
                check.Message ?? "You are up to date.");
            return;
        }

        // A manual check forgets the last prompted version and bypasses the dismissed version, so
        // the prompt always shows.
        _promptedVersion = null;
        var shown = await ShowPromptAsync(check);
        // False only when there is no Shell navigation to push onto.
        if (!shown)
        {
            var baseUrl = string.IsNullOrWhiteSpace(_settings.ApiBaseUrl)
                ? "https://tenders.example"
                : _settings.ApiBaseUrl!.TrimEnd('/');
            await PageActions.AlertAsync("Update available",
                $"{check.Message} Download it from {baseUrl}/install if the prompt does not appear.");
        }
    }

    /// <summary>Stream the installer to cache and remember its path (called after the user taps Update Now).</summary>
    public async Task DownloadReadyAsync(
        AppUpdateCheckResult check,
        IProgress<double> progress,
        CancellationToken ct = default)
    {
        var platform = CurrentRuntimePlatform();
        // The package is re-selected from the release first; the one stored in check is the
        // fallback.
        var pkg = AppUpdatePlatform.SelectPackage(check.Release, platform) ?? check.Package
            ?? throw new InvalidOperationException("No package for this device.");

        // Seal platform tag so Android can never receive the Windows installer path
        pkg = AppUpdatePlatform.Sanitize(pkg, platform);

        if (AppUpdatePlatform.IsAndroid(platform) &&
            AppUpdatePlatform.LooksLikeWindows(pkg.Filename, pkg.Url, pkg.Platform))
        {
            throw new InvalidOperationException(
                "Android refused a Windows installer update.");
        }

        // The file is fetched from the platform's download URL. pkg supplies only the expected
        // size and hash.
        var url      = AppUpdatePlatform.DownloadUrl(platform);
        var dest     = PackageCachePath(AppUpdatePlatform.CacheFileName(platform));
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);

        // -1 marks the size as unknown.
        var expected = pkg.SizeBytes > 0 ? pkg.SizeBytes : -1L;

        await _api.DownloadToFileAsync(url, dest, progress,
            (read, total) =>
            {
                // Example: 5 MB read of a reported 20 MB gives 0.25. With no reported length and
                // SizeBytes of 40 MB it gives 0.125. With neither it stays 0.
                var denom = total > 0 ? total : expected;
                progress.Report(denom > 0 ? Math.Clamp((double)read / denom, 0, 1) : 0);
            }, ct);

        // Verification runs only when the package lists a SHA-256.
        if (!string.IsNullOrWhiteSpace(pkg.Sha256))
        {
            await using var fs = File.OpenRead(dest);
            // ToHexString yields uppercase, so both sides are lowered before comparing.
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(fs, ct)).ToLowerInvariant();
            var expectedHash = pkg.Sha256.Trim().ToLowerInvariant();
            if (!string.Equals(hash, expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                // The hashing stream is closed first: Windows refuses to delete a file still open.
                await fs.DisposeAsync();
                try { File.Delete(dest); } catch { /* ignore */ }
                throw new InvalidOperationException("Downloaded package failed the SHA-256 check.");
            }
        }

        // A downloaded update clears any earlier dismissal, so an install that never completes is
        // offered again.
        var dismissKey = AppUpdatePlatform.DismissedPreferenceKey(platform);
        if (Preferences.Default.ContainsKey(dismissKey))
            Preferences.Default.Remove(dismissKey);

        // Set only after the hash check passes; ApplyAndRelaunchAsync requires both.
        _readyPackagePath = dest;
        _readyPackage = pkg;
    }

    /// <summary>Platform-specific install then relaunch. Call after <see cref="DownloadReadyAsync"/>.</summary>
    public async Task ApplyAndRelaunchAsync()
    {
        // The cache directory can be cleared between download and apply.
        if (string.IsNullOrWhiteSpace(_readyPackagePath) || !File.Exists(_readyPackagePath))
            throw new InvalidOperationException("The update file is no longer on disk. Check for updates again.");

        // Saved before the app quits, so the next launch reopens the same page.
        SavePendingRestoreRoute();
        await ApplyWindowsAsync(_readyPackagePath);
    }

    // ── Internal helpers ────────────────────────────────────────────────────────

    private async Task MaybePromptAsync(AppUpdateCheckResult check)
    {
        if (!check.UpdateAvailable || check.Package is null) return;

        var remote = (check.RemoteVersion ?? "").Trim();
        if (remote.Length == 0) return;

        var platform = CurrentRuntimePlatform();
        // A dismissal holds only for that exact version, compared ignoring case against the
        // trimmed value stored by Dismiss. A newer release prompts again.
        var dismissed = Preferences.Default.Get(AppUpdatePlatform.DismissedPreferenceKey(platform), "");
        if (string.Equals(dismissed, remote, StringComparison.OrdinalIgnoreCase)) return;

        // Serialises the startup check and SSE release events, so two callers cannot both find no
        // prompt open and push two prompts.
        await _promptGate.WaitAsync();
        try
        {
            var promptKey = AppUpdatePlatform.PromptKey(platform, remote);
            // An absolute navigation (the auto-connect's) clears the modal stack: a prompt it closed
            // no longer counts as shown.
            var promptOpen = await MainThread.InvokeOnMainThreadAsync(() =>
                Shell.Current?.Navigation.ModalStack.OfType<Views.UpdatePromptPage>().Any() == true);
            // Skips only when the same platform/version prompt is still on the modal stack. If it
            // was closed or navigated away, it is pushed again.
            if (promptOpen && string.Equals(_promptedVersion, promptKey, StringComparison.OrdinalIgnoreCase)) return;
            var shown = await ShowPromptAsync(check);
            // Recorded only when a page was actually pushed. With no Shell yet, a later event can
            // still prompt.
            if (shown) _promptedVersion = promptKey;
        }
        finally { _promptGate.Release(); }
    }

    // ── SSE background listener ──────────────────────────────────────────────

    /// <summary>
    /// Holds an SSE connection to the server's release-event stream indefinitely,
    /// reconnecting with exponential back-off on disconnect.
    /// </summary>
    private async Task ListenLoopAsync(CancellationToken ct)
    {
        // The retry wait doubles after each failure, 2, 4, 8, 16, then stays at 30 seconds.
        var delay = TimeSpan.FromSeconds(2);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await ListenOnceAsync(ct);
                delay = TimeSpan.FromSeconds(2); // reset after clean disconnect
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch
            {
                try { await Task.Delay(delay, ct); }
                catch (OperationCanceledException) { break; }
                delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, 30));
            }
        }
    }

    /// <summary>Connect to /api/desktop/release/stream and process release events.</summary>
    private async Task ListenOnceAsync(CancellationToken ct)
    {
        var baseUrl = (_settings.ApiBaseUrl ?? "").Trim().TrimEnd('/');
        // Throwing here goes through the back-off, so a base URL set later is picked up on a
        // retry.
        if (baseUrl.Length == 0) throw new InvalidOperationException("API base URL is not set.");

        var platform = CurrentRuntimePlatform();
        var url = $"{baseUrl}/api/desktop/release/stream?platform={Uri.EscapeDataString(platform)}";
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
        req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };

        // ResponseHeadersRead returns once headers arrive; the body of an event stream never
        // completes.
        using var resp = await _sseHttp.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        await using var stream = await resp.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);

        string? eventName = null;
        var data = new System.Text.StringBuilder();

        while (!ct.IsCancellationRequested)
        {
            var line = await reader.ReadLineAsync(ct);
            // End of stream is treated as an error, so the loop waits out the back-off before
            // reconnecting.
            if (line is null)
                throw new IOException("Update stream closed.");

            // Lines starting with ':' are SSE comments, such as keep-alives.
            if (line.StartsWith(':')) continue;

            if (line.StartsWith("event:", StringComparison.Ordinal))
            {
                eventName = line["event:".Length..].Trim();
            }
            else if (line.StartsWith("data:", StringComparison.Ordinal))
            {
                // Several data lines in one event are joined with newlines.
                if (data.Length > 0) data.Append('\n');
                data.Append(line["data:".Length..].TrimStart());
            }
            else if (line.Length == 0 && data.Length > 0)
            {
                // An event with no name is a "message" event and is ignored; only "release" events
                // prompt.
                var evt = eventName ?? "message";
                var payload = data.ToString();
                eventName = null;
                data.Clear();

                if (string.Equals(evt, "release", StringComparison.OrdinalIgnoreCase))
                    await HandleReleaseEventAsync(payload, ct);
            }
        }
    }

    private async Task HandleReleaseEventAsync(string json, CancellationToken ct)
    {
        DesktopReleaseDto? release;
        try
        {
            // A malformed payload is dropped and the stream keeps being read.
            release = JsonSerializer.Deserialize<DesktopReleaseDto>(json, JsonOptions);
        }
        catch { return; }
        if (release is null) return;

        var platform = CurrentRuntimePlatform();
        var local    = LocalVersionString;
        // Re-checked against the installed version, so a release we already have does not prompt.
        if (!IsUpdateFor(release, platform, local) || !PlatformSupported) return;

        var pkg = AppUpdatePlatform.SelectPackage(release, platform);
        var remote = AppUpdatePlatform.PackageVersion(pkg);
        if (remote is null) return;

        await MaybePromptAsync(new AppUpdateCheckResult
        {
            UpdateAvailable = true,
            LocalVersion = local,
            RemoteVersion = remote,
            Release = release,
            Package = pkg,
            Message = $"{AppUpdatePlatform.KindLabel(platform)} {remote} is available (you have {local}).",
        });
    }

    public void Dispose()
    {
        // Cancel before disposing, so the listener sees cancellation. Disposing the client then
        // aborts the open read.
        _listenCts.Cancel();
        _listenCts.Dispose();
        _sseHttp.Dispose();
        _promptGate.Dispose();
    }

    /// <summary>Push the custom UpdatePromptPage modal. Returns true if it was pushed.</summary>
    private async Task<bool> ShowPromptAsync(AppUpdateCheckResult check)
    {
        var shown = false;
        // Shell navigation must run on the main thread; the result is carried out through shown.
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            var nav = Shell.Current?.Navigation;
            if (nav is null) return;
            var vm   = new ViewModels.UpdatePromptViewModel(this, check);
            await nav.PushModalAsync(new Views.UpdatePromptPage(vm));
            shown = true;
        });
        return shown;
    }

    /// <summary>
    /// Run the full installer in Inno Setup silent mode, then quit so the installer
    /// can overwrite the running exe.
    /// </summary>
    private static async Task ApplyWindowsAsync(string setupPath)
    {
        var installedExe = ResolveInstalledExePath();
        // Fixed names, so each update overwrites the previous script and log.
        var scriptPath = Path.Combine(Path.GetTempPath(), "telrevan-apply-update.cmd");
        var logPath = Path.Combine(Path.GetTempPath(), "telrevan-update.log");

        await File.WriteAllLinesAsync(scriptPath, AppUpdatePlatform.WindowsApplyScript(setupPath, installedExe, logPath));

        try
        {
            // "start" runs the script in its own minimised process, which keeps running after this
            // app exits. The empty quoted argument is the window title.
            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c start \"\" /min \"{scriptPath}\"",
                UseShellExecute = false,
                CreateNoWindow = true,
            });
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Could not start the installer: " + ex.Message, ex);
        }

        // Gives the script a moment to start before quitting. The installer can only replace the
        // exe once this process is gone.
        await Task.Delay(800);
        Application.Current?.Quit();
    }

    private static string? ResolveInstalledExePath()
    {
        try
        {
            var localPrograms = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Per-user install folders are probed in this order; the first existing exe wins.
            // Otherwise the running process path is used, else null.
            var dirs = new[] { "Procurement", "Selvizo Procurement", "Selvizo", "Telrevan" };
            foreach (var name in dirs)
            {
                var exe = Path.Combine(localPrograms, "Programs", name, "Procurement.exe");
                if (File.Exists(exe)) return exe;
            }
        }
        catch { /* ignore */ }

        try
        {
            var proc = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(proc) && File.Exists(proc)) return proc;
        }
        catch { /* ignore */ }

        return null;
    }

    /// <summary>
    /// GetFileName keeps the file directly under "updates" even if the name carries a path.
    /// </summary>
    private static string PackageCachePath(string filename) =>
        Path.Combine(FileSystem.CacheDirectory, "updates", Path.GetFileName(filename));

    // ── Version comparison ──────────────────────────────────────────────────

    public static bool IsRemoteNewer(string local, string remote)
    {
        // When either side fails to parse, any difference in the normalised strings counts as
        // newer, even a lower version.
        if (!TryParseVersion(local, out var localV) || !TryParseVersion(remote, out var remoteV))
            return !string.Equals(NormalizeDisplayVersion(local), NormalizeDisplayVersion(remote), StringComparison.OrdinalIgnoreCase);
        return CompareRelease(remoteV, localV) > 0;
    }

    /// <summary>Marketing version from the packaged manifest / bundle metadata.</summary>
    private static string? AppInfoVersion()
    {
        try { return AppInfo.Current.VersionString; }
        catch { return null; }
    }

    /// <summary>
    /// Version stamped into the running executable (product version, else file version).
    /// </summary>
    private static string? VersionFromRunningFile()
    {
        try
        {
            var path = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return null;

            var info = FileVersionInfo.GetVersionInfo(path);
            if (!string.IsNullOrWhiteSpace(info.ProductVersion))
                return info.ProductVersion;
            return info.FileVersion;
        }
        catch { return null; }
    }

    /// <summary>Strip commit suffix: "1.1.3-5cfa2f6" → "1.1.3".</summary>
    public static string NormalizeDisplayVersion(string raw)
    {
        if (!TryParseVersion(raw, out var v)) return (raw ?? "").Trim();
        var build = Math.Max(v.Build, 0); // patch if present, else 0
        return $"{v.Major}.{v.Minor}.{build}";
    }

    /// <summary>Compare major.minor.patch, ignoring revision.</summary>
    private static int CompareRelease(Version a, Version b)
    {
        var aN = new Version(a.Major, a.Minor, Math.Max(a.Build, 0));
        var bN = new Version(b.Major, b.Minor, Math.Max(b.Build, 0));
        return aN.CompareTo(bN);
    }

    private static bool TryParseVersion(string raw, out Version version)
    {
        version = new Version(0, 0, 0);
        var s = (raw ?? "").Trim();
        if (s.Length == 0) return false;
        // "1.1.3-5cfa2f6" → "1.1.3"
        var plus = s.Split('+', 2);
        s = plus[0];
        var dash = s.Split('-', 2);
        s = dash[0];
        // Each part keeps only its leading digits: "3rc" gives 3, "rc" gives 0. Empty parts
        // vanish, so "1..2" becomes 1.2.0. Parts after the fourth are ignored.
        var parts = s.Split('.', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => int.TryParse(new string(p.TakeWhile(char.IsDigit).ToArray()), out var n) ? n : 0)
            .Take(4)
            .ToList();
        if (parts.Count == 0) return false;
        while (parts.Count < 3) parts.Add(0);
        version = parts.Count >= 4
            ? new Version(parts[0], parts[1], parts[2], parts[3])
            : new Version(parts[0], parts[1], parts[2]);
        return true;
    }
}
