/*
 * Code-behind for the dashboard page: it loads the view model when the page loads, on refresh and
 * on filter changes, then rebuilds the menu bar and page title from the view model's
 * deadline-urgent flag and may show a toast for an urgent RFQ. LoadAsync is the shared path, and
 * its order matters: view model load first, then the menu cue, then the toast, then any error
 * alert, so the cue and toast read freshly loaded state. Row taps in either list push an
 * RfqDetailPage for the row's RFQ id. The signal list and the last toasted id are page state
 * shared across these calls.
 */
using ProcurementMaui.Services;
using ProcurementMaui.ViewModels;
using ProcurementMaui.Views;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Views;

namespace ProcurementMaui.Views;

public partial class DashboardPage : ContentPage
{
    private readonly DashboardViewModel _vm;
    /// <summary>
    /// Resolved from the service locator in the constructor rather than injected like the view
    /// model.
    /// </summary>
    private readonly IBackendHttpClient _http;

    /// <summary>Last tenant-wide scan from <see cref="DashboardViewModel.LoadAsync"/>; drives menu-bar and toast deadline cues.</summary>
    private IReadOnlyList<OpenRfqDeadlineSignal> _openRfqDeadlineSignals = Array.Empty<OpenRfqDeadlineSignal>();

    /// <summary>ID of the most recently seen urgent deadline RFQ; tracked so we only alert on new arrivals.</summary>
    private string? _lastDeadlineUrgentId;

    public DashboardPage(DashboardViewModel vm)
    {
        InitializeComponent();
        // The same view model instance backs both the XAML bindings and the commands wired up in
        // SetMenuFlyouts.
        BindingContext = _vm = vm;
        _http = ServiceHelper.GetRequiredService<IBackendHttpClient>();
        // The first load waits for the Loaded event rather than running in the constructor;
        // LoadAsync catches its own errors, so the async lambda does not throw.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Row layout for the recently closed RFQs list: title and close time.
    /// </summary>
    private static DataTemplate CreateRecentCloseRowTemplate()
    {
        // The factory runs once for each realized row, so every row gets its own labels; the star
        // column gives the title the leftover width while the auto column fits the close time.
        return new DataTemplate(() =>
        {
            var titleLabel = new Label();
            titleLabel.SetBinding(Label.TextProperty, static (DashCloseRow row) => row.Title);

            var whenLabel = new Label();
            whenLabel.SetBinding(Label.TextProperty, static (DashCloseRow row) => row.When);

            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };
            grid.Add(titleLabel, 0, 0);
            grid.Add(whenLabel, 1, 0);
            return grid;
        });
    }

    private async void OnRefreshClicked(object? sender, EventArgs e)
    {
        try
        {
            // LoadAsync handles its own failures, so this catch only reports an
            // InvalidOperationException from the sign-in check.
            await _http.EnsureSignedInForUiFlowsAsync();
            await LoadAsync();
        }
        catch (InvalidOperationException ex)
        {
            await DisplayAlert("Dashboard", ex.Message, "OK");
        }
    }

    private async Task LoadAsync()
    {
        try
        {
            await _vm.LoadAsync();
            ApplyMenuBarUrgentDeadlineCue();
            await MaybeShowUrgentDeadlineToastAsync();
            // An error the view model records without throwing is still shown, but only after the
            // menu and toast have been updated.
            if (!string.IsNullOrWhiteSpace(_vm.Error))
                await DisplayAlert("Dashboard", _vm.Error!, "OK");
        }
        catch (Exception ex)
        {
            // Clearing the signals keeps deadlines from a failed load from driving later toasts.
            _openRfqDeadlineSignals = Array.Empty<OpenRfqDeadlineSignal>();
            _vm.ApplyDashboardLoadError(ex.Message);
            await DisplayAlert("Dashboard", ex.Message, "OK");
        }
    }

    private void OnQuoteDeadlineUrgentChanged(object? sender, EventArgs e)
    {
        // The task is discarded, so the handler returns at once.
        _ = MaybeShowUrgentDeadlineToastAsync();
    }

