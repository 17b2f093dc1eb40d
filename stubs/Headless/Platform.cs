// Stand-in for the platform host: no MAUI renderer runs on Linux, so this console program plays
// the platform's part. This file does what a platform head does at start and while running:
// application and window handlers, one MauiContext per window, window creation through the
// application (also for the tool windows the app opens with Application.OpenWindow), realising
// the page the shell shows, and answering alerts, action sheets and prompts from standard input.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Hosting;

namespace ProcurementMaui.Headless;

sealed class HeadlessPlatform(MainLoop loop, Dialogs dialogs) : IPlatformApplication
{
    IMauiContext? _appContext;
    readonly HashSet<BindableObject> _watched = new(ReferenceEqualityComparer.Instance);

    public IServiceProvider Services { get; private set; } = null!;
    public IApplication Application { get; private set; } = null!;
    public MainLoop Loop => loop;

    /// <summary>Set by Application.Quit(); the host then ends as when the last window closes.</summary>
    public bool ExitRequested { get; set; }

    /// <summary>The open windows, in the application's order (the main window first).</summary>
    public IReadOnlyList<Window> Windows => ((Application)Application).Windows;

    public int IndexOf(Window window) => Windows.ToList().IndexOf(window);

    /// <summary>As MauiWinUIApplication.OnLaunched: root and application contexts, the
    /// application's handler, then the first window.</summary>
    public void Launch(Func<MauiApp> createMauiApp)
    {
        IPlatformApplication.Current = this;
        var mauiApp = createMauiApp();
        _appContext = new MauiContext(new HostServices(mauiApp.Services, dialogs));
        Services = _appContext.Services;
        Application = Services.GetRequiredService<IApplication>();
        ((Element)Application).DescendantAdded += (_, e) => OnShown(e.Element);
        var handler = new HeadlessApplicationHandler(this);
        handler.SetMauiContext(_appContext);
        Application.Handler = handler;
        OpenWindow(null);
    }

    /// <summary>
    /// As the platform's CreatePlatformWindow: a window scope and context, the app's
    /// CreateWindow (which hands back the window requested with OpenWindow, by the id in the
    /// state), a handler for it, then Created and Activated.
    /// </summary>
    public Window OpenWindow(IPersistedState? state)
    {
        var scope = _appContext!.Services.CreateScope();
        var context = new MauiContext(new HostServices(scope.ServiceProvider, dialogs));
        foreach (var service in context.Services.GetServices<IMauiInitializeScopedService>())
            service.Initialize(context.Services);
        var activation = state is null ? new ActivationState(context) : new ActivationState(context, state);
        var window = (Window)Application.CreateWindow(activation);
        window.Destroying += (_, _) => scope.Dispose();
        var handler = new HeadlessWindowHandler();
        handler.SetMauiContext(context);
        ((IWindow)window).Handler = handler;
        Realise(window);
        window.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Window.Page)) Realise(window); };
        window.ModalPushed += (_, e) => EnsureHandler(e.Modal, window);
        ((IWindow)window).Created();
        // The new window takes the focus, as a newly shown desktop window does.
        Activate(window);
        if (Windows.Count > 1) Console.WriteLine($"[host] window {IndexOf(window)} opened: {window.Title}");
        return window;
    }

    /// <summary>What the platform does when a window is closed (by the app or its close button).</summary>
    public void CloseWindow(Window window)
    {
        if (!Windows.Contains(window)) return;
        var w = (IWindow)window;
        if (window.IsActivated) w.Deactivated();
        w.Destroying();
        if (Windows.Count > 0) Console.WriteLine($"[host] window closed: {window.Title}");
    }

    /// <summary>Focus moves to the window the commands now act on.</summary>
    public void Activate(Window window)
    {
        foreach (var other in Windows.Where(w => w != window && w.IsActivated).ToList()) ((IWindow)other).Deactivated();
        if (!window.IsActivated) ((IWindow)window).Activated();
    }

    /// <summary>
    /// Gives the window's page (and the page its shell shows) a handler, as the platform's
    /// renderer does when it puts them on screen: that makes them "platform enabled", so alerts
    /// go out at once, and lets DI-built shell pages find the window's services. The shell's
    /// current content is realised here (ShellContent's template run) whenever it changes.
    /// </summary>
    public void Realise(Window window)
    {
        if (window.Page is not { } page) return;
        EnsureHandler(page, window);
        if (page is Shell shell) RealiseShell(shell, window);
        foreach (var modal in window.Navigation.ModalStack) EnsureHandler(modal, window);
    }

    void RealiseShell(Shell shell, Window window)
    {
        if (_watched.Add(shell))
        {
            shell.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(Shell.CurrentItem)) RealiseShell(shell, window); };
            shell.DescendantAdded += (_, _) => WatchShellItems(shell, window);
            WatchShellItems(shell, window);
        }
        var section = shell.CurrentItem?.CurrentItem;
        if (section?.CurrentItem is IShellContentController content && content.Page is null)
        {
            try { content.GetOrCreateContent(); }
            catch (Exception ex) { MainLoop.Report(ex); }
        }
        if (shell.CurrentPage is { } current) EnsureHandler(current, window);
    }

    void WatchShellItems(Shell shell, Window window)
    {
        foreach (var item in shell.Items)
        {
            if (_watched.Add(item))
                item.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ShellItem.CurrentItem)) RealiseShell(shell, window); };
            foreach (var section in item.Items)
            {
                if (!_watched.Add(section)) continue;
                section.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ShellSection.CurrentItem)) RealiseShell(shell, window); };
                // Pushed pages and realised content: the page the section shows gets its handler.
                ((IShellSectionController)section).AddDisplayedPageObserver(this, p => { if (p is not null) EnsureHandler(p, window); });
            }
        }
    }

    readonly System.Runtime.CompilerServices.ConditionalWeakTable<ScrollView, object> _scrollers = new();

    /// <summary>
    /// Every element that joins the app's tree. A ScrollView's ScrollToAsync only completes
    /// when the platform reports the scroll done; the host "scrolls" at once and says so, so the
    /// awaiting code goes on as it would on screen.
    /// </summary>
    void OnShown(Element element)
    {
        if (element is not ScrollView scroll || _scrollers.TryGetValue(scroll, out _)) return;
        _scrollers.Add(scroll, new object());
        scroll.ScrollToRequested += (_, e) => loop.Post(() =>
        {
            if (e.Mode == ScrollToMode.Position) scroll.SetScrolledPosition(e.ScrollX, e.ScrollY);
            scroll.SendScrollFinished();
        });
    }

    static void EnsureHandler(Page page, Window window)
    {
        if (page.Handler is not null) return;
        var handler = new HeadlessPageHandler();
        handler.SetMauiContext(window.Handler!.MauiContext!);
        page.Handler = handler;
    }

    /// <summary>The page a person would see in the window: the top modal page, else the shell's
    /// current page (pushed pages included) or the window's page.</summary>
    public static Page? VisiblePage(Window window)
    {
        if (window.Navigation.ModalStack.LastOrDefault() is { } modal) return Innermost(modal);
        return window.Page is null ? null : Innermost(window.Page);
    }

    static Page Innermost(Page page) => page is Shell shell ? shell.CurrentPage ?? shell : page;
}

