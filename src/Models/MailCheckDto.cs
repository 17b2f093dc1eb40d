/*
 * Mail check status: configuration, state text, times of last attempt, success and error, and age
 * of the last success in seconds. It also holds the next scheduled check, auto-check and running
 * flags, error text and summary.
 */
namespace ProcurementMaui.Models;

public sealed class MailCheckDto
{
    public bool Configured { get; set; }
    public string Address { get; set; } = "";
    public string State { get; set; } = "";
    public string? LastAttemptAt { get; set; }
    public string? LastSuccessAt { get; set; }
    public string? LastErrorAt { get; set; }
    public int? SuccessAgeSeconds { get; set; }
    public string? NextCheckAt { get; set; }
    public bool AutoCheckEnabled { get; set; }
    public bool InProgress { get; set; }
    public string LastError { get; set; } = "";
    public string Summary { get; set; } = "";
}
