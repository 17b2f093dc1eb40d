/*
 * Outcome of relevance learning: added and removed terms, example and rescore counts, learn time,
 * scoring version, and whether AI was used with its summary or error.
 */
namespace ProcurementMaui.Models;

public sealed class RelevanceLearnResultDto
{
    public bool Changed { get; set; }
    public List<string> Terms { get; set; } = new();
    public List<string> RemovedTerms { get; set; } = new();
    public string Message { get; set; } = "";
    public int Examples { get; set; }
    public int Rescored { get; set; }
    public string? LearnedAt { get; set; }
    public string? ScoringVersion { get; set; }
    public bool AiUsed { get; set; }
    public string AiSummary { get; set; } = "";
    public string AiError { get; set; } = "";
}
