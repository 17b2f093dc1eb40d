// Stand-in for the platform host: no MAUI renderer runs on Linux, so this console program plays
// the platform's part. This file is its screen and mouse: it turns the visible page into text and
// finds the element a command names (by its text, placeholder, title, name or the label beside it).
using System.Runtime.CompilerServices;

namespace ProcurementMaui.Headless;

/// <summary>One thing on screen: what it is, its text, and how deep in lists it sits.</summary>
sealed class Shown(Element element, string kind, string text, int depth)
{
    public Element Element { get; } = element;
    /// <summary>label, link, button, entry, editor, picker, check, switch, radio, tap, list, item, text...</summary>
    public string Kind { get; } = kind;
    public string Text { get; set; } = text;
    public int Depth { get; } = depth;
    /// <summary>Names a field answers to: placeholder, title, x:Name (StyleId), label beside it.</summary>
    public List<string> Names { get; } = [];
    public string Value { get; set; } = "";
    /// <summary>For a list item: the list and the item's data.</summary>
    public Element? List { get; init; }
    public object? Data { get; init; }
    public bool Selected { get; init; }

    public bool IsTappable => Kind is "button" or "link" or "tap" or "item" or "radio" or "toolbar";
    public bool IsField => Kind is "entry" or "editor" or "picker" or "check" or "switch" or "radio" or "slider";
}

sealed class Screen
{
    /// <summary>The item views made from each list's ItemTemplate, kept per list and item, as a
    /// platform's realised cells are, so what `show` prints is what `tap` acts on.</summary>
    readonly ConditionalWeakTable<Element, Dictionary<object, Element>> _realised = new();

    // ── Reading the screen ───────────────────────────────────────────────────────────────

    public List<Shown> Read(Page page)
    {
        var list = new List<Shown>();
        if (ShowsToolbar(page))
            foreach (var t in page.ToolbarItems)
                list.Add(new Shown(t, "toolbar", t.Text ?? "", 0) { Value = t.IsEnabled ? "" : "disabled" });
        Walk(page, 0, list);
        return list;
    }

    /// <summary>Toolbar items are on screen only where a navigation bar shows them.</summary>
    static bool ShowsToolbar(Page page)
    {
        if (page.ToolbarItems.Count == 0) return false;
        if (Ancestor<Shell>(page) is not { } shell) return false;
        // A page's own Shell.NavBarIsVisible wins over the shell's.
        return page.IsSet(Shell.NavBarIsVisibleProperty) ? Shell.GetNavBarIsVisible(page) : Shell.GetNavBarIsVisible(shell);
    }

    /// <param name="itemRoot">The root view of a list item: its taps belong to the item's line.</param>
    void Walk(Element e, int depth, List<Shown> output, bool itemRoot = false)
    {
        if (e is VisualElement { IsVisible: false }) return;
        var start = output.Count;
        switch (e)
        {
            case Label label:
                var text = LabelText(label);
                if (!string.IsNullOrWhiteSpace(text))
                    output.Add(new Shown(label, Taps(label).Any() && !itemRoot ? "link" : "label", text, depth));
                return;
            case Button b:
                output.Add(new Shown(b, "button", b.Text ?? "", depth) { Value = b.IsEnabled ? "" : "disabled" });
                return;
            case RadioButton r:
                // Its text is its string content, else its value, else the label beside it.
                var caption = r.Content as string ?? r.Value?.ToString() ?? NeighbourLabel(r, prefersNext: true) ?? "";
                output.Add(Field(r, "radio", caption, r.IsChecked ? "on" : "off", depth, caption));
                return;
            case Entry en:
                output.Add(Field(en, "entry", en.Placeholder ?? "", en.IsPassword && !string.IsNullOrEmpty(en.Text) ? new string('*', en.Text.Length) : en.Text ?? "", depth, en.Placeholder));
                return;
            case Editor ed:
                output.Add(Field(ed, "editor", ed.Placeholder ?? "", ed.Text ?? "", depth, ed.Placeholder));
                return;
            case Picker p:
                var choices = string.Join(" | ", p.Items);
                var shown = Field(p, "picker", p.Title ?? "", p.SelectedIndex >= 0 && p.SelectedIndex < p.Items.Count ? p.Items[p.SelectedIndex] : "", depth, p.Title);
                shown.Text = choices;
                output.Add(shown);
                return;
            case CheckBox c:
                output.Add(Field(c, "check", "", c.IsChecked ? "on" : "off", depth));
                return;
            case Switch sw:
                output.Add(Field(sw, "switch", "", sw.IsToggled ? "on" : "off", depth));
                return;
            case Slider sl:
                output.Add(Field(sl, "slider", "", sl.Value.ToString("0.##"), depth));
                return;
            case ProgressBar pb:
                output.Add(new Shown(pb, "text", $"[progress {pb.Progress:P0}]", depth));
                return;
            case ActivityIndicator { IsRunning: true } ai:
                output.Add(new Shown(ai, "text", "[busy]", depth));
                return;
            case WebView web:
                output.Add(new Shown(web, "text", "[web] " + WebSource(web), depth));
                return;
            case ItemsView iv:
                WalkItemsView(iv, depth, output);
                return;
        }

        var tappable = !itemRoot && e is View v && Taps(v).Any();
        if (tappable) output.Add(new Shown(e, "tap", "", depth));
        foreach (var child in Children(e)) Walk(child, depth, output);
        if (tappable)
            output[start].Text = JoinText(output, start + 1);
    }

