/*
 * Builds the page's XAML layout; Shell navigation copies the "id" and "section" query values into
 * OpportunityId and Section.
 */
using Microsoft.Maui.Controls;
using ProcurementMaui.Models;
using ProcurementMaui.Services;

namespace ProcurementMaui.Views.Bid;

[QueryProperty(nameof(OpportunityId), "id")]
[QueryProperty(nameof(Section), "section")]
public partial class BidWorkspacePage : ContentPage
{
    public BidWorkspacePage()
    {
        // Loads the XAML-defined controls before any code touches them.
        InitializeComponent();
    }
}
