using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Platform;
using ProcurementCore.Common.SemanticKernel;
using ProcurementCore.FileManagement;
using ProcurementCore.Opportunities;
using ProcurementMaui.Controls;
using ProcurementMaui.Helpers;
using ProcurementMaui.Services;

namespace ProcurementMaui.Views.Bid;

[QueryProperty(nameof(OpportunityId), "id")]
[QueryProperty(nameof(Section), "section")]
public partial class BidWorkspacePage : ContentPage
{
}
