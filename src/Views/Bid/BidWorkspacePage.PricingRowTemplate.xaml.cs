/*
 * Builds the row template for the bid pricing list: one grid row per pricing item, with four
 * editable fields two-way bound to that item and a button carrying the item itself.
 */
using ProcurementMaui.Models;

namespace ProcurementMaui.Views.Bid;

public partial class BidWorkspacePage : ContentPage
{
    /// <summary>
    /// The factory lambda runs once per displayed row, so each row gets its own grid and controls.
    /// </summary>
    private static DataTemplate CreatePricingRowTemplate() => new DataTemplate(() =>
    {
        // The Star column gives the item name all leftover width; the other four size to their
        // content.
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            }
        };

        var item = new Entry();
        // Two-way binding writes edits straight back to the bound row object.
        item.SetBinding(Entry.TextProperty, new Binding(nameof(BidPricingDto.Item), BindingMode.TwoWay));

        var qty = new Entry();
        qty.SetBinding(Entry.TextProperty, new Binding(nameof(BidPricingDto.Qty), BindingMode.TwoWay));

        var unit = new Entry();
        unit.SetBinding(Entry.TextProperty, new Binding(nameof(BidPricingDto.Unit), BindingMode.TwoWay));

        var unitCost = new Entry();
        unitCost.SetBinding(Entry.TextProperty, new Binding(nameof(BidPricingDto.UnitCost), BindingMode.TwoWay));

        var rowAction = new Button();
        // Binding to "." makes the row's whole data object the command parameter.
        rowAction.SetBinding(Button.CommandParameterProperty, new Binding("."));

        // Arguments are view, column, row, so all five controls share row 0.
        grid.Add(item, 0, 0);
        grid.Add(qty, 1, 0);
        grid.Add(unit, 2, 0);
        grid.Add(unitCost, 3, 0);
        grid.Add(rowAction, 4, 0);

        return grid;
    });
}
