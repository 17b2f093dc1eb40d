/*
 * Builds the new-bids page in code and binds each control to the view model by property-name
 * strings. The constructor first builds the view tree. It then restores a saved region-or-source
 * filter onto the view model and sets the binding context. Last, it starts the view model's
 * appearing command after a yield and a 100 ms delay, without waiting for it.
 */
using ProcurementMaui.Helpers;
using ProcurementMaui.ViewModels;
using InboxVm = ProcurementMaui.ViewModels.InboxViewModel;

namespace ProcurementMaui.Views;

/// <summary>
/// New bids screen: imported bids with AI triage.
/// </summary>
public partial class InboxPage : ContentPage
{
    private static readonly global::Microsoft.Maui.Storage.IPreferences FocusPrefs = global::Microsoft.Maui.Storage.Preferences.Default;

    private const string FocusFilterStateKey = "inbox_focus_filter_state_v1";

    private InboxPage InboxRoot = null!;

    private void ApplyPersistedFocusFilterState(InboxVm vm)
    {
        if (vm is null)
        {
            return;
        }

        // The stored value holds the region name, a newline, then the source name.
        var raw = (FocusPrefs.Get(FocusFilterStateKey, string.Empty) ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return;
        }

        var parts = raw.Split('\n');
        if (parts.Length < 2)
        {
            return;
        }

        var savedRegion = (parts[0] ?? string.Empty).Trim();
        var savedSource = (parts[1] ?? string.Empty).Trim();

        // A region match wins and clears the source. For "north\nTenders", a region named "North "
        // is selected and the source filter ends up null.
        if (vm.Regions.FirstOrDefault(x => string.Equals((x.Name ?? string.Empty).Trim(), savedRegion, StringComparison.OrdinalIgnoreCase)) is { } region)
        {
            vm.SelectedRegion = region;
            vm.SelectedSource = null;
            return;
        }

        if (vm.Sources.FirstOrDefault(x => string.Equals((x.Name ?? string.Empty).Trim(), savedSource, StringComparison.OrdinalIgnoreCase)) is { } source)
        {
            vm.SelectedSource = source;
            vm.SelectedRegion = null;
        }
    }

    private async Task WarmInboxShellThenLoadCollectionsAsync(InboxVm vm)
    {
        // Let Maui finish attaching binding context / first layout before CollectionView replaces EmptyView.
        await Task.Yield();
        await Task.Delay(100);
        if (vm.AppearingCommand.CanExecute(null))
        {
            await vm.AppearingCommand.ExecuteAsync(null);
        }
    }

    public InboxPage(InboxVm vm)
    {
        InitializeComponent();
        // This runs before BindingContext is set, so the pickers first read the restored
        // selections.
        ApplyPersistedFocusFilterState(vm);
        BindingContext = vm;
        // The constructor returns without waiting for the load.
        _ = WarmInboxShellThenLoadCollectionsAsync(vm);
    }

