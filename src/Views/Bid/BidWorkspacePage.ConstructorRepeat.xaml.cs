/*
 * Creates the page with an injected view model as its binding source; Shell navigation fills
 * OpportunityId and Section from the "id" and "section" query keys.
 */
using ProcurementMaui.ViewModels;
using CommunityToolkit.Mvvm.Input;

namespace ProcurementMaui.Views.Bid;

[QueryProperty(nameof(OpportunityId), "id")]
[QueryProperty(nameof(Section), "section")]
public partial class BidWorkspacePage : ContentPage
{
    public BidWorkspacePage(BidWorkspaceViewModel vm)
    {
        InitializeComponent();
        // XAML bindings resolve against this view model.
        BindingContext = vm;
    }
}
