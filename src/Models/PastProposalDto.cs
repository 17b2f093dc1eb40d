namespace ProcurementMaui.Models;

/// <summary>
/// A past bid in the proposal library, addressed by its Slug.
/// </summary>
public sealed class PastProposalDto
{
    public string Slug { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Buyer { get; set; }
    public string? Outcome { get; set; }
    public string? OutcomeNotes { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Only the single-proposal endpoint fills the timeline; list items leave it empty.
    /// </summary>
    public List<PastProposalNoteDto> Timeline { get; set; } = new();
}

public sealed class PastProposalNoteDto
{
    public string Body { get; set; } = "";
}