/// <summary>The application's handler: OpenWindow/CloseWindow requests, as the platform's
/// ApplicationHandler maps them, go to the host.</summary>
sealed class HeadlessApplicationHandler(HeadlessPlatform host) : ApplicationHandler(
    new PropertyMapper<IApplication, ApplicationHandler>(),
    new CommandMapper<IApplication, ApplicationHandler>
    {
        [nameof(IApplication.OpenWindow)] = (h, _, args) =>
        {
            if (args is OpenWindowRequest request) ((HeadlessApplicationHandler)h).Host.OpenWindow(request.State);
        },
        [nameof(IApplication.CloseWindow)] = (h, _, args) =>
        {
            if (args is Window window) ((HeadlessApplicationHandler)h).Host.CloseWindow(window);
        },
        // Application.Quit(): the command loop ends after the current command.
        ["Terminate"] = (h, _, _) => ((HeadlessApplicationHandler)h).Host.ExitRequested = true,
    })
{
    public HeadlessPlatform Host => host;
    protected override object CreatePlatformElement() => host;
}

/// <summary>A window with no native window behind it; it carries the window's MauiContext.</summary>
sealed class HeadlessWindowHandler() : WindowHandler(new PropertyMapper<IWindow, WindowHandler>(), new CommandMapper<IWindow, WindowHandler>())
{
    protected override object CreatePlatformElement() => new();
}

/// <summary>A page on screen, with nothing native behind it.</summary>
sealed class HeadlessPageHandler() : ViewHandler<IView, object>(new PropertyMapper<IView, HeadlessPageHandler>(), new CommandMapper<IView, HeadlessPageHandler>())
{
    protected override object CreatePlatformView() => new();
}

