/*
 * Gives view models a title, a status line and a busy flag. RunBusyAsync wraps each async job so
 * IsBusy is true for the length of the run.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ProcurementMaui.ViewModels;

public abstract partial class BaseViewModel : ObservableObject
{
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _statusMessage = "";
    [ObservableProperty] private bool _isBusy;

    // A failure ends up in StatusMessage rather than escaping to a fire-and-forget caller.
    protected async Task RunBusyAsync(Func<Task> work, string? busyMessage = null)
    {
        IsBusy = true;
        if (busyMessage is not null) StatusMessage = busyMessage;
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
        }
        finally
        {
            // This runs in finally, so the flag clears after a failure too.
            IsBusy = false;
        }
    }
}
