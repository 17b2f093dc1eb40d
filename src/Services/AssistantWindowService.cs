using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
#if WINDOWS
using ProcurementMaui.Platforms.Windows;
#endif
using ProcurementMaui.ViewModels;
using ProcurementMaui.Views;

namespace ProcurementMaui.Services;

/// <summary>
/// Single enforced path for the Selvizo Assistant tool window.
///
/// Every operation that needs the Assistant goes through this service.
///
///   1. Exactly ONE assistant window ever exists. We track the open instance
///      and merely re-point its shared <see cref="AssistantViewModel"/> at the
///      new bid when it is already open, so chat history persists; we never
///      spawn a second window.
///
///   2. The tool is a LIGHTWEIGHT floating window, not a tab. We build a
///      second <see cref="Window"/> via MAUI's own window mechanism, owned by
///      the main window (<see cref="HelpWindowNative.AttachOwnedAlwaysOnTop"/>)
///      so it floats above the app.
/// </summary>
public sealed class AssistantWindowService
{
    private const string EscTag = "assistant-esc";

    private Window? _window;
    private AssistantViewModel? _vm;

    public bool IsOpen => _window is not null && Application.Current?.Windows.Contains(_window) == true;

    /// <summary>
    /// Show the Assistant scoped to <paramref name="bid"/>. If it is already
    /// open this just follows the new bid in place (preserving the thread);
    /// otherwise opens the single tool window.
    /// </summary>
    public Task ShowAsync(BidWorkspaceViewModel? bid)
    {
        if (bid is null) return Task.CompletedTask;

        if (IsOpen && _vm is not null)
        {
            _vm.Attach(bid);
            if (_window is not null) _window.Title = AssistantTitle(bid);
            return Task.CompletedTask;
        }

        return OpenAsync(bid);
    }

    /// <summary>
    /// Re-points the open Assistant at <paramref name="bid"/>.
    /// No-op when the window is closed, so it never pops the tool open on its own.
    /// </summary>
    public void Follow(BidWorkspaceViewModel? bid)
    {
        if (!IsOpen || _vm is null) return;
        _vm.Attach(bid);
        if (_window is not null && bid is not null) _window.Title = AssistantTitle(bid);
    }

    public void Close()
    {
        if (_window is null || Application.Current is null) return;
        try { Application.Current.CloseWindow(_window); } catch { /* already gone */ }
        _window = null;
        _vm = null;
    }

    private async Task OpenAsync(BidWorkspaceViewModel bid)
    {
        _vm = new AssistantViewModel();
        _vm.Attach(bid);
        _vm.CloseRequested += Close;

        var page = new AssistantPage(_vm);
        Shell.SetNavBarIsVisible(page, false);

        var owner = Application.Current?.Windows.FirstOrDefault();

        _window = new Window(page)
        {
            Title = AssistantTitle(bid),
            Width = 440,
            Height = 620,
        };

        PlaceBesideOwner(_window, owner);

        // Esc-to-close fallback for when the panel doesn't have input focus.
        page.Loaded += (_, _) =>
        {
            if (_window is { } w) AttachEscapeClose(w);
        };

        _window.HandlerChanged += OnHandlerChanged;
        _window.Destroying += (_, _) =>
        {
            _window = null;
            _vm = null;
        };

        Application.Current?.OpenWindow(_window);

        if (IPlatformApplication.Current?.Services.GetService<FontScaleService>() is { } scale)
            scale.Watch(_window);

        await Task.CompletedTask;
    }

    /// <summary>
    /// MAUI has just created the native window for the new tool window — link
    /// it to the main window so it can't slip behind the app, then let Esc
    /// (regardless of which control has focus) close it.
    /// </summary>
    private void OnHandlerChanged(object? sender, EventArgs e)
    {
        if (sender is not Window tool) return;

        var owner = Application.Current?.Windows.FirstOrDefault(w => !ReferenceEquals(w, tool));
#if WINDOWS
        HelpWindowNative.AttachOwnedAlwaysOnTop(tool, owner);
#endif
        AttachEscapeClose(tool);
    }

    /// <summary>
    /// Close the tool on Esc via a PreviewKeyDown on the native content root.
    /// The root is tagged so the handler is attached only once.
    /// </summary>
    private void AttachEscapeClose(Window tool)
    {
        // The native key hook exists only on Windows; elsewhere the Close button closes the tool.
#if WINDOWS
        if (tool.Handler?.PlatformView is not Microsoft.UI.Xaml.Window nativeWindow) return;
        if (nativeWindow.Content is not Microsoft.UI.Xaml.FrameworkElement content) return;
        if (content.Tag as string == EscTag) return;

        content.Tag = EscTag;
        content.PreviewKeyDown += OnPreviewKeyDown;
#endif
    }

#if WINDOWS
    private void OnPreviewKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key != global::Windows.System.VirtualKey.Escape) return;
        e.Handled = true;
        Close();
    }
#endif

    /// <summary>
    /// Float the tool beside the main window (right edge, slightly below top)
    /// instead of a default center spawn that leaves it covering the app.
    /// </summary>
    private static void PlaceBesideOwner(Window tool, Window? owner)
    {
        if (owner is null) return;

        var right = owner.X + owner.Width - 40;
        if (double.IsFinite(right))
            tool.X = Math.Max(owner.X + 40, right - tool.Width);

        if (double.IsFinite(owner.Y))
            tool.Y = owner.Y + 80;
    }

    private static string AssistantTitle(BidWorkspaceViewModel bid)
    {
        var proposal = string.IsNullOrWhiteSpace(bid.Title) ? "proposal" : bid.Title;
        return $"Selvizo — {proposal}";
    }
}
