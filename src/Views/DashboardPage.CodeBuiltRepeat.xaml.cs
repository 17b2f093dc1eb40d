/*
 * Builds the dashboard's visual tree in C# and then gives it a new DashboardViewModel as binding
 * context, which every path-only binding resolves against. BuildLayout puts together a header with
 * refresh and busy state, a wrapping set of count cards, a closing-soon list, four captioned text
 * panels and shortcut buttons. StatCard and Panel produce the repeated card and panel pieces.
 * Paths to view model members come from nameof, so renaming or removing one of those members
 * breaks compilation instead of silently leaving a binding empty.
 */
using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views;

public partial class DashboardPage : ContentPage
{
    public DashboardPage()
    {
        // None of the bindings names a source, so they stay unresolved until the binding context
        // is assigned on the next line and flows down to the children.
        Content = BuildLayout();
        BindingContext = new DashboardViewModel();
    }

    // Stat cards, the closing-soon list, the status panels and the shortcut buttons,
    // all bound to the page's DashboardViewModel.
    private static View BuildLayout()
    {
        var refresh = new Button { Text = "Refresh" };
        refresh.SetBinding(Button.CommandProperty, nameof(DashboardViewModel.RefreshCommand));

        var status = new Label { VerticalOptions = LayoutOptions.Center };
        status.SetBinding(Label.TextProperty, nameof(DashboardViewModel.StatusMessage));

        var busy = new ActivityIndicator();
        // IsRunning and IsVisible both follow IsBusy, so the spinner is hidden rather than left as
        // an empty gap while idle.
        busy.SetBinding(ActivityIndicator.IsRunningProperty, nameof(DashboardViewModel.IsBusy));
        busy.SetBinding(VisualElement.IsVisibleProperty, nameof(DashboardViewModel.IsBusy));

        var header = new HorizontalStackLayout
        {
            Spacing = 12,
            Children = { refresh, status, busy }
        };

        // Wrap lets the cards move onto further rows when the page is too narrow for all of them
        // on one line.
        var cards = new FlexLayout
        {
            Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap,
            Children =
            {
                StatCard("New opportunities", nameof(DashboardViewModel.ActiveCount), nameof(DashboardViewModel.OpenActiveCommand)),
                StatCard("Bids", nameof(DashboardViewModel.BidCount), nameof(DashboardViewModel.OpenActiveCommand)),
                StatCard("Missed", nameof(DashboardViewModel.MissedCount)),
                StatCard("No fit", nameof(DashboardViewModel.NoFitCount)),
                StatCard("Dismissed", nameof(DashboardViewModel.DismissedCount), nameof(DashboardViewModel.OpenAllCommand)),
                StatCard("Open", nameof(DashboardViewModel.OpenCount), nameof(DashboardViewModel.OpenAllCommand)),
                StatCard("Unreviewed mail", nameof(DashboardViewModel.UnreviewedCount), nameof(DashboardViewModel.OpenInboxCommand)),
                StatCard("Closing soon", nameof(DashboardViewModel.ClosingSoonCount)),
                StatCard("In pipeline", nameof(DashboardViewModel.PipelineCount))
            }
        };

        // The template's bindings resolve against each item of ClosingSoon, not the view model, so
        // they are plain string paths that the compiler cannot check.
        var closingSoon = new CollectionView
        {
            ItemTemplate = new DataTemplate(() =>
            {
                var number = new Label { FontAttributes = FontAttributes.Bold };
                number.SetBinding(Label.TextProperty, "BidNumber");
                var title = new Label();
                title.SetBinding(Label.TextProperty, "Title");
                var agency = new Label { FontSize = 12 };
                agency.SetBinding(Label.TextProperty, "Agency");
                var due = new Label { FontSize = 12 };
                due.SetBinding(Label.TextProperty, "Due");
                return new VerticalStackLayout
                {
                    Padding = new Thickness(0, 4),
                    Children = { number, title, agency, due }
                };
            })
        };
        closingSoon.SetBinding(ItemsView.ItemsSourceProperty, nameof(DashboardViewModel.ClosingSoon));

        var openActive = new Button { Text = "Open active bids" };
        openActive.SetBinding(Button.CommandProperty, nameof(DashboardViewModel.OpenActiveCommand));
        var openAll = new Button { Text = "Open all bids" };
        openAll.SetBinding(Button.CommandProperty, nameof(DashboardViewModel.OpenAllCommand));
        var openSources = new Button { Text = "Go to Sources" };
        openSources.SetBinding(Button.CommandProperty, nameof(DashboardViewModel.OpenSourcesCommand));

        return new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = 16,
                Spacing = 12,
                Children =
                {
                    header,
                    cards,
                    new Label { Text = "Closing Soon", FontAttributes = FontAttributes.Bold },
                    closingSoon,
                    Panel("Activity", nameof(DashboardViewModel.ActivityText)),
                    Panel("Mail", nameof(DashboardViewModel.MailText)),
                    Panel("Sources", nameof(DashboardViewModel.SourcesText)),
                    Panel("Jobs", nameof(DashboardViewModel.JobsText)),
                    new HorizontalStackLayout
                    {
                        Spacing = 8,
                        Children = { openActive, openAll, openSources }
                    }
                }
            }
        };
    }

    /// <summary>
    /// Makes a card with a large bold count bound to countPath above a fixed caption. Only cards
    /// that are given a commandPath become tappable, so Missed, No fit, Closing soon and In
    /// pipeline only display their counts.
    /// </summary>
    private static Border StatCard(string caption, string countPath, string? commandPath = null)
    {
        var card = new Border { Padding = 12, Margin = 4 };
        // With no command path, no gesture recognizer is attached, so tapping the card does
        // nothing.
        if (commandPath != null)
        {
            var tap = new TapGestureRecognizer();
            tap.SetBinding(TapGestureRecognizer.CommandProperty, commandPath);
            card.GestureRecognizers.Add(tap);
        }

        var count = new Label { FontSize = 28, FontAttributes = FontAttributes.Bold };
        count.SetBinding(Label.TextProperty, countPath);
        card.Content = new VerticalStackLayout
        {
            Children = { count, new Label { Text = caption } }
        };
        return card;
    }

    /// <summary>
    /// Makes a bold caption with a label under it whose text is bound to textPath, used for the
    /// Activity, Mail, Sources and Jobs summaries.
    /// </summary>
    private static View Panel(string caption, string textPath)
    {
        var text = new Label();
        text.SetBinding(Label.TextProperty, textPath);
        return new VerticalStackLayout
        {
            Children = { new Label { Text = caption, FontAttributes = FontAttributes.Bold }, text }
        };
    }
}
