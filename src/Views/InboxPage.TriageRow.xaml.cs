/*
 * Builds the inbox row card in code: a three-column grid holding a checkbox, a bold chip and a
 * stacked title and rationale, wrapped in a styled Border, with each control bound to a property
 * of the row's binding context. TriageItemTemplate creates one card per call through the page, and
 * FindStyle resolves the card's styles.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace ProcurementMaui.Views;

public partial class InboxPage : ContentPage
{
    // Inbox row: selection checkbox, chip text, then title and rationale stacked.
    private DataTemplate CreateRowTemplate()
    {
        // The factory runs once per created row, so each row gets its own controls, and its styles
        // are looked up at that moment.
        return new DataTemplate(() =>
        {
            var selected = new CheckBox
            {
                VerticalOptions = LayoutOptions.Start
            };
            selected.SetBinding(CheckBox.IsCheckedProperty, "Selected");

            var chip = new Label
            {
                VerticalOptions = LayoutOptions.Start,
                FontAttributes = FontAttributes.Bold
            };
            chip.SetBinding(Label.TextProperty, "ChipText");
            // The checkbox has no column set, so it stays in column 0.
            Grid.SetColumn(chip, 1);

            var title = new Label
            {
                FontAttributes = FontAttributes.Bold,
                LineBreakMode = LineBreakMode.TailTruncation,
                MaxLines = 2
            };
            title.SetBinding(Label.TextProperty, "Title");

            var rationale = new Label
            {
                Style = FindStyle("MutedLabel"),
                LineBreakMode = LineBreakMode.TailTruncation,
                MaxLines = 2
            };
            rationale.SetBinding(Label.TextProperty, "Rationale");

            var text = new VerticalStackLayout
            {
                Spacing = 2d
            };
            Grid.SetColumn(text, 2);
            text.Children.Add(title);
            text.Children.Add(rationale);

            // The Star column takes the width left after the two Auto columns, which lets the
            // title and rationale truncate instead of widening the row.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star)),
                ColumnSpacing = 8d
            };
            grid.Children.Add(selected);
            grid.Children.Add(chip);
            grid.Children.Add(text);

            return new Border
            {
                Style = FindStyle("RowCard"),
                Content = grid
            };
        });
    }

    /// <summary>
    /// The triage-row template InitializeComponent asks for: a card from CreateRowTemplate's
    /// factory, built against the page so FindStyle sees the page's resources.
    /// </summary>
    private sealed class TriageItemTemplate
    {
        internal InboxPage root = null!;

        /// <summary>
        /// root must be set first; each call builds a new DataTemplate and one Border from it.
        /// </summary>
        internal object LoadDataTemplate() => root.CreateRowTemplate().CreateContent();
    }

    /// <summary>
    /// Page resources win over application resources; a found key holding a non-Style returns null
    /// without trying the application, and a key found nowhere returns null.
    /// </summary>
    private Style? FindStyle(string key)
    {
        if (Resources != null && Resources.TryGetValue(key, out var local))
            return local as Style;
        if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out var shared))
            return shared as Style;
        return null;
    }
}
