/*
 * Builds a bindable list row from an OpportunityDto. From copies the DTO fields, turns dates into
 * relative text, and reads counts, buyer data and a stored AI fit result out of the string Details
 * dictionary. Most display strings are computed properties over those values, so only the
 * observable AI fields and flags raise change notifications, and their partial change hooks
 * re-raise the computed names that depend on them. ApplyFit later overwrites the AI fields from a
 * fresh brief, and OpenUrlAsync hands the listing address to the platform launcher. The parsing
 * helpers return defaults on missing or malformed input instead of throwing.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel;
using ProcurementMaui.Helpers;
using ProcurementMaui.Models;

namespace ProcurementMaui.ViewModels;

/// <summary>
/// Observable row for opportunities list, plus derived UI strings from OpportunityDto.
/// </summary>
public partial class OpportunityRow : ObservableObject
{
    public static OpportunityRow From(OpportunityDto o)
    {
        // The AI tuple is worked out first so its three parts can be assigned inside the
        // initializer; missing Details keys fall back to 0 or an empty string.
        var ai = TryAiScore(o);
        // Only the exact value "1" marks the buyer as unknown; any other value, such as "true",
        // leaves BuyerUnknown false.
        return new OpportunityRow
        {
            Id = o.Id,
            Title = o.Title,
            Url = o.Url,
            Organization = o.Organization,
            SourceName = o.SourceName ?? o.Source,
            NoticeType = o.NoticeType,
            PublishedDate = o.PublishedDate,
            PublishedRelative = RelativeTime.Format(BrowseHelpers.ToPastTimestamp(o.PublishedDate)),
            ClosingDate = o.ClosingDate,
            ClosingRelative = RelativeTime.FormatUntilDue(o.ClosingDate),
            Description = Truncate(o.Description, 220),
            RelevanceScore = o.RelevanceScore,
            RelevanceBand = o.RelevanceBand,
            DocCount = ParseInt(o.Details, "attachments_downloaded"),
            ProcessedCount = ParseInt(o.Details, "documents_processed_ok"),
            CostSummary = ParseText(o.Details, "bid_cost_summary"),
            ReviewStatus = ParseText(o.Details, "review_status"),
            BuyerUrl = ParseText(o.Details, "buyer_url"),
            BuyerHost = ParseText(o.Details, "buyer_host"),
            BuyerUnknown = ParseText(o.Details, "buyer_unknown") == "1",
            DetailDepth = ParseText(o.Details, "detail_depth"),
            AiScore = ai.score,
            AiRecommendation = ai.recommendation,
            FitInsight = ai.insight
        };
    }

    /// <summary>
    /// These are plain properties, so changing one after construction does not refresh bindings.
    /// </summary>
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Url { get; set; }
    public string? Organization { get; set; }
    public string? SourceName { get; set; }
    public string? NoticeType { get; set; }
    public string? PublishedDate { get; set; }
    public string PublishedRelative { get; set; } = "";
    public string? ClosingDate { get; set; }
    public string ClosingRelative { get; set; } = "";
    public string? Description { get; set; }
    public double RelevanceScore { get; set; }
    public string? RelevanceBand { get; set; }
    public int DocCount { get; set; }
    public int ProcessedCount { get; set; }
    public string CostSummary { get; set; } = "";
    public string ReviewStatus { get; set; } = "";
    public bool HasCostSummary => !string.IsNullOrWhiteSpace(CostSummary);
    /// <summary>
    /// Matching is case-sensitive: ParseText trims ReviewStatus but keeps its case, so "Bid" yields
    /// no outcome.
    /// </summary>
    public bool HasOutcome => ReviewStatus is "bid" or "missed";
    public string OutcomeLabel => ReviewStatus switch
    {
        "bid" => "Bid on",
        "missed" => "Missed close",
        _ => ""
    };

    /// <summary>
    /// Carries its own leading separator so it can be appended directly after other text, and is
    /// empty when there is no summary.
    /// </summary>
    public string CostSpan => HasCostSummary ? " · " + CostSummary : "";

    public bool HasUrl => !string.IsNullOrWhiteSpace(Url);

    public string BuyerUrl { get; set; } = "";
    public string BuyerHost { get; set; } = "";
    public bool BuyerUnknown { get; set; }
    public string DetailDepth { get; set; } = "";

    public bool HasBuyerSite => !string.IsNullOrWhiteSpace(BuyerUrl);
    public bool HasBuyerStatus => BuyerUnknown || HasBuyerSite;

    public string BuyerSiteLine
    {
        get
        {
            if (BuyerUnknown) return "Buyer unknown";
            if (!HasBuyerSite) return "";
            var host = !string.IsNullOrWhiteSpace(BuyerHost) ? BuyerHost : HostLabel(BuyerUrl);
            return "Buyer · " + host;
        }
    }

    public string DepthLabel => DetailDepth switch
    {
        "buyer_docs" => "Listing + buyer documents",
        "buyer_found" => "Listing + buyer site",
        "listing" => "Listing",
        _ => ""
    };

    /// <summary>
    /// Blank parts are dropped so no doubled separators appear. With score 72.4, AI 80, no depth,
    /// organization "City" and closing "in 3 days" this gives "72 rules · 80 AI · City · in 3
    /// days".
    /// </summary>
    public string ListMeta => string.Join(" · ", new[]
    {
        ScoreLine,
        DepthLabel,
        Organization,
        ClosingRelative
    }.Where(s => !string.IsNullOrWhiteSpace(s)));

    public string PublishedColumn => RelativeTime.FormatDateColumn(PublishedDate);

    public string ClosingColumn => RelativeTime.FormatDateColumn(ClosingDate);

    /// <summary>
    /// The "0" format rounds the rule score to a whole number, and a dash stands in for a missing
    /// AI score.
    /// </summary>
    public string ScoreLine =>
        AiScore is { } s
            ? $"{RelevanceScore:0} rules · {s} AI"
            : $"{RelevanceScore:0} rules · — AI";

    public bool HasFitInsight => !string.IsNullOrWhiteSpace(FitInsight);

    /// <summary>pursue | maybe | skip</summary>
    public string RecommendationLabel
    {
        get
        {
            // Case and surrounding spaces are ignored and "match" counts as pursue; once a score
            // exists, any other value maps to "maybe", so a scored row always has a label.
            var r = (AiRecommendation ?? "").Trim().ToLowerInvariant();
            return r switch
            {
                "pursue" or "match" => "pursue",
                "skip" => "skip",
                "maybe" => "maybe",
                _ when AiScore is not null => "maybe",
                _ => ""
            };
        }
    }

    public bool HasRecommendation => RecommendationLabel.Length > 0;

    public string HeuristicLine => $"{RelevanceScore:0} rules";

    public string AiLine => AiScore is { } s ? $"{s} AI" : "No catalog fit yet";

    public string BuyerCloseLine => string.Join(" · ", new[] { Organization, ClosingRelative }
        .Where(s => !string.IsNullOrWhiteSpace(s)));

    public string DocsLine
    {
        get
        {
            // ParseInt clamps counts at zero, so the LLM count appears only when it is positive.
            if (ProcessedCount <= 0)
                return $"{DocCount} downloaded";
            return $"{DocCount} downloaded · {ProcessedCount} LLM";
        }
    }

    /// <summary>
    /// The insight is the first non-blank of FitWhy, Rationale and DisplaySummary, cut to 280
    /// characters; assigning the generated properties fires the change hooks below.
    /// </summary>
    public void ApplyFit(AiFitBriefDto brief)
    {
        AiScore = brief.FitScore;
        AiRecommendation = brief.Recommendation;
        var insight = brief.FitWhy;
        if (string.IsNullOrWhiteSpace(insight))
            insight = brief.Rationale;
        if (string.IsNullOrWhiteSpace(insight))
            insight = brief.DisplaySummary;
        FitInsight = Truncate(insight, 280) ?? "";
    }

    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private int? _aiScore;

    [ObservableProperty]
    private string? _aiRecommendation;

    [ObservableProperty]
    private string _fitInsight = "";

    [ObservableProperty]
    private bool _isFitting;

    /// <summary>
    /// ScoreLine, ListMeta and AiLine are computed from AiScore and the "maybe" fallback depends on
    /// it, so bindings would show stale text without these re-raises.
    /// </summary>
    partial void OnAiScoreChanged(int? value)
    {
        OnPropertyChanged(nameof(ScoreLine));
        OnPropertyChanged(nameof(ListMeta));
        OnPropertyChanged(nameof(AiLine));
        OnPropertyChanged(nameof(HasRecommendation));
        OnPropertyChanged(nameof(RecommendationLabel));
    }

    /// <summary>
    /// The score lines do not read the recommendation, so only the label pair is raised here.
    /// </summary>
    partial void OnAiRecommendationChanged(string? value)
    {
        OnPropertyChanged(nameof(HasRecommendation));
        OnPropertyChanged(nameof(RecommendationLabel));
    }

    partial void OnFitInsightChanged(string value)
    {
        OnPropertyChanged(nameof(HasFitInsight));
    }

    [RelayCommand]
    private async Task OpenUrlAsync()
    {
        // An address that is not absolute (no scheme) cannot be opened.
        if (!HasUrl || !Uri.TryCreate(Url, UriKind.Absolute, out var uri)) return;
        await Launcher.Default.OpenAsync(uri);
    }

    /// <summary>
    /// The fit_score must be a JSON number that fits an Int32; a quoted "80" or 80.5 leaves the
    /// score null. Unlike ApplyFit, the insight falls back only to rationale. A parse failure
    /// returns the same empty tuple as a missing key.
    /// </summary>
    private static (int? score, string? recommendation, string insight) TryAiScore(OpportunityDto o)
    {
        if (o.Details is null) return (null, null, "");
        if (!o.Details.TryGetValue("ai_fit_json", out var raw) || string.IsNullOrWhiteSpace(raw))
            return (null, null, "");
        try
        {
            // The document is disposed on exit, so every value is copied out as a string or int
            // before returning.
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            int? score = null;
            if (root.TryGetProperty("fit_score", out var s) && s.TryGetInt32(out var n))
                score = n;
            var rec = ReadJsonString(root, "recommendation");
            var why = ReadJsonString(root, "fit_why") ?? ReadJsonString(root, "rationale") ?? "";
            return (score, rec, Truncate(why, 280) ?? "");
        }
        catch
        {
        }

        return (null, null, "");
    }

    private static string? ReadJsonString(JsonElement root, string name)
    {
        // Numbers, null and other non-string values give null rather than their raw text.
        if (!root.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String)
            return null;
        var s = el.GetString()?.Trim();
        return string.IsNullOrWhiteSpace(s) ? null : s;
    }

    private static string ParseText(Dictionary<string, string>? details, string key)
    {
        // A key that is present but holds null also gives an empty string.
        if (details is not null && details.TryGetValue(key, out var v))
            return v?.Trim() ?? "";
        return "";
    }

    private static int ParseInt(Dictionary<string, string>? details, string key)
    {
        if (details is null || !details.TryGetValue(key, out var v)) return 0;
        // Negative, unparseable or overflowing values all become 0, so "-3" gives 0 and "12" gives
        // 12.
        return int.TryParse(v, out var n) ? Math.Max(0, n) : 0;
    }

    private static string HostLabel(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return "";
        var host = uri.Host;
        return host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host[4..] : host;
    }

    private static string? Truncate(string? s, int max)
    {
        // Null or whitespace-only text gives null, which is why callers add ?? "".
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();
        // The result never exceeds max: a 300-character text with max 280 keeps 279 characters
        // plus the ellipsis.
        return s.Length <= max ? s : s[..(max - 1)] + "…";
    }
}
