/*
 * Loads http(s) addresses into an attached WebView, or hands them to the system browser when the
 * device prefers that, and asks the API to explain the loaded page. Open, Go and Follow go through
 * NavigateTo, which checks the address and then assigns it as the WebView source through
 * TryApplySource. That step waits until a WebView with a native handler is attached, so Attach and
 * HandlerChanged retry it. Navigation events keep the address, history flags and status in sync,
 * then run InspectPageAsync. It reads page text and links with a script and sends them, with the
 * page status and opportunity id, to InspectPortalAsync, which fills Meaning, NextStep and
 * Actions.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ProcurementMaui.Helpers;
using ProcurementMaui.Models;
using ProcurementMaui.Services;
using System.Text.Json;

namespace ProcurementMaui.ViewModels;

public sealed partial class PortalBrowserViewModel : ObservableObject
{
    private readonly ApiClient _api;
    /// <summary>
    /// Null until Attach runs; until then Back, Forward and Reload do nothing and inspection only
    /// reports that the browser is not ready.
    /// </summary>
    private WebView? _web;
    /// <summary>
    /// Set when a source is applied while AutoInspect is on. The next OnNavigated clears it, so
    /// that page is inspected once even if AutoInspect is switched off meanwhile.
    /// </summary>
    private bool _inspectQueued;
    /// <summary>
    /// Open keeps the previous id when given a blank one, so it outlives a single Open call.
    /// </summary>
    private string? _opportunityId;
    /// <summary>
    /// Address last written to Source. TryApplySource skips an address equal to it; NavigateTo
    /// clears it so an explicit navigation to the same address loads again.
    /// </summary>
    private string? _appliedUrl;

    [ObservableProperty] private string title = "";
    [ObservableProperty] private string guidance = "";
    [ObservableProperty] private string address = "";
    [ObservableProperty] private string currentUrl = "";
    [ObservableProperty] private string status = "Ready.";
    [ObservableProperty] private string meaning = "";
    [ObservableProperty] private string nextStep = "";
    [ObservableProperty] private string inspectSource = "";
    [ObservableProperty] private bool busy;
    [ObservableProperty] private bool canGoBack;
    [ObservableProperty] private bool canGoForward;
    [ObservableProperty] private bool autoInspect = true;
    /// <summary>
    /// The constructor overrides this default from the device preference.
    /// </summary>
    [ObservableProperty] private bool useEmbeddedWebView = true;
    [ObservableProperty] private string embeddedUnavailable = "This tablet opens the site in Silk. Use What next on this address.";

    public ObservableCollection<PortalInspectActionDto> Actions { get; } = new();

    public event Action? CloseRequested;

    public PortalBrowserViewModel(ApiClient api)
    {
        _api = api;
        Title = "Notice browser";
        UseEmbeddedWebView = !RuntimeDevice.PrefersSystemBrowser;
    }

    public void Attach(WebView web)
    {
        // Unhooks the previous view first so a replaced WebView no longer updates this model.
        if (_web is not null)
        {
            _web.Navigating -= OnNavigating;
            _web.Navigated -= OnNavigated;
            _web.HandlerChanged -= OnWebHandlerChanged;
        }

        _web = web;
        _web.Navigating += OnNavigating;
        _web.Navigated += OnNavigated;
        _web.HandlerChanged += OnWebHandlerChanged;
        // An address set by Open before any view was attached is loaded now, or on HandlerChanged
        // if the native view is not built yet.
        TryApplySource();
    }

    /// <summary>
    /// Source can only be applied once the native handler exists, which may happen after Attach.
    /// </summary>
    private void OnWebHandlerChanged(object? sender, EventArgs e) => TryApplySource();

    public void Open(string url, string? title = null, string? guidance = null, string? message = null, string? opportunityId = null)
    {
        // A blank id keeps the earlier one instead of clearing it.
        _opportunityId = string.IsNullOrWhiteSpace(opportunityId) ? _opportunityId : opportunityId.Trim();
        Title = string.IsNullOrWhiteSpace(title) ? "Notice browser" : title.Trim();
        Guidance = guidance?.Trim() ?? "";
        Status = string.IsNullOrWhiteSpace(message) ? "Ready." : message.Trim();
        Meaning = "";
        NextStep = "";
        InspectSource = "";
        Actions.Clear();

        // A blank url resets the advice panel but leaves the current page loaded.
        if (!string.IsNullOrWhiteSpace(url))
            NavigateTo(url, openExternalIfNeeded: true);
    }

    [RelayCommand]
    private void Go() => NavigateTo(Address, openExternalIfNeeded: true);

    [RelayCommand]
    private void Back()
    {
        if (_web?.CanGoBack == true)
            _web.GoBack();
    }

    [RelayCommand]
    private void Forward()
    {
        if (_web?.CanGoForward == true)
            _web.GoForward();
    }

    [RelayCommand]
    private void Reload() => _web?.Reload();

    [RelayCommand]
    private async Task OpenExternalAsync()
    {
        if (!Uri.TryCreate(CurrentUrl, UriKind.Absolute, out var uri) &&
            !Uri.TryCreate(Address, UriKind.Absolute, out uri))
            return;

        if (!await SystemBrowser.OpenAsync(uri))
            Status = "Could not open that address in the system browser.";
    }

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke();

    [RelayCommand]
    private Task InspectAsync() => InspectPageAsync(force: true);

    [RelayCommand]
    private void Follow(PortalInspectActionDto? action)
    {
        if (string.IsNullOrWhiteSpace(action?.Url)) return;
        NavigateTo(action.Url!, openExternalIfNeeded: true);
    }

    public void NavigateTo(string raw, bool openExternalIfNeeded = false)
    {
        var target = (raw ?? "").Trim();
        if (target.Length == 0) return;
        if (!target.Contains("://", StringComparison.Ordinal))
            target = "https://" + target;

        if (!Uri.TryCreate(target, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            Status = "Enter an http(s) address.";
            return;
        }

        Address = uri.ToString();
        CurrentUrl = Address;
        _appliedUrl = null;

        // In system-browser mode the address stays in Address and CurrentUrl, and only the system
        // browser opens it.
        if (!UseEmbeddedWebView)
        {
            Status = "Opened in Silk. What next still works on this address.";
            if (openExternalIfNeeded)
                _ = OpenExternalAsync();
            return;
        }

        TryApplySource();
    }

    /// <summary>
    /// Loads Address into the WebView only in embedded mode, once a native handler exists, and only
    /// if that address is not already applied.
    /// </summary>
    private void TryApplySource()
    {
        if (!UseEmbeddedWebView) return;
        if (_web?.Handler is null || string.IsNullOrWhiteSpace(Address)) return;
        if (string.Equals(_appliedUrl, Address, StringComparison.Ordinal)) return;

        try
        {
            // Recorded before assigning Source, so a HandlerChanged during the load does not
            // reload the page. It is reset on failure so the next attempt retries.
            _appliedUrl = Address;
            _inspectQueued = AutoInspect;
            _web.Source = new UrlWebViewSource { Url = Address };
        }
        catch (Exception ex)
        {
            _appliedUrl = null;
            Status = "Could not load that page: " + ex.Message;
        }
    }

    /// <summary>
    /// Also fires for links clicked inside the page, which keeps the address bar on the page being
    /// loaded.
    /// </summary>
    private void OnNavigating(object? sender, WebNavigatingEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(e.Url))
        {
            Address = e.Url;
            CurrentUrl = e.Url;
        }

        Status = "Loading…";
        CanGoBack = _web?.CanGoBack == true;
        CanGoForward = _web?.CanGoForward == true;
    }

    /// <summary>
    /// A failed load still runs inspection, which passes the failure status to the service.
    /// InspectPageAsync catches its own errors, which matters because this handler is async void.
    /// </summary>
    private async void OnNavigated(object? sender, WebNavigatedEventArgs e)
    {
        CurrentUrl = string.IsNullOrWhiteSpace(e.Url) ? CurrentUrl : e.Url;
        Address = CurrentUrl;
        CanGoBack = _web?.CanGoBack == true;
        CanGoForward = _web?.CanGoForward == true;

        if (e.Result == WebNavigationResult.Success)
        {
            Status = CurrentUrl;
        }
        else
        {
            Status = $"Page did not load ({e.Result}). Opening the system browser…";
            _ = OpenExternalAsync();
        }

        if (_inspectQueued || AutoInspect)
        {
            _inspectQueued = false;
            await InspectPageAsync(force: false);
        }
    }

    /// <summary>
    /// Manual inspection passes force to run even while Busy; automatic ones are skipped while a
    /// read is in progress.
    /// </summary>
    private async Task InspectPageAsync(bool force)
    {
        if (Busy && !force) return;
        if (_web is null)
        {
            Status = "Browser is not ready yet.";
            return;
        }

        Busy = true;
        // The page's own state (loaded address or load failure) goes to the service, not the
        // placeholder shown while reading.
        var pageStatus = Status;
        Status = "Reading the page…";
        try
        {
            var (url, body, links) = await CaptureSnapshotAsync();
            var result = await _api.InspectPortalAsync(
                url,
                Title,
                body,
                pageStatus,
                links,
                _opportunityId);

            Meaning = result.Meaning;
            NextStep = result.NextStep;
            InspectSource = string.IsNullOrWhiteSpace(result.Source) ? "" : "Advice: " + result.Source;
            Actions.Clear();
            // Actions without a url are dropped, since Follow could not use them.
            foreach (var action in result.Actions.Where(a => !string.IsNullOrWhiteSpace(a.Url)))
                Actions.Add(action);

            Status = string.IsNullOrWhiteSpace(result.NextStep) ? "Inspected." : result.NextStep;
        }
        catch (Exception ex)
        {
            Status = "Could not inspect this page: " + ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// Falls back to CurrentUrl with no text or links when the page cannot be read.
    /// </summary>
    private async Task<(string Url, string Text, List<(string Url, string Text)> Links)> CaptureSnapshotAsync()
    {
        var url = CurrentUrl;
        var text = "";
        var links = new List<(string, string)>();

        // Without a native view the script request is never answered, so the snapshot is the
        // address alone, as after a script failure.
        if (_web?.Handler is null)
            return (url, text, links);

        try
        {
            // Returns JSON with up to 80 distinct links. javascript: links are skipped, each label
            // is cut to 160 characters, and body text is whitespace-collapsed and cut to 6000
            // characters.
            var js = @"(function(){
  var links = [];
  var seen = {};
  var as = document.querySelectorAll('a[href]');
  for (var i = 0; i < as.length && links.length < 80; i++) {
    var href = as[i].href || '';
    if (!href || href.indexOf('javascript:') === 0 || seen[href]) continue;
    seen[href] = 1;
    links.push({ url: href, text: (as[i].innerText || as[i].textContent || '').trim().slice(0, 160) });
  }
  var body = (document.body && (document.body.innerText || document.body.textContent) || '').replace(/\s+/g, ' ').trim().slice(0, 6000);
  return JSON.stringify({ url: location.href, title: document.title || '', text: body, links: links });
})()";

            var raw = await _web.EvaluateJavaScriptAsync(js);
            // The script result may come back as a JSON-quoted string, so it is unwrapped before
            // parsing.
            raw = UnquoteJs(raw);
            if (string.IsNullOrWhiteSpace(raw)) return (url, text, links);

            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (root.TryGetProperty("url", out var u) && u.GetString() is { Length: > 0 } us)
                url = us;
            // The page's own title replaces only the default title, so a title passed to Open is
            // kept.
            if (root.TryGetProperty("title", out var t) && t.GetString() is { Length: > 0 } title && Title == "Notice browser")
                Title = title;
            if (root.TryGetProperty("text", out var b))
                text = b.GetString() ?? "";
            if (root.TryGetProperty("links", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in arr.EnumerateArray())
                {
                    var href = item.TryGetProperty("url", out var ju) ? ju.GetString() ?? "" : "";
                    var label = item.TryGetProperty("text", out var jt) ? jt.GetString() ?? "" : "";
                    if (href.Length > 0) links.Add((href, label));
                }
            }
        }
        catch
        {
        }

        // After a script or parse failure the values read so far are returned; the url may already
        // be updated while text or links are still empty or partial.
        return (url, text, links);
    }

    /// <summary>
    /// A quoted result such as "{\"url\":\"x\"}" is unescaped to {"url":"x"}. If unescaping fails
    /// only the outer quotes are trimmed, and an unquoted result is returned as is.
    /// </summary>
    private static string UnquoteJs(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        raw = raw.Trim();
        if (raw.Length >= 2 && raw[0] == '"' && raw[^1] == '"')
        {
            try { return JsonSerializer.Deserialize<string>(raw) ?? raw; }
            catch { return raw.Trim('"'); }
        }

        return raw;
    }
}
