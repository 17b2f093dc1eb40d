namespace ProcurementMaui.Helpers;

/// <summary>Opens an address outside the app, in the system's default browser.</summary>
public static class SystemBrowser
{
    /// <summary>False when nothing could open the address; the caller tells the user.</summary>
    public static async Task<bool> OpenAsync(Uri uri)
    {
        try
        {
            return await Launcher.Default.OpenAsync(uri);
        }
        catch
        {
            return false;
        }
    }
}
