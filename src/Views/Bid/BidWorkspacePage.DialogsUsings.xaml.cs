using Microsoft.Maui.Controls.Shapes;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls;
using ProcurementMaui.Models;
using ProcurementMaui.Services;
using ProcurementMaui.Services.Bid;
using ProcurementMaui.Services.Export;
using ProcurementMaui.Views.Controls.Dialogs;
using ProcurementMaui.Views.Controls.Overlays;
using LayoutOptions = Microsoft.Maui.Controls.LayoutOptions;
using Thickness = Microsoft.Maui.Thickness;
using CornerRadius = Microsoft.Maui.CornerRadius;

namespace ProcurementMaui.Views.Bid;

[QueryProperty(nameof(OpportunityId), "id")]
[QueryProperty(nameof(Section), "section")]
public partial class BidWorkspacePage : ContentPage
{
}