    static Shown Field(Element e, string kind, string text, string value, int depth, params string?[] names)
    {
        var shown = new Shown(e, kind, text, depth) { Value = value };
        foreach (var n in names) if (!string.IsNullOrWhiteSpace(n)) shown.Names.Add(n);
        // A check box or switch is known by the label beside it first, as a person reads it.
        var toggle = kind is "check" or "switch";
        var beside = NeighbourLabel(e, prefersNext: toggle);
        if (toggle && beside is not null) shown.Names.Add(beside);
        if (!string.IsNullOrWhiteSpace(e.StyleId)) shown.Names.Add(e.StyleId);
        if (!toggle && beside is not null) shown.Names.Add(beside);
        shown.Names.RemoveAll(n => n.Length == 0);
        return shown;
    }

    /// <summary>The text of the label next to a field in its layout, as a person reads the field's name.</summary>
    static string? NeighbourLabel(Element e, bool prefersNext)
    {
        if (e.Parent is not IVisualTreeElement parent) return null;
        var siblings = parent.GetVisualChildren().OfType<Element>().ToList();
        var i = siblings.IndexOf(e);
        if (i < 0) return null;
        string? At(int j) => j >= 0 && j < siblings.Count && siblings[j] is Label { IsVisible: true } l ? LabelText(l) : null;
        var (first, second) = prefersNext ? (At(i + 1), At(i - 1)) : (At(i - 1), At(i + 1));
        return !string.IsNullOrWhiteSpace(first) ? first!.Trim().TrimEnd(':') : second?.Trim().TrimEnd(':');
    }

    public static T? Ancestor<T>(Element e) where T : Element
    {
        for (var p = e.Parent; p is not null; p = p.Parent)
            if (p is T found) return found;
        return null;
    }

    static IEnumerable<Element> Children(Element e)
        => e is IVisualTreeElement vte ? vte.GetVisualChildren().OfType<Element>() : [];

    public static IEnumerable<TapGestureRecognizer> Taps(View v) => v.GestureRecognizers.OfType<TapGestureRecognizer>();

    public static string LabelText(Label l)
        => l.FormattedText is { } f ? string.Concat(f.Spans.Select(s => s.Text)) : l.Text ?? "";

    static string WebSource(WebView web) => web.Source switch
    {
        UrlWebViewSource u => u.Url ?? "",
        HtmlWebViewSource h => $"html, {h.Html?.Length ?? 0} characters",
        var s => s?.ToString() ?? "",
    };

    static string JoinText(List<Shown> output, int from)
        => string.Join(" ", output.Skip(from).Where(s => s.Kind is not ("list" or "item" or "tap")).Select(s => s.Text).Where(t => t.Length > 0));

