namespace ProcurementMaui.Helpers;

/// <summary>What kind of device the app runs on, where a screen must behave differently.</summary>
public static class RuntimeDevice
{
    /// <summary>
    /// True on Amazon Fire tablets: their embedded WebView cannot show most buyer portals, so the
    /// notice browser hands the address to the system browser (Silk) instead.
    /// </summary>
    public static bool PrefersSystemBrowser
    {
        get
        {
            // Checked first so DeviceInfo is only read on Android, the one platform that can be a
            // Fire tablet.
            if (!OperatingSystem.IsAndroid())
                return false;
            try
            {
                return string.Equals(DeviceInfo.Current.Manufacturer, "Amazon", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
    }
}
