// Part of the stand-in for the procurement back end (see Program.cs): relevance and catalog-fit scoring.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ProcurementServer;

/// <summary>
/// The fit of a notice is computed from the Zallavo catalog: each catalog item is covered by the
/// share of its terms the notice mentions (title hits weigh by the profile's field weights), and
/// the items combine as 1 − Π(1 − coverage/2). The relevance profile's rules then add or subtract
/// their weights, learned terms add a little, and the profile's bands name the result.
/// </summary>
public static class Scoring
{
    public sealed record Hit(JsonObject Item, List<string> Terms, double Coverage)
    {
        public string Id => (string)Item["id"]!;
        public string Title => (string)Item["title"]!;
    }

    public static bool Mentions(string text, string term) =>
        Regex.IsMatch(text, @"(?<![\p{L}\p{N}])" + Regex.Escape(term.Trim()), RegexOptions.IgnoreCase);

    public static IEnumerable<JsonObject> Catalog(Store s) => s.Seed["catalog"]!.AsArray().Select(c => c!.AsObject());
    static List<string> Tags(JsonObject item) => item["tags"]!.AsArray().Select(t => (string)t!).ToList();

    public static List<Hit> Match(Store s, string title, string body)
    {
        var weights = s.Settings["relevance_profile"]?["field_weights"] as JsonObject;
        double W(string field) => weights?[field] is JsonValue v && v.TryGetValue<double>(out var w) ? w : 1;
        var hits = new List<Hit>();
        foreach (var item in Catalog(s))
        {
            var tags = Tags(item);
            var found = tags.Where(t => Mentions(title, t) || Mentions(body, t)).ToList();
            if (found.Count == 0) continue;
            var sum = found.Sum(t => Mentions(title, t) ? W("title") : W("description"));
            hits.Add(new Hit(item, found, Math.Min(1, sum / tags.Count)));
        }
        return hits.OrderByDescending(h => h.Coverage).ToList();
    }

    /// <summary>Each item adds half its coverage of what is left, so one item fully covered gives 50 and breadth across items lifts the score.</summary>
    public static int Combine(IEnumerable<Hit> hits) => (int)Math.Round(100 * (1 - hits.Aggregate(1.0, (p, h) => p * (1 - h.Coverage / 2))));

    public static void RescoreAll(Store s)
    {
        foreach (var o in s.Opps) Rescore(s, o);
    }

    public static void Rescore(Store s, Opp o)
    {
        var title = o.Title;
        var text = title + "\n" + o.Description;
        var hits = Match(s, title, o.Description ?? "");
        double score = Combine(hits);
        var reasons = hits.Select(h => $"Catalog: {h.Title} ({string.Join(", ", h.Terms)})").ToList();
        var profile = s.Settings["relevance_profile"]?.AsObject();
        foreach (var (key, sign) in new[] { ("rules", 1), ("procurement_rules", 1), ("negative_rules", -1) })
            foreach (var rule in profile?[key]?.AsArray() ?? [])
            {
                var term = rule!["terms"]?.AsArray().Select(t => (string)t!).FirstOrDefault(t => Mentions(text, t));
                if (term is null) continue;
                var w = rule["weight"]?.GetValue<double>() ?? 0;
                score += sign * w;
                reasons.Add($"{(sign > 0 ? "+" : "−")}{w:0} {rule["name"]} ({term})");
            }
        var learned = s.Settings["relevance_learned_terms"]?.AsArray().Select(t => (string)t!).Where(t => Mentions(text, t)).Take(5).ToList() ?? [];
        if (learned.Count > 0)
        {
            score += 2 * learned.Count;
            reasons.Add("+" + 2 * learned.Count + " learned (" + string.Join(", ", learned) + ")");
        }
        o.RelevanceScore = Math.Clamp(Math.Round(score), 0, 100);
        o.RelevanceBand = (profile?["bands"]?.AsArray() ?? [])
            .OrderByDescending(b => b!["minimum"]?.GetValue<double>() ?? 0)
            .FirstOrDefault(b => o.RelevanceScore >= (b!["minimum"]?.GetValue<double>() ?? 0))?["name"]?.GetValue<string>();
        o.RelevanceReasons = reasons;
    }

    public static string Recommendation(int score, double threshold) => score >= 60 ? "pursue" : score >= threshold ? "maybe" : "skip";

