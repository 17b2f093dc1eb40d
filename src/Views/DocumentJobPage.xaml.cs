/*
 * Shows the document job screen: it binds the injected view model, sets the item row template and
 * control bindings, and sends the hardware back button to the view model's close command.
 */
using Microsoft.Maui.Controls;
using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views;

public partial class DocumentJobPage : ContentPage
{
    public DocumentJobPage(DocumentJobViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
        JobItemsView.ItemTemplate = CreateItemRowTemplate();
        BindJobControls(SignupUrlEntry, OpenSignupUrlButton, UrlEntry, HasBuyerCheckBox, OpenBuyerUrlButton, BuyerUrlEntry, LogEditor, JobItemsView);
    }

    protected override bool OnBackButtonPressed()
    {
        if (BindingContext is DocumentJobViewModel vm)
            vm.CloseCommand.Execute(null);

        // Returning true marks the press as handled, so the page is not popped here and closing is
        // left to CloseCommand.
        return true;
    }
}
