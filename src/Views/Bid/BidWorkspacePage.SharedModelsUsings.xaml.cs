using ProcurementMaui.Models;
using ProcurementMaui.Services;
using ProcurementMaui.Shared.Models;
using System.Net.Http.Json;
using System.Text.Json;

namespace ProcurementMaui.Views.Bid;

[QueryProperty(nameof(OpportunityId), "id")]
[QueryProperty(nameof(Section), "section")]
public partial class BidWorkspacePage: ContentPage
{
}
