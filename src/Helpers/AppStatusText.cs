/*
 * Builds the mail and sources status lines from ISO timestamps. MailLine prefers a non-blank
 * summary, then configuration and state, and falls back to the age of the last success.
 * SourcesLine picks the newer of two timestamps through NewerIso and TryParse, formats its age
 * with FormatAgo and appends an error count. The optional now fixes the reference time so results
 * can be repeated.
 */
using System.Globalization;

namespace ProcurementMaui.Helpers;

/// <summary>
/// Shared status wording for the status bar and the status view. Pure and
/// platform-free.
/// </summary>
public static class AppStatusText
{
    public static string MailLine(string? summary, bool configured, string? lastSuccessAt, string? state,
        DateTimeOffset? now = null)
    {
        if (!string.IsNullOrWhiteSpace(summary)) return summary.Trim();
        if (!configured) return "Mail: not configured";
        // State is matched case-insensitively; any other state falls through to the timestamp.
        if (string.Equals(state, "never", StringComparison.OrdinalIgnoreCase)) return "Mail: never checked";
        if (string.Equals(state, "error", StringComparison.OrdinalIgnoreCase)) return "Mail: last check failed";
        if (string.Equals(state, "checking", StringComparison.OrdinalIgnoreCase)) return "Mail: checking…";
        var ago = FormatAgo(lastSuccessAt, now);
        // An empty age means the timestamp was blank or unparseable.
        return string.IsNullOrEmpty(ago) ? "Mail: never checked" : $"Mail: last checked {ago}";
    }

    public static string SourcesLine(string? newestSourceSuccessAt, int errorCount, string? fetcherLastRunAt,
        DateTimeOffset? now = null)
    {
        var ago = FormatAgo(NewerIso(newestSourceSuccessAt, fetcherLastRunAt), now);
        var head = string.IsNullOrEmpty(ago) ? "Sources: never fetched" : $"Sources: last checked {ago}";
        if (errorCount <= 0) return head;
        // For example, 3 errors gives "Sources: last checked 5 minutes ago · 3 errors".
        return $"{head} · {(errorCount == 1 ? "1 error" : $"{errorCount} errors")}";
    }

    public static string FormatAgo(string? isoTimestamp, DateTimeOffset? now = null)
    {
        if (string.IsNullOrWhiteSpace(isoTimestamp)) return "";
        if (!DateTimeOffset.TryParse(isoTimestamp, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var then)) return "";
        if (then.Offset == TimeSpan.Zero && then.DateTime.Kind == DateTimeKind.Unspecified)
            then = new DateTimeOffset(DateTime.SpecifyKind(then.DateTime, DateTimeKind.Utc));
        var span = (now ?? DateTimeOffset.UtcNow) - then.ToUniversalTime();
        // A timestamp later than now is clamped to zero and reads "just now".
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        if (span.TotalSeconds < 45) return "just now";
        if (span.TotalMinutes < 1.5) return "1 minute ago";
        // For example, 100 seconds is 1.67 minutes, which is not below 1.5 and so rounds to "2
        // minutes ago".
        if (span.TotalMinutes < 60) return $"{(int)Math.Round(span.TotalMinutes)} minutes ago";
        if (span.TotalHours < 1.5) return "1 hour ago";
        if (span.TotalHours < 24) return $"{(int)Math.Round(span.TotalHours)} hours ago";
        if (span.TotalDays < 1.5) return "1 day ago";
        return $"{(int)Math.Round(span.TotalDays)} days ago";
    }

    private static string? NewerIso(string? left, string? right)
    {
        var l = TryParse(left);
        var r = TryParse(right);
        // If only one side parses, that side's original string is returned; if neither parses, the
        // result is null.
        if (!l.HasValue) return r.HasValue ? right : null;
        // On equal instants the left value is kept.
        return r.HasValue && r.Value > l.Value ? right : left;
    }

    private static DateTimeOffset? TryParse(string? iso)
    {
        if (string.IsNullOrWhiteSpace(iso)) return null;
        // Both sides are converted to UTC so their instants can be compared directly.
        return DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var dt) ? dt.ToUniversalTime() : null;
    }
}
