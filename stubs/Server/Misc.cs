// Part of the stand-in for the procurement back end (see Program.cs): library, catalog, fit overview, portal help, buyer accounts, addons.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ProcurementServer;

/// <summary>The proposal library, the Zallavo catalog (facts, trust questionnaire, ask, search), fit overview, portal browser help, buyer accounts and addons.</summary>
public static class Misc
{
    static readonly string[] Outcomes = ["unknown", "pipeline", "no-bid", "submitted", "shortlisted", "awarded", "declined", "lost", "withdrawn"];
    static readonly string[] Stances = ["yes", "no", "partial", "unknown"];

    public static void Map(WebApplication app, Store s)
    {
        // ── Library ──
        app.MapGet("/api/library/proposals", () => Http.Json(new { items = s.Proposals.Select(p => Proposal(p, false)) }));
        app.MapGet("/api/library/search", (HttpRequest r) => Http.Json(new { query = r.Q("q") ?? "", items = SearchProposals(s, r.Q("q") ?? "", r.QInt("limit", 8)) }));
        app.MapGet("/api/library/proposals/{slug}", (string slug) => Http.Json(Proposal(Find(s, slug), true)));
        app.MapPatch("/api/library/proposals/{slug}", async (string slug, HttpRequest r) =>
        {
            var p = Find(s, slug);
            var b = await r.Body();
            if (b.Str("outcome") is { } outcome)
            {
                if (!Outcomes.Contains(outcome)) throw new ApiError(400, $"Unknown outcome \"{outcome}\"; use one of {string.Join(", ", Outcomes)}.");
                if (outcome != (string?)p["outcome"]) Timeline(p, $"Outcome set to {outcome} ({DateTime.UtcNow:yyyy-MM-dd})");
                p["outcome"] = outcome;
            }
            if (b.ContainsKey("outcome_notes")) p["outcome_notes"] = b.Str("outcome_notes");
            if (b.ContainsKey("notes")) p["notes"] = b.Str("notes");
            return Http.Json(Proposal(p, true));
        });
        app.MapPost("/api/library/proposals/{slug}/notes", async (string slug, HttpRequest r) =>
        {
            var p = Find(s, slug);
            var note = (await r.Body()).Str("note") ?? "";
            if (note.Trim().Length == 0) throw new ApiError(400, "The note is empty.");
            Timeline(p, note.Trim());
            return Http.Json(Proposal(p, true));
        });

        // ── Zallavo catalog ──
        app.MapGet("/api/zallavo/catalog", () => Http.Json(Catalog(s)));
        app.MapGet("/api/zallavo/operator-facts", () => Http.Json(Facts(s)));
        app.MapPut("/api/zallavo/operator-facts", async (HttpRequest r) =>
        {
            var b = await r.Body();
            s.OperatorFacts = b.Str("text") ?? "";
            s.FactsUpdatedAt = Store.Now;
            s.Write("catalog", "Operator facts saved");
            return Http.Json(new { operator_facts = Facts(s), catalog = Catalog(s), refresh = Refresh(s, b) });
        });
        app.MapGet("/api/zallavo/trust-ops", () => Http.Json(TrustOps(s)));
        app.MapPut("/api/zallavo/trust-ops", async (HttpRequest r) =>
        {
            var b = await r.Body();
            var questions = b["questions"] as JsonArray ?? throw new ApiError(400, "questions is required.");
            foreach (var q in questions)
                if (!Stances.Contains((string?)q?["stance"])) throw new ApiError(400, $"Stance of \"{q?["id"]}\" must be one of {string.Join(", ", Stances)}.");
            s.TrustOps = questions.Select(q => q!.DeepClone().AsObject()).ToList();
            s.Write("catalog", "Trust & ops questionnaire saved");
            return Http.Json(new { questionnaire = TrustOps(s), catalog = Catalog(s), refresh = Refresh(s, b) });
        });
        app.MapPost("/api/zallavo/ask", async (HttpRequest r) =>
        {
            var question = (await r.Body()).Str("question") ?? "";
            var words = Scoring.Words(question);
            if (words.Count == 0) throw new ApiError(400, "Ask a question first.");
            var lines = Scoring.Catalog(s).Where(c => Scoring.Words($"{c["title"]} {c["body"]} {string.Join(' ', c["tags"]!.AsArray())}").Overlaps(words))
                .Select(c => $"{c["title"]}: {c["body"]}")
                .Concat(s.OperatorFacts.Split('\n').Where(l => Scoring.Words(l).Overlaps(words)).Select(l => "Operator fact: " + l.Trim().TrimStart('-', ' ')))
                .Concat(s.TrustOps.Where(q => Scoring.Words($"{q["question"]} {q["notes"]}").Overlaps(words)).Select(q => $"Trust & ops: {q["question"]} {q["stance"]}. {q["notes"]}".Trim()))
                .ToList();
            return Http.Json(new
            {
                answer = lines.Count == 0 ? $"The catalog, operator facts and trust questionnaire say nothing about {string.Join(", ", words)}." : string.Join("\n", lines),
                message = $"{lines.Count} catalog entr{(lines.Count == 1 ? "y" : "ies")} matched.", model = "catalog search",
            });
        });
        app.MapGet("/api/zallavo/search", (HttpRequest r) =>
        {
            var q = r.Q("q") ?? "";
            var limit = r.QInt("limit", 8);
            var words = Scoring.Words(q);
            List<JsonObject> Hits(IEnumerable<(string Title, string Path, string Text)> docs) => docs
                .Select(d => (d, score: words.Count == 0 ? 0 : (double)Scoring.Words(d.Title + " " + d.Text).Intersect(words).Count() / words.Count))
                .Where(x => x.score > 0).OrderByDescending(x => x.score).Take(limit)
                .Select(x => new JsonObject { ["title"] = x.d.Title, ["path"] = x.d.Path, ["excerpt"] = Scoring.Excerpt(x.d.Text, words), ["score"] = Math.Round(x.score, 2) }).ToList();
            return Http.Json(new
            {
                query = q,
                code = Hits(s.Seed["code_index"]!.AsArray().Select(c => ((string)c!["title"]!, (string)c["path"]!, (string)c["text"]!))),
                catalog = Hits(Scoring.Catalog(s).Select(c => ((string)c["title"]!, "catalog/" + c["id"], $"{c["body"]} Terms: {string.Join(", ", c["tags"]!.AsArray())}"))),
                past_proposals = SearchProposals(s, q, limit),
            });
        });

        app.MapGet("/api/fit/overview", () =>
        {
            var profile = s.Settings["relevance_profile"]!.AsObject();
            JsonNode Rules(string key) => profile[key]?.DeepClone() ?? new JsonArray();
            bool Named(string key, string word) => profile[key]?.AsArray().Any(x => ((string?)x!["name"] ?? "").Contains(word, StringComparison.OrdinalIgnoreCase)) == true;
            var catalog = Catalog(s);
            var markdown = (string)catalog["markdown"]!;
            var prompts = s.Seed["prompts"]!;
            return Http.Json(new
            {
                heuristics = new
                {
                    version = (string?)profile["version"], threshold = s.Threshold, capability_rules = Rules("rules"), procurement_rules = Rules("procurement_rules"),
                    exclusion_rules = Rules("negative_rules"), has_zallavo_capability_rule = Named("rules", "zallavo"), has_zallavo_out_of_scope_rule = Named("negative_rules", "zallavo"),
                    field_weights = (profile["field_weights"] as JsonObject ?? new JsonObject()).Select(kv => new { name = kv.Key, weight = kv.Value?.GetValue<double>() ?? 0 }),
                    bands = Rules("bands"), learned_terms = s.Settings["relevance_learned_terms"]?.DeepClone(), learned_at = (string?)s.Settings["relevance_learned_at"],
                    learned_term_count = s.Settings["relevance_learned_terms"]?.AsArray().Count ?? 0,
                },
                ai_fit = new
                {
                    azure_configured = s.AzureConfigured, azure_endpoint = s.Setting("azure_ai_endpoint"), azure_deployment = s.Setting("azure_ai_deployment"),
                    catalog_source = (string?)catalog["source"], catalog_message = (string?)catalog["message"], inventory_captured_at = Store.Iso(s.FactsUpdatedAt),
                    inventory_watermark = (string?)catalog["inventory_watermark"], inventory_needs_refresh = false,
                    capability_count = (int)catalog["capability_count"]!, fact_count = (int)catalog["fact_count"]!,
                    high_confidence_facts = s.TrustOps.Count(q => (string?)q["stance"] == "yes"),
                    fit_system_prompt = (string?)prompts["fit"], explain_system_prompt = (string?)prompts["explain"], triage_system_prompt = (string?)prompts["triage"],
                    fit_excerpt_max_chars = 14000, triage_excerpt_max_chars = 3500,
                    fit_excerpt_chars = Math.Min(14000, markdown.Length), triage_excerpt_chars = Math.Min(3500, markdown.Length),
                    fit_catalog_excerpt = Scoring.Cut(markdown, 14000), triage_catalog_excerpt = Scoring.Cut(markdown, 3500),
                },
            });
        });

        // ── Portal browser ──
        app.MapPost("/api/portal/inspect", async (HttpRequest r) => Http.Json(Inspect(s, await r.Body())));
        app.MapPost("/api/portal/credential-advice", async (HttpRequest r) =>
        {
            var url = (await r.Body()).Str("url") ?? "";
            var host = Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : throw new ApiError(400, "Give the portal's address.");
            var account = s.BuyerAccounts.FirstOrDefault(a => (string?)a["host"] == host);
            var group = (string?)account?["reuses_group_name"];
            var reusable = s.BuyerAccounts.FirstOrDefault(a => group is not null && (string?)a["reuses_group_name"] == group && (bool?)a["has_password"] == true);
            var needsNew = reusable is null;
            return Http.Json(new
            {
                needs_new_password = needsNew, signup_url = (string?)account?["signup_url"] ?? "", login_url = (string?)account?["login_url"] ?? "",
                reuse_group_id = reusable is null ? null : group,
                meaning = account is null ? $"{host} is not a known buyer portal." : needsNew ? $"No stored login covers {host}." : $"{host} shares its login with {reusable!["name"]} ({group}).",
                fix_suggestion = needsNew ? "Register on the portal, then store the login under Buyer accounts." : $"Sign in with the {group} login stored for {reusable!["name"]}.",
                source = "buyer accounts",
            });
        });

        // ── Buyer accounts ──
        app.MapGet("/api/buyer-accounts", () =>
        {
            var items = s.BuyerAccounts.Select(a => Account(s, a)).ToList();
            return Http.Json(new { vault_configured = s.Setting("azure_key_vault_url").Length > 0, needs_account = items.Count(a => (bool)a["needs_account"]!), items });
        });
        app.MapPut("/api/buyer-accounts/{id}/credentials", async (string id, HttpRequest r) =>
        {
            var a = s.BuyerAccounts.FirstOrDefault(x => (string?)x["id"] == id) ?? throw new ApiError(404, $"No buyer account \"{id}\".");
            var b = await r.Body();
            a["username"] = b.Str("username");
            if (b.Str("password") is { Length: > 0 }) a["has_password"] = true;
            s.Write("accounts", $"Login saved for {a["name"]}");
            return Http.Json(Account(s, a));
        });
        app.MapDelete("/api/buyer-accounts/{id}/password", (string id) =>
        {
            var a = s.BuyerAccounts.FirstOrDefault(x => (string?)x["id"] == id) ?? throw new ApiError(404, $"No buyer account \"{id}\".");
            a["has_password"] = false;
            return Http.Json(Account(s, a));
        });

        // ── Addons ──
        app.MapGet("/api/addons", () => Http.Json(new { items = s.Addons.Select(a => Addon(s, a)) }));
        app.MapPut("/api/addons/{id}", async (string id, HttpRequest r) =>
        {
            var a = FindAddon(s, id);
            var script = (await r.Body()).Str("script") ?? "";
            if (script.Trim().Length == 0) throw new ApiError(400, "The script is empty.");
            a["script"] = script;
            return Http.Json(new { ok = true, addon = Addon(s, a), message = $"Saved {a["name"]}." });
        });
        app.MapPost("/api/addons/{id}/improve", async (string id, HttpRequest r) =>
        {
            var a = FindAddon(s, id);
            var problem = (await r.Body()).Str("problem");
            var script = (string)a["script"]!;
            // A tidy-up the user can accept: tabs to spaces, no trailing blanks, a final newline, the problem noted on top.
            var tidy = string.Join("\n", script.Replace("\t", "    ").Split('\n').Select(l => l.TrimEnd())).TrimEnd() + "\n";
            if (!string.IsNullOrWhiteSpace(problem)) tidy = $"# Reported problem: {problem.Trim()}\n" + tidy;
            var lines = script.Split('\n').Length;
            return Http.Json(new
            {
                addon_id = id, meaning = $"{a["name"]} is a {a["kind"]} script of {lines} line(s)" + (string.IsNullOrWhiteSpace(problem) ? "." : $"; reported: {problem.Trim()}."),
                fix_suggestion = tidy == script ? "The script is already tidy; look at the reported problem in the log." : "Tidied whitespace" + (string.IsNullOrWhiteSpace(problem) ? "." : " and noted the problem at the top for the next edit."),
                script = tidy, applied = false,
            });
        });
        app.MapPost("/api/addons/{id}/reset", (string id) =>
        {
            var a = FindAddon(s, id);
            a["script"] = Seed(s, id)["script"]!.DeepClone();
            return Http.Json(new { ok = true, addon = Addon(s, a), message = $"{a["name"]} is back to its shipped script." });
        });
    }

