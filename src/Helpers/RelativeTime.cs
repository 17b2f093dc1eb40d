using System.Globalization;

namespace ProcurementMaui.Helpers;

/// <summary>
/// Short human times for list rows and headers ("3h ago", "Closes in 4d"). Server times are ISO
/// strings; a value without an offset is read as local time.
/// </summary>
public static class RelativeTime
{
    private static DateTimeOffset? Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        return DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var at)
            ? at
            : null;
    }

    /// <summary>"12m", "5h", "3d" for a span; over 60 days the caller shows a date instead.</summary>
    private static string Span(TimeSpan span)
    {
        if (span.TotalMinutes < 60)
            return $"{Math.Max(1, (int)span.TotalMinutes)}m";
        if (span.TotalHours < 24)
            return $"{(int)span.TotalHours}h";
        return $"{(int)span.TotalDays}d";
    }

    /// <summary>
    /// Past times read "just now", "12m ago", "5h ago", "3d ago"; future times "in 3d". Anything
    /// more than 60 days away shows as a date. Blank gives ""; text that is not a date is shown as is.
    /// </summary>
    public static string Format(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return "";
        if (Parse(raw) is not { } at)
            return raw.Trim();
        var delta = DateTimeOffset.Now - at;
        if (Math.Abs(delta.TotalDays) > 60)
            return at.LocalDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (delta >= TimeSpan.Zero)
            return delta.TotalMinutes < 1 ? "just now" : Span(delta) + " ago";
        return "in " + Span(-delta);
    }

    /// <summary>
    /// Close time relative to now: "Closes in 5h", "Closes in 3d", "Closed 2d ago". Null when there
    /// is no readable close date, so callers pick their own wording for "unknown".
    /// </summary>
    public static string? FormatUntilDue(string? raw)
    {
        if (Parse(raw) is not { } due)
            return null;
        var left = due - DateTimeOffset.Now;
        if (left < TimeSpan.Zero)
            return "Closed " + Span(-left) + " ago";
        return "Closes in " + Span(left);
    }

    /// <summary>Plain local date for a table column ("2026-03-04"); blank gives "".</summary>
    public static string FormatDateColumn(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return "";
        return Parse(raw) is { } at
            ? at.LocalDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : raw.Trim();
    }

    /// <summary>
    /// How pressing a close date is: "none" (no readable date), "closed", "urgent" (3 days or less),
    /// "soon" (7 days or less) or "normal".
    /// </summary>
    public static string DeadlineUrgency(string? raw)
    {
        if (Parse(raw) is not { } due)
            return "none";
        var left = due - DateTimeOffset.Now;
        if (left < TimeSpan.Zero)
            return "closed";
        if (left.TotalDays <= 3)
            return "urgent";
        return left.TotalDays <= 7 ? "soon" : "normal";
    }
}
