namespace ProcurementMaui.Helpers;

/// <summary>
/// Small modal helpers (action sheets, prompts, alerts, confirmations) shown on the
/// current host page.
/// </summary>
public static class PageActions
{
    public static Page? HostPage()
    {
        // Prefers the visible page of the window that holds the Shell. Without a Shell it uses the
        // first window's page. All helpers do nothing when neither exists. Shell.Current is not
        // asked: with a tool window open it throws when it cannot tell which window is current.
        return Application.Current?.Windows.Select(w => w.Page).OfType<Shell>().FirstOrDefault()?.CurrentPage
            ?? Application.Current?.Windows.Select(w => w.Page).OfType<Page>().FirstOrDefault();
    }

    public static Task<string?> SheetAsync(string title, params string[] buttons)
        => SheetAsync(title, null, buttons);

    // Not params: with both overloads expanded, C# prefers the one with more parameters, so plain
    // labels would make the first one the destructive button.
    public static async Task<string?> SheetAsync(string title, string? destroy, string[] buttons)
    {
        var page = HostPage();
        if (page is null)
        {
            return null;
        }

        var action = await page.DisplayActionSheet(title, "Cancel", destroy, buttons);
        // Cancel, dismissal and blank results all map to null, so callers test only for null.
        return string.IsNullOrWhiteSpace(action) || action == "Cancel"
            ? null
            : action;
    }

    public static async Task<string?> PromptAsync(string title, string message, string initial = "")
    {
        var page = HostPage();
        return page is null
            ? null
            : await page.DisplayPromptAsync(title, message, "OK", "Cancel", initialValue: initial);
    }

    public static async Task AlertAsync(string title, string message)
    {
        var page = HostPage();
        if (page is null)
        {
            return;
        }

        await page.DisplayAlert(title, message, "OK");
    }

    public static async Task<bool> ConfirmAsync(string title, string message, string accept = "OK")
    {
        var page = HostPage();
        // No host page counts as declined.
        return page is not null && await page.DisplayAlert(title, message, accept, "Cancel");
    }
}
