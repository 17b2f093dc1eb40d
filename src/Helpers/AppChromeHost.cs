using ProcurementMaui.Views;
using ProcurementMaui.Views.Controls;

namespace ProcurementMaui.Helpers;

/// <summary>
/// The one shared implementation of AppChrome installation: wraps a content
/// page's workspace in AppChrome, once.
/// </summary>
public static class AppChromeHost
{
    /// <summary>Marker applied once a content page's Content has been replaced by AppChrome.</summary>
    public const string Marker = "selvizo-chrome";

    public static void Ensure(Page page, IServiceProvider services)
    {
        // Pages in this list and any non-content page are left as they are, without the app frame.
        if (page is UpdatePromptPage or HelpPage or AssistantPage
            or DocumentJobPage or PortalBrowserPage
            || page is not ContentPage contentPage)
        {
            return;
        }

        // A page whose content is already AppChrome only gets the marker and is attached to that
        // chrome.
        if (contentPage.Content is AppChrome chrome)
        {
            contentPage.StyleId = Marker;
            chrome.AttachPage(contentPage);
            return;
        }

        // The marker stops a second wrap when this runs again for a page already handled.
        if (contentPage.StyleId == Marker)
        {
            return;
        }

        Shell.SetNavBarIsVisible(contentPage, false);

        // The page's binding context is copied onto the workspace, so its bindings keep the same
        // source once it moves inside AppChrome.
        var bindingContext = contentPage.BindingContext;
        var workspace = contentPage.Content;
        if (workspace is not null)
        {
            workspace.BindingContext = bindingContext;
        }

        var replacementChrome = new AppChrome(services);
        // The marker is set only after the content is swapped, and the chrome gets its workspace
        // after that.
        contentPage.Content = replacementChrome;
        contentPage.StyleId = Marker;
        replacementChrome.SetWorkspace(workspace);
        replacementChrome.AttachPage(contentPage);
    }
}
