/*
 * Plain data holder pairing a forecast group's Label with its Count.
 */
namespace ProcurementMaui.Models;

public sealed class InboxDocForecastGroupDto
{
    public string Label { get; set; } = "";
    public int Count { get; set; }
}
