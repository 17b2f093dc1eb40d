/*
 * Builds the template for one item row, a two-column grid whose title and status entries write
 * edits back to the bound row.
 */
using Microsoft.Maui.Controls;
using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views;

public partial class DocumentJobPage : ContentPage
{
    private static DataTemplate CreateItemRowTemplate()
    {
        // The factory runs for each row created, so every row gets its own controls bound to its
        // item.
        return new DataTemplate(() =>
        {
            var titleEntry = new Entry();
            titleEntry.SetBinding(Entry.TextProperty, nameof(DocumentJobItemRow.Title), BindingMode.TwoWay);

            var statusEntry = new Entry();
            statusEntry.SetBinding(Entry.TextProperty, nameof(DocumentJobItemRow.Status), BindingMode.TwoWay);

            // Title fills the remaining width, and status sizes to its content.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };
            grid.Add(titleEntry, 0, 0);
            grid.Add(statusEntry, 1, 0);
            return grid;
        });
    }
}