    private async void OnSearchCompleted(object? sender, EventArgs e)
    {
        // The cast relies on the InboxVm set in the constructor.
        await ((InboxVm)BindingContext).SearchCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Returns null when there is no application or the key is absent.
    /// </summary>
    private static object? AppResource(string key) =>
        Application.Current is { } app && app.Resources.TryGetValue(key, out var value) ? value : null;

    private void InitializeComponent()
    {
        InboxRoot = this;
        // Registers "InboxRoot" the way XAML's x:Name does: the row templates find the page (and
        // its view model's commands) through FindByName, which throws on a page with no name scope.
        var nameScope = new global::Microsoft.Maui.Controls.Internals.NameScope();
        global::Microsoft.Maui.Controls.Internals.NameScope.SetNameScope(this, nameScope);
        ((global::Microsoft.Maui.Controls.Internals.INameScope)nameScope).RegisterName("InboxRoot", this);
        Title = "New bids";

        var root = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto),
            },
            Padding = new Thickness(20, 16),
            RowSpacing = 12,
        };

        // Header
        var header = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 12,
        };

        var headerText = new VerticalStackLayout { Spacing = 2 };
        headerText.Children.Add(new Label
        {
            Text = "New bids",
            FontAttributes = FontAttributes.Bold,
            FontSize = 22,
        });

        var countLabel = new Label
        {
            Style = AppResource("MutedLabel") as Style,
            LineBreakMode = LineBreakMode.WordWrap,
        };
        countLabel.SetBinding(Label.TextProperty, "CountLine");
        headerText.Children.Add(countLabel);
        header.Children.Add(headerText);

        var busyIndicator = new ActivityIndicator
        {
            HeightRequest = 18,
            WidthRequest = 18,
            VerticalOptions = LayoutOptions.Start,
        };
        busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy");
        busyIndicator.SetBinding(VisualElement.IsVisibleProperty, "IsBusy");
        Grid.SetColumn(busyIndicator, 1);
        header.Children.Add(busyIndicator);

        root.Children.Add(header);

        // Filters
        var filters = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 8,
            RowSpacing = 8,
        };
        Grid.SetRow(filters, 1);

        var searchEntry = new Entry
        {
            Placeholder = "Search title or buyer",
            FontSize = 13,
        };
        searchEntry.SetBinding(Entry.TextProperty, "Query");
        searchEntry.Completed += OnSearchCompleted;
        filters.Children.Add(searchEntry);

        var regionPicker = new Picker
        {
            Title = "Region",
            ItemDisplayBinding = new Binding("Name"),
            WidthRequest = 170,
            FontSize = 12,
        };
        regionPicker.SetBinding(Picker.ItemsSourceProperty, "Regions");
        regionPicker.SetBinding(Picker.SelectedItemProperty, "SelectedRegion");
        Grid.SetColumn(regionPicker, 1);
        filters.Children.Add(regionPicker);

        var sourcePicker = new Picker
        {
            Title = "Source",
            ItemDisplayBinding = new Binding("Name"),
            WidthRequest = 180,
            FontSize = 12,
        };
        sourcePicker.SetBinding(Picker.ItemsSourceProperty, "Sources");
        sourcePicker.SetBinding(Picker.SelectedItemProperty, "SelectedSource");
        Grid.SetColumn(sourcePicker, 2);
        filters.Children.Add(sourcePicker);

        var junkToggle = new HorizontalStackLayout
        {
            Spacing = 6,
            VerticalOptions = LayoutOptions.Center,
        };
        Grid.SetColumn(junkToggle, 3);
        junkToggle.Children.Add(new Label
        {
            Text = "Hide junk",
            Style = AppResource("MutedLabel") as Style,
            FontSize = 11,
            VerticalOptions = LayoutOptions.Center,
        });

        var hideJunkSwitch = new Switch
        {
            OnColor = AppResource("AppAccent") as Color,
        };
        hideJunkSwitch.SetBinding(Switch.IsToggledProperty, "HideJunk");
        junkToggle.Children.Add(hideJunkSwitch);
        filters.Children.Add(junkToggle);

        root.Children.Add(filters);

        // Triage panel and bid list
        var body = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
            },
            RowSpacing = 10,
        };
        Grid.SetRow(body, 2);

        var triageCard = new Border
        {
            Style = AppResource("CardBorder") as Style,
        };
        triageCard.SetBinding(VisualElement.IsVisibleProperty, "TriageVisible");

        var triagePanel = new VerticalStackLayout { Spacing = 8 };

        var triageHeader = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
        };
        triageHeader.Children.Add(new Label
        {
            Text = "AI triage",
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center,
        });

        var closeTriageButton = new Button
        {
            Text = "Close",
            Style = AppResource("SecondaryButton") as Style,
        };
        closeTriageButton.SetBinding(Button.CommandProperty, "CloseTriagePanelCommand");
        Grid.SetColumn(closeTriageButton, 1);
        triageHeader.Children.Add(closeTriageButton);
        triagePanel.Children.Add(triageHeader);

        var triageStatusLabel = new Label
        {
            Style = AppResource("MutedLabel") as Style,
            LineBreakMode = LineBreakMode.WordWrap,
        };
        triageStatusLabel.SetBinding(Label.TextProperty, "TriageStatus");
        triagePanel.Children.Add(triageStatusLabel);

        var triageBusyIndicator = new ActivityIndicator();
        triageBusyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, "TriageBusy");
        triageBusyIndicator.SetBinding(VisualElement.IsVisibleProperty, "TriageBusy");
        triagePanel.Children.Add(triageBusyIndicator);

        var triageActions = new HorizontalStackLayout { Spacing = 8 };

        var selectSuggestedButton = new Button
        {
            Text = "Select suggested",
            Style = AppResource("SecondaryButton") as Style,
        };
        selectSuggestedButton.SetBinding(Button.CommandProperty, "SelectSuggestedDismissCommand");
        triageActions.Children.Add(selectSuggestedButton);

        var clearSelectionButton = new Button
        {
            Text = "Clear selection",
            Style = AppResource("SecondaryButton") as Style,
        };
        clearSelectionButton.SetBinding(Button.CommandProperty, "ClearTriageSelectionCommand");
        triageActions.Children.Add(clearSelectionButton);

        var applyDismissButton = new Button
        {
            Text = "Apply dismiss",
        };
        applyDismissButton.SetBinding(Button.CommandProperty, "ApplyTriageDismissCommand");
        triageActions.Children.Add(applyDismissButton);
        triagePanel.Children.Add(triageActions);

        var triageList = new CollectionView
        {
            SelectionMode = SelectionMode.None,
            MaximumHeightRequest = 220,
            ItemTemplate = new DataTemplate(new TriageItemTemplate { root = this }.LoadDataTemplate),
        };
        triageList.SetBinding(ItemsView.ItemsSourceProperty, "TriageItems");
        triagePanel.Children.Add(triageList);

        triageCard.Content = triagePanel;
        body.Children.Add(triageCard);

        var bidList = new CollectionView
        {
            SelectionMode = SelectionMode.None,
            EmptyView = new Label
            {
                Text = "Nothing new to evaluate. Fetch notices or wait for the next source check.",
                Style = AppResource("MutedLabel") as Style,
                Margin = new Thickness(8, 24),
                HorizontalTextAlignment = TextAlignment.Center,
            },
            ItemTemplate = new DataTemplate(new BidItemTemplate { root = this }.LoadDataTemplate),
        };
        bidList.SetBinding(ItemsView.ItemsSourceProperty, "Items");
        Grid.SetRow(bidList, 1);
        body.Children.Add(bidList);

        root.Children.Add(body);

        // Footer
        var footer = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 8,
        };
        Grid.SetRow(footer, 3);

        var actions = new HorizontalStackLayout { Spacing = 6 };

        var fetchNewButton = new Button
        {
            Text = "Fetch new",
            Style = AppResource("SecondaryButton") as Style,
        };
        fetchNewButton.SetBinding(Button.CommandProperty, "FetchNewCommand");
        actions.Children.Add(fetchNewButton);

        var catalogPageButton = new Button
        {
            Text = "Catalog this page",
            Style = AppResource("SecondaryButton") as Style,
        };
        catalogPageButton.SetBinding(Button.CommandProperty, "AssessPageCommand");
        catalogPageButton.SetBinding(VisualElement.IsEnabledProperty,
            new Binding("CatalogBusy", converter: AppResource("InvertedBoolConverter") as IValueConverter));
        actions.Children.Add(catalogPageButton);

        var runTriageButton = new Button
        {
            Text = "AI triage",
            Style = AppResource("SecondaryButton") as Style,
        };
        runTriageButton.SetBinding(Button.CommandProperty, "RunAiTriageCommand");
        actions.Children.Add(runTriageButton);
        footer.Children.Add(actions);

        var statusLabel = new Label
        {
            Style = AppResource("MutedLabel") as Style,
            FontSize = 12,
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.TailTruncation,
        };
        statusLabel.SetBinding(Label.TextProperty, "StatusMessage");
        Grid.SetColumn(statusLabel, 1);
        footer.Children.Add(statusLabel);

        var paging = new HorizontalStackLayout { Spacing = 6 };
        Grid.SetColumn(paging, 2);

        var prevButton = new Button
        {
            Text = "Prev",
            Style = AppResource("SecondaryButton") as Style,
        };
        prevButton.SetBinding(Button.CommandProperty, "PrevPageCommand");
        prevButton.SetBinding(VisualElement.IsEnabledProperty, "CanPrev");
        paging.Children.Add(prevButton);

        var nextButton = new Button
        {
            Text = "Next",
            Style = AppResource("SecondaryButton") as Style,
        };
        nextButton.SetBinding(Button.CommandProperty, "NextPageCommand");
        nextButton.SetBinding(VisualElement.IsEnabledProperty, "CanNext");
        paging.Children.Add(nextButton);
        footer.Children.Add(paging);

        root.Children.Add(footer);

        Content = root;
    }
}