    void WalkItemsView(ItemsView iv, int depth, List<Shown> output)
    {
        var data = iv.ItemsSource?.Cast<object>().ToList() ?? [];
        var selectable = iv as SelectableItemsView;
        output.Add(new Shown(iv, "list", $"[list, {data.Count} items]", depth));
        // The lists' empty views are views of their own (a label), shown when there is no item.
        if (data.Count == 0 && iv.EmptyView is View empty) Walk(empty, depth + 1, output);
        var keep = new HashSet<object>();
        foreach (var item in data)
        {
            keep.Add(item);
            var view = RealiseItem(iv, item, iv.ItemTemplate);
            var line = new Shown(view, "item", "", depth + 1) { List = iv, Data = item, Selected = Equals(selectable?.SelectedItem, item) };
            output.Add(line);
            var from = output.Count;
            Walk(view, depth + 2, output, itemRoot: true);
            line.Text = JoinText(output, from);
        }
        Forget(iv, keep);
    }

    Element RealiseItem(Element owner, object item, DataTemplate? template)
    {
        var cache = _realised.GetOrCreateValue(owner);
        if (cache.TryGetValue(item, out var existing)) return existing;
        Element view = template?.CreateContent() as Element ?? new Label { Text = item?.ToString() };
        view.BindingContext = item;
        owner.AddLogicalChild(view);
        cache[item] = view;
        return view;
    }

    void Forget(Element owner, HashSet<object> keep)
    {
        if (!_realised.TryGetValue(owner, out var cache)) return;
        foreach (var key in cache.Keys.Where(k => !keep.Contains(k)).ToList())
        {
            owner.RemoveLogicalChild(cache[key]);
            cache.Remove(key);
        }
    }

    // ── Printing ─────────────────────────────────────────────────────────────────────────

    public static void Print(IEnumerable<Shown> shown)
    {
        var bullet = -1;
        var selected = false;
        foreach (var s in shown)
        {
            if (s.Kind == "item") { bullet = s.Depth; selected = s.Selected; continue; }
            if (s.Kind == "tap" && string.IsNullOrEmpty(s.Text)) continue;
            var line = s.Kind switch
            {
                "label" or "text" or "list" => s.Text,
                "link" => "[link] " + s.Text,
                "tap" => "[tap] " + s.Text,
                "button" => "[button] " + s.Text + (s.Value == "disabled" ? " (disabled)" : ""),
                "toolbar" => "[toolbar] " + s.Text + (s.Value == "disabled" ? " (disabled)" : ""),
                "picker" => $"[picker {Name(s)}] = {s.Value}   (choices: {s.Text})",
                "radio" => $"[radio] {s.Text} = {s.Value}",
                _ => $"[{s.Kind} {Name(s)}] = {s.Value}",
            };
            var indent = new string(' ', s.Depth * 2);
            if (bullet >= 0 && s.Depth > bullet)
            {
                indent = new string(' ', bullet * 2) + "- " + new string(' ', Math.Max(0, (s.Depth - bullet - 1) * 2));
                if (selected) line += "   (selected)";
                bullet = -1;
            }
            var lines = line.Replace("\r", "").Split('\n');
            Console.WriteLine(indent + lines[0]);
            var rest = new string(' ', indent.Length + 2);
            foreach (var more in lines.Skip(1)) Console.WriteLine(rest + more);
        }
    }

    static string Name(Shown s) => s.Names.FirstOrDefault() ?? "";

    /// <summary>Labels inside a tap area are part of the area's line, so they are not printed twice.</summary>
    public static IEnumerable<Shown> ForPrinting(List<Shown> shown)
    {
        foreach (var s in shown)
        {
            if (s.Kind is "label" or "link" && HasTapAncestor(s.Element, shown)) continue;
            yield return s;
        }
    }

    static bool HasTapAncestor(Element e, List<Shown> shown)
    {
        for (var p = e.Parent; p is not null; p = p.Parent)
        {
            if (p is ItemsView or Page) return false;
            if (p is View v && Taps(v).Any() && shown.Any(s => s.Kind == "tap" && ReferenceEquals(s.Element, p))) return true;
        }
        return false;
    }

    // ── Finding ──────────────────────────────────────────────────────────────────────────

    static string Plain(string s) => s.Replace("_", "").Replace("&", "").Replace("✓", "").Replace("›", "").Trim();

