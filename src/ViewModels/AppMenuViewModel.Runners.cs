/*
 * Runs commands on the view model of the currently shown workspace screen, and alerts when that
 * screen is not the expected type. RunBuyerFilter and RunScreen pick the command through a
 * selector, while RunAfterAsync first navigates to a route when its getter yields nothing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ProcurementMaui.Helpers;

namespace ProcurementMaui.ViewModels
{
    public partial class AppMenuViewModel : ObservableObject
    {
        private async Task RunBuyerFilter(Func<BuyerAccountsViewModel, IRelayCommand> command)
        {
            // Any other view model type, or null, fails the pattern match and shows the alert
            // instead.
            if (TopicViewModel(WorkspacePage()) is not BuyerAccountsViewModel buyers)
            {
                await PageActions.AlertAsync("Menu", "Open Buyer accounts first.");
                return;
            }
            var filter = command(buyers);
            // A command that cannot execute is skipped without any message.
            if (filter.CanExecute(null))
            {
                filter.Execute(null);
            }
        }

        private async Task RunScreen<T>(Func<T, IAsyncRelayCommand> command) where T : class
        {
            if (TopicViewModel(WorkspacePage()) is not T screen)
            {
                await PageActions.AlertAsync("Menu", "Open that screen first.");
                return;
            }
            var action = command(screen);
            if (action.CanExecute(null))
            {
                await action.ExecuteAsync(null);
            }
        }

        private static async Task RunAfterAsync(string route, Func<IAsyncRelayCommand?> command)
        {
            if (command() is null)
            {
                await GoAsync(route);
            }
            // The getter is called again after navigation so it can return the new screen's
            // command; still null means nothing runs.
            var action = command();
            if (action is null)
            {
                return;
            }
            if (action.CanExecute(null))
            {
                await action.ExecuteAsync(null);
            }
        }
    }
}
