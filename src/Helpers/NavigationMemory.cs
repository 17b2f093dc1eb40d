/*
 * Holds the preference key names for remembered navigation state and the rules for which Shell
 * routes may be restored. Normalize turns any input into a restorable route or the default home.
 */
namespace ProcurementMaui.Helpers;

/// <summary>
/// Lets the app come back to where the user was: the last Shell route and the
/// Review Bid document.
/// </summary>
public static class NavigationMemory
{
    public const string LastRouteKey = "last_shell_route";
    public const string LastBidIdKey = "last_bid_opportunity";
    public const string LastBidSectionKey = "last_bid_section";
    public const string LastFilterKey = "last_explorer_filter";
    public const string LastSelectedKey = "last_selected_opportunity";

    public static string DefaultHome => "//interested";

    /// <param name="route">A normalized Shell route ("//tab").</param>
    public static bool IsRestorable(string? route)
    {
        if (string.IsNullOrWhiteSpace(route))
        {
            return false;
        }
        var value = route.Trim();
        // A route containing "connect" anywhere, in any case, is never restored.
        if (value.Contains("connect", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        return value.StartsWith("//", StringComparison.Ordinal)
            || value.StartsWith("bid", StringComparison.Ordinal);
    }

    public static string Normalize(string? route)
    {
        var value = (route ?? "").Trim();
        if (value.Length == 0)
        {
            return DefaultHome;
        }
        // "settings" and "/settings" both become "//settings", while "bid..." routes are kept as
        // they are. A route such as "connect" becomes "//connect", fails IsRestorable and falls
        // back to DefaultHome.
        if (!value.StartsWith("//", StringComparison.Ordinal) && !value.StartsWith("bid", StringComparison.Ordinal))
        {
            value = "//" + value.TrimStart('/');
        }
        return IsRestorable(value) ? value : DefaultHome;
    }
}
