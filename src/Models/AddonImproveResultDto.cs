/*
 * Addon improve result: explanation, suggested fix, optional script, and whether it was applied.
 */
namespace ProcurementMaui.Models;

public sealed class AddonImproveResultDto
{
    public string AddonId { get; set; } = "";
    public string Meaning { get; set; } = "";
    public string FixSuggestion { get; set; } = "";
    public string? Script { get; set; }
    public bool Applied { get; set; }
}
