#if WINDOWS
using ProcurementMaui.Platforms.Windows;
#endif
using ProcurementMaui.ViewModels;
using ProcurementMaui.Views;

namespace ProcurementMaui.Services;

/// <summary>
/// Opens the embedded portal browser as its own <see cref="Microsoft.Maui.Controls.Window"/>, the
/// same free-floating shape as <see cref="HelpWindowService"/>. A window owns its own size, so the
/// WebView always has real extent (and you can keep it beside the workspace).
/// </summary>
public sealed class PortalBrowserWindowService(IServiceProvider services)
{
    private readonly IServiceProvider _services = services;
    private Microsoft.Maui.Controls.Window? _window;
    private PortalBrowserViewModel? _vm;
    /// <summary>
    /// True while the browser is shown as a modal page instead of a window; Close then pops the
    /// modal.
    /// </summary>
    private bool _modal;

    /// <summary>
    /// In modal mode the browser counts as open even without a window.
    /// </summary>
    public bool IsOpen => _modal || (_window is not null && Microsoft.Maui.Controls.Application.Current?.Windows.Contains(_window) == true);

    /// <summary>Navigate to a URL and (if needed) open the window. Re-opening while it is already
    /// up just loads the new address in place rather than stacking more browsers.</summary>
    public Task ShowAsync(string url, string? title = null, string? guidance = null, string? message = null, string? opportunityId = null)
    {
        // A second call reloads the existing view model with the new address and context instead
        // of opening another browser.
        if (IsOpen && _vm is not null)
        {
            _vm.Open(url, title, guidance, message, opportunityId);
            return Task.CompletedTask;
        }
        return OpenAsync(url, title, guidance, message, opportunityId);
    }

    public void Close()
    {
        if (_modal)
        {
            // Cleared before popping so IsOpen turns false immediately, without waiting for the
            // pop to finish.
            _modal = false;
            _vm = null;
            _ = Shell.Current?.Navigation.PopModalAsync();
            return;
        }
        if (_window is null || Microsoft.Maui.Controls.Application.Current is null)
            return;
        try
        {
            Microsoft.Maui.Controls.Application.Current.CloseWindow(_window);
        }
        catch
        {
            // Closing may already be in progress (Destroying).
        }
        // Cleared even when CloseWindow threw, so the next ShowAsync opens a new window.
        _window = null;
        _vm = null;
    }

    private async Task OpenAsync(string url, string? title, string? guidance, string? message, string? opportunityId)
    {
        // The view model comes from the service container, unlike help, which creates its own.
        _vm = _services.GetRequiredService<PortalBrowserViewModel>();
        _vm.CloseRequested += Close;
        var page = new PortalBrowserPage(_vm);
        Shell.SetNavBarIsVisible(page, false);
        // Loaded before the window opens so the page starts at the requested address.
        _vm.Open(url, title, guidance, message, opportunityId);
        var owner = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault();
        _window = new Microsoft.Maui.Controls.Window(page)
        {
            Title = "Keryx — notice browser",
            Width = 1120,
            Height = 760
        };
        // Offset 48 px from the owner's top-left; NaN coordinates before layout leave the default
        // position.
        if (owner is not null && double.IsFinite(owner.X))
            _window.X = owner.X + 48;
        if (owner is not null && double.IsFinite(owner.Y))
            _window.Y = owner.Y + 48;
        _window.HandlerChanged += OnHandlerChanged;
        // Covers windows closed by the user or system, so IsOpen and ShowAsync never reuse a dead
        // window.
        _window.Destroying += (_, _) =>
        {
            _window = null;
            _vm = null;
        };
        try
        {
            Microsoft.Maui.Controls.Application.Current?.OpenWindow(_window);
            IPlatformApplication.Current?.Services.GetService<FontScaleService>()?.Watch(_window);
        }
        catch (Exception ex)
        {
            // Opening failed: forget the window and tell the user.
            _window = null;
            _vm = null;
            await Helpers.PageActions.AlertAsync("Could not open browser", ex.Message);
            return;
        }

        await Task.CompletedTask;
    }

    private void OnHandlerChanged(object? sender, EventArgs e)
    {
        if (sender is not Microsoft.Maui.Controls.Window child)
            return;
        // The owner is the first window other than the browser itself.
        var owner = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault(w => w != child);
        // Owned by the main window but not raised to the front, unlike help, which uses the
        // always-on-top attach.
#if WINDOWS
        HelpWindowNative.AttachOwned(child, owner, bringToFront: false);
#endif
    }
}
