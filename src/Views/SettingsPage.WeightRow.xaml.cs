/*
 * Builds the row template for editing field weights: each row is a three-column grid whose name
 * and weight entries bind two-way to one FieldWeightDto, beside a Remove button that passes that
 * same item as its command parameter.
 */
using System.Collections.ObjectModel;

namespace ProcurementMaui.Views;

public partial class SettingsPage : ContentPage
{
    /// <summary>
    /// Observable, so adds and removals raise change notifications to any list bound to it.
    /// </summary>
    private ObservableCollection<ProcurementMaui.Models.FieldWeightDto> _weightsRows = new();

public SettingsPage()
{
    InitializeComponent();
}

    private static DataTemplate CreateWeightRowTemplate()
    {
        // The factory runs once for each realized row, so every row gets its own controls, and
        // bindings resolve against that row's item.
        return new DataTemplate(() =>
        {
            var nameEntry = new Entry();
            nameEntry.SetBinding(Entry.TextProperty, new Binding(nameof(ProcurementMaui.Models.FieldWeightDto.Name), BindingMode.TwoWay));

            var weightEntry = new Entry { Keyboard = Keyboard.Numeric };
            weightEntry.SetBinding(Entry.TextProperty, new Binding(nameof(ProcurementMaui.Models.FieldWeightDto.Weight), BindingMode.TwoWay));

            var rowButton = new Button { Text = "Remove" };
            // The "." path passes the whole row item rather than one of its properties.
            rowButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            rowButton.SetBinding(Button.CommandProperty, RowCommand(nameof(ProcurementMaui.ViewModels.SettingsViewModel.RemoveMatchingRowCommand)));

            // The Star column gives the name entry all leftover width, while the weight entry and
            // button size to their content.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto)
                }
            };
            // Arguments are column then row, so all three controls sit on row 0.
            grid.Add(nameEntry, 0, 0);
            grid.Add(weightEntry, 1, 0);
            grid.Add(rowButton, 2, 0);
            return grid;
        });
    }
}
