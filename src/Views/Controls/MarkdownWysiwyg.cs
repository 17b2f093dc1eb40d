/*
 * Hosts a WebView editor that keeps a bound Markdown string in sync with an HTML shell read from
 * the app package. Once the shell finishes loading, the control marks itself ready and pushes
 * Markdown, converted to HTML, into the page by a script call. Page edits arrive as a navigation
 * to a custom URL, which is cancelled and forwarded to EditedCommand. FlushToBindingAsync pulls
 * the HTML back, materializes images, and writes the Markdown to the property without echoing it
 * back.
 */
using System.Text.Json;
using Microsoft.Maui.Storage;
using ProcurementMaui.Services;

namespace ProcurementMaui.Views.Controls;

/// <summary>
/// Edytor WYSIWYG dla Markdownu: WebView z powłoką HTML (wysiwyg.html)
/// sterowaną przez JavaScript. Markdown jest źródłem prawdy: ładowanie przez
/// MarkdownDocument.ToHtml, zapis przez FlushToBindingAsync (materializacja
/// obrazów do media/).
/// </summary>
public sealed class MarkdownWysiwyg : ContentView
{
    /// <summary>
    /// Stays false until the shell page has navigated; pushes and flushes do nothing before then,
    /// and the push in OnNavigated applies any Markdown set earlier.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Set only while FlushToBindingAsync assigns Markdown, so the resulting property change is not
    /// sent back into the page.
    /// </summary>
    private bool _pushing;
    private string _shellHtml;
    private readonly WebView _web = new() { HeightRequest = 480 };

    public static readonly BindableProperty MarkdownProperty =
        BindableProperty.Create(nameof(Markdown), typeof(string), typeof(MarkdownWysiwyg),
            "", BindingMode.TwoWay, propertyChanged: OnMarkdownChanged);

    public static readonly BindableProperty DocumentDirectoryProperty =
        BindableProperty.Create(nameof(DocumentDirectory), typeof(string), typeof(MarkdownWysiwyg),
            "", BindingMode.OneWay, propertyChanged: OnDirectoryChanged);

    public static readonly BindableProperty EditedCommandProperty =
        BindableProperty.Create(nameof(EditedCommand), typeof(System.Windows.Input.ICommand), typeof(MarkdownWysiwyg),
            null, BindingMode.OneWay);

    public string Markdown { get => (string)GetValue(MarkdownProperty); set => SetValue(MarkdownProperty, value); }
    public string DocumentDirectory { get => (string)GetValue(DocumentDirectoryProperty); set => SetValue(DocumentDirectoryProperty, value); }
    // Wywoływane, gdy użytkownik zmieni treść w edytorze.
    public System.Windows.Input.ICommand EditedCommand { get => (System.Windows.Input.ICommand)GetValue(EditedCommandProperty); set => SetValue(EditedCommandProperty, value); }

    public MarkdownWysiwyg()
    {
        _web.Navigating += OnNavigating;
        _web.Navigated += OnNavigated;
        Content = _web;
        Loaded += async (_, _) => await EnsureShellAsync();
    }

    /// <summary>Materializuj → Markdown → binding (źródło prawdy).</summary>
    public async Task FlushToBindingAsync()
    {
        if (!_ready)
        {
            return;
        }

        var html = Unquote(await _web.EvaluateJavaScriptAsync("selvizoGetHtml()"));
        // With no document directory, images are written to a media folder under the system temp
        // path.
        var mediaDir = Path.Combine(string.IsNullOrWhiteSpace(DocumentDirectory) ? Path.GetTempPath() : DocumentDirectory, "media");
        var md = MarkdownDocument.FromHtml(MarkdownDocument.MaterializeImages(html, mediaDir));
        // Ordinal comparison skips the write when the page round-trips to identical Markdown,
        // avoiding a needless binding update.
        if (string.Equals(md, Markdown, StringComparison.Ordinal))
        {
            return;
        }

        _pushing = true;
        try
        {
            Markdown = md;
        }
        finally
        {
            _pushing = false;
        }
    }

    private static void OnMarkdownChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is MarkdownWysiwyg editor)
        {
            editor.QueuePush();
        }
    }

    private static void OnDirectoryChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is MarkdownWysiwyg editor)
        {
            editor.QueuePush();
        }
    }

    private void QueuePush()
    {
        if (_pushing)
        {
            return;
        }

        _ = PushMarkdownAsync();
    }

    private async Task EnsureShellAsync()
    {
        // The shell is read once, so a later Loaded event does not reload the page or discard its
        // content.
        if (_shellHtml != null)
        {
            return;
        }

        await using var stream = await FileSystem.OpenAppPackageFileAsync("wysiwyg.html");
        using var reader = new StreamReader(stream);
        _shellHtml = await reader.ReadToEndAsync();
        _web.Source = new HtmlWebViewSource { Html = _shellHtml };
    }

    private void OnNavigated(object sender, WebNavigatedEventArgs e)
    {
        // Navigations to the custom scheme are not the shell load, so they do not trigger a push.
        if (e.Url.StartsWith("selvizo://", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _ready = true;
        _ = PushMarkdownAsync();
    }

    private void OnNavigating(object sender, WebNavigatingEventArgs e)
    {
        if (!e.Url.StartsWith("selvizo://dirty", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Cancelling keeps the WebView on the shell page; the acknowledgement runs without being
        // awaited.
        e.Cancel = true;
        _ = _web.EvaluateJavaScriptAsync("selvizoAckDirty()");
        if (EditedCommand?.CanExecute(null) == true)
        {
            EditedCommand.Execute(null);
        }
    }

    private async Task PushMarkdownAsync()
    {
        if (!_ready || _pushing)
        {
            return;
        }

        var html = MarkdownDocument.ToHtml(Markdown);
        // Image references are resolved against the document directory only when one is set.
        if (!string.IsNullOrWhiteSpace(DocumentDirectory))
        {
            html = MarkdownDocument.ResolveImagesForDisplay(html, DocumentDirectory);
        }

        // JSON serialization yields a quoted, escaped JavaScript string literal, so quotes or
        // newlines in the HTML cannot break the script.
        var script = "selvizoSetHtml(" + JsonSerializer.Serialize(html) + ")";
        try
        {
            await _web.EvaluateJavaScriptAsync(script);
        }
        catch
        {
        }
    }

    private static string Unquote(string js)
    {
        // A missing result, or the text "null" or "undefined", becomes an empty string.
        if (string.IsNullOrEmpty(js) || js == "null" || js == "undefined")
        {
            return "";
        }

        try
        {
            return JsonSerializer.Deserialize<string>(js) ?? js;
        }
        catch
        {
            // When JSON parsing fails, only the outer quotes are stripped, and only \n, \" and \\
            // are unescaped.
            return js.Trim('"')
                .Replace("\\n", "\n").Replace("\\\"", "\"").Replace("\\\\", "\\");
        }
    }

}