    /// <summary>
    /// The tappable things whose text is TEXT (ignoring case), else those that contain it; of a
    /// match that holds another match (a list item holding its button), only the inner one counts.
    /// </summary>
    public static List<Shown> FindTappable(List<Shown> shown, string text)
    {
        var tappable = shown.Where(s => s.IsTappable).ToList();
        var exact = tappable.Where(s => string.Equals(Plain(s.Text), Plain(text), StringComparison.OrdinalIgnoreCase)).ToList();
        var found = exact.Count > 0 ? exact : tappable.Where(s => Plain(s.Text).Contains(Plain(text), StringComparison.OrdinalIgnoreCase)).ToList();
        return found.Where(outer => !found.Any(inner => inner != outer && IsInside(inner.Element, outer.Element))).ToList();
    }

    public static List<Shown> FindField(List<Shown> shown, string name, Func<Shown, bool> kind)
    {
        var fields = shown.Where(s => s.IsField && kind(s)).ToList();
        var exact = fields.Where(s => s.Names.Any(n => string.Equals(Plain(n), Plain(name), StringComparison.OrdinalIgnoreCase))).ToList();
        return exact.Count > 0 ? exact : fields.Where(s => s.Names.Any(n => Plain(n).Contains(Plain(name), StringComparison.OrdinalIgnoreCase))).ToList();
    }

    static bool IsInside(Element inner, Element outer)
    {
        for (var p = inner.Parent; p is not null; p = p.Parent)
            if (ReferenceEquals(p, outer)) return true;
        return false;
    }

    // ── Acting ───────────────────────────────────────────────────────────────────────────

    /// <summary>A click: what the platform's handler reports to the control.</summary>
    public static string? Tap(Shown s)
    {
        if (s.Element is VisualElement { IsEnabled: false } or MenuItem { IsEnabled: false }) return $"'{s.Text}' is disabled";
        switch (s.Element)
        {
            case IButton button when s.Kind == "button":
                button.Pressed();
                button.Released();
                button.Clicked();
                return null;
            case RadioButton radio:
                radio.IsChecked = true;
                return null;
            case ToolbarItem item:
                ((IMenuItemController)item).Activate();
                return null;
        }
        if (s.Kind == "item") return TapItem(s);
        if (s.Element is View v) return FireTaps(v) ? null : $"'{s.Text}' does not react to a tap";
        return $"'{s.Text}' cannot be tapped";
    }

    static bool FireTaps(View v)
    {
        var taps = Taps(v).ToList();
        // A single tap is preferred; a target that only knows double taps gets one.
        var tap = taps.FirstOrDefault(t => t.NumberOfTapsRequired <= 1) ?? taps.FirstOrDefault();
        if (tap is null) return false;
        // TapGestureRecognizer.SendTapped (internal) runs its Command and raises Tapped, as the platform's gesture handler does.
        Internals.Call(tap, "SendTapped", v, null);
        return true;
    }

    /// <summary>Clicking a row: gestures on the row's own view fire, and the list selects it.</summary>
    static string? TapItem(Shown s)
    {
        var fired = s.Element is View v && FireTaps(v);
        switch (s.List)
        {
            case SelectableItemsView list when list.SelectionMode == SelectionMode.Single:
                list.SelectedItem = s.Data;
                return null;
            default:
                return fired ? null : "the list does not select its items";
        }
    }

    public static string? Type(Shown s, string text)
    {
        switch (s.Element)
        {
            case Entry en: en.Text = text; en.SendCompleted(); return null;
            case Editor ed: ed.Text = text; ed.SendCompleted(); return null;
            default: return "not a text field";
        }
    }

    public static string? Pick(Shown s, string item)
    {
        if (s.Element is not Picker p) return "not a picker";
        var items = p.Items.ToList();
        var i = items.FindIndex(x => string.Equals(x?.Trim(), item.Trim(), StringComparison.OrdinalIgnoreCase));
        if (i < 0)
        {
            var partial = items.Select((x, n) => (x, n)).Where(t => t.x?.Contains(item.Trim(), StringComparison.OrdinalIgnoreCase) == true).ToList();
            if (partial.Count != 1) return $"no single choice '{item}' in: {string.Join(" | ", items)}";
            i = partial[0].n;
        }
        p.SelectedIndex = i;
        return null;
    }

    public static string? Check(Shown s, bool on)
    {
        switch (s.Element)
        {
            case CheckBox c: c.IsChecked = on; return null;
            case Switch sw: sw.IsToggled = on; return null;
            case RadioButton r: r.IsChecked = on; return null;
            default: return "not a check box or switch";
        }
    }
}
