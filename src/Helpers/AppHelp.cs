using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Helpers;

/// <summary>Opens context help and keeps an open help pane on the current page's topic.</summary>
public static class AppHelp
{
    /// <summary>
    /// Open help for the page the user is on.
    /// </summary>
    public static Task ShowContextAsync()
        => Microsoft.Maui.IPlatformApplication.Current?.Services
             .GetService(typeof(AppMenuViewModel)) is AppMenuViewModel menu
            ? menu.ShowContextHelpAsync()
            : Task.CompletedTask;

    /// <summary>
    /// Switch the help pane to this page's topic when help is already open.
    /// </summary>
    public static Task FollowIfOpenAsync()
        => Microsoft.Maui.IPlatformApplication.Current?.Services
             .GetService(typeof(AppMenuViewModel)) is AppMenuViewModel menu
            ? menu.FollowHelpIfOpenAsync()
            : Task.CompletedTask;
}
