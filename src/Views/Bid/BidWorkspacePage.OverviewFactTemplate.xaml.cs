/*
 * Builds the item template for the page's overview facts, turning each OverviewFact into a
 * two-column grid row with its label beside its value.
 */
using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views.Bid;

/// <summary>
/// Receives navigation params from Shell.GoToAsync:
///   ?id={opportunityId}
///   ?id={opportunityId}&section=compliance
///   ?id={opportunityId}&section=scoring
/// </summary>

[QueryProperty(nameof(OpportunityId), "id")]

[QueryProperty(nameof(Section),       "section")]

public partial class BidWorkspacePage : ContentPage

{

    /// <summary>
    /// The lambda runs once for each item view created, so every row gets its own labels.
    /// </summary>
    private static DataTemplate CreateOverviewFactTemplate() => new DataTemplate(() =>

    {

        var label = new Label();

        label.SetBinding(Label.TextProperty, static (OverviewFact fact) => fact.Label);

        var value = new Label();

        value.SetBinding(Label.TextProperty, static (OverviewFact fact) => fact.Value);

        // The Auto column fits the label text, and the Star column gives the value the remaining
        // width.
        var row = new Grid

        {

            ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) }

        };

        row.Add(label, 0, 0);

        row.Add(value, 1, 0);

        return row;

    });

}
