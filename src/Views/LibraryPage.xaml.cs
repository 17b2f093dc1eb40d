/*
 * Builds the library page in code, binding each control by property name to whatever binding
 * context the page receives.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views;

public partial class LibraryPage : ContentPage
{
    private void InitializeComponent()
    {
        Title = "Library";

        var menuItem = new ToolbarItem { Text = "☰" };
        menuItem.SetBinding(MenuItem.CommandProperty, "ShowPageMenuCommand");
        ToolbarItems.Add(menuItem);

        var content = new VerticalStackLayout
        {
            Padding = new Thickness(12),
            Spacing = 10
        };

        var statusLabel = new Label
        {
            Style = GetStyle("MutedLabel"),
            FontSize = 12
        };
        statusLabel.SetBinding(Label.TextProperty, "StatusMessage");
        content.Children.Add(statusLabel);

        var searchGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 8
        };

        var queryEntry = new Entry { Placeholder = "Search past proposals…" };
        queryEntry.SetBinding(Entry.TextProperty, "Query");
        searchGrid.Children.Add(queryEntry);

        var searchButton = new Button
        {
            Text = "Search",
            Style = GetStyle("SecondaryButton")
        };
        Grid.SetColumn(searchButton, 1);
        searchButton.SetBinding(Button.CommandProperty, "SearchCommand");
        searchGrid.Children.Add(searchButton);
        content.Children.Add(searchGrid);

        var hitsView = new CollectionView
        {
            SelectionMode = SelectionMode.None,
            ItemTemplate = CreateHitTemplate()
        };
        hitsView.SetBinding(ItemsView.ItemsSourceProperty, "Hits");
        hitsView.SetBinding(VisualElement.IsVisibleProperty, "HasHits");
        content.Children.Add(hitsView);

        content.Children.Add(new Label
        {
            Text = "Imported packs",
            FontAttributes = FontAttributes.Bold
        });

        var itemsView = new CollectionView
        {
            SelectionMode = SelectionMode.None,
            HeightRequest = 220,
            ItemTemplate = CreateProposalRowTemplate()
        };
        itemsView.SetBinding(ItemsView.ItemsSourceProperty, "Items");
        content.Children.Add(itemsView);

        var selectionPanel = new VerticalStackLayout { Spacing = 8 };
        selectionPanel.SetBinding(VisualElement.IsVisibleProperty, "HasSelection");

        var selectedTitle = new Label
        {
            Style = GetStyle("TitleLabel"),
            FontSize = 18
        };
        selectedTitle.SetBinding(Label.TextProperty, "Selected.Title");
        selectionPanel.Children.Add(selectedTitle);

        selectionPanel.Children.Add(new Label
        {
            Text = "Outcome",
            Style = GetStyle("MutedLabel")
        });

        var outcomePicker = new Picker
        {
            Title = "Outcome",
            ItemsSource = LibraryViewModel.OutcomeOptions
        };
        outcomePicker.SetBinding(Picker.SelectedItemProperty, "Outcome");
        selectionPanel.Children.Add(outcomePicker);

        selectionPanel.Children.Add(new Label
        {
            Text = "Outcome notes",
            Style = GetStyle("MutedLabel")
        });

        var outcomeNotesEditor = new Editor
        {
            AutoSize = EditorAutoSizeOption.TextChanges,
            HeightRequest = 80
        };
        outcomeNotesEditor.SetBinding(Editor.TextProperty, "OutcomeNotes");
        selectionPanel.Children.Add(outcomeNotesEditor);

        selectionPanel.Children.Add(new Label
        {
            Text = "Working notes",
            Style = GetStyle("MutedLabel")
        });

        var notesEditor = new Editor
        {
            AutoSize = EditorAutoSizeOption.TextChanges,
            HeightRequest = 120
        };
        notesEditor.SetBinding(Editor.TextProperty, "Notes");
        selectionPanel.Children.Add(notesEditor);

        var saveButton = new Button { Text = "Save" };
        saveButton.SetBinding(Button.CommandProperty, "SaveCommand");
        selectionPanel.Children.Add(saveButton);

        selectionPanel.Children.Add(new Label
        {
            Text = "Add to timeline",
            FontAttributes = FontAttributes.Bold
        });

        var newNoteEditor = new Editor
        {
            AutoSize = EditorAutoSizeOption.TextChanges,
            HeightRequest = 70
        };
        newNoteEditor.SetBinding(Editor.TextProperty, "NewNote");
        selectionPanel.Children.Add(newNoteEditor);

        var addNoteButton = new Button
        {
            Text = "Add note",
            Style = GetStyle("SecondaryButton")
        };
        addNoteButton.SetBinding(Button.CommandProperty, "AddNoteCommand");
        selectionPanel.Children.Add(addNoteButton);

        var timelineView = new CollectionView
        {
            SelectionMode = SelectionMode.None,
            ItemTemplate = CreateTimelineTemplate()
        };
        timelineView.SetBinding(ItemsView.ItemsSourceProperty, "Timeline");
        selectionPanel.Children.Add(timelineView);

        content.Children.Add(selectionPanel);

        var busyIndicator = new ActivityIndicator { HeightRequest = 20 };
        busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy");
        busyIndicator.SetBinding(VisualElement.IsVisibleProperty, "IsBusy");
        content.Children.Add(busyIndicator);

        Content = new ScrollView { Content = content };
    }

    private static Style GetStyle(string key)
    {
        // Throws if the application resources lack this key or hold a non-Style value under it.
        return (Style)Application.Current!.Resources[key];
    }
}
