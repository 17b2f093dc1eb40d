/*
 * Sender list change outcome: current senders, affected sender, removed sender, optional
 * reclassification counts.
 */
namespace ProcurementMaui.Models;

public sealed class ProcurementSenderResultDto
{
    public bool Ok { get; set; }
    public List<string> Senders { get; set; } = new();
    public string? Sender { get; set; }
    public string? Removed { get; set; }
    public Dictionary<string, int>? Reclassified { get; set; }
}