    /// <summary>
    /// Shows a transient bottom toast when a new urgency-critical deadline RFQ appears.
    /// Does not toast on every refresh – only when the set of urgency-critical IDs changes.
    /// </summary>
    private async Task MaybeShowUrgentDeadlineToastAsync()
    {
        if (!_vm.QuoteDeadlineUrgent)
        {
            return;
        }

        // Pick the most urgent (highest score) urgency-critical signal.
        var top = _openRfqDeadlineSignals
            .Where(s => s.IsUrgencyCritical)
            .OrderByDescending(s => s.UrgencyScore)
            .FirstOrDefault();

        // If the top id is "R1" and "R1" was toasted last, nothing happens; a new id "R2" is
        // recorded and toasted. The id is stored before showing, so a failed show is not retried
        // for the same RFQ.
        if (top?.RfqId == null || top.RfqId == _lastDeadlineUrgentId)
        {
            return;
        }

        _lastDeadlineUrgentId = top.RfqId;
        var rfqId = top.RfqId;

        try
        {
            // The prefix reads "Expired RFQ" when the deadline has passed and "Deadline"
            // otherwise; the title falls back to the id when missing.
            var toast = Toast.Make(
                $"⚠ {(VisualizationWebBridge.IsExpired(top.Deadline) ? "Expired RFQ" : "Deadline")}: {top.RfqTitle ?? top.RfqId}",
                CommunityToolkit.Maui.Core.ToastDuration.Long);

            await toast.Show();
        }
        catch
        {
            // Toast may not be available on all platforms – schedule alert safety-net remains.
        }
    }

    private void SetMenuFlyouts()
    {
        var exportItem = new MenuFlyoutSubItem { Text = "Export" };
        exportItem.Add(new MenuFlyoutItem { Text = "Export JSON", Command = _vm.ExportQuoteDeadlinePanelCommand, CommandParameter = "json" });
        exportItem.Add(new MenuFlyoutItem { Text = "Export HTML", Command = _vm.ExportQuoteDeadlinePanelCommand, CommandParameter = "html" });

        // When nothing is urgent, the whole deadline menu, including export and email, is
        // disabled.
        var deadlineMenu = new MenuBarItem
        {
            IsEnabled = _vm.QuoteDeadlineUrgent,
            Text = _vm.UrgentDeadlineMenuText
        };
        deadlineMenu.Add(new MenuFlyoutItem { Text = "This Week", Command = _vm.FilterQuoteDeadlineWindowCommand, CommandParameter = "this_week" });
        deadlineMenu.Add(new MenuFlyoutItem { Text = "Next 3 Days", Command = _vm.FilterQuoteDeadlineWindowCommand, CommandParameter = "next_3_days" });
        deadlineMenu.Add(new MenuFlyoutItem { Text = "This Week + Next 3 Days", Command = _vm.FilterQuoteDeadlineWindowCommand, CommandParameter = "both" });
        deadlineMenu.Add(exportItem);
        deadlineMenu.Add(new MenuFlyoutItem { Text = "Email Panel (.eml)", Command = _vm.EmailQuoteDeadlinePanelCommand });

        // Clearing first keeps repeated calls from stacking duplicate menus.
        MenuBarItems.Clear();
        MenuBarItems.Add(deadlineMenu);
    }

    private void ApplyMenuBarUrgentDeadlineCue()
    {
        var urgent = _vm.QuoteDeadlineUrgent;

        Title = urgent ? "Foresight · ⏰ deadline" : "Foresight";

        SetMenuFlyouts();
    }

    /// <summary>
    /// Opens the RFQ detail page for a row in the actions table (same as Browse rows).
    /// </summary>
    private async void OnRfqActionRowTapped(object? sender, TappedEventArgs e)
    {
        // Taps are ignored unless the sender is a Grid bound to a DashRowVm with a non-empty
        // RfqScalar.
        if (sender is not Grid { BindingContext: DashRowVm { RfqScalar: { Length: > 0 } id } })
            return;

        try
        {
            await Navigation.PushAsync(new RfqDetailPage(id));
        }
        catch (Exception ex)
        {
            await DisplayAlert("RFQ", $"Could not open RFQ page: {ex.Message}", "OK");
        }
    }

    private async void OnOperationsRecentCloseRowTapped(object? sender, TappedEventArgs e)
    {
        if (sender is not Grid { BindingContext: ProcurementMaui.ViewModels.DashCloseRow { RfqScalar: { Length: > 0 } id } })
            return;

        try
        {
            await Navigation.PushAsync(new RfqDetailPage(id));
        }
        catch (Exception ex)
        {
            await DisplayAlert("RFQ", $"Could not open RFQ page: {ex.Message}", "OK");
        }
    }

    private async void OnDashFilterChanged(object? sender, EventArgs e)
    {
        try
        {
            // Defers the rest of the handler until after the change event has returned.
            await Task.Yield();
            // Applies the cue at once from current state; LoadAsync applies it again after
            // reloading.
            ApplyMenuBarUrgentDeadlineCue();
            await LoadAsync();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Dashboard", ex.Message, "OK");
        }
    }
}
