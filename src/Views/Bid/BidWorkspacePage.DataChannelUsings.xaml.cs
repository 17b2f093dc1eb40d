/*
 * Binds the Shell navigation query parameters "id" and "section" to the page's OpportunityId and
 * Section properties, and imports the namespaces the page's other partial files use.
 */
using ProcurementMaui.Services;
using ProcurementMaui.Services.DataChannel;
using ProcurementMaui.Models;
using ProcurementMaui.Views.Dialogs;

namespace ProcurementMaui.Views.Bid;

[QueryProperty(nameof(OpportunityId), "id")]
[QueryProperty(nameof(Section), "section")]
public partial class BidWorkspacePage : ContentPage
{
    private sealed partial class ge
    {
        /// <summary>
        /// Takes no arguments and runs no setup, so creating an instance sets no state.
        /// </summary>
        public ge() { }
    }
}
