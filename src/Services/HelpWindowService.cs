#if WINDOWS
using ProcurementMaui.Platforms.Windows;
#endif
using ProcurementMaui.ViewModels;
using ProcurementMaui.Views;

namespace ProcurementMaui.Services;

/// <summary>
/// The in-app help lives in its own <see cref="Microsoft.Maui.Controls.Window"/>, resizable and
/// movable like any other window.
/// Singleton: opening again navigates the existing window rather than stacking new ones.
/// </summary>
public sealed class HelpWindowService
{
    private Microsoft.Maui.Controls.Window? _window;
    private HelpViewModel? _vm;
    /// <summary>
    /// Holds the id of the topic shown pinned (contents and about always pin); empty means the
    /// window follows page navigation.
    /// </summary>
    private string _pinnedTopic = "";

    public bool IsOpen => _window is not null && Microsoft.Maui.Controls.Application.Current?.Windows.Contains(_window) == true;

    public Task ShowAsync(string topicId, bool pin = false)
    {
        var topic = HelpCatalog.Get(topicId);
        // The contents and about pages always pin, even when pin is false, so FollowAsync never
        // moves away from them.
        if (pin || topic.Id is "contents" or "about")
            _pinnedTopic = topic.Id;
        else
            _pinnedTopic = "";
        // Reuse the live window by reloading its view model and retitling, so repeated calls never
        // stack windows.
        if (IsOpen && _vm is not null)
        {
            _vm.Load(topic.Id);
            if (_window is not null)
                _window.Title = HelpTitle(topic);
            return Task.CompletedTask;
        }
        return OpenAsync(topic);
    }

    /// <summary>Page-sync hook: follow navigation while the window is open, unless a topic is
    /// pinned.</summary>
    public Task FollowAsync(string topicId)
    {
        if (!IsOpen)
            return Task.CompletedTask;
        if (_pinnedTopic.Length > 0)
            return Task.CompletedTask;
        return ShowAsync(topicId, pin: false);
    }

    public void Close()
    {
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
        // Cleared even when CloseWindow threw, so IsOpen is false afterwards and the next
        // ShowAsync opens a fresh window.
        _window = null;
        _vm = null;
        _pinnedTopic = "";
    }

    private async Task OpenAsync(HelpTopic topic)
    {
        _vm = new HelpViewModel();
        _vm.Load(topic.Id);
        _vm.CloseRequested += Close;
        var page = new HelpPage(_vm);
        Shell.SetNavBarIsVisible(page, false);
        var owner = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault();
        _window = new Microsoft.Maui.Controls.Window(page)
        {
            Title = HelpTitle(topic),
            Width = 480,
            Height = 680
        };
        PlaceBesideOwner(_window, owner);
        // The escape hook needs the native content element, which may only exist once the page has
        // loaded; the Tag check in AttachEscapeClose keeps this and the handler-changed path from
        // subscribing twice.
        page.Loaded += (_, _) =>
        {
            if (_window is not null)
                AttachEscapeClose(_window);
        };
        _window.HandlerChanged += OnHelpHandlerChanged;
        // Covers windows closed by the user or system, so stale references never make IsOpen or
        // ShowAsync reuse a dead window.
        _window.Destroying += (_, _) =>
        {
            _window = null;
            _vm = null;
            _pinnedTopic = "";
        };
        Microsoft.Maui.Controls.Application.Current?.OpenWindow(_window);
        IPlatformApplication.Current?.Services.GetService<FontScaleService>()?.Watch(_window);
        await Task.CompletedTask;
    }

    private void OnHelpHandlerChanged(object? sender, EventArgs e)
    {
        if (sender is not Microsoft.Maui.Controls.Window help)
            return;
        // The owner is the first window other than help itself, since help is already in the
        // Windows list by now.
        var owner = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault(w => w != help);
#if WINDOWS
        HelpWindowNative.AttachOwnedAlwaysOnTop(help, owner);
#endif
        AttachEscapeClose(help);
    }

    private void AttachEscapeClose(Microsoft.Maui.Controls.Window help)
    {
        // The native key hook exists only on Windows; elsewhere the Close button closes help.
#if WINDOWS
        if (help.Handler?.PlatformView is not Microsoft.UI.Xaml.Window nw)
            return;
        if (nw.Content is not Microsoft.UI.Xaml.FrameworkElement fe)
            return;
        // The tag marks an element that already has the key handler; without it every reattach
        // would add one more handler, and Close would run once per handler.
        if (fe.Tag is "help-esc")
            return;
        fe.Tag = "help-esc";
        fe.PreviewKeyDown += OnHelpPreviewKeyDown;
#endif
    }

#if WINDOWS
    private void OnHelpPreviewKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (e.Key != Windows.System.VirtualKey.Escape)
            return;
        // Marked handled so Escape does not also reach controls inside the help page.
        e.Handled = true;
        Close();
    }
#endif

    /// <summary>Right edge of the owner window, y aligned under the top bar; movable afterwards.</summary>
    private static void PlaceBesideOwner(Microsoft.Maui.Controls.Window help, Microsoft.Maui.Controls.Window? owner)
    {
        if (owner is null)
            return;
        // Right edge sits 40 px inside the owner's right edge, clamped to at least 40 px from its
        // left. Example: owner X 100, width 1200, help 480 gives X = 780.
        var x = owner.X + owner.Width - 40;
        // Owner geometry may be NaN before it has been laid out; the window then keeps its default
        // position.
        if (double.IsFinite(x))
            help.X = Math.Max(owner.X + 40, x - help.Width);
        if (double.IsFinite(owner.Y))
            help.Y = owner.Y + 48;
    }

    private static string HelpTitle(HelpTopic topic) => "Keryx help — " + topic.Title;
}
