/*
 * Turns server release metadata into one download package per platform, either Android APK or
 * Windows installer. SelectPackage picks the package, and Sanitize rewrites its filename, URL,
 * size and hash so a package never points at the other platform's file. Platform strings are
 * reduced to "android" or "windows" through IsAndroid, so any value other than android or apk
 * counts as Windows. Helpers build preference keys, progress text, the user agent, and the batch
 * lines that stop the app, run the installer silently and relaunch it.
 */
using ProcurementMaui.Models;

namespace ProcurementMaui.Services;

public static class AppUpdatePlatform
{
    public const string Android = "android";
    public const string Windows = "windows";
    public const string AndroidUrl = "/download/tenders.apk";
    public const string WindowsUrl = "/download/procurement-setup.exe";
    public const string AndroidFileName = "tenders.apk";
    public const string WindowsFileName = "ProcurementSetup.exe";

    /// <summary>
    /// Trims and ignores case, and also accepts "apk"; null, blank or any other value is treated as
    /// not Android.
    /// </summary>
    public static bool IsAndroid(string? platform) =>
        string.Equals((platform ?? "").Trim(), Android, StringComparison.OrdinalIgnoreCase)
        || string.Equals((platform ?? "").Trim(), "apk", StringComparison.OrdinalIgnoreCase);

    public static DesktopReleasePackageDto? SelectPackage(DesktopReleaseDto? release, string? platform)
    {
        if (release is null)
            return null;

        // An Android request never falls back to the Windows or top-level fields, so a missing or
        // unavailable Android entry yields null.
        if (IsAndroid(platform))
        {
            var apk = release.Android;
            if (apk is null || !apk.Available)
                return null;
            return Sanitize(apk, Android);
        }

        var win = release.Windows;
        if (win is not null && win.Available)
            return Sanitize(win, Windows);

        // Treat top-level desktop release as Windows only when the file is not an APK.
        if (release.Available && !LooksLikeAndroid(release.Filename, release.Url, null))
        {
            // Top-level fields are wrapped as a Windows package, with the default file name and
            // URL filling in blanks before Sanitize runs again.
            return Sanitize(new DesktopReleasePackageDto
            {
                Available = true,
                Platform = Windows,
                Filename = release.Filename ?? WindowsFileName,
                Url = string.IsNullOrWhiteSpace(release.Url) ? WindowsUrl : release.Url,
                SizeBytes = release.SizeBytes,
                Version = release.Version,
                Sha256 = release.Sha256,
                UploadedAt = release.UploadedAt,
                OriginalName = release.OriginalName
            }, Windows);
        }

        return null;
    }

    /// <summary>
    /// Returns the trimmed version, or null when the package is missing, unavailable or has a blank
    /// version.
    /// </summary>
    public static string? PackageVersion(DesktopReleasePackageDto? package)
    {
        if (package is null || !package.Available)
            return null;

        var v = (package.Version ?? "").Trim();
        return v.Length > 0 ? v : null;
    }

    /// <summary>
    /// Any non-Android platform, including null, shares the Windows key, so a dismissal is
    /// remembered per platform kind.
    /// </summary>
    public static string DismissedPreferenceKey(string platform)
        => "update_dismissed_version:" + (IsAndroid(platform) ? Android : Windows);

    /// <summary>
    /// For example ("APK", " 2.1 ") gives "android:2.1".
    /// </summary>
    public static string PromptKey(string platform, string version)
        => (IsAndroid(platform) ? Android : Windows) + ":" + version.Trim();

    public static string KindLabel(string platform)
        => IsAndroid(platform) ? "Android APK" : "Windows installer";

    /// <summary>
    /// Negative byte counts are clamped to zero. With a known total, 5 MiB of 20 MiB gives
    /// "Downloading 5.0 MB of 20 MB" and 25 percent. A count at or past the total reports
    /// completion. A total of zero or less means the size is unknown, so only bytes received are
    /// shown.
    /// </summary>
    public static string FormatDownloadProgress(long bytes, long total)
    {
        if (bytes < 0)
            bytes = 0;

        if (total > 0)
        {
            var pct = Math.Clamp(bytes / (double)total, 0, 1);
            if (bytes < total)
                return $"Downloading {FormatMb(bytes)} of {FormatMb(total)} ({pct:P0})…";

            return "Download complete (" + FormatMb(total) + ").";
        }

        return bytes > 0
            ? "Downloading " + FormatMb(bytes) + "…"
            : "Starting download…";
    }

