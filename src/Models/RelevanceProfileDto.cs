/*
 * Editable relevance scoring profile: weighted term rules in three groups, case-insensitive field
 * weights and named score bands. Each part has a Clone, so an edited copy leaves the source
 * untouched. FieldWeightRows presents the dictionary as editable rows, and ToPayload turns the
 * profile into an anonymous object with camelCase names.
 */
namespace ProcurementMaui.Models;

public sealed class WeightedRuleDto
{
    public string Name { get; set; } = "";
    public double Weight { get; set; }
    public List<string> Terms { get; set; } = new();

    /// <summary>
    /// Comma-separated view of Terms for text editing; setting it replaces Terms with a freshly
    /// split list rather than changing the old one.
    /// </summary>
    public string TermsText
    {
        get => string.Join(", ", Terms);
        set => Terms = SplitTerms(value);
    }

    public WeightedRuleDto Clone() => new()
    {
        Name = Name,
        Weight = Weight,
        Terms = Terms.ToList(),
    };

    /// <summary>
    /// Null becomes empty; pieces are trimmed, blanks dropped, and case-insensitive duplicates
    /// removed keeping the first spelling, e.g. " a, B ,,b" gives ["a", "B"].
    /// </summary>
    public static List<string> SplitTerms(string? value)
    {
        return (value ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(term => !string.IsNullOrWhiteSpace(term))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}

public sealed class ScoreBandDto
{
    public string Name { get; set; } = "";
    public double Minimum { get; set; }

    public ScoreBandDto Clone() => new() { Name = Name, Minimum = Minimum };
}

public sealed class FieldWeightDto
{
    public string Name { get; set; } = "";
    public double Weight { get; set; }

    public FieldWeightDto Clone() => new() { Name = Name, Weight = Weight };
}

public sealed class ScoringProfileDto
{
    public string Version { get; set; } = "relevance-rules-v1";
    public List<WeightedRuleDto> Rules { get; set; } = new();
    public List<WeightedRuleDto> ProcurementRules { get; set; } = new();
    public List<WeightedRuleDto> NegativeRules { get; set; } = new();
    public Dictionary<string, double> FieldWeights { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public List<ScoreBandDto> Bands { get; set; } = new();

    /// <summary>
    /// The getter builds new rows on each call, so editing a returned row leaves FieldWeights
    /// unchanged; assign the whole list back instead.
    /// </summary>
    public List<FieldWeightDto> FieldWeightRows
    {
        get => FieldWeights
            .Select(pair => new FieldWeightDto { Name = pair.Key, Weight = pair.Value })
            .ToList();
        // Blank names are skipped, and names are trimmed and grouped case-insensitively. The last
        // weight wins under the first spelling, e.g. Title=2 then " title "=3 gives Title=3.
        set => FieldWeights = value
            .Where(row => !string.IsNullOrWhiteSpace(row.Name))
            .GroupBy(row => row.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.Last().Weight,
                StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Deep copy: rule term lists, bands and the weight dictionary are all new, and the dictionary
    /// keeps case-insensitive lookup.
    /// </summary>
    public ScoringProfileDto Clone() => new()
    {
        Version = Version,
        Rules = Rules.Select(rule => rule.Clone()).ToList(),
        ProcurementRules = ProcurementRules.Select(rule => rule.Clone()).ToList(),
        NegativeRules = NegativeRules.Select(rule => rule.Clone()).ToList(),
        FieldWeights = new Dictionary<string, double>(FieldWeights, StringComparer.OrdinalIgnoreCase),
        Bands = Bands.Select(band => band.Clone()).ToList(),
    };

    /// <summary>
    /// Rule and band sequences are lazy Select calls, and fieldWeights and terms point at the live
    /// collections. Changes made before the payload is enumerated therefore show up in it.
    /// </summary>
    public object ToPayload() => new
    {
        version = Version,
        rules = Rules.Select(ToRulePayload),
        procurementRules = ProcurementRules.Select(ToRulePayload),
        negativeRules = NegativeRules.Select(ToRulePayload),
        fieldWeights = FieldWeights,
        bands = Bands.Select(band => new { name = band.Name, minimum = band.Minimum }),
    };

    private static object ToRulePayload(WeightedRuleDto rule) => new
    {
        name = rule.Name,
        weight = rule.Weight,
        terms = rule.Terms,
    };
}