    static JsonObject Find(Store s, string slug) => s.Proposals.FirstOrDefault(p => (string?)p["slug"] == slug) ?? throw new ApiError(404, $"No past proposal \"{slug}\".");

    static void Timeline(JsonObject p, string entry) => (p["timeline"] as JsonArray ?? (JsonArray)(p["timeline"] = new JsonArray())).Add(entry);

    static object Proposal(JsonObject p, bool withTimeline) => new
    {
        slug = (string?)p["slug"], title = (string?)p["title"], buyer = (string?)p["buyer"], outcome = (string?)p["outcome"],
        outcome_notes = (string?)p["outcome_notes"], notes = (string?)p["notes"],
        timeline = withTimeline ? (p["timeline"]?.AsArray() ?? []).Select(t => new { body = (string?)t }).ToList() : [],
    };

    public static List<JsonObject> SearchProposals(Store s, string query, int limit)
    {
        var words = Scoring.Words(query);
        if (words.Count == 0) return [];
        return s.Proposals
            .Select(p => (p, text: $"{p["title"]} {p["buyer"]} {p["body"]} {p["outcome_notes"]}"))
            .Select(x => (x.p, x.text, score: (double)Scoring.Words(x.text).Intersect(words).Count() / words.Count))
            .Where(x => x.score > 0).OrderByDescending(x => x.score).Take(limit)
            .Select(x => new JsonObject
            {
                ["slug"] = x.p["slug"]!.DeepClone(), ["title"] = x.p["title"]?.DeepClone(), ["buyer"] = x.p["buyer"]?.DeepClone(),
                ["archive_kind"] = x.p["archive_kind"]?.DeepClone(), ["outcome"] = x.p["outcome"]?.DeepClone(),
                ["label"] = $"{x.p["title"]} ({x.p["outcome"]})", ["excerpt"] = Scoring.Excerpt((string?)x.p["body"] ?? "", words), ["score"] = Math.Round(x.score, 2),
            }).ToList();
    }

