/*
 * Binds the injected view model and sends back-button presses to its close command.
 */
using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views;

public partial class CatalogSearchPage : ContentPage
{
    public CatalogSearchPage(CatalogSearchViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }

    protected override bool OnBackButtonPressed()
    {
        if (BindingContext is CatalogSearchViewModel vm && vm.CloseCommand.CanExecute(null))
            vm.CloseCommand.Execute(null);
        // Returning true always cancels the default back navigation, even when the close command
        // cannot run.
        return true;
    }
}
