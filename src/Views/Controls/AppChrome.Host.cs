using Microsoft.Extensions.DependencyInjection;
using ProcurementMaui.Helpers;
using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views.Controls;

/// <summary>
/// The app frame's hosting side: the named parts that InitializeComponent (AppChrome.cs) builds,
/// the page it wraps, the menu strip, and the explorer, splitter and menu-flyout handlers.
/// </summary>
public partial class AppChrome
{
    private AppChrome ChromeRoot;
    private Grid ChromeBody;
    private Border MenuStripBorder;
    private ContentView MenuHost;
    private Grid ExplorerHost;
    private Grid Splitter;
    private BoxView SplitterLine;
    private ScrollView ToolbarScroll;
    private HorizontalStackLayout ToolbarHost;
    private ContentView Workspace;
    private Border StatusHost;
    private Grid MenuFlyoutLayer;
    private RowDefinition MenuFlyoutSkip;
    private HorizontalStackLayout MenuFlyoutPanels;

    private readonly AppChromeViewModel _chrome;
    private readonly AppMobileMenuStrip? _mobileMenu;
    private ContentPage? _page;
    private double _panStartWidth;

    public AppChrome(IServiceProvider services)
    {
        InitializeComponent();
        _chrome = services.GetRequiredService<AppChromeViewModel>();
        // The chrome binds to the shared chrome state (explorer width and visibility); the explorer
        // pane and the status bar each bind to their own view model.
        BindingContext = _chrome;
        ExplorerHost.BindingContext = _chrome.Explorer;
        StatusHost.BindingContext = services.GetRequiredService<AppStatusBarViewModel>();

#if WINDOWS
        // Windows draws the menu as a native MenuBar (AppMenuStripHandler); the revision binding
        // makes the handler rebuild it whenever the menu's context changes.
        var strip = new AppMenuStripView { Menu = _chrome.Menu };
        strip.SetBinding(AppMenuStripView.MenuRevisionProperty,
            new Binding(nameof(AppMenuViewModel.MenuRevision), source: _chrome.Menu));
        MenuHost.Content = strip;
#else
        // Elsewhere the strip is a row of buttons whose menus drop down in the flyout layer.
        _mobileMenu = new AppMobileMenuStrip(_chrome.Menu);
        _mobileMenu.MenuRequested += OnMobileMenuRequested;
        MenuHost.Content = _mobileMenu;
#endif
    }

    /// <summary>
    /// Called on every navigation to the wrapped page, because the chrome state is shared by all
    /// pages and has to follow the one now shown (explorer hidden on Connect, bid mode on a bid).
    /// </summary>
    public void AttachPage(ContentPage page)
    {
        _page = page;
        CloseMenuFlyout();
        _chrome.SetPage(page);
    }

    public void SetWorkspace(View? workspace)
    {
        Workspace.Content = workspace;
    }

    private void OnExplorerSearchCompleted(object? sender, EventArgs e)
    {
        if (_chrome.Explorer.SearchCommand.CanExecute(null))
            _chrome.Explorer.SearchCommand.Execute(null);
    }

    /// <summary>
    /// A row the user picks opens in the bid workspace. Selections the view model makes itself
    /// (SelectId, a reload keeping the selection) already carry SelectedId and open nothing, and
    /// only the chrome of the page on screen acts, since every wrapped page has its own list.
    /// </summary>
    private void OnExplorerSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is not OpportunityRow row) return;
        if (string.Equals(row.Id, _chrome.Explorer.SelectedId, StringComparison.Ordinal)) return;
        if (_page?.Window?.Page is Shell shell && !ReferenceEquals(shell.CurrentPage, _page)) return;
        if (_chrome.Explorer.OpenCommand.CanExecute(row))
            _chrome.Explorer.OpenCommand.Execute(row);
    }

    private void OnSplitterEntered(object? sender, PointerEventArgs e)
    {
        // A wider line shows the splitter can be dragged.
        SplitterLine.WidthRequest = 3;
    }

    private void OnSplitterExited(object? sender, PointerEventArgs e)
    {
        SplitterLine.WidthRequest = 1;
    }

    /// <summary>
    /// The pan reports its offset from where the drag began, so the width is taken from the start
    /// width each time; it is clamped by the view model and saved once the drag ends.
    /// </summary>
    private void OnSplitterPan(object? sender, PanUpdatedEventArgs e)
    {
        switch (e.StatusType)
        {
            case GestureStatus.Started:
                _panStartWidth = _chrome.ExplorerWidth;
                break;
            case GestureStatus.Running:
                _chrome.SetExplorerWidth(_panStartWidth + e.TotalX);
                break;
            case GestureStatus.Completed:
            case GestureStatus.Canceled:
                _chrome.PersistExplorerWidth();
                break;
        }
    }

    private void OnMenuFlyoutDismissed(object? sender, TappedEventArgs e)
    {
        CloseMenuFlyout();
    }

    private void OnMobileMenuRequested(object? sender, (View item, MenuSpec spec) e)
    {
        // Tapping a menu button always shows that menu; the backdrop tap or a command closes it.
        MenuFlyoutPanels.Children.Clear();
        // The first panel drops down under its menu button.
        var at = MobileMenuFlyout.BoundsIn(e.item, this);
        MenuFlyoutPanels.Margin = new Thickness(Math.Max(0, at.X), 0, 0, 0);
        ShowMenuPanel(e.spec.Entries, 0);
        MenuFlyoutLayer.IsVisible = true;
        _mobileMenu?.SetOpenTitle(e.spec.Text);
    }

    /// <summary>
    /// Panel <paramref name="index"/> replaces that panel and every deeper one, so opening a
    /// submenu closes a sibling submenu that was open beside it.
    /// </summary>
    private void ShowMenuPanel(IReadOnlyList<MenuEntrySpec> entries, int index)
    {
        while (MenuFlyoutPanels.Children.Count > index)
            MenuFlyoutPanels.Children.RemoveAt(MenuFlyoutPanels.Children.Count - 1);
        var maxHeight = Height > 0 ? Height - MenuFlyoutSkip.Height.Value - 8 : 480;
        MenuFlyoutPanels.Children.Add(MobileMenuFlyout.CreatePanel(
            entries,
            _chrome.Menu.FontFactor,
            maxHeight,
            item =>
            {
                // The flyout closes before the command runs, so a command that navigates or opens
                // a dialog is not covered by the menu.
                CloseMenuFlyout();
                if (item.Command.CanExecute(null))
                    item.Command.Execute(null);
            },
            sub => ShowMenuPanel(sub.Entries, index + 1)));
    }

    private void CloseMenuFlyout()
    {
        MenuFlyoutLayer.IsVisible = false;
        MenuFlyoutPanels.Children.Clear();
        _mobileMenu?.SetOpenTitle(null);
    }

    /// <summary>
    /// The explorer list's item template: each card is built by LoadDataTemplate in
    /// AppChrome.xaml.cs. The parent values are kept as InitializeComponent hands them over.
    /// </summary>
    private sealed class ExplorerItemTemplate
    {
        public AppChrome root = null!;
        public object[] parentValues = Array.Empty<object>();

        public object LoadDataTemplate() => root.LoadDataTemplate();
    }
}
