using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ProcurementMaui.Helpers;
using ProcurementMaui.Services;

namespace ProcurementMaui.ViewModels;

/// <summary>
/// The status bar under every page: mail check, document downloads and source fetching, each
/// with a health flag that turns its line red. Refreshed after each navigation (AppShell) and
/// whenever a document job is started (AppSession.DocJobChanged).
/// </summary>
public partial class AppStatusBarViewModel : ObservableObject
{
    private readonly ApiClient _api;
    private readonly AppSession _session;
    private readonly DocumentJobWindowService _docJob;

    [ObservableProperty] private string _mailText = "Mail: —";
    [ObservableProperty] private bool _mailIsHealthy = true;
    [ObservableProperty] private string _docsText = "Documents: —";
    [ObservableProperty] private bool _docsIsHealthy = true;
    [ObservableProperty] private string _sourcesText = "Sources: —";
    [ObservableProperty] private bool _sourcesIsHealthy = true;

    public AppStatusBarViewModel(ApiClient api, AppSession session, DocumentJobWindowService docJob)
    {
        _api = api;
        _session = session;
        _docJob = docJob;
        // Not awaited: the bar catches up on its own while the job that raised the event goes on.
        _session.DocJobChanged += () => _ = RefreshAsync();
    }

    /// <summary>
    /// Reads the server's activity and sources. Nothing is asked before sign-in, and a failed
    /// read leaves the previous lines in place (the caller does not await it).
    /// </summary>
    public async Task RefreshAsync()
    {
        if (_session.AuthNeeded) return;
        try
        {
            var activity = await _api.ActivityAsync();
            var mail = activity.MailCheck ?? await _api.MailCheckStatusAsync();
            MailText = AppStatusText.MailLine(mail.Summary, mail.Configured, mail.LastSuccessAt, mail.State);
            // Same rule as the Sources screen: only "ok" and "checking" count as healthy.
            MailIsHealthy = mail.State is "ok" or "checking";

            var sources = await _api.SourcesAsync();
            var newest = sources
                .Select(s => s.Runtime?.LastSuccessAt)
                .Where(t => !string.IsNullOrWhiteSpace(t))
                .OrderByDescending(t => ParseTime(t))
                .FirstOrDefault();
            var errors = sources.Count(s => !string.IsNullOrWhiteSpace(s.Runtime?.LastError));
            SourcesText = AppStatusText.SourcesLine(newest, errors, activity.AutoFetcher?.LastRunAt);
            SourcesIsHealthy = errors == 0;

            var docs = activity.Jobs?.InboxDocPipeline;
            if (docs?.InProgress == true)
            {
                DocsText = string.IsNullOrWhiteSpace(docs.Message) ? "Documents: downloading…" : "Documents: " + docs.Message.Trim();
                DocsIsHealthy = true;
            }
            else if (string.Equals(docs?.Phase, "error", StringComparison.OrdinalIgnoreCase))
            {
                DocsText = string.IsNullOrWhiteSpace(docs!.Message) ? "Documents: last run failed" : "Documents: failed · " + docs.Message.Trim();
                DocsIsHealthy = false;
            }
            else
            {
                DocsText = "Documents: idle";
                DocsIsHealthy = true;
            }
        }
        catch
        {
            // The bar is informational; an unreachable server shows on the page itself.
        }
    }

    /// <summary>Double tap on the documents line: the document-download monitor.</summary>
    [RelayCommand]
    private Task OpenDocJobAsync() => _docJob.ShowAsync();

    /// <summary>Sort key for ISO timestamps; an unparseable one sorts last.</summary>
    private static DateTimeOffset ParseTime(string? iso) =>
        DateTimeOffset.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var t) ? t.ToUniversalTime() : DateTimeOffset.MinValue;
}
