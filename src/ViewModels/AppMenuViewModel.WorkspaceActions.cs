using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui.Controls;
using ProcurementMaui.Helpers;

namespace ProcurementMaui.ViewModels;

public partial class AppMenuViewModel : ObservableObject
{
    /// <summary>
    /// Workspace-page action: invoke Check for addenda on the active
    /// BidWorkspaceViewModel (per Shell.CurrentPage). Falls back to an
    /// alert when the user hasn't opened a bid yet.
    /// </summary>
    private static async Task WorkspaceCheckAddendaAsync()
    {
        // The cast yields null when Shell is absent, no page is shown, or the page is bound to
        // another view model, so every case where it's not a bid workspace goes to the alert.
        var workspace = Microsoft.Maui.Controls.Shell.Current?.CurrentPage?.BindingContext as BidWorkspaceViewModel;
        // CanExecute is checked first so a command that is currently disabled, for example while
        // it is already running, gives the alert instead of being run.
        if (workspace is not null && workspace.CheckAddendaCommand.CanExecute(null))
            await workspace.CheckAddendaCommand.ExecuteAsync(null);
        else
            await ProcurementMaui.Helpers.PageActions.AlertAsync("Check for addenda", "Open a bid workspace first.");
    }

    /// <summary>
    /// Sources-page action: invokes Fetch all on the active SourcesViewModel
    /// if Shell is currently on the Sources page. Falls back to a route-only
    /// Shell.GoToAsync when the user hasn't landed on the page yet (so the
    /// click still navigates). Named apart from ScreenCommands' SourcesFetchAllAsync, whose
    /// command the Sources menu binds.
    /// </summary>
    private static async Task SourcesFetchAllOrOpenAsync()
    {
        // Only the Sources page's own view model can run Fetch all; from any other page the click
        // navigates there instead, and the user must click again to fetch.
        var sources = Microsoft.Maui.Controls.Shell.Current?.CurrentPage?.BindingContext as SourcesViewModel;
        if (sources is not null && sources.FetchAllCommand.CanExecute(null))
            await sources.FetchAllCommand.ExecuteAsync(null);
        else
            // Default behavior: jump the user to the page where the action lives.
            await GoAsync("//sources");
    }

    /// <summary>
    /// Workspace-page action: invoke Open local folder on the active
    /// BidWorkspaceViewModel. Falls back to opening the proposals folder
    /// when no bid workspace is on screen.
    /// </summary>
    private async Task WorkspaceOpenLocalFolderAsync()
    {
        // Unlike the other workspace actions, the fallback here opens the proposals folder rather
        // than alerting, so this method is an instance method to reach OpenProposalsFolderAsync.
        var workspace = Microsoft.Maui.Controls.Shell.Current?.CurrentPage?.BindingContext as BidWorkspaceViewModel;
        if (workspace is not null && workspace.OpenLocalFolderCommand.CanExecute(null))
            await workspace.OpenLocalFolderCommand.ExecuteAsync(null);
        else
            await OpenProposalsFolderAsync();
    }

    /// <summary>
    /// Workspace-page action: invoke Write pack on the active
    /// BidWorkspaceViewModel. Falls back to an alert when the user
    /// hasn't opened a bid yet.
    /// </summary>
    private static async Task WorkspaceWritePackAsync()
    {
        var workspace = Microsoft.Maui.Controls.Shell.Current?.CurrentPage?.BindingContext as BidWorkspaceViewModel;
        if (workspace is not null && workspace.WritePackToDiskCommand.CanExecute(null))
            await workspace.WritePackToDiskCommand.ExecuteAsync(null);
        else
            await ProcurementMaui.Helpers.PageActions.AlertAsync("Write pack", "Open a bid workspace first.");
    }
}
