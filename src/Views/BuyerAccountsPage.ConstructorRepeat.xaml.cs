/*
 * Builds the page from its XAML and binds it to the given view model.
 */
using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views;

public partial class BuyerAccountsPage : ContentPage
{
    public BuyerAccountsPage(BuyerAccountsViewModel viewModel)
    {
        InitializeComponent();
        // The page's XAML bindings read their values from this view model.
        BindingContext = viewModel;
    }
}
