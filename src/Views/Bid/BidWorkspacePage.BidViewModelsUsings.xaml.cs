using ProcurementMaui.ViewModels.Bid;
using Microsoft.Maui.Controls;

namespace ProcurementMaui.Views.Bid;

[QueryProperty(nameof(OpportunityId), "id")]
[QueryProperty(nameof(Section), "section")]
public partial class BidWorkspacePage : ContentPage
{
}
