/*
 * Extends the page's nested ResultHelpers class with a helper that pairs a given text with a
 * success flag.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ProcurementMaui.Models;
using ProcurementMaui.Services.Bid;
using ProcurementMaui.Helpers;

namespace ProcurementMaui.Views.Bid;

[QueryProperty(nameof(OpportunityId), "id")]
[QueryProperty(nameof(Section), "section")]
public partial class BidWorkspacePage : ContentPage
{
    private sealed partial class ResultHelpers
    {
        private static (string Text, bool Success) WrapAsSuccess(string text)
        {
            // The text comes back unchanged, null included, and Success is always true.
            return (text, true);
        }
    }
}
