namespace ProcurementMaui.Models;

/// <summary>
/// A link the inspection suggests following. Url may be missing; the browser skips such actions.
/// </summary>
public sealed class PortalInspectActionDto
{
    public string? Url { get; set; }
    public string Label { get; set; } = "";
    public string? Reason { get; set; }
}