    static int FactCount(Store s) => s.OperatorFacts.Split('\n').Count(l => l.Trim().Length > 0);

    static JsonObject Facts(Store s) => new()
    {
        ["text"] = s.OperatorFacts, ["entry_count"] = FactCount(s), ["updated_at"] = Store.Iso(s.FactsUpdatedAt), ["message"] = $"{FactCount(s)} fact(s).",
    };

    static JsonObject TrustOps(Store s)
    {
        var answered = s.TrustOps.Count(q => (string?)q["stance"] is { } st && st != "unknown");
        return new JsonObject
        {
            ["questions"] = new JsonArray(s.TrustOps.Select(q => (JsonNode)q.DeepClone()).ToArray()), ["answered"] = answered, ["total"] = s.TrustOps.Count,
            ["message"] = $"{answered} of {s.TrustOps.Count} answered.",
        };
    }

    static JsonObject Catalog(Store s)
    {
        var md = new StringBuilder("# Zallavo catalog\n\n");
        foreach (var c in Scoring.Catalog(s)) md.Append($"## {c["title"]}\n{c["body"]}\n\nTerms: {string.Join(", ", c["tags"]!.AsArray())}\n\n");
        md.Append("## Operator facts\n" + s.OperatorFacts.Trim() + "\n\n## Trust & ops\n");
        foreach (var q in s.TrustOps) md.Append($"- {q["question"]} **{q["stance"]}** {q["notes"]}\n");
        var text = md.ToString();
        var count = Scoring.Catalog(s).Count();
        return new JsonObject
        {
            ["markdown"] = text, ["capability_count"] = count, ["fact_count"] = FactCount(s), ["source"] = "seed data file",
            ["inventory_watermark"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..12].ToLowerInvariant(),
            ["message"] = $"{count} capabilities, {FactCount(s)} operator fact(s).", ["operator_facts"] = Facts(s), ["trust_ops"] = TrustOps(s),
        };
    }

