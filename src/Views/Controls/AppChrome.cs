/*
 * Builds this control's whole visual tree in code: a menu strip, an explorer pane with filters,
 * search and list, a draggable splitter, a toolbar and workspace, and a three-part status bar. A
 * hidden menu flyout layer sits over them in the same root grid.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Controls.Xaml.Internals;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace ProcurementMaui.Views.Controls;

public partial class AppChrome : ContentView
{
    /// <summary>
    /// Each named field is created before registration and layout. Styles and theme colors are read
    /// from Application.Current's resources, so an application with every used key must exist
    /// first; a missing key makes the dictionary indexer throw.
    /// </summary>
    [MemberNotNull(nameof(ChromeRoot))]
    [MemberNotNull(nameof(ChromeBody))]
    [MemberNotNull(nameof(MenuStripBorder))]
    [MemberNotNull(nameof(MenuHost))]
    [MemberNotNull(nameof(ExplorerHost))]
    [MemberNotNull(nameof(Splitter))]
    [MemberNotNull(nameof(SplitterLine))]
    [MemberNotNull(nameof(ToolbarScroll))]
    [MemberNotNull(nameof(ToolbarHost))]
    [MemberNotNull(nameof(Workspace))]
    [MemberNotNull(nameof(StatusHost))]
    [MemberNotNull(nameof(MenuFlyoutLayer))]
    [MemberNotNull(nameof(MenuFlyoutSkip))]
    [MemberNotNull(nameof(MenuFlyoutPanels))]
    private void InitializeComponent()
    {
        PropertyInfo setterValueProperty = typeof(Setter).GetProperty(nameof(Setter.Value))!;

        static object Resource(string key) => Application.Current!.Resources[key];

        static BindingBase ThemeBinding(object target, object targetProperty, string lightKey, string darkKey)
        {
            var themeBinding = new AppThemeBindingExtension { Light = Resource(lightKey), Dark = Resource(darkKey) };
            var services = new XamlServiceProvider();
            services.Add(typeof(IProvideValueTarget), new ValueTargetProvider(target, targetProperty));
            return ((IMarkupExtension<BindingBase>)themeBinding).ProvideValue(services);
        }

        static void ApplyHairlineColor(BoxView line)
        {
            line.SetBinding(BoxView.ColorProperty, ThemeBinding(line, BoxView.ColorProperty, "AppHairline", "AppHairlineDark"));
        }

        Button CreateFilterButton(string text, string commandPath, string activePath)
        {
            var button = new Button
            {
                Text = text,
                Style = (Style)Resource("GhostButton"),
                FontSize = 11,
                Padding = new Thickness(8, 4),
                Margin = new Thickness(0, 0, 4, 4),
            };
            button.SetBinding(Button.CommandProperty, commandPath);

            var activeTrigger = new DataTrigger(typeof(Button)) { Binding = new Binding(activePath), Value = "True" };
            activeTrigger.Setters.Add(new Setter { Property = Button.FontAttributesProperty, Value = FontAttributes.Bold });
            var accentSetter = new Setter { Property = Button.TextColorProperty };
            accentSetter.Value = ThemeBinding(accentSetter, setterValueProperty, "AppAccent", "AppAccentDark");
            activeTrigger.Setters.Add(accentSetter);
            button.Triggers.Add(activeTrigger);
            return button;
        }

        Label CreateStatusLabel(int column, string textPath, string healthyPath)
        {
            var label = new Label
            {
                Style = (Style)Resource("ChromeStatusLabel"),
                HorizontalOptions = LayoutOptions.Start,
                LineBreakMode = LineBreakMode.TailTruncation,
            };
            Grid.SetColumn(label, column);
            label.SetBinding(Label.TextProperty, textPath);

            var unhealthyTrigger = new DataTrigger(typeof(Label)) { Binding = new Binding(healthyPath), Value = "False" };
            var dangerSetter = new Setter { Property = Label.TextColorProperty };
            dangerSetter.Value = ThemeBinding(dangerSetter, setterValueProperty, "AppDanger", "AppDangerDark");
            unhealthyTrigger.Setters.Add(dangerSetter);
            label.Triggers.Add(unhealthyTrigger);
            return label;
        }

        ChromeRoot = this;
        ChromeBody = new Grid();
        MenuStripBorder = new Border();
        MenuHost = new ContentView();
        ExplorerHost = new Grid();
        Splitter = new Grid();
        SplitterLine = new BoxView();
        ToolbarScroll = new ScrollView();
        ToolbarHost = new HorizontalStackLayout();
        Workspace = new ContentView();
        StatusHost = new Border();
        MenuFlyoutLayer = new Grid();
        MenuFlyoutSkip = new RowDefinition();
        MenuFlyoutPanels = new HorizontalStackLayout();

        var nameScope = NameScope.GetNameScope(this) ?? new NameScope();
        NameScope.SetNameScope(this, nameScope);

        void Register(string name, object element)
        {
            nameScope.RegisterName(name, element);
            if (element is Element { StyleId: null } namedElement)
                namedElement.StyleId = name;
        }

        Register("ChromeRoot", this);
        Register("ChromeBody", ChromeBody);
        Register("MenuStripBorder", MenuStripBorder);
        Register("MenuHost", MenuHost);
        Register("ExplorerHost", ExplorerHost);
        Register("Splitter", Splitter);
        Register("SplitterLine", SplitterLine);
        Register("ToolbarScroll", ToolbarScroll);
        Register("ToolbarHost", ToolbarHost);
        Register("Workspace", Workspace);
        Register("StatusHost", StatusHost);
        Register("MenuFlyoutLayer", MenuFlyoutLayer);
        Register("MenuFlyoutSkip", MenuFlyoutSkip);
        Register("MenuFlyoutPanels", MenuFlyoutPanels);

        var rootGrid = new Grid();

        ChromeBody.RowDefinitions = new RowDefinitionCollection(
            new RowDefinition(GridLength.Auto),
            new RowDefinition(new GridLength(1)),
            new RowDefinition(GridLength.Star),
            new RowDefinition(new GridLength(1)),
            new RowDefinition(GridLength.Auto));

        // Menu strip
        MenuStripBorder.Style = (Style)Resource("ChromeMenuStrip");
        MenuHost.HorizontalOptions = LayoutOptions.Fill;
        MenuHost.VerticalOptions = LayoutOptions.Center;
        MenuStripBorder.Content = MenuHost;
        ChromeBody.Children.Add(MenuStripBorder);

        var menuDivider = new BoxView();
        Grid.SetRow(menuDivider, 1);
        ApplyHairlineColor(menuDivider);
        ChromeBody.Children.Add(menuDivider);

        // Explorer, splitter and workspace
        var paneGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)),
        };
        Grid.SetRow(paneGrid, 2);

        var explorerBorder = new Border { Style = (Style)Resource("ChromeNavPane") };
        explorerBorder.SetBinding(VisualElement.WidthRequestProperty, "NavPaneWidth");
        explorerBorder.SetBinding(VisualElement.IsVisibleProperty, "IsExplorerVisible");

        ExplorerHost.RowDefinitions = new RowDefinitionCollection(
            new RowDefinition(GridLength.Auto),
            new RowDefinition(GridLength.Auto),
            new RowDefinition(GridLength.Auto),
            new RowDefinition(GridLength.Star));
        ExplorerHost.Padding = new Thickness(10, 12, 10, 8);
        ExplorerHost.RowSpacing = 8;

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 8,
        };
        var titleStack = new VerticalStackLayout { Spacing = 1 };
        titleStack.Children.Add(new Label { Text = "Opportunities", FontAttributes = FontAttributes.Bold, FontSize = 14 });
        var filterTitle = new Label { Style = (Style)Resource("MutedLabel"), FontSize = 11 };
        filterTitle.SetBinding(Label.TextProperty, "FilterTitle");
        titleStack.Children.Add(filterTitle);
        header.Children.Add(titleStack);

        var busyIndicator = new ActivityIndicator
        {
            HeightRequest = 18,
            WidthRequest = 18,
            VerticalOptions = LayoutOptions.Center,
        };
        Grid.SetColumn(busyIndicator, 1);
        busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy");
        busyIndicator.SetBinding(VisualElement.IsVisibleProperty, "IsBusy");
        header.Children.Add(busyIndicator);
        ExplorerHost.Children.Add(header);

        var filterStrip = new FlexLayout
        {
            Wrap = FlexWrap.Wrap,
            AlignItems = FlexAlignItems.Center,
            JustifyContent = FlexJustify.Start,
        };
        Grid.SetRow(filterStrip, 1);
        filterStrip.Children.Add(CreateFilterButton("New", "ShowNewCommand", "IsNew"));
        filterStrip.Children.Add(CreateFilterButton("Interested", "ShowInterestedCommand", "IsInterested"));
        filterStrip.Children.Add(CreateFilterButton("All", "ShowAllCommand", "IsAll"));
        filterStrip.Children.Add(CreateFilterButton("Bidding", "ShowBiddingCommand", "IsBidding"));
        filterStrip.Children.Add(CreateFilterButton("Closed", "ShowClosedCommand", "IsClosed"));
        ExplorerHost.Children.Add(filterStrip);

        var searchRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 6,
        };
        Grid.SetRow(searchRow, 2);
        var queryEntry = new Entry { Placeholder = "Search", FontSize = 12 };
        queryEntry.SetBinding(Entry.TextProperty, "Query");
        queryEntry.Completed += OnExplorerSearchCompleted;
        searchRow.Children.Add(queryEntry);
        var goButton = new Button { Text = "Go", Style = (Style)Resource("GhostButton") };
        Grid.SetColumn(goButton, 1);
        goButton.SetBinding(Button.CommandProperty, "SearchCommand");
        searchRow.Children.Add(goButton);
        ExplorerHost.Children.Add(searchRow);

        var explorerList = new CollectionView { SelectionMode = SelectionMode.Single };
        Grid.SetRow(explorerList, 3);
        explorerList.SetBinding(ItemsView.ItemsSourceProperty, "Items");
        explorerList.SetBinding(SelectableItemsView.SelectedItemProperty, "SelectedItem");
        explorerList.SelectionChanged += OnExplorerSelectionChanged;
        explorerList.EmptyView = new Label
        {
            Text = "Nothing in this list",
            Style = (Style)Resource("MutedLabel"),
            Margin = new Thickness(8, 16),
            HorizontalTextAlignment = TextAlignment.Center,
        };
        var itemTemplate = new DataTemplate();
        var itemTemplateLoader = new ExplorerItemTemplate
        {
            root = this,
            parentValues = new object[] { itemTemplate, explorerList, ExplorerHost, explorerBorder, paneGrid, ChromeBody, rootGrid, this },
        };
        itemTemplate.LoadTemplate = itemTemplateLoader.LoadDataTemplate;
        explorerList.ItemTemplate = itemTemplate;
        ExplorerHost.Children.Add(explorerList);

        explorerBorder.Content = ExplorerHost;
        paneGrid.Children.Add(explorerBorder);

        Grid.SetColumn(Splitter, 1);
        Splitter.WidthRequest = 8;
        Splitter.SetBinding(VisualElement.IsVisibleProperty, "IsExplorerVisible");
        Splitter.BackgroundColor = Colors.Transparent;
        SemanticProperties.SetDescription(Splitter, "Resize the opportunity list");
        var splitterHover = new PointerGestureRecognizer();
        splitterHover.PointerEntered += OnSplitterEntered;
        splitterHover.PointerExited += OnSplitterExited;
        Splitter.GestureRecognizers.Add(splitterHover);
        var splitterPan = new PanGestureRecognizer();
        splitterPan.PanUpdated += OnSplitterPan;
        Splitter.GestureRecognizers.Add(splitterPan);

        SplitterLine.WidthRequest = 1;
        SplitterLine.HorizontalOptions = LayoutOptions.Center;
        SplitterLine.InputTransparent = true;
        ApplyHairlineColor(SplitterLine);
        Splitter.Children.Add(SplitterLine);
        paneGrid.Children.Add(Splitter);

        var workspaceColumn = new Grid
        {
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)),
        };
        Grid.SetColumn(workspaceColumn, 2);

        ToolbarScroll.Orientation = ScrollOrientation.Horizontal;
        ToolbarScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Never;
        ToolbarScroll.IsVisible = false;
        ToolbarScroll.HeightRequest = 36;
        ToolbarHost.Spacing = 6;
        ToolbarHost.Padding = new Thickness(8, 4);
        ToolbarHost.VerticalOptions = LayoutOptions.Center;
        ToolbarScroll.Content = ToolbarHost;
        workspaceColumn.Children.Add(ToolbarScroll);

        Grid.SetRow(Workspace, 1);
        workspaceColumn.Children.Add(Workspace);
        paneGrid.Children.Add(workspaceColumn);
        ChromeBody.Children.Add(paneGrid);

        // Status bar
        var statusDivider = new BoxView();
        Grid.SetRow(statusDivider, 3);
        ApplyHairlineColor(statusDivider);
        ChromeBody.Children.Add(statusDivider);

        Grid.SetRow(StatusHost, 4);
        StatusHost.Style = (Style)Resource("ChromeStatusBar");

        var statusGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 12,
            Padding = new Thickness(10, 0),
        };

        statusGrid.Children.Add(CreateStatusLabel(0, "MailText", "MailIsHealthy"));

        var statusDivider1 = new BoxView { WidthRequest = 1 };
        Grid.SetColumn(statusDivider1, 1);
        ApplyHairlineColor(statusDivider1);
        statusGrid.Children.Add(statusDivider1);

        var docsLabel = CreateStatusLabel(2, "DocsText", "DocsIsHealthy");
        var docsDoubleTap = new TapGestureRecognizer { NumberOfTapsRequired = 2 };
        docsDoubleTap.SetBinding(TapGestureRecognizer.CommandProperty, "OpenDocJobCommand");
        docsLabel.GestureRecognizers.Add(docsDoubleTap);
        statusGrid.Children.Add(docsLabel);

        var statusDivider2 = new BoxView { WidthRequest = 1 };
        Grid.SetColumn(statusDivider2, 3);
        ApplyHairlineColor(statusDivider2);
        statusGrid.Children.Add(statusDivider2);

        statusGrid.Children.Add(CreateStatusLabel(4, "SourcesText", "SourcesIsHealthy"));

        StatusHost.Content = statusGrid;
        ChromeBody.Children.Add(StatusHost);
        rootGrid.Children.Add(ChromeBody);

        // Menu flyout overlay
        MenuFlyoutLayer.IsVisible = false;
        MenuFlyoutSkip.Height = new GridLength(40);
        MenuFlyoutLayer.RowDefinitions.Add(MenuFlyoutSkip);
        MenuFlyoutLayer.RowDefinitions.Add(new RowDefinition(GridLength.Star));

        var dismissBackdrop = new BoxView
        {
            Color = Colors.Transparent,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill,
        };
        Grid.SetRow(dismissBackdrop, 1);
        var dismissTap = new TapGestureRecognizer();
        dismissTap.Tapped += OnMenuFlyoutDismissed;
        dismissBackdrop.GestureRecognizers.Add(dismissTap);
        MenuFlyoutLayer.Children.Add(dismissBackdrop);

        Grid.SetRow(MenuFlyoutPanels, 1);
        MenuFlyoutPanels.Spacing = 0;
        MenuFlyoutPanels.HorizontalOptions = LayoutOptions.Start;
        MenuFlyoutPanels.VerticalOptions = LayoutOptions.Start;
        MenuFlyoutLayer.Children.Add(MenuFlyoutPanels);
        rootGrid.Children.Add(MenuFlyoutLayer);

        Content = rootGrid;
    }
}
