/*
 * Shows the assistant view model and sends the hardware back button to its close command.
 */
using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views;

public partial class AssistantPage : ContentPage
{
    public AssistantPage(AssistantViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }

    protected override bool OnBackButtonPressed()
    {
        if (BindingContext is AssistantViewModel vm && vm.CloseCommand.CanExecute(null))
            vm.CloseCommand.Execute(null);

        // Returning true consumes the press, so the page stays open when closing isn't allowed.
        return true;
    }
}
