using ProcurementMaui.Services;

namespace ProcurementMaui.Views;

/// <summary>
/// Page for settings management and application configuration.
/// </summary>
public partial class SettingsPage : ContentPage
{
    // Start Constructor: Initializes the Settings view
    public SettingsPage(SettingsViewModel viewModel)
        : base() // Calls base ContentPage constructor
    {
        // Exceptions from InitializeComponent or binding are caught so construction never throws;
        // the page is still created, possibly without its view model, and the failure reaches the
        // user as an error notice.
        try
        {
            // Initializes the page UI components
            InitializeComponent();
            // Sets the data context to the provided SettingsViewModel
            BindingContext = viewModel;
        }
        catch (Exception ex)
        {
            // Queues error notification via AlertService for UI display
            AlertService.Instance.ShowErrorMessage($"SettingsView: Initialization failed: {ex.Message}");
        }
    }
    // End Constructor

    private sealed class ValidationResults
    {
        /// <summary>
        /// Pairs the value with true, marking it valid.
        /// </summary>
        private static (string, bool) CreateValidResult(string value)
        {
            return (value, true);
        }

        /// <summary>
        /// Also pairs the value with true, marking the entry valid.
        /// </summary>
        private static (string, bool) CreateValidEntryResult(string value)
        {
            return (value, true);
        }
    }
}
