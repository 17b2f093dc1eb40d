/*
 * Checks an optional portal URL, then shows it either through a window service taken from the
 * app's service provider or, when that service is absent, by Shell navigation to a portal-browser
 * route. A blank URL reaches the window service as null, but on the Shell path nothing opens.
 * Errors from opening are shown to the user as alerts instead of being thrown.
 */
using Microsoft.Extensions.DependencyInjection;
using ProcurementMaui.Services;

namespace ProcurementMaui.Helpers;

/// <summary>
/// Opens procurement portal URLs in the in-app portal browser, not an external browser.
/// </summary>
public static class PortalBrowser
{
    public static async Task OpenAsync(
        string? url,
        string title,
        string guidance,
        string? message = null,
        string? opportunityId = null)
    {
        var target = (url ?? "").Trim();
        string? absolute = null;
        if (!string.IsNullOrWhiteSpace(target))
        {
            // Only absolute http or https addresses pass; a relative path or another scheme gets
            // an alert, and nothing opens.
            if (!Uri.TryCreate(target, UriKind.Absolute, out var uri)
                || uri.Scheme is not ("http" or "https"))
            {
                await PageActions.AlertAsync("Could not open link", "That portal URL is not a valid http(s) address.");
                return;
            }

            absolute = uri.ToString();
        }

        var window = IPlatformApplication.Current?.Services.GetService<PortalBrowserWindowService>();
        if (window is not null)
        {
            try
            {
                await window.ShowAsync(absolute, title, guidance, message, opportunityId);
            }
            catch (Exception ex)
            {
                await PageActions.AlertAsync("Could not open browser", ex.Message);
            }
            return;
        }

        if (absolute is null)
        {
            return;
        }

        // Each value is escaped so that "&" or "=" inside the portal URL cannot split the route's
        // query. The message and opportunityId are not passed on this path.
        var route = $"portal-browser?url={Uri.EscapeDataString(absolute)}&title={Uri.EscapeDataString(title)}&guidance={Uri.EscapeDataString(guidance ?? "")}";
        try
        {
            await Shell.Current.GoToAsync(route);
        }
        catch (Exception ex)
        {
            await PageActions.AlertAsync("Could not open browser", ex.Message);
        }
    }
}
