/*
 * Shows the add-ons screen with the injected view model as binding context, running its appearing
 * command each time the page appears.
 */
using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views;

public partial class AddonsPage : ContentPage
{
    public AddonsPage(AddonsViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        if (BindingContext is AddonsViewModel vm) vm.AppearingCommand.Execute(null);
    }
}