    public static IReadOnlyList<string> WindowsApplyScript(
        string setupPath,
        string? appExe,
        string logPath)
    {
        // The batch stops both process names, waits three seconds, then runs the installer
        // silently with a log. It exits with the installer's error level when that is 1 or higher,
        // so the relaunch line below runs only after a successful install.
        var lines = new List<string>
        {
            "@echo off",
            "setlocal",
            "taskkill /F /IM Procurement.exe /T >nul 2>&1",
            "taskkill /F /IM ProcurementMaui.exe /T >nul 2>&1",
            "timeout /t 3 /nobreak >nul",
            $"\"{setupPath}\" /SILENT /SUPPRESSMSGBOXES /NORESTART /FORCECLOSEAPPLICATIONS /LOG=\"{logPath}\"",
            "if errorlevel 1 exit /b %ERRORLEVEL%",
        };

        // The relaunch line is added only when an executable path is given.
        if (!string.IsNullOrWhiteSpace(appExe))
            lines.Add($"start \"\" \"{appExe}\"");

        return lines;
    }

    static string FormatMb(long bytes)
    {
        // Uses 1024-based megabytes; values of 10 and above drop the decimal, so 15.6 shows as "16
        // MB" and 2.34 as "2.3 MB".
        var mb = bytes / (1024.0 * 1024.0);
        return mb >= 10 ? $"{mb:0} MB" : $"{mb:0.0} MB";
    }

    public static DesktopReleasePackageDto Sanitize(DesktopReleasePackageDto package, string platform)
    {
        // Android packages always get the fixed APK file name and URL. When the metadata looks
        // like a Windows file, its size, hash and original name are dropped, so they cannot
        // describe a file other than the one downloaded.
        if (IsAndroid(platform))
        {
            var looksWindows = LooksLikeWindows(package.Filename, package.Url, package.Platform);
            return new DesktopReleasePackageDto
            {
                Available = package.Available,
                Platform = Android,
                Filename = AndroidFileName,
                Url = AndroidUrl,
                SizeBytes = looksWindows ? 0 : package.SizeBytes,
                Version = package.Version,
                Sha256 = looksWindows ? null : package.Sha256,
                UploadedAt = package.UploadedAt,
                OriginalName = looksWindows ? AndroidFileName : package.OriginalName
            };
        }

        // A Windows package keeps its own URL unless it is blank or looks like an APK, in which
        // case the fixed installer URL is used; size and hash are kept as given.
        var looksAndroid = LooksLikeAndroid(package.Filename, package.Url, package.Platform);
        return new DesktopReleasePackageDto
        {
            Available = package.Available,
            Platform = Windows,
            Filename = string.IsNullOrWhiteSpace(package.Filename) ? WindowsFileName : package.Filename,
            Url = looksAndroid
                ? WindowsUrl
                : (string.IsNullOrWhiteSpace(package.Url) ? WindowsUrl : package.Url),
            SizeBytes = package.SizeBytes,
            Version = package.Version,
            Sha256 = package.Sha256,
            UploadedAt = package.UploadedAt,
            OriginalName = package.OriginalName
        };
    }

    public static string DownloadUrl(string? platform)
        => IsAndroid(platform) ? AndroidUrl : WindowsUrl;

    public static string CacheFileName(string? platform)
        => IsAndroid(platform) ? AndroidFileName : WindowsFileName;

    public static string UserAgent(string? version, string? platform)
    {
        var kind = IsAndroid(platform) ? "Android" : "Windows";
        // A blank version becomes "0"; the platform kind appears twice in the product string.
        var ver = string.IsNullOrWhiteSpace(version) ? "0" : version.Trim();
        return $"Keryx/{ver} ({kind}; Keryx-{kind})";
    }

    public static bool LooksLikeWindows(string? filename, string? url, string? platform)
    {
        // Android indicators win, so a name ending ".exe" with an APK URL is not counted as
        // Windows.
        if (LooksLikeAndroid(filename, url, platform))
            return false;
        if (IsAndroid(platform))
            return false;
        var name = filename ?? "";
        var u = url ?? "";
        // The platform is matched here without trimming, unlike IsAndroid.
        return string.Equals(platform, Windows, StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            || u.Contains("procurement-setup", StringComparison.OrdinalIgnoreCase)
            || u.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
    }

    public static bool LooksLikeAndroid(string? filename, string? url, string? platform)
    {
        if (IsAndroid(platform))
            return true;
        var name = filename ?? "";
        var u = url ?? "";
        // Matches a name ending ".apk", or a URL that contains the APK file name or ends in
        // ".apk", ignoring case.
        return name.EndsWith(".apk", StringComparison.OrdinalIgnoreCase)
            || u.Contains(AndroidFileName, StringComparison.OrdinalIgnoreCase)
            || u.EndsWith(".apk", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Outcome of an update check; only UpdateAvailable and LocalVersion are required, and the other
/// members may stay null.
/// </summary>
public sealed class AppUpdateCheckResult
{
    public required bool UpdateAvailable { get; init; }
    public required string LocalVersion { get; init; }
    public string? RemoteVersion { get; init; }
    public string? Message { get; init; }
    public DesktopReleaseDto? Release { get; init; }
    public DesktopReleasePackageDto? Package { get; init; }
}
