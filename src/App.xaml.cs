using Microsoft.Extensions.DependencyInjection;
#if WINDOWS
using Microsoft.UI;
using Microsoft.UI.Windowing;
#endif
using ProcurementMaui.Converters;
using ProcurementMaui.Helpers;
using ProcurementMaui.Services;
using ProcurementMaui.ViewModels;
using ProcurementMaui.Views;
#if WINDOWS
using WinRT.Interop;
#endif

namespace ProcurementMaui;

public partial class App : Application
{
    readonly IServiceProvider _services;
    static bool _winUiHooked;

    public App(ThemeService theme, FontScaleService fonts, IServiceProvider services)
    {
        InitializeComponent();
        _services = services;
        AppDomain.CurrentDomain.UnhandledException += (_, e) => LogStartup("UnhandledException", e.ExceptionObject?.ToString());
        // SetObserved stops the unobserved exception from being escalated after it is logged.
        TaskScheduler.UnobservedTaskException += (_, e) => { LogStartup("UnobservedTaskException", e.Exception.ToString()); e.SetObserved(); };
        // A failed theme or font setup is logged, and startup goes on with the defaults.
        try { theme.Initialize(); } catch (Exception ex) { LogStartup("ThemeInitialize", ex.ToString()); }
        try { fonts.Initialize(); } catch (Exception ex) { LogStartup("FontScaleInitialize", ex.ToString()); }
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        try
        {
            var window = new Window(_services.GetRequiredService<AppShell>())
            {
                Title = AppIdentity.WindowTitle
            };
            window.Created += OnWindowCreated;
            window.HandlerChanged += OnWindowHandlerChanged;
            window.Destroying += (_, _) =>
            {
                try { _services.GetService<AppUpdateService>()?.RememberCurrentRoute(); } catch { }
            };
            try { _services.GetRequiredService<FontScaleService>().Watch(window); }
            catch (Exception ex) { LogStartup("WatchFontScale", ex.ToString()); }
            try { _services.GetRequiredService<AppUpdateService>().StartListening(); }
            catch (Exception ex) { LogStartup("StartUpdateListen", ex.ToString()); }
            HookWinUiExceptions();
            return window;
        }
        catch (Exception ex)
        {
            LogStartup("CreateWindow", ex.ToString());
            throw;
        }
    }

    void OnWindowCreated(object? sender, EventArgs e)
    {
        if (sender is Window window) ConfigureNativeWindow(window);
    }

    void OnWindowHandlerChanged(object? sender, EventArgs e)
    {
        if (sender is Window window) ConfigureNativeWindow(window);
    }

    void ConfigureNativeWindow(Window window)
    {
#if WINDOWS
        try
        {
            if (window.Handler?.PlatformView is not Microsoft.UI.Xaml.Window native)
                return;

            var hwnd = WindowNative.GetWindowHandle(native);
            var windowId = Win32Interop.GetWindowIdFromWindow(hwnd);
            var appWindow = AppWindow.GetFromWindowId(windowId);
            appWindow.Title = window.Title ?? AppIdentity.WindowTitle;

            // The tag marks content that already has the key handler. Created and HandlerChanged
            // can both run for one window, and without the mark each would attach another handler.
            // Any other tag value on the content is overwritten.
            if (native.Content is Microsoft.UI.Xaml.FrameworkElement content && content.Tag as string != "f1")
            {
                content.Tag = "f1";
                content.PreviewKeyDown += OnPreviewKeyDown;
            }

            // Helper pages keep their own size and are never maximized. The key hook above is
            // attached before this return, so Escape, F1 and F2 still work in them.
            if (window.Page is HelpPage or AssistantPage or DocumentJobPage or PortalBrowserPage)
                return;

            if (appWindow.Presenter is OverlappedPresenter presenter)
                presenter.Maximize();
        }
        catch (Exception ex)
        {
            LogStartup("ConfigureNativeWindow", ex.ToString());
        }
#endif
    }

    static void HookWinUiExceptions()
    {
#if WINDOWS
        // The static flag means the WinUI handler is attached once, however many windows are
        // created. It is set only after Application.Current exists, so a call made before that is
        // retried on the next window.
        if (_winUiHooked) return;
        var app = Microsoft.UI.Xaml.Application.Current;
        if (app is null) return;
        _winUiHooked = true;
        app.UnhandledException += (_, e) =>
        {
            LogStartup("WinUIUnhandled", e.Exception?.ToString() ?? e.Message);
            // Marking the error handled logs it and keeps the process running instead of ending
            // it.
            e.Handled = true;
        };
#endif
    }

#if WINDOWS
    void OnPreviewKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        // Escape closes only the first open helper, in this order: help, assistant, document job,
        // portal browser. If none is open, the key is left unhandled.
        if (e.Key == Windows.System.VirtualKey.Escape)
        {
            var help = _services.GetService<HelpWindowService>();
            if (help?.IsOpen == true)
            {
                e.Handled = true;
                help.Close();
                return;
            }
            var assistant = _services.GetService<AssistantWindowService>();
            if (assistant?.IsOpen == true)
            {
                e.Handled = true;
                assistant.Close();
                return;
            }
            var docJob = _services.GetService<DocumentJobWindowService>();
            if (docJob?.IsOpen == true)
            {
                e.Handled = true;
                docJob.Close();
                return;
            }
            var portalBrowser = _services.GetService<PortalBrowserWindowService>();
            if (portalBrowser?.IsOpen == true)
            {
                e.Handled = true;
                portalBrowser.Close();
                return;
            }
        }

        if (e.Key == Windows.System.VirtualKey.F2)
        {
            e.Handled = true;
            _services.GetService<AppMenuViewModel>()?.ShowAssistantAsync();
            return;
        }

        if (e.Key != Windows.System.VirtualKey.F1) return;
        e.Handled = true;
        var menu = _services.GetService<AppMenuViewModel>();
        if (menu is null) return;
        _ = menu.ShowContextHelpAsync();
    }
#endif

    static void LogStartup(string kind, string? detail)
    {
        // Errors are swallowed because this runs inside exception handlers, where a logging
        // failure must not throw.
        try
        {
            var path = Path.Combine(FileSystem.AppDataDirectory, "startup-errors.log");
            File.AppendAllText(path, $"[{DateTime.Now:O}] {kind}{Environment.NewLine}{detail}{Environment.NewLine}{Environment.NewLine}");
        }
        catch { }
    }
}
