// Stand-in for the platform host: no MAUI renderer runs on Linux, so this console program plays
// the platform's part (see the README's Start section). It
// installs the Essentials, the dispatcher and the dialog answers, starts the app as the Windows
// head does (MauiProgram.CreateMauiApp, the App's window with its AppShell), and then stands in
// for the screen, mouse and keyboard: commands are read from standard input, one a line.
using Microsoft.Maui.Dispatching;

namespace ProcurementMaui.Headless;

static class Program
{
    const string Usage =
        "commands: show | go ROUTE | tap TEXT [N] | type FIELD TEXT | pick FIELD ITEM | check FIELD on|off | " +
        "menu Menu > Item | windows | window N | quit";

    static int Main(string[] args)
    {
        // How long a command may keep the app busy before the next line is read.
        var maxWait = TimeSpan.FromSeconds(20);
        // How long the app must stay quiet to count as idle (e.g. for Task.Delay debounces).
        var quiet = TimeSpan.FromMilliseconds(500);
        if (args is not ["--data", var data])
        {
            Console.Error.WriteLine("usage: Headless --data DIR");
            return 2;
        }
        var dataDir = Path.GetFullPath(data);
        Directory.CreateDirectory(dataDir);

        // The main thread becomes the UI thread: its loop, dispatcher and SynchronizationContext.
        var loop = new MainLoop();
        SynchronizationContext.SetSynchronizationContext(new MainLoopSynchronizationContext(loop));
        DispatcherProvider.SetCurrent(new HeadlessDispatcherProvider(loop));
        loop.WatchHttp();
        var input = new InputLines(loop) { Echo = Console.IsInputRedirected };
        Essentials.Install(dataDir, typeof(MauiProgram).Assembly, loop, input);

        var host = new HeadlessPlatform(loop, new Dialogs(input));
        var start = loop.Outstanding();
        try
        {
            host.Launch(MauiProgram.CreateMauiApp);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[host] the app failed to start: " + ex);
            return 1;
        }
        loop.Settle(start, quiet, maxWait);
        Console.WriteLine($"[host] {AppInfo.Current.Name} {AppInfo.Current.VersionString} running headless; data in {dataDir}");

        var commands = new Commands(host, quiet, maxWait);
        while (input.NextCommand() is { } line)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            if (input.Echo) Console.WriteLine("> " + line);
            var before = loop.Outstanding();
            bool goOn;
            try { goOn = commands.Run(line.Trim()); }
            catch (Exception ex) { MainLoop.Report(ex); goOn = true; }
            if (!goOn) break;
            loop.Settle(before, quiet, maxWait);
            // As on the desktop, the app ends when it quits or its last window is closed.
            if (host.ExitRequested || host.Windows.Count == 0)
            {
                Console.WriteLine(host.ExitRequested ? "[host] the app quit" : "[host] the last window was closed");
                break;
            }
        }
        commands.Quit();
        Console.Out.Flush();
        // Exit even if the app left a foreground thread or timer running, as closing its last window would.
        Environment.Exit(0);
        return 0;
    }

    /// <summary>The commands: each acts on the current window as a person at the screen would.</summary>
    sealed class Commands(HeadlessPlatform host, TimeSpan quiet, TimeSpan maxWait)
    {
        readonly Screen _screen = new();
        Window? _selected;

        /// <summary>The window the commands act on: the one chosen with `window N` while it is
        /// open, else the main window.</summary>
        Window? Current => _selected is not null && host.Windows.Contains(_selected) ? _selected : host.Windows.FirstOrDefault();

        int CurrentIndex => Current is { } w ? host.IndexOf(w) : -1;

        static void Say(string message) => Console.WriteLine("[host] " + message);

        public bool Run(string line)
        {
            var space = line.IndexOf(' ');
            var verb = (space < 0 ? line : line[..space]).ToLowerInvariant();
            var rest = space < 0 ? "" : line[(space + 1)..].Trim();
            switch (verb)
            {
                case "show": Show(); break;
                case "go" when rest.Length > 0: Go(rest); break;
                case "tap" when rest.Length > 0: TapCommand(rest); break;
                case "type" when rest.Length > 0: TypeCommand(rest); break;
                case "pick" when rest.Length > 0: PickCommand(rest); break;
                case "check" when rest.Length > 0: CheckCommand(rest); break;
                case "menu" when rest.Length > 0: Menu(rest); break;
                case "windows": ListWindows(); break;
                case "window" when int.TryParse(rest, out var n): SelectWindow(n); break;
                case "quit": return false;
                default: Console.WriteLine(Usage); break;
            }
            return true;
        }

        public void Quit()
        {
            // Leaving closes the windows, as the platform does when the app exits; the app's
            // Destroying handlers (e.g. remembering the route) run.
            var before = host.Loop.Outstanding();
            foreach (var window in host.Windows.Reverse().ToList())
            {
                try { host.CloseWindow(window); } catch (Exception ex) { MainLoop.Report(ex); }
            }
            host.Loop.Settle(before, quiet, TimeSpan.FromSeconds(1));
        }

        List<Shown>? Read(out Page? page)
        {
            page = null;
            if (Current is not { } window) { Say("no window is open"); return null; }
            host.Realise(window);
            page = HeadlessPlatform.VisiblePage(window);
            if (page is null) { Say("the window has no page"); return null; }
            return _screen.Read(page);
        }

        void Show()
        {
            if (Read(out var page) is not { } shown) return;
            Console.WriteLine($"== window {CurrentIndex}: {Current!.Title} | {Describe(page!)} ==");
            Screen.Print(Screen.ForPrinting(shown));
        }

        string Describe(Page page)
        {
            var where = (page as Shell ?? Screen.Ancestor<Shell>(page))?.CurrentState?.Location?.OriginalString;
            var title = string.IsNullOrEmpty(page.Title) ? "" : $" \"{page.Title}\"";
            return (where is { Length: > 0 } ? where + " | " : "") + page.GetType().Name + title;
        }

        void Go(string route)
        {
            var shell = Current?.Page as Shell ?? Shell.Current;
            if (shell is null) { Say("this window has no shell"); return; }
            // "inbox" names a shell section: it is reached as "//inbox"; page routes (bid, help) are pushed.
            if (!route.StartsWith('/') && !route.StartsWith('.') && IsShellRoute(shell, route.Split('/', '?')[0]))
                route = "//" + route;
            var task = shell.GoToAsync(route);
            if (!host.Loop.RunUntil(task, maxWait)) Say($"navigation to {route} has not finished yet");
            else if (task.Exception?.GetBaseException() is { } error) Say($"cannot go to {route}: {error.Message}");
        }

        static bool IsShellRoute(Shell shell, string first)
        {
            foreach (var item in shell.Items)
            {
                if (item.Route == first) return true;
                foreach (var section in item.Items)
                {
                    if (section.Route == first) return true;
                    if (section.Items.Any(c => c.Route == first)) return true;
                }
            }
            return false;
        }

        void TapCommand(string rest)
        {
            var words = Words(rest);
            var n = 1;
            if (words.Count > 1 && int.TryParse(words[^1], out var parsed)) { n = parsed; words.RemoveAt(words.Count - 1); }
            var text = string.Join(" ", words);
            if (Read(out _) is not { } shown) return;
            var found = Screen.FindTappable(shown, text);
            if (found.Count == 0) { Say($"nothing to tap matches '{text}'"); return; }
            if (n < 1 || n > found.Count) { Say($"'{text}' matches {found.Count} thing(s), not {n}"); return; }
            if (Screen.Tap(found[n - 1]) is { } problem) Say(problem);
        }

        void TypeCommand(string rest)
        {
            if (Read(out _) is not { } shown) return;
            var (field, text) = SplitField(shown, rest, s => s.Kind is "entry" or "editor");
            var found = Screen.FindField(shown, field, s => s.Kind is "entry" or "editor");
            if (found.Count == 0) { Say($"no text field named '{field}'"); return; }
            if (Screen.Type(found[0], Unquote(text)) is { } problem) Say(problem);
        }

        void PickCommand(string rest)
        {
            if (Read(out _) is not { } shown) return;
            var (field, item) = SplitField(shown, rest, s => s.Kind == "picker");
            var found = Screen.FindField(shown, field, s => s.Kind == "picker");
            if (found.Count == 0) { Say($"no picker named '{field}'"); return; }
            if (Screen.Pick(found[0], Unquote(item)) is { } problem) Say(problem);
        }

        void CheckCommand(string rest)
        {
            var words = Words(rest);
            var state = words.Count > 1 ? words[^1].ToLowerInvariant() : "";
            if (state is not ("on" or "off")) { Console.WriteLine("check FIELD on|off"); return; }
            var field = string.Join(" ", words.Take(words.Count - 1));
            if (Read(out _) is not { } shown) return;
            var found = Screen.FindField(shown, field, s => s.Kind is "check" or "switch" or "radio");
            if (found.Count == 0) { Say($"no check box or switch named '{field}'"); return; }
            if (Screen.Check(found[0], state == "on") is { } problem) Say(problem);
        }

        /// <summary>
        /// The menu strip: the button named by the first part is tapped, then each next part is
        /// looked up among what that tap brought on screen (the flyout panel), else anywhere.
        /// </summary>
        void Menu(string path)
        {
            var parts = path.Split('>', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            if (Read(out _) is not { } shown) return;
            var before = new HashSet<Element>(shown.Select(s => s.Element), ReferenceEqualityComparer.Instance);
            for (var i = 0; i < parts.Length; i++)
            {
                var mark = host.Loop.Outstanding();
                var found = Screen.FindTappable(shown, parts[i]);
                if (i == 0) found = found.Where(s => s.Kind is "button" or "tap" or "toolbar").ToList();
                var target = found.FirstOrDefault(s => !before.Contains(s.Element)) ?? found.FirstOrDefault();
                if (target is null) { Say($"no menu entry '{parts[i]}'"); return; }
                if (Screen.Tap(target) is { } problem) { Say(problem); return; }
                if (i == parts.Length - 1) return;
                host.Loop.Settle(mark, quiet, maxWait);
                before = new HashSet<Element>(shown.Select(s => s.Element), ReferenceEqualityComparer.Instance);
                if (Read(out _) is not { } next) return;
                shown = next;
            }
        }

        void ListWindows()
        {
            var windows = host.Windows;
            for (var i = 0; i < windows.Count; i++)
            {
                var page = HeadlessPlatform.VisiblePage(windows[i]);
                Console.WriteLine($"{(i == CurrentIndex ? "*" : " ")} {i}  {windows[i].Title}  ({(page is null ? "no page" : Describe(page))})");
            }
        }

        void SelectWindow(int n)
        {
            if (n < 0 || n >= host.Windows.Count) { Say($"there is no window {n}; `windows` lists them"); return; }
            _selected = host.Windows[n];
            host.Activate(host.Windows[n]);
            Say($"window {n}: {host.Windows[n].Title}");
        }

        /// <summary>
        /// Splits "FIELD VALUE": a quoted field, else the longest run of leading words that names
        /// a field exactly, else the first word.
        /// </summary>
        static (string Field, string Value) SplitField(List<Shown> shown, string rest, Func<Shown, bool> kind)
        {
            if (rest.StartsWith('"') && rest.IndexOf('"', 1) is var close and > 0)
                return (rest[1..close], rest[(close + 1)..].TrimStart());
            var words = rest.Split(' ');
            for (var k = words.Length - 1; k >= 1; k--)
            {
                var candidate = string.Join(" ", words.Take(k));
                if (shown.Any(s => s.IsField && kind(s) && s.Names.Any(n => string.Equals(n.Trim(), candidate, StringComparison.OrdinalIgnoreCase))))
                    return (candidate, string.Join(" ", words.Skip(k)));
            }
            return (words[0], string.Join(" ", words.Skip(1)));
        }

        static string Unquote(string s) => s.Length >= 2 && s[0] == '"' && s[^1] == '"' ? s[1..^1] : s;

        static List<string> Words(string s)
        {
            var words = new List<string>();
            var quoted = false;
            var current = new System.Text.StringBuilder();
            foreach (var c in s)
            {
                if (c == '"') { quoted = !quoted; continue; }
                if (c == ' ' && !quoted) { if (current.Length > 0) { words.Add(current.ToString()); current.Clear(); } continue; }
                current.Append(c);
            }
            if (current.Length > 0) words.Add(current.ToString());
            return words;
        }
    }
}