    /// <summary>Sentences that state an obligation (must, shall, required…), with an "FN-01"-style reference when the line carries one.</summary>
    public static IEnumerable<(string? Ref, string Text)> Obligations(string text, bool broad = false)
    {
        var modal = broad ? @"\b(must|shall|required|mandatory|should|preferred|will be evaluated)\b" : @"\b(must|shall|required|mandatory)\b";
        foreach (var sentence in text.Split('\n').SelectMany(line => Regex.Split(line.Trim(), @"(?<=[.!?])\s+")))
        {
            var m = Regex.Match(sentence, @"^(?:REQ\s+)?([A-Z]{1,4}-\d+)[:.]\s*(.+)$");
            if (m.Success) yield return (m.Groups[1].Value, m.Groups[2].Value.Trim());
            else if (Regex.IsMatch(sentence, modal, RegexOptions.IgnoreCase) && sentence.Length > 20) yield return (null, sentence);
        }
    }

    /// <summary>
    /// The catalog fit of one notice over its text and every document read so far, in the shape
    /// the client parses from details.ai_fit_json.
    /// </summary>
    public static JsonObject Fit(Store s, Opp o)
    {
        var docs = s.DocumentText(o.Id);
        var body = o.Description + "\n" + docs;
        var hits = Match(s, o.Title, body);
        var score = Combine(hits);
        var all = (o.Title + "\n" + body);
        var gaps = Obligations(body)
            .Where(ob => !Catalog(s).SelectMany(Tags).Any(t => Mentions(ob.Text, t)))
            .Take(5)
            .Select((g, i) => new JsonObject { ["id"] = g.Ref ?? $"G{i + 1}", ["label"] = Cut(g.Text, 100), ["explanation"] = "No catalog capability covers this." })
            .ToList();
        var names = hits.Select(h => h.Title).ToList();
        var why = names.Count == 0
            ? "No catalog capability is mentioned in the notice" + (docs.Length > 0 ? " or its documents." : ".")
            : $"Matches {string.Join(", ", names)}" + (gaps.Count > 0 ? $"; {gaps.Count} stated requirement(s) not covered." : ".");
        string Dim(string dimension) => hits.Any(h => (string?)h.Item["dimension"] == dimension) ? "yes" : "no";
        var software = hits.Count > 0 && Regex.IsMatch(all, @"\b(software|system|saas|app|platform|solution)\b", RegexOptions.IgnoreCase);
        return new JsonObject
        {
            ["fit_score"] = score,
            ["recommendation"] = Recommendation(score, s.Threshold),
            ["fit_why"] = why,
            ["rationale"] = why + (docs.Length > 0 ? " Documents were included." : " Only the notice text was read."),
            ["display_summary"] = $"Fit {score}/100: {why}",
            ["meets"] = new JsonArray(hits.Select(h => (JsonNode)new JsonObject
            {
                ["id"] = h.Id, ["label"] = h.Title, ["explanation"] = $"Mentions {string.Join(", ", h.Terms)}.",
            }).ToArray()),
            ["gaps"] = new JsonArray(gaps.ToArray<JsonNode>()),
            ["signals"] = new JsonArray(hits.SelectMany(h => h.Terms).Distinct().Select(t => (JsonNode)t).ToArray()),
            ["software_solution"] = software ? "yes" : "no",
            ["asset_management"] = Dim("asset_management"),
            ["safety_management"] = Dim("safety_management"),
        };
    }

    public static string Cut(string text, int max) => text.Length <= max ? text : text[..(max - 1)] + "…";

    /// <summary>Lower-case words (or numbers) of three characters or more, for the simple searches (library, similar notices, chat).</summary>
    public static HashSet<string> Words(string? text) =>
        Regex.Matches((text ?? "").ToLowerInvariant(), @"[\p{L}\p{N}]{3,}").Select(m => m.Value).Where(w => !Stop.Contains(w)).ToHashSet();

    static readonly HashSet<string> Stop = ["the", "and", "for", "are", "was", "you", "our", "has", "not", "any", "all", "can", "may", "who", "how", "why", "its", "per",
        "does", "with", "from", "that", "this", "will", "shall", "must", "have", "their", "which", "into", "each", "other", "than", "then", "they", "there",
        "these", "what", "when", "where", "about", "should", "would", "could", "also"];

    /// <summary>Words every notice uses, which say nothing about fit, so relevance learning skips them.</summary>
    public static readonly HashSet<string> Generic = ["bidders", "bidder", "document", "documents", "system", "systems", "software", "solution", "services",
        "service", "provide", "required", "requirements", "proposal", "proposals", "vendor", "contractor", "including", "include", "support", "notice"];

    /// <summary>An excerpt of about 160 characters around the first word of the query the text contains.</summary>
    public static string Excerpt(string text, IEnumerable<string> words)
    {
        var at = words.Select(w => text.IndexOf(w, StringComparison.OrdinalIgnoreCase)).Where(i => i >= 0).DefaultIfEmpty(0).Min();
        var start = Math.Max(0, at - 60);
        return (start > 0 ? "…" : "") + Cut(text[start..].Replace('\n', ' '), 160);
    }
}
