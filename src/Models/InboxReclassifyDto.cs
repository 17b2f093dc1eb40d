/*
 * Reclassification counts: total rows, procurement matches, and rows actually updated.
 */
namespace ProcurementMaui.Models;

public sealed class InboxReclassifyDto
{
    public bool Ok { get; set; }
    public int Total { get; set; }
    public int Procurement { get; set; }
    public int Updated { get; set; }
}
