/*
 * Builds the app's shell navigation: the constructor gives each shell item a template that
 * resolves its page from the dependency-injection container, registers named routes and marks the
 * dashboard as the selected section. After loading and after each navigation, the shared chrome
 * view model and host are updated for the current page. Each navigation also saves the visited
 * route in preferences when NavigationMemory allows it.
 */
using Microsoft.Extensions.DependencyInjection;
using ProcurementMaui.Helpers;
using ProcurementMaui.Services;
using ProcurementMaui.ViewModels;
using ProcurementMaui.Views;

namespace ProcurementMaui;

public partial class AppShell : Shell
{
    private readonly IServiceProvider _services;
    private readonly AppChromeViewModel _chrome;

    public AppShell(IServiceProvider services)
    {
        InitializeComponent();
        _services = services;
        _chrome = services.GetRequiredService<AppChromeViewModel>();
        ConnectShell.ContentTemplate = DiTemplate<ConnectPage>(services);
        DashboardShell.ContentTemplate = DiTemplate<DashboardPage>(services);
        InboxShell.ContentTemplate = DiTemplate<InboxPage>(services);
        InterestedShell.ContentTemplate = DiTemplate<InterestedPage>(services);
        AllShell.ContentTemplate = DiTemplate<AllPage>(services);
        ZallavoShell.ContentTemplate = DiTemplate<ZallavoFeaturesPage>(services);
        LibraryShell.ContentTemplate = DiTemplate<LibraryPage>(services);
        SourcesShell.ContentTemplate = DiTemplate<SourcesPage>(services);
        BuyerAccountsShell.ContentTemplate = DiTemplate<BuyerAccountsPage>(services);
        LogShell.ContentTemplate = DiTemplate<LogPage>(services);
        SettingsShell.ContentTemplate = DiTemplate<SettingsPage>(services);
        AddonsShell.ContentTemplate = DiTemplate<AddonsPage>(services);

        // Registering lets these pages be reached by a route name such as "bid" through Shell
        // navigation.
        Routing.RegisterRoute("bid", typeof(Views.Bid.BidWorkspacePage));
        Routing.RegisterRoute("portal-browser", typeof(PortalBrowserPage));
        Routing.RegisterRoute("help", typeof(HelpPage));

        // Set before any navigation event so the chrome starts on the dashboard section.
        _chrome.SelectedSection = "dashboard";

        // Ensure runs here and again on each navigation, so the chrome is attached to whatever
        // page is current.
        Loaded += (_, _) =>
        {
            AppChromeHost.Ensure(CurrentPage, _services);
        };
    }

    private void OnShellNavigated(object? sender, ShellNavigatedEventArgs e)
    {
        // Prefers the shell's current location, falls back to the event's, then to an empty
        // string, which skips saving.
        var loc = CurrentState?.Location?.OriginalString ?? e.Current?.Location?.OriginalString ?? "";
        _chrome.SetSectionFromLocation(loc);
        AppChromeHost.Ensure(CurrentPage, _services);
        _services.GetService<FontScaleService>()?.Apply(CurrentPage);
        // Both calls are started without awaiting, so the handler returns before they finish.
        _services.GetService<AppMenuViewModel>()?.FollowHelpIfOpenAsync();
        _services.GetService<AppStatusBarViewModel>()?.RefreshAsync();

        try
        {
            if (!string.IsNullOrWhiteSpace(loc))
            {
                // Normalise and save the last-visited route.
                if (!loc.StartsWith("//", StringComparison.Ordinal))
                    loc = "//" + loc.TrimStart('/');
                // Connect is not saved: the start opens on it, and saving it would overwrite the
                // route that sign-in is about to restore.
                if (NavigationMemory.IsRestorable(loc))
                    Preferences.Default.Set(NavigationMemory.LastRouteKey, loc);
            }
        }
        catch { }
    }

    /// <summary>
    /// The page is resolved only when the shell builds the content, so its lifetime follows its
    /// container registration.
    /// </summary>
    private static DataTemplate DiTemplate<TPage>(IServiceProvider services) where TPage : Page
        => new(() => services.GetRequiredService<TPage>());
}