    /// <summary>A catalog save may ask to rescore: the interested notices are reprocessed inline (with their catalog fit when requeue_interested).</summary>
    static JsonObject? Refresh(Store s, JsonObject b)
    {
        if (!b.Bool("rescore", false)) return null;
        Scoring.RescoreAll(s);
        return Opportunities.Reprocess(s, false, false, true, b.Bool("requeue_interested", false));
    }

    static JsonObject Account(Store s, JsonObject a)
    {
        var host = (string?)a["host"];
        var notices = s.Opps.Where(o => o.Details.GetValueOrDefault("buyer_host") == host).ToList();
        var has = (bool?)a["has_password"] == true;
        return new JsonObject
        {
            ["id"] = a["id"]?.DeepClone(), ["name"] = a["name"]?.DeepClone(), ["host"] = host, ["buyer_url"] = a["buyer_url"]?.DeepClone(),
            ["signup_url"] = a["signup_url"]?.DeepClone(), ["login_url"] = a["login_url"]?.DeepClone(),
            ["needs_account"] = (bool?)a["needs_account"] == true && !has, ["username"] = a["username"]?.DeepClone(), ["has_password"] = has,
            ["reuses_group_name"] = a["reuses_group_name"]?.DeepClone(), ["notes"] = a["notes"]?.DeepClone(),
            ["notice_count"] = notices.Count, ["sample_title"] = notices.FirstOrDefault()?.Title,
        };
    }

