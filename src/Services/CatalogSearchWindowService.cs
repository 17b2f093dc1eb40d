using Microsoft.Extensions.DependencyInjection;
using ProcurementMaui.ViewModels;
using ProcurementMaui.Views;

namespace ProcurementMaui.Services;

/// <summary>
/// Always-on-top tool window for the existing-item catalog search, kept beside the proposal
/// so a product can be added without a dialog trip.
/// </summary>
public sealed class CatalogSearchWindowService
{
    private Window? _window;
    private CatalogSearchViewModel? _vm;

    /// <summary>
    /// The window reference can outlive the window, so membership in the application's window list
    /// is checked too.
    /// </summary>
    public bool IsOpen => _window is not null && Application.Current?.Windows.Contains(_window) == true;

    /// <summary>
    /// Open the tool beside the proposal, or — if it's already open — attach it to this proposal
    /// and keep the existing window.
    /// </summary>
    public Task ShowAsync(BidWorkspaceViewModel bid, string? seedQuery = null)
    {
        if (bid is null)
            return Task.CompletedTask;

        // A second open re-targets the existing tool window to the new proposal instead of opening
        // another.
        if (IsOpen && _vm is not null)
        {
            _vm.Attach(bid, seedQuery);
            if (_window is not null) _window.Title = CatalogTitle(bid);
            return Task.CompletedTask;
        }

        return OpenAsync(bid, seedQuery);
    }

    public void Close()
    {
        if (_window is null || Application.Current is null) return;
        // Closing can throw if the window is already going away; the fields are cleared
        // regardless.
        try { Application.Current.CloseWindow(_window); } catch { /* ignore */ }
        _window = null;
        _vm = null;
    }

    private async Task OpenAsync(BidWorkspaceViewModel bid, string? seedQuery)
    {
        _vm = new CatalogSearchViewModel(bid.Api);
        _vm.Attach(bid, seedQuery);
        _vm.CloseRequested += Close;

        var page = new CatalogSearchPage(_vm);
        Shell.SetNavBarIsVisible(page, false);

        var owner = Application.Current?.Windows.FirstOrDefault();
        _window = new Window(page)
        {
            Title = CatalogTitle(bid),
            Width = 480,
            Height = 680
        };
        PlaceBesideOwner(_window, owner);
        // Escape is hooked both on page load and on handler change, since the native window may
        // not exist yet at either point.
        page.Loaded += (_, _) => { if (_window is { } w) AttachEscapeClose(w); };
        _window.HandlerChanged += OnHandlerChanged;
        // If the user closes the window directly, clearing the fields lets the next ShowAsync open
        // a fresh one.
        _window.Destroying += (_, _) => { _window = null; _vm = null; };

        Application.Current?.OpenWindow(_window);

        if (IPlatformApplication.Current is { } app)
            app.Services.GetService<FontScaleService>()?.Watch(_window);
        await Task.CompletedTask;
    }

    private void OnHandlerChanged(object? sender, EventArgs e)
    {
        if (sender is not Window tool) return;
        // The owner is the first window that isn't this tool, so it is never attached to itself.
        var owner = Application.Current?.Windows.FirstOrDefault(w => !ReferenceEquals(w, tool));
#if WINDOWS
        ProcurementMaui.Platforms.Windows.HelpWindowNative.AttachOwnedAlwaysOnTop(tool, owner);
#endif
        AttachEscapeClose(tool);
    }

    private void AttachEscapeClose(Window tool)
    {
        // The native key hook exists only on Windows; elsewhere the Close button closes the tool.
#if WINDOWS
        var native = tool.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
        if (native?.Content is not Microsoft.UI.Xaml.FrameworkElement root) return;
        // The tag marks the root as already hooked, so the two attach paths don't register Escape
        // twice.
        if (root.Tag as string == "catalog-esc") return;
        root.Tag = "catalog-esc";
        root.PreviewKeyDown += OnPreviewKeyDown;
#endif
    }

#if WINDOWS
    private void OnPreviewKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key != Windows.System.VirtualKey.Escape) return;
        e.Handled = true;
        Close();
    }
#endif

    private static void PlaceBesideOwner(Window tool, Window? owner)
    {
        if (owner is null) return;
        // Owner coordinates can be NaN before the owner is placed; the tool then keeps its default
        // position.
        var right = owner.X + 48;
        if (double.IsFinite(right)) tool.X = right;
        if (double.IsFinite(owner.Y)) tool.Y = owner.Y + 72;
    }

    private static string CatalogTitle(BidWorkspaceViewModel bid)
    {
        var title = string.IsNullOrWhiteSpace(bid.Title) ? "proposal" : bid.Title;
        return "Catalog — " + title;
    }
}
