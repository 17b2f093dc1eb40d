/*
 * Sets up the bid workspace page from the given view model: it binds it, builds the sections, then
 * selects the picker's first entry.
 */
using CommunityToolkit.Mvvm.Messaging;
using ProcurementMaui.Services;
using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views.Bid;

[QueryProperty(nameof(OpportunityId), "id")]
[QueryProperty(nameof(Section), "section")]
public partial class BidWorkspacePage : ContentPage
{
    public BidWorkspacePage(BidWorkspaceViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
        BuildSections();
        // This selection runs only after BuildSections has finished.
        SectionPicker.SelectedIndex = 0;
    }
}
