namespace ProcurementMaui.Helpers;

/// <summary>The one name every surface uses.</summary>
public static class AppIdentity
{
    public const string ProductName = "Keryx";

    /// <summary>
    /// The version <i>inside</i> this build, read from the executable itself.
    /// </summary>
    public static string Version
    {
        get
        {
            var read = Services.AppUpdateService.NormalizeDisplayVersion(ReadProductVersion());
            // An empty result or "0.0.0" means the file carries no usable version, so the AppInfo
            // value is tried next.
            if (string.IsNullOrEmpty(read) || read == "0.0.0")
            {
                // Unpackaged debug runs: the AppInfo fallback keeps the screen meaningful.
                var fallback = Services.AppUpdateService.NormalizeDisplayVersion(AppInfoVersion());
                // If both sources fail, the fixed version string is shown.
                return string.IsNullOrEmpty(fallback) || fallback == "0.0.0" ? "1.2.63" : fallback;
            }
            return read;
        }
    }

    /// <summary>The last write time of the executable, in the readable form the screens use.</summary>
    public static string ReleaseDate
    {
        get
        {
            try
            {
                var path = Environment.ProcessPath;
                // The build date is the file's last write time, formatted like "3 Mar 2025" in the
                // en-CA culture.
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                    return File.GetLastWriteTime(path).ToString("d MMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("en-CA"));
            }
            catch { }
            // If the file can't be read, today's date is shown instead, so the result is never
            // empty.
            return DateTime.Now.ToString("d MMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("en-CA"));
        }
    }

    public static string WindowTitle => $"{ProductName}  {Version}  ·  {ReleaseDate}";

    private static string ReadProductVersion()
    {
        try
        {
            var path = Environment.ProcessPath;
            // Null here sends Version on to its fallback path.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            return System.Diagnostics.FileVersionInfo.GetVersionInfo(path).ProductVersion;
        }
        catch { return null; }
    }

    private static string AppInfoVersion()
    {
        try { return Microsoft.Maui.ApplicationModel.AppInfo.Current.VersionString; }
        catch { return null; }
    }
}
