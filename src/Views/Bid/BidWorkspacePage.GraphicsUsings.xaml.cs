using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using ProcurementMaui.ViewModels.Bid;

namespace ProcurementMaui.Views.Bid;

[QueryProperty(nameof(OpportunityId), "id")]
[QueryProperty(nameof(Section), "section")]
public partial class BidWorkspacePage : ContentPage
{
    private sealed partial class go
    {
    }
}
