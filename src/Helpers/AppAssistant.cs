using Microsoft.Extensions.DependencyInjection;
using ProcurementMaui.Services;
using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Helpers;

/// <summary>Opens the assistant and keeps its context on the bid being worked on.</summary>
public static class AppAssistant
{
    /// <summary>
    /// Open the assistant with the given bid as its context.
    /// </summary>
    public static Task ShowAsync(BidWorkspaceViewModel bid)
        => Microsoft.Maui.IPlatformApplication.Current?.Services
             .GetService<AssistantWindowService>() is { } assistant
            ? assistant.ShowAsync(bid)
            : Task.CompletedTask;

    /// <summary>
    /// Point the assistant's context at the bid shown in the app chrome.
    /// </summary>
    public static void FollowIfOpen()
    {
        // Every lookup is null-conditional, so with no running app or unregistered services this
        // does nothing.
        var services = Microsoft.Maui.IPlatformApplication.Current?.Services;
        var assistant = services?.GetService<AssistantWindowService>();
        var chrome = services?.GetService<AppChromeViewModel>();

        // A missing chrome or a chrome with no bid still calls Follow, passing null as the
        // context.
        assistant?.Follow(chrome?.Bid);
    }
}
