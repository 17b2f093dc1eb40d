/*
 * Picture of the two fit layers. One is keyword heuristics: threshold, weighted rule groups, field
 * weights, score bands and learned terms. The other is the AI layer: its configuration, catalog
 * state, system prompts and catalog excerpts. Both nested objects are created on construction, so
 * a fresh instance never has a null Heuristics or AiFit.
 */
namespace ProcurementMaui.Models;

/// <summary>Heuristics + AI fit rules and catalog state (Settings logic visibility).</summary>
public sealed class FitOverviewDto
{
    public HeuristicsOverviewDto Heuristics { get; set; } = new();
    public AiFitOverviewDto AiFit { get; set; } = new();
}

public sealed class HeuristicsOverviewDto
{
    public string Version { get; set; } = "";
    public double Threshold { get; set; }
    public List<WeightedRuleDto> CapabilityRules { get; set; } = new();
    public List<WeightedRuleDto> ProcurementRules { get; set; } = new();
    public List<WeightedRuleDto> ExclusionRules { get; set; } = new();
    public bool HasZallavoCapabilityRule { get; set; }
    public bool HasZallavoOutOfScopeRule { get; set; }
    public List<FieldWeightDto> FieldWeights { get; set; } = new();
    public List<ScoreBandDto> Bands { get; set; } = new();
    public List<string> LearnedTerms { get; set; } = new();
    public string? LearnedAt { get; set; }
    /// <summary>
    /// Stored apart from LearnedTerms; this type does not derive it from the list's length.
    /// </summary>
    public int LearnedTermCount { get; set; }
}

public sealed class AiFitOverviewDto
{
    public bool AzureConfigured { get; set; }
    public string? AzureEndpoint { get; set; }
    public string? AzureDeployment { get; set; }
    public string? CatalogSource { get; set; }
    public string? CatalogMessage { get; set; }
    public string? InventoryCapturedAt { get; set; }
    public string? InventoryWatermark { get; set; }
    public bool InventoryNeedsRefresh { get; set; }
    public bool HasCatalogOverride { get; set; }
    public bool HasCatalogJson { get; set; }
    public int CapabilityCount { get; set; }
    public int FactCount { get; set; }
    public int HighConfidenceFacts { get; set; }
    public string FitSystemPrompt { get; set; } = "";
    public string ExplainSystemPrompt { get; set; } = "";
    public string TriageSystemPrompt { get; set; } = "";
    /// <summary>
    /// Character limits for the fit and triage catalog excerpts default to 14000 and 3500 unless
    /// another value is assigned.
    /// </summary>
    public int FitExcerptMaxChars { get; set; } = 14000;
    public int TriageExcerptMaxChars { get; set; } = 3500;
    /// <summary>
    /// Actual excerpt lengths are held separately from the limits above; this type does not compare
    /// the two.
    /// </summary>
    public int FitExcerptChars { get; set; }
    public int TriageExcerptChars { get; set; }
    public string FitCatalogExcerpt { get; set; } = "";
    public string TriageCatalogExcerpt { get; set; } = "";
}
