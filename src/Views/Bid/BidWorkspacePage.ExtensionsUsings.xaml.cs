namespace ProcurementMaui.Views.Bid;

using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls.Shapes;
using DocumentFormat.OpenXml.Packaging;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Messaging;
using ProcurementMaui.Extensions;
using ProcurementMaui.Messages;
using ProcurementMaui.Services;
using ThemeColors = ProcurementMaui.Resources.Styles.Colors;

#if WINDOWS
using WProcessStartInfo = System.Diagnostics.ProcessStartInfo;
#endif

public partial class BidWorkspacePage : ContentPage
{
}