/// <summary>
/// The window's services plus the three dialog delegates that MAUI 10's AlertManager looks up
/// by key ("Microsoft.Maui.Controls.DisplayAlert" / "...DisplayActionSheet" / "...DisplayPrompt")
/// when a window's page gets its handler: the supported way for a platform backend to answer
/// Page.DisplayAlertAsync, DisplayActionSheetAsync and DisplayPromptAsync.
/// </summary>
sealed class HostServices(IServiceProvider inner, Dialogs dialogs) : IServiceProvider, IKeyedServiceProvider
{
    public object? GetService(Type serviceType) => inner.GetService(serviceType);

    public object? GetKeyedService(Type serviceType, object? serviceKey)
        => dialogs.ForKey(serviceType, serviceKey) ?? (inner as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey);

    public object GetRequiredKeyedService(Type serviceType, object? serviceKey)
        => GetKeyedService(serviceType, serviceKey)
           ?? throw new InvalidOperationException($"No keyed service {serviceType} for {serviceKey}");
}

/// <summary>Alerts, action sheets and prompts: printed, and answered by the next input line.</summary>
sealed class Dialogs(InputLines input)
{
    public object? ForKey(Type type, object? key) => key switch
    {
        "Microsoft.Maui.Controls.DisplayAlert" when type == typeof(Func<Page, AlertArguments, Task<bool>>)
            => (Func<Page, AlertArguments, Task<bool>>)((_, a) => Task.FromResult(Alert(a))),
        "Microsoft.Maui.Controls.DisplayActionSheet" when type == typeof(Func<Page, ActionSheetArguments, Task<string>>)
            => (Func<Page, ActionSheetArguments, Task<string>>)((_, a) => Task.FromResult(ActionSheet(a))),
        "Microsoft.Maui.Controls.DisplayPrompt" when type == typeof(Func<Page, PromptArguments, Task<string>>)
            => (Func<Page, PromptArguments, Task<string>>)((_, a) => Task.FromResult(Prompt(a))),
        _ => null,
    };

    static void Print(string kind, string? title, string? message, IEnumerable<string?> buttons)
    {
        Console.WriteLine($"[{kind}] {title}");
        if (!string.IsNullOrEmpty(message))
            foreach (var line in message.Split('\n')) Console.WriteLine("  " + line.TrimEnd('\r'));
        Console.WriteLine("  " + string.Join("  ", buttons.Where(b => !string.IsNullOrEmpty(b)).Select(b => $"[{b}]")));
    }

    static bool Same(string? a, string? b) => a is not null && b is not null
        && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>True for the accept button's text; the cancel button's text (or anything else,
    /// or the end of input) is Cancel.</summary>
    bool Alert(AlertArguments a)
    {
        Print("alert", a.Title, a.Message, [a.Accept, a.Cancel]);
        var answer = input.Answer();
        if (a.Accept is not null && Same(answer, a.Accept)) return true;
        if (answer is not null && !Same(answer, a.Cancel))
            Console.WriteLine($"[alert] '{answer}' is no button here; taken as [{a.Cancel}]");
        return false;
    }

    /// <summary>The chosen button's text (exact, else the one button containing the answer);
    /// anything else is the cancel button.</summary>
    string ActionSheet(ActionSheetArguments a)
    {
        var buttons = new List<string?> { a.Destruction };
        buttons.AddRange(a.Buttons ?? []);
        buttons.Add(a.Cancel);
        Print("action sheet", a.Title, null, buttons);
        var answer = input.Answer();
        var choices = buttons.Where(b => !string.IsNullOrEmpty(b)).Cast<string>().ToList();
        var chosen = choices.FirstOrDefault(b => Same(b, answer));
        if (chosen is null && !string.IsNullOrWhiteSpace(answer))
        {
            var partial = choices.Where(b => b.Contains(answer.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            if (partial.Count == 1) chosen = partial[0];
        }
        if (chosen is null && answer is not null && !Same(answer, a.Cancel))
            Console.WriteLine($"[action sheet] '{answer}' is no button here; taken as [{a.Cancel}]");
        return chosen ?? a.Cancel;
    }

    /// <summary>The line is the text typed and accepted; a line equal to the cancel button's
    /// text (or the end of input) cancels (null).</summary>
    string Prompt(PromptArguments a)
    {
        var head = a.Message;
        if (!string.IsNullOrEmpty(a.Placeholder)) head += $"{Environment.NewLine}({a.Placeholder})";
        if (!string.IsNullOrEmpty(a.InitialValue)) head += $"{Environment.NewLine}= {a.InitialValue}";
        Print("prompt", a.Title, head, [a.Accept, a.Cancel]);
        var answer = input.Answer();
        if (answer is null || Same(answer, a.Cancel)) return null!;
        return a.MaxLength > 0 && answer.Length > a.MaxLength ? answer[..a.MaxLength] : answer;
    }
}
