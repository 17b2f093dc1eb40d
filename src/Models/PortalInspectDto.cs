/*
 * Inspection result for a buyer portal: discovered buyer, signup and login links, account and
 * public-board flags, explanation, next step, source and suggested actions.
 */
namespace ProcurementMaui.Models;

public sealed class PortalInspectDto
{
    public string? BuyerUrl { get; set; }
    public string? SignupUrl { get; set; }
    public string? LoginUrl { get; set; }
    public bool NeedsAccount { get; set; }
    public bool PublicBoard { get; set; }
    public string Meaning { get; set; } = "";
    public string NextStep { get; set; } = "";
    public string Source { get; set; } = "";
    public List<PortalInspectActionDto> Actions { get; set; } = new();
}
