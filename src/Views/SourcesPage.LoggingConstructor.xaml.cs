using ProcurementMaui.ViewModels;
#nullable enable

namespace ProcurementMaui.Views;

/// <summary>
/// Vertical stack: Select sources (checkboxes) → Fetch Bids →
/// status. Scrolls when the list outgrows the available height.
/// Binds to the SourcesViewModel: page menu command, region picker,
/// source rows, busy state, mail-check summary and health, and the
/// status message. The VM's LoadAvailableRegionsCommand fires right
/// after the viewmodel resolves so the region picker is populated
/// while the user is still reading the page.
/// </summary>
public partial class SourcesPage : ContentPage
{
    public SourcesPage(SourcesViewModel viewModel, OpportunitiesPage opportunitiesPage, LogViewerPage logViewerPage)
    {
        InitializeComponent();
        Log.Write(Log.Category.Page, "SourcesPage.xaml.cs constructor started.");
        BindingContext = viewModel;
        // Not awaited, so the page appears while regions load; any failure stays inside the
        // command and does not reach the constructor.
        _ = viewModel.LoadAvailableRegionsCommand.ExecuteAsync(null);
        Log.Write(Log.Category.Page, "SourcesPage.xaml.cs constructor completed.");
    }
}
