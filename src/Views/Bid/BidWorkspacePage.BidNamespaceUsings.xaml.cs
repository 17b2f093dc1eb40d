using CommunityToolkit.Maui.Storage;
using ProcurementMaui.Bid;
using ProcurementMaui.Helpers;
using ProcurementMaui.Models;
using ProcurementMaui.Services;

namespace ProcurementMaui.Views.Bid;

[QueryProperty(nameof(OpportunityId), "id")]
[QueryProperty(nameof(Section), "section")]
public partial class BidWorkspacePage : ContentPage
{
}
