using ProcurementMaui.Views;

namespace ProcurementMaui;

/// <summary>
/// Root shell with TabBar navigation: Start, Bids, Help, and lazy Settings.
/// </summary>
public partial class AppShell : Shell
{
    public AppShell()
    {
        InitializeComponent();
        Log.Write(Log.Category.App, "AppShell initialized.");
    }

    protected override void OnNavigating(ShellNavigatingEventArgs args)
    {
        base.OnNavigating(args);
        Log.Write(Log.Category.Navigation, $"Navigating from {args.Current?.Location} to {args.Target?.Location}.");

        // A user-initiated back press from a computer page minimizes to the
        // system tray instead of popping, unless interception is suppressed.
        if (args.Source == ShellNavigationSource.Pop &&
            args.UserInitiated &&
            args.CanCancel &&
            IsComputerLocation(args.Current) &&
            !_suppressBackIntercept)
        {
            // The pop is cancelled before minimizing so the current page stays on the stack.
            args.Cancel();
            MinimizeToTray();
        }
    }

    protected override void OnNavigated(ShellNavigatedEventArgs args)
    {
        base.OnNavigated(args);

        // Logged as a string so the full target route appears in the navigation log.
        var target = args.Target.Location.ToString();
        Log.Write(Log.Category.Navigation, $"Shell navigated to {target}.");
    }
}
