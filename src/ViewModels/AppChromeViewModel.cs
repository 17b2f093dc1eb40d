/*
 * Keeps shell-wide state in step with whichever page is shown. SetPage hides the explorer for the
 * connect view model, and a bid workspace page becomes the current Bid, which turns on bid mode
 * and selects its opportunity in the explorer. Navigation locations map to a top-level section
 * name. Explorer width is clamped to 180–640, read from preferences on construction and stored
 * only by PersistExplorerWidth.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ProcurementMaui.Helpers;

namespace ProcurementMaui.ViewModels;

/// <summary>
/// App-level shell state. The opportunity explorer (the left navigation pane)
/// is present on every screen *except* the connect screen. Switching sections
/// swaps the content while the explorer stays.
/// </summary>
public partial class AppChromeViewModel : ObservableObject
{
    public OpportunityExplorerViewModel Explorer { get; }
    public AppMenuViewModel Menu { get; }

    [ObservableProperty] private string _selectedSection = "inbox";
    [ObservableProperty] private bool _isExplorerVisible = true;
    [ObservableProperty] private bool _isBidMode;
    [ObservableProperty] private BidWorkspaceViewModel? _bid;
    [ObservableProperty] private double _explorerWidth = DefaultExplorerWidth;

    public const double DefaultExplorerWidth = 300;
    public const double MinExplorerWidth = 180;
    public const double MaxExplorerWidth = 640;
    private const string ExplorerWidthKey = "explorer_width";

    /// <summary>
    /// Drops to zero when the explorer is hidden, so bound layouts need no separate visibility
    /// check.
    /// </summary>
    public double NavPaneWidth => IsExplorerVisible ? ExplorerWidth : 0;

    public AppChromeViewModel(OpportunityExplorerViewModel explorer, AppMenuViewModel menu)
    {
        Explorer = explorer;
        Menu = menu;
        // A stored width outside the range, such as 900, is clamped to 640 before use.
        ExplorerWidth = ClampExplorerWidth(Preferences.Default.Get(
            ExplorerWidthKey, DefaultExplorerWidth));
    }

    public void SetExplorerWidth(double width) =>
        ExplorerWidth = ClampExplorerWidth(width);

    /// <summary>
    /// SetExplorerWidth changes only the in-memory value; this is the only place the width is
    /// written to preferences.
    /// </summary>
    public void PersistExplorerWidth() =>
        Preferences.Default.Set(ExplorerWidthKey, ExplorerWidth);

    public static double ClampExplorerWidth(double width) =>
        Math.Clamp(width, MinExplorerWidth, MaxExplorerWidth);

    public void SetPage(Page page)
    {
        var connecting = page?.BindingContext is ConnectViewModel;
        IsExplorerVisible = !connecting;
        // Raised directly because assigning the same visibility value again triggers no change
        // callback.
        OnPropertyChanged(nameof(NavPaneWidth));
        if (page?.BindingContext is BidWorkspaceViewModel bid)
        {
            Bid = bid;
            IsBidMode = true;
            bid.ShowSectionStrip = true;
            if (!string.IsNullOrWhiteSpace(bid.OpportunityId))
                Explorer.SelectId(bid.OpportunityId);
        }
        else
        {
            Bid = null;
            IsBidMode = false;
        }
        Menu.RefreshContext();
        // Not awaited, so SetPage returns before the explorer finishes loading.
        _ = Explorer.EnsureLoadedAsync();
    }

    public void SetSectionFromLocation(string location)
    {
        // For "/sources/abc/" this trims to "sources/abc" and takes "sources", which is then
        // mapped to "settings"; a null location yields "".
        var first = (location ?? "")
            .Trim('/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault() ?? "";
        if (first is "sources" or "log" or "buyer-accounts")
            first = "settings";
        else if (first is "connect" or "bid" or "help" or "portal-browser")
            return;
        if (!string.IsNullOrWhiteSpace(first))
            SelectedSection = first;
    }

    [RelayCommand]
    private Task OpenAssistantAsync() => AppAssistant.ShowAsync(Bid);

    [RelayCommand]
    private void SelectBidSection(string? key)
    {
        // Does nothing when no bid workspace is active; otherwise the bid's own CanExecute
        // decides.
        if (string.IsNullOrWhiteSpace(key) || Bid is null) return;
        if (Bid.SelectSectionCommand.CanExecute(key)) Bid.SelectSectionCommand.Execute(key);
    }

    partial void OnIsExplorerVisibleChanged(bool value) => OnPropertyChanged(nameof(NavPaneWidth));
    partial void OnExplorerWidthChanged(double value) => OnPropertyChanged(nameof(NavPaneWidth));
    partial void OnIsBidModeChanged(bool value) => Menu.RefreshContext();
    partial void OnBidChanged(BidWorkspaceViewModel? value) => Menu.RefreshContext();
}
