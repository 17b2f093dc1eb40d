/*
 * Maps the Shell navigation query values "id" and "section" onto the page's OpportunityId and
 * Section properties, and nests a private helper class.
 */
using ProcurementMaui.Models;
using ProcurementMaui.Services;
using ProcurementMaui.Services.BidDesk;
using Microsoft.Maui.Controls;

namespace ProcurementMaui.Views.Bid
{
    [QueryProperty(nameof(OpportunityId), "id")]
    [QueryProperty(nameof(Section), "section")]
    public partial class BidWorkspacePage : ContentPage
    {
        private sealed partial class PageHelper {
            /// <summary>
            /// The constructor is empty, so creating a helper sets no state.
            /// </summary>
            public PageHelper(){}
        }
    }
}
