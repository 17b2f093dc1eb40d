using ProcurementMaui.Services;
using ProcurementMaui.Models;
using System.Net.Http.Json;
using ProcurementMaui.Helpers;
using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views.Bid;

[QueryProperty(nameof(OpportunityId), "id")]
[QueryProperty(nameof(Section), "section")]
public partial class BidWorkspacePage : ContentPage
{
}
