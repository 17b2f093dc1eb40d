/*
 * Listing activity status: running flag, phase, last finish time and error.
 */
namespace ProcurementMaui.Models;

public sealed class ListingActivityDto
{
    public bool InProgress { get; set; }
    public string? Phase { get; set; }
    public string? LastFinishedAt { get; set; }
    public string? LastError { get; set; }
}