    static JsonObject FindAddon(Store s, string id) => s.Addons.FirstOrDefault(a => (string?)a["id"] == id) ?? throw new ApiError(404, $"No addon \"{id}\".");
    static JsonObject Seed(Store s, string id) => s.Seed["addons"]!.AsArray().First(a => (string?)a!["id"] == id)!.AsObject();

    static JsonObject Addon(Store s, JsonObject a) => new()
    {
        ["id"] = a["id"]?.DeepClone(), ["name"] = a["name"]?.DeepClone(), ["kind"] = a["kind"]?.DeepClone(), ["script"] = a["script"]?.DeepClone(),
        ["modified"] = (string?)a["script"] != (string?)Seed(s, (string)a["id"]!)["script"],
    };

    /// <summary>
    /// Reads a page the user has open in the portal browser: sign-in or registration wording and
    /// links tell whether an account is needed; document and bid links become suggested actions.
    /// A page off the aggregators' hosts is taken as the buyer's own site and kept on the notice.
    /// </summary>
    static object Inspect(Store s, JsonObject b)
    {
        var url = b.Str("url") ?? "";
        var host = Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : throw new ApiError(400, "Give the page address.");
        var text = b.Str("text") ?? "";
        var links = (b["links"] as JsonArray ?? []).OfType<JsonObject>().Select(l => (Url: l.Str("url"), Text: l.Str("text") ?? "")).Take(80).ToList();
        string? Link(string pattern) => links.FirstOrDefault(l => System.Text.RegularExpressions.Regex.IsMatch(l.Text, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase)).Url;
        var login = Link(@"log ?in|sign ?in");
        var signup = Link(@"register|sign ?up|create (an )?account");
        var needsAccount = login is not null || System.Text.RegularExpressions.Regex.IsMatch(text, @"(log ?in|sign ?in|register) to (view|download|access)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        var board = System.Text.RegularExpressions.Regex.IsMatch(text, @"\b(open (bids|tenders|opportunities)|current (bids|tenders|opportunities)|bid opportunities)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        var aggregator = s.Sources.Any(x => Uri.TryCreate(x.OfficialUrl, UriKind.Absolute, out var o) && o.Host == host);
        var buyer = aggregator ? null : $"{u.Scheme}://{host}{u.AbsolutePath}";
        if (buyer is not null && b.Str("opportunity_id") is { } oid && s.Find(oid) is { } opp)
        {
            opp.Details["buyer_url"] = buyer;
            opp.Details["buyer_host"] = host;
            opp.Details.Remove("buyer_unknown");
        }
        var actions = links.Where(l => l.Url is not null && System.Text.RegularExpressions.Regex.IsMatch(l.Text + " " + l.Url, @"document|download|tender|bid|addend|\.pdf|\.zip|log ?in|register", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            .Take(5).Select(l => new { url = l.Url, label = string.IsNullOrWhiteSpace(l.Text) ? l.Url : l.Text, reason = System.Text.RegularExpressions.Regex.IsMatch(l.Text, "log ?in|register", System.Text.RegularExpressions.RegexOptions.IgnoreCase) ? "Account page" : "Documents or bid details" });
        return new
        {
            meaning = (aggregator ? $"{host} is an aggregator listing." : $"{host} looks like the buyer's own site.") + (needsAccount ? " Documents need an account." : board ? " It is a public bid board." : ""),
            next_step = needsAccount ? (signup is not null ? "Register, then store the login under Buyer accounts." : "Sign in to reach the documents.") : "Open the document links.",
            source = "page rules", buyer_url = buyer, signup_url = signup, login_url = login, needs_account = needsAccount, public_board = board && !needsAccount, actions,
        };
    }
}
