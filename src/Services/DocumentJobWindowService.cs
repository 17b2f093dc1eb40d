using Microsoft.Extensions.DependencyInjection;
using ProcurementMaui.ViewModels;
using ProcurementMaui.Views;

namespace ProcurementMaui.Services;

/// <summary>
/// Resizable native window host for the document-download monitor.
/// </summary>
public sealed class DocumentJobWindowService
{
    private readonly IServiceProvider _services;
    private Window? _window;
    private DocumentJobViewModel? _vm;
    private bool _modal;

    public DocumentJobWindowService(IServiceProvider services)
    {
        _services = services;
    }

    /// <summary>
    /// In modal mode no window is tracked, so the flag alone reports the monitor as open.
    /// </summary>
    public bool IsOpen => _modal || (_window is not null && Application.Current?.Windows.Contains(_window) == true);

    public Task ShowAsync()
    {
        if (IsOpen && _vm is not null)
        {
            // Showing again while open only refreshes the existing monitor; the refresh is not
            // awaited.
            _ = _vm.RefreshCommand.ExecuteAsync(null);
            return Task.CompletedTask;
        }
        return OpenAsync();
    }

    public void Close()
    {
        // The view model is stopped before the window goes so its work ends even if closing
        // throws.
        _vm?.Stop();
        if (_modal)
        {
            _modal = false;
            _vm = null;
            // The modal pop is not awaited, so Close returns before the page is gone.
            Shell.Current?.Navigation.PopModalAsync();
            return;
        }
        if (_window is null || Application.Current is null) return;
        try { Application.Current.CloseWindow(_window); } catch { /* ignore */ }
        _window = null;
        _vm = null;
    }

    private async Task OpenAsync()
    {
        _vm = _services.GetRequiredService<DocumentJobViewModel>();
        _vm.CloseRequested += Close;
        var page = new DocumentJobPage(_vm);
        Shell.SetNavBarIsVisible(page, false);

        var owner = Application.Current?.Windows.FirstOrDefault();
        _window = new Window(page)
        {
            Title = "Keryx — document downloads",
            Width = 980,
            Height = 700
        };
        PlaceOverOwner(_window, owner);
        page.Loaded += (_, _) => { if (_window is not null) AttachEscapeClose(_window); };
        _window.HandlerChanged += OnHandlerChanged;
        // The view model is also stopped here because the user may close the window without going
        // through Close.
        _window.Destroying += (_, _) =>
        {
            _vm?.Stop();
            _window = null;
            _vm = null;
        };

        Application.Current?.OpenWindow(_window);

        if (IPlatformApplication.Current is { } app)
            app.Services.GetService<FontScaleService>()?.Watch(_window);

        // Start runs after the window opens and font scaling is attached.
        _vm.Start();
        await Task.CompletedTask;
    }

    private void OnHandlerChanged(object? sender, EventArgs e)
    {
        if (sender is not Window dialog) return;
        var owner = Application.Current?.Windows.FirstOrDefault(w => !ReferenceEquals(w, dialog));
#if WINDOWS
        ProcurementMaui.Platforms.Windows.HelpWindowNative.AttachOwned(dialog, owner, false);
#endif
        AttachEscapeClose(dialog);
    }

    private void AttachEscapeClose(Window dialog)
    {
        // The native key hook exists only on Windows; elsewhere the Close button closes the monitor.
#if WINDOWS
        var native = dialog.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
        if (native?.Content is not Microsoft.UI.Xaml.FrameworkElement root) return;
        // The tag guards against adding the Escape handler twice from the load and handler-change
        // paths.
        if (root.Tag as string == "docs-esc") return;
        root.Tag = "docs-esc";
        root.PreviewKeyDown += OnDocsPreviewKeyDown;
#endif
    }

#if WINDOWS
    private void OnDocsPreviewKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key != Windows.System.VirtualKey.Escape) return;
        e.Handled = true;
        Close();
    }
#endif

    private static void PlaceOverOwner(Window dialog, Window? owner)
    {
        if (owner is null) return;
        // NaN or infinite owner coordinates leave the dialog at its default position on that axis.
        if (double.IsFinite(owner.X)) dialog.X = owner.X + 72;
        if (double.IsFinite(owner.Y)) dialog.Y = owner.Y + 72;
    }
}
