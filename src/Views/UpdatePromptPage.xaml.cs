/*
 * Shows an update prompt bound to its view model, pops the modal stack when the view model raises
 * CloseRequested, and ignores the back button.
 */
using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views;

public partial class UpdatePromptPage : ContentPage
{
    public UpdatePromptPage(UpdatePromptViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;

        vm.CloseRequested += async (_, _) =>
        {
            try
            {
                await Navigation.PopModalAsync();
            }
            catch
            {
                // Modal already dismissed — fine.
            }
        };
    }

    /// <summary>
    /// Returning true marks the back press handled, so only CloseRequested dismisses the page.
    /// </summary>
    protected override bool OnBackButtonPressed() => true;
}
