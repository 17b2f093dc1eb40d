/*
 * Builds a MAUI row template that stacks a FitSnapshotRow's Source above its Text in two labels.
 */
using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views.Bid;

public partial class BidWorkspacePage : ContentPage
{
    internal static DataTemplate CreateFitRowTemplate()
    {
        // The factory runs whenever the template creates content, so each row gets its own labels.
        return new DataTemplate(() =>
        {
            var source = new Label();
            source.SetBinding(Label.TextProperty, static (FitSnapshotRow row) => row.Source);

            var text = new Label();
            text.SetBinding(Label.TextProperty, static (FitSnapshotRow row) => row.Text);

            return new VerticalStackLayout
            {
                Children = { source, text }
            };
        });
    }
}
