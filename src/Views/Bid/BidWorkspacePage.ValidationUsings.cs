using ProcurementMaui.Services;
using ProcurementMaui.ViewModels.Bid;
using ProcurementMaui.Models;
using CommunityToolkit.Mvvm.Input;
using ProcurementMaui.Services.Validation;

namespace ProcurementMaui.Views.Bid;

[QueryProperty(nameof(OpportunityId), "id")]
[QueryProperty(nameof(Section), "section")]
public partial class BidWorkspacePage : ContentPage
{
}
