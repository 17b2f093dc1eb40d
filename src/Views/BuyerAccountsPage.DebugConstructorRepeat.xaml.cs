/*
 * Builds the buyer accounts page, logs each construction, and binds the page to the view model
 * passed in.
 */
using ProcurementMaui.ViewModels;
using System.Diagnostics;

namespace ProcurementMaui.Views;

public partial class BuyerAccountsPage : ContentPage
{
    public BuyerAccountsPage(BuyerAccountsViewModel viewModel)
    {
        // Logs the runtime type name on every construction, so repeated creation of this page
        // shows in debug output.
        Debug.WriteLine($"PAGE CTOR {GetType().FullName}");
        InitializeComponent();
        BindingContext = viewModel;
    }
}
