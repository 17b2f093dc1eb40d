namespace ProcurementMaui.Views;

using ProcurementMaui.Services;
using ProcurementMaui.ViewModels;
using ProcurementMaui.Helpers;

public partial class DashboardPage : ContentPage
{
    /// <summary>
    /// Appearing fires every time the page is shown; this limits the first sync to once per page
    /// instance.
    /// </summary>
    private bool _syncStarted;

    public DashboardPage(DashboardViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;

        // Start the first sync once the page appears.
        this.Appearing += async (_, _) =>
        {
            if (_syncStarted) return;
            // Set before the first await, so a repeated Appearing cannot start a second sync.
            _syncStarted = true;

            // Defer one frame so the layout has a chance to complete
            // before networking + binding updates start.
            await Task.Yield();
            try { await vm.AppearingCommand.ExecuteAsync(null); } catch { }
        };
    }
}
