/*
 * Holds a private nested helper of the Shell page that takes its id and section from query
 * parameters; the helper pairs a string with a true flag.
 */
using Microsoft.Maui.Controls;

namespace ProcurementMaui.Views.Bid;

/// <summary>
/// Bid Workspace page.
/// </summary>
[QueryProperty(nameof(OpportunityId), "id")]
[QueryProperty(nameof(Section), "section")]
public partial class BidWorkspacePage : ContentPage
{
    private sealed partial class EntryHelpers
    {
        /// <summary>
        /// Returns the text unchanged, including null, in a tuple whose flag is always true;
        /// nothing here reads the text.
        /// </summary>
        private static (string, bool) WithFlag(string text)
        {
            return (text, true);
        }
    }
}
