/*
 * Builds the dashboard's display state. On appearing, it either sends a session that needs
 * authentication to the connect route or loads data. Loading starts six API requests at once,
 * waits for all of them, then turns flag counts, totals, the flagged pipeline, activity and source
 * health into formatted strings and a short closing-soon list. The flags result and the activity
 * text are also written into the shared session. The other commands switch shell routes, or open a
 * bid's overview for a closing row.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ProcurementMaui.Services;

namespace ProcurementMaui.ViewModels;

public partial class DashboardViewModel : BaseViewModel
{
    private readonly ApiClient _api;
    private readonly AppSession _session;

    /// <summary>
    /// Cleared and refilled on every load, so it holds at most eight rows and never accumulates
    /// across refreshes.
    /// </summary>
    public ObservableCollection<DashCloseRow> ClosingSoon { get; } = [];

    /// <summary>
    /// Each count shows "—" until a load succeeds, then an N0-formatted number, so 1234 appears as
    /// "1,234" under an English culture.
    /// </summary>
    [ObservableProperty] private string _activeCount = "—";
    [ObservableProperty] private string _bidCount = "—";
    [ObservableProperty] private string _missedCount = "—";
    [ObservableProperty] private string _noFitCount = "—";
    [ObservableProperty] private string _dismissedCount = "—";
    [ObservableProperty] private string _openCount = "—";
    [ObservableProperty] private string _unreviewedCount = "—";
    [ObservableProperty] private string _closingSoonCount = "—";
    [ObservableProperty] private string _pipelineCount = "—";
    [ObservableProperty] private string _activityText = "—";
    [ObservableProperty] private string _mailText = "—";
    [ObservableProperty] private string _sourcesText = "—";
    [ObservableProperty] private string _jobsText = "Idle";

    public DashboardViewModel(ApiClient api, AppSession session)
    {
        _api = api;
        _session = session;
        Title = "Dashboard";
    }

    [RelayCommand]
    private async Task AppearingAsync()
    {
        // Checked before loading so no API calls are made while authentication is needed.
        if (_session.AuthNeeded)
        {
            await Shell.Current.GoToAsync("//connect");
            return;
        }

        await LoadAsync();
    }

    [RelayCommand]
    private Task RefreshAsync() => LoadAsync();

    [RelayCommand]
    private Task OpenActiveAsync() => Shell.Current.GoToAsync("//interested");

    [RelayCommand]
    private Task OpenInboxAsync() => Shell.Current.GoToAsync("//inbox");

    [RelayCommand]
    private Task OpenAllAsync() => Shell.Current.GoToAsync("//all");

    [RelayCommand]
    private Task OpenSourcesAsync() => Shell.Current.GoToAsync("//sources");

    [RelayCommand]
    private async Task OpenClosingAsync(DashCloseRow? row)
    {
        // Rows without an id are ignored rather than navigating with an empty key.
        if (row is null || string.IsNullOrWhiteSpace(row.Id)) return;
        await Helpers.BidNavigation.OpenAsync(row.Id, "overview");
    }

    private async Task LoadAsync()
    {
        await RunBusyAsync(async () =>
        {
            var flagsTask = _api.FlagsAsync();
            var activityTask = _api.ActivityAsync();
            // Only Total is read from these paged results, so a page size of one is enough.
            var openTask = _api.OpportunitiesAsync(page: 0, pageSize: 1);
            var unreviewedTask = _api.OpportunitiesAsync(page: 0, pageSize: 1, needsAi: true);
            // Only the first 80 flagged items are fetched, so the closing-soon count covers at
            // most those 80.
            var pipelineTask = _api.FlaggedAsync(page: 0, pageSize: 80);
            var sourcesTask = _api.SourcesAsync();

            // If any request fails, the exception surfaces here before any property or the session
            // is updated. The awaits that follow only read results that have already completed.
            await Task.WhenAll(flagsTask, activityTask, openTask, unreviewedTask, pipelineTask, sourcesTask);

            var flags = await flagsTask;
            _session.ApplyFlags(flags);
            ActiveCount = flags.InterestedIds.Count.ToString("N0");
            BidCount = flags.BidIds.Count.ToString("N0");
            MissedCount = flags.MissedIds.Count.ToString("N0");
            NoFitCount = flags.NoFitIds.Count.ToString("N0");
            DismissedCount = flags.NotInterestedIds.Count.ToString("N0");
            // Adds four lists and leaves out not-interested ones, so counts of 3, 1, 0 and 2 give
            // 6. An id that appears in two lists is counted twice.
            PipelineCount = (flags.InterestedIds.Count + flags.BidIds.Count + flags.MissedIds.Count + flags.NoFitIds.Count).ToString("N0");

            var open = await openTask;
            OpenCount = open.Total.ToString("N0");
            var unreviewed = await unreviewedTask;
            UnreviewedCount = unreviewed.Total.ToString("N0");

            var pipeline = await pipelineTask;
            var soon = pipeline.Items
                .Where(o => IsClosingWithinDays(o.ClosingDate, 7))
                .OrderBy(o => ParseClose(o.ClosingDate) ?? DateTimeOffset.MaxValue)
                .ToList();
            // The count reflects every match, while the list below shows only the eight earliest.
            ClosingSoonCount = soon.Count.ToString("N0");
            ClosingSoon.Clear();
            foreach (var o in soon.Take(8))
                ClosingSoon.Add(new DashCloseRow(o.Id, o.Title ?? o.Id, CloseLabel(o.ClosingDate), o.Organization));

            var activity = await activityTask;
            // The listing phase is preferred over its last error. With no listing, the activity
            // text is empty and displays as "—".
            _session.Activity = activity.Listing?.Phase ?? activity.Listing?.LastError ?? "";
            ActivityText = string.IsNullOrWhiteSpace(_session.Activity) ? "—" : _session.Activity;
            // Uses the summary when present. Otherwise it shows the state if mail checking is
            // configured, or "Not configured" if it is not.
            MailText = string.IsNullOrWhiteSpace(activity.MailCheck?.Summary)
                ? (activity.MailCheck?.Configured == true ? activity.MailCheck.State : "Not configured")
                : activity.MailCheck.Summary;
            JobsText = FormatJobs(activity.Jobs);

            // The "gmail-alerts" source is excluded case-insensitively from every health figure.
            var sources = (await sourcesTask).Where(s => !string.Equals(s.Id, "gmail-alerts", StringComparison.OrdinalIgnoreCase)).ToList();
            var erroring = sources.Count(s => !string.IsNullOrWhiteSpace(s.Runtime?.LastError));
            // A source with no error and no recorded success counts as neither healthy nor
            // erroring.
            var healthy = sources.Count(s => string.IsNullOrWhiteSpace(s.Runtime?.LastError) && !string.IsNullOrWhiteSpace(s.Runtime?.LastSuccessAt));
            // For example, 3 healthy out of 5 sources with 1 erroring reads "3 / 5 healthy · 1
            // with errors".
            SourcesText = $"{healthy} / {sources.Count} healthy" + (erroring > 0 ? $" · {erroring} with errors" : "");
            StatusMessage = "Ready";
        }, "Loading dashboard…");
    }

    private static string FormatJobs(Models.JobsActivityDto? jobs)
    {
        if (jobs is null) return "Idle";
        var lines = new List<string>();
        if (jobs.InterestedAiFit?.InProgress == true) lines.Add("AI fit");
        if (jobs.InterestedDocCollect?.InProgress == true) lines.Add("Doc collect");
        if (jobs.InterestedDocProcess?.InProgress == true) lines.Add("Doc process");
        if (jobs.AiTriage?.InProgress == true) lines.Add("AI triage");
        if (jobs.InboxDocPipeline?.InProgress == true) lines.Add("Docs");
        if (jobs.AiFit?.InProgress == true) lines.Add("AI fit item");
        // Two running jobs produce, for example, "AI fit · Docs running".
        return lines.Count == 0 ? "Idle" : string.Join(" · ", lines) + " running";
    }

    private static bool IsClosingWithinDays(string? closingDate, int days)
    {
        var d = ParseClose(closingDate);
        if (d is null) return false;
        var now = DateTimeOffset.UtcNow;
        // The window is inclusive at both ends, so dates already past are excluded.
        return d.Value >= now && d.Value <= now.AddDays(days);
    }

    private static DateTimeOffset? ParseClose(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Unparseable text gives null instead of throwing. Parsed values are converted to UTC so
        // they compare consistently.
        return DateTimeOffset.TryParse(raw, out var dt) ? dt.ToUniversalTime() : null;
    }

    private static string CloseLabel(string? closingDate)
    {
        var d = ParseClose(closingDate);
        if (d is null) return "No close date";
        // Compares UTC calendar dates, so the time of day is ignored and the result is a whole
        // number: a close two days ahead gives 2 and "Closes in 2d".
        var days = (d.Value.Date - DateTimeOffset.UtcNow.Date).TotalDays;
        if (days < 0) return "Closed";
        if (days < 1) return "Closes today";
        if (days < 2) return "Closes tomorrow";
        return $"Closes in {(int)days}d";
    }
}
