using CommunityToolkit.Maui;
using Microsoft.Extensions.Logging;
using ProcurementMaui.Helpers;
#if WINDOWS
using ProcurementMaui.Platforms.Windows;
#endif
using ProcurementMaui.Services;
using ProcurementMaui.ViewModels;
using ProcurementMaui.Views;
using ProcurementMaui.Views.Controls;

namespace ProcurementMaui;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkit()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
            })
            .ConfigureMauiHandlers(handlers =>
            {
#if WINDOWS
                handlers.AddHandler<AppMenuStripView, AppMenuStripHandler>();
                Microsoft.Maui.Handlers.ButtonHandler.Mapper.AppendToMapping("HandCursor", (handler, _) =>
                    PointerCursor.ApplyHand(handler.PlatformView));
#endif
            });

        builder.Services.AddSingleton<AppSettings>();
        builder.Services.AddSingleton<ThemeService>();
        builder.Services.AddSingleton<FontScaleService>();
        builder.Services.AddSingleton<AppSession>();
        builder.Services.AddSingleton<ProposalFolderService>();
        builder.Services.AddSingleton<ProposalWordBridge>();
        builder.Services.AddSingleton<HttpClient>(_ =>
        {
            var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            http.DefaultRequestHeaders.TryAddWithoutValidation(
                "User-Agent",
                AppUpdatePlatform.UserAgent(
                    AppInfo.Current.VersionString,
                    AppUpdateService.CurrentRuntimePlatform()));
            return http;
        });
        builder.Services.AddSingleton<ApiClient>();
        builder.Services.AddSingleton<AppUpdateService>();
        builder.Services.AddSingleton<BidJobStreamService>();
        builder.Services.AddSingleton<HelpWindowService>();
        builder.Services.AddSingleton<AssistantWindowService>();
        builder.Services.AddSingleton<CatalogSearchWindowService>();
        builder.Services.AddSingleton<DocumentJobWindowService>();
        builder.Services.AddTransient<DocumentJobViewModel>();
        builder.Services.AddTransient<DocumentJobPage>();
        builder.Services.AddSingleton<PortalBrowserWindowService>();
        builder.Services.AddTransient<PortalBrowserViewModel>();
        builder.Services.AddTransient<PortalBrowserPage>();
        builder.Services.AddSingleton<OpportunityExplorerViewModel>();
        builder.Services.AddSingleton<AppMenuViewModel>();
        builder.Services.AddSingleton<AppChromeViewModel>();
        builder.Services.AddSingleton<AppStatusBarViewModel>();
        builder.Services.AddTransient<ConnectViewModel>();
        builder.Services.AddTransient<DashboardViewModel>();
        builder.Services.AddSingleton<InboxViewModel>();
        builder.Services.AddTransient<InterestedViewModel>();
        builder.Services.AddTransient<AllViewModel>();
        builder.Services.AddTransient<ZallavoFeaturesViewModel>();
        builder.Services.AddTransient<LibraryViewModel>();
        builder.Services.AddTransient<BidWorkspaceViewModel>();
        builder.Services.AddTransient<SettingsViewModel>();
        builder.Services.AddTransient<AddonsViewModel>();
        builder.Services.AddTransient<SourcesViewModel>();
        builder.Services.AddTransient<BuyerAccountsViewModel>();
        builder.Services.AddTransient<LogViewModel>();
        builder.Services.AddTransient<HelpViewModel>();
        builder.Services.AddTransient<ConnectPage>();
        builder.Services.AddTransient<DashboardPage>();
        builder.Services.AddTransient<InboxPage>();
        builder.Services.AddTransient<InterestedPage>();
        builder.Services.AddTransient<AllPage>();
        builder.Services.AddTransient<ZallavoFeaturesPage>();
        builder.Services.AddTransient<LibraryPage>();
        builder.Services.AddTransient<global::ProcurementMaui.Views.Bid.BidWorkspacePage>();
        builder.Services.AddTransient<SettingsPage>();
        builder.Services.AddTransient<AddonsPage>();
        builder.Services.AddTransient<SourcesPage>();
        builder.Services.AddTransient<BuyerAccountsPage>();
        builder.Services.AddTransient<LogPage>();
        builder.Services.AddTransient<HelpPage>();
        builder.Services.AddSingleton<AppShell>();
        return builder.Build();
    }
}
