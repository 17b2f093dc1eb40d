namespace ProcurementMaui.Models;

/// <summary>
/// State of one server-side background job, as the bid job stream and the activity endpoint send
/// it. Phase "done" or "error" marks the end of a run.
/// </summary>
public sealed class BatchJobStatusDto
{
    public string? OpportunityId { get; set; }
    public bool InProgress { get; set; }
    /// <summary>
    /// True once the job runs on its own on the server, so closing the app does not stop it.
    /// </summary>
    public bool SafeToClose { get; set; }
    public string? Where { get; set; }
    public string? Phase { get; set; }
    public string? Message { get; set; }
}
