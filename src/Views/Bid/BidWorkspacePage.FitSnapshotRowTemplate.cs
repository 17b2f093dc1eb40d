/*
 * Builds the item template for fit snapshot rows: two stacked labels show a row's Source and Text,
 * and tapping the stack sends that row to the page's ExplainFitItemCommand.
 */
using System.Runtime.CompilerServices;
using ProcurementMaui.Models;
using ProcurementMaui.Services;
using ProcurementMaui.ViewModels;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Microsoft.Win32;

namespace ProcurementMaui.Views.Bid;

[QueryProperty(nameof(OpportunityId), "id")]
[QueryProperty(nameof(Section), "section")]
public partial class BidWorkspacePage : ContentPage
{
    private static DataTemplate CreateFitSnapshotRowTemplate()
    {
        // The factory runs for each realized item, so every row gets its own labels and tap
        // recognizer.
        return new DataTemplate(() =>
        {
            var sourceLabel = new Label();
            sourceLabel.SetBinding(Label.TextProperty, static (FitSnapshotRow row) => row.Source);

            var textLabel = new Label();
            textLabel.SetBinding(Label.TextProperty, static (FitSnapshotRow row) => row.Text);

            var tap = new TapGestureRecognizer();
            // The tap carries the whole row as its parameter, so ExplainFitItemCommand receives
            // the tapped FitSnapshotRow, not only its text.
            tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, static (FitSnapshotRow row) => row);
            // The command belongs to BidWorkspaceViewModel, not the row, so it is bound through
            // ViewModelBinding.
            tap.SetBinding(TapGestureRecognizer.CommandProperty, ViewModelBinding(nameof(BidWorkspaceViewModel.ExplainFitItemCommand)));

            var layout = new VerticalStackLayout
            {
                Children = { sourceLabel, textLabel }
            };
            // A tap anywhere on the stack, on either label, fires the command.
            layout.GestureRecognizers.Add(tap);
            return layout;
        });
    }
}
