// Part of the stand-in for the procurement back end (see Program.cs): notice lists, reviews, fit and triage.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ProcurementServer;

/// <summary>Lists, review sets, bulk dismiss, catalog fit, triage and relevance learning.</summary>
public static class Opportunities
{
    public static void Map(WebApplication app, Store s)
    {
        app.MapGet("/api/opportunities", (HttpRequest r) =>
        {
            var q = r.Q("q");
            var onlyOpen = r.QBool("only_open", true);
            var closedWithin = r.QInt("closed_within_days", -1);
            var minScore = double.TryParse(r.Q("min_score"), System.Globalization.CultureInfo.InvariantCulture, out var m) ? m : (double?)null;
            var items = s.Opps.Where(o =>
                (q is null || q.Split(' ', StringSplitOptions.RemoveEmptyEntries).All(w => Scoring.Mentions(o.Title + "\n" + o.Description + "\n" + o.Organization + "\n" + o.ReferenceNumber, w)))
                && (r.Q("source") is not { } src || o.Source == src)
                && (r.Q("region") is not { } region || string.Equals(o.Region, region, StringComparison.OrdinalIgnoreCase))
                && (!r.QBool("hide_reviewed", false) || s.ReviewStatus(o.Id) is null)
                && (minScore is null || o.RelevanceScore >= minScore)
                && (!r.QBool("needs_ai", false) || (s.ReviewStatus(o.Id) is null && !o.Details.ContainsKey("ai_fit_json")))
                && (o.Closing is not { } c || c >= Store.Now
                    || (!onlyOpen && (closedWithin < 0 || c >= Store.Now.AddDays(-closedWithin)))));
            return Page(s, r, items, 50);
        });

        app.MapGet("/api/opportunities/flagged", (HttpRequest r) =>
        {
            var active = r.QBool("include_active", true);
            var bid = r.QBool("include_bid", true);
            var missed = r.QBool("include_missed", false);
            var noFit = r.QBool("include_no_fit", false);
            var closed = r.QBool("include_closed", false);
            var items = s.Opps.Where(o =>
            {
                var st = s.ReviewStatus(o.Id);
                var wanted = (active && (st == "interested" || s.Starred.Contains(o.Id))) || (bid && st == "bid")
                             || (missed && st == "missed") || (noFit && st == "no_fit");
                return wanted && (r.Q("source") is not { } src || o.Source == src)
                       && (r.Q("region") is not { } region || string.Equals(o.Region, region, StringComparison.OrdinalIgnoreCase))
                       && (closed || o.Closing is not { } c || c >= Store.Now);
            });
            return Page(s, r, items, 80);
        });

        // Notices the team marked interested or bid on; reviewed_by/reviewed_at come in details.
        app.MapGet("/api/opportunities/shared", (HttpRequest r) =>
            Page(s, r, s.Opps.Where(o => s.ReviewStatus(o.Id) is "interested" or "bid"), 50));

        app.MapGet("/api/flags", () => Http.Json(s.Flags()));

        app.MapPost("/api/opportunity/{id}/review", async (string id, HttpRequest r) =>
        {
            var o = Need(s, id);
            var status = ((await r.Body()).Str("status") ?? "").Trim().ToLowerInvariant();
            if (status.Length > 0 && !Store.ReviewStatuses.Contains(status))
                throw new ApiError(400, $"Unknown review status \"{status}\"; use one of {string.Join(", ", Store.ReviewStatuses)}.");
            s.SetReview(id, status);
            s.Write("review", $"{o.Title}: {(status.Length == 0 ? "review cleared" : status.Replace('_', ' '))}");
            return Http.Json(new { opportunity_id = id, status });
        });

        app.MapPost("/api/opportunity/{id}/flag", async (string id, HttpRequest r) =>
        {
            Need(s, id);
            if ((await r.Body()).Bool("flagged", true)) s.Starred.Add(id); else s.Starred.Remove(id);
            return Http.Json(s.Flags());
        });

        app.MapPost("/api/opportunities/bulk-dismiss", async (HttpRequest r) =>
        {
            var b = await r.Body();
            var threshold = b.Num("threshold");
            var closedOnly = b.Bool("dismiss_closed", false);
            var ids = s.Opps.Where(o =>
                    (b.Str("source") is not { Length: > 0 } src || o.Source == src)
                    && (!b.Bool("only_unreviewed", true) || s.ReviewStatus(o.Id) is null)
                    && (threshold is null || o.RelevanceScore < threshold)
                    && (!closedOnly || o.Closing is { } c && c < Store.Now))
                .Select(o => o.Id).ToList();
            if (b.Bool("dry_run", true)) return Http.Json(new { matched = ids.Count, updated = 0, ids = Array.Empty<string>() });
            foreach (var id in ids) s.SetReview(id, "not_interested");
            s.Write("review", $"Bulk dismiss: {ids.Count} notice(s) marked not interested");
            return Http.Json(new { matched = ids.Count, updated = ids.Count, ids });
        });

        app.MapPost("/api/opportunity/{id}/ai-fit", async (string id, HttpRequest r) =>
        {
            var o = Need(s, id);
            var b = await r.Body();
            var fetched = false;
            if (b.Bool("allow_fetch", true) && s.Attachments.Any(a => a.OpportunityId == id && a.Bytes is null))
            {
                Documents.Collect(s, id, false);
                Documents.Process(s, id, false, null, null);
                fetched = true;
            }
            JsonObject fit;
            if (!b.Bool("refresh", false) && !fetched && o.Details.TryGetValue("ai_fit_json", out var stored))
                fit = JsonNode.Parse(stored)!.AsObject();
            else
            {
                fit = Scoring.Fit(s, o);
                o.Details["ai_fit_json"] = fit.ToJsonString();
                s.Write("ai", $"Catalog fit for {o.Title}: {fit["fit_score"]}/100");
            }
            // Nothing in the catalog applies at all: the notice is dismissed as not applicable.
            string? auto = null;
            if ((int)fit["fit_score"]! == 0 && s.ReviewStatus(id) is null)
            {
                s.SetReview(id, auto = "not_applicable");
                s.Write("review", $"{o.Title}: not applicable (no catalog match)");
            }
            return Http.Json(new
            {
                fit_score = (int)fit["fit_score"]!, recommendation = (string?)fit["recommendation"], fit_why = (string?)fit["fit_why"],
                rationale = (string?)fit["rationale"], display_summary = (string?)fit["display_summary"],
                auto_review = auto, review_status = auto ?? s.ReviewStatus(id), docs_fetched = fetched,
            });
        });

        app.MapPost("/api/ai/triage", async (HttpRequest r) =>
        {
            var b = await r.Body();
            var limit = (int)(b.Num("limit") ?? 50);
            var ids = (b["ids"]?.AsArray().Select(i => (string)i!) ?? []).Take(Math.Min(100, limit)).ToList();
            var items = new List<object>();
            var errors = new List<string>();
            var suggested = 0;
            foreach (var id in ids)
            {
                if (s.Find(id) is not { } o) { errors.Add($"{id}: no such notice"); continue; }
                var fit = Scoring.Fit(s, o);
                var score = (int)fit["fit_score"]!;
                var rec = (string)fit["recommendation"]!;
                o.Details["ai_triage_recommendation"] = rec;
                o.Details["ai_triage_rationale"] = (string)fit["fit_why"]!;
                o.Details["ai_triage_fit_score"] = score.ToString();
                if (score < s.Threshold) suggested++;
                items.Add(new { opportunity_id = id, title = o.Title, fit_score = score, recommendation = rec, rationale = (string)fit["fit_why"]!, dismiss_suggested = score < s.Threshold });
            }
            var message = $"Triaged {items.Count} notice(s); {suggested} suggested for dismissal (fit below {s.Threshold:0}).";
            s.Jobs["ai_triage"] = new JobStatus(null, false, false, null, "done", message);
            s.Write("ai", message);
            return Http.Json(new { items, message, errors });
        });

        app.MapPost("/api/ai/triage/apply", async (HttpRequest r) =>
        {
            var ids = ((await r.Body())["ids"]?.AsArray().Select(i => (string)i!) ?? []).Where(id => s.Find(id) is not null).ToList();
            foreach (var id in ids) s.SetReview(id, "not_interested");
            s.Write("review", $"Triage: {ids.Count} notice(s) marked not interested");
            return Http.Json(new { updated = ids.Count, message = $"Dismissed {ids.Count} notice(s).", flags = s.Flags() });
        });

        app.MapPost("/api/relevance/learn", async (HttpRequest r) =>
        {
            var b = await r.Body();
            return Http.Json(Learn(s, b.Bool("persist", true), b.Bool("include_interested", true)));
        });

        app.MapGet("/api/interested/reprocess", () => Http.Json(s.Reprocess));
        app.MapPost("/api/interested/reprocess", async (HttpRequest r) =>
        {
            var b = await r.Body();
            return Http.Json(Reprocess(s, b.Bool("background", false), b.Bool("relearn", false), b.Bool("include_interested", true), b.Bool("refresh_ai", false)));
        });
    }

    public static Opp Need(Store s, string id) => s.Find(id) ?? throw new ApiError(404, $"No opportunity \"{id}\".");

    static IResult Page(Store s, HttpRequest r, IEnumerable<Opp> items, int defaultLimit)
    {
        var desc = !string.Equals(r.Q("sort_dir"), "asc", StringComparison.OrdinalIgnoreCase);
        Func<Opp, DateTimeOffset?>? date = r.Q("sort_by") switch
        {
            "closing_date" => o => o.Closing,
            "published_date" => o => Store.ParseDate(o.PublishedDate),
            _ => null,
        };
        var list = date is not null
            // Unknown dates go last either way.
            ? (desc ? items.OrderBy(o => date(o) is null).ThenByDescending(date) : items.OrderBy(o => date(o) is null).ThenBy(date)).ToList()
            : (desc ? items.OrderByDescending(o => o.RelevanceScore) : items.OrderBy(o => o.RelevanceScore)).ThenBy(o => o.Closing ?? DateTimeOffset.MaxValue).ToList();
        var page = list.Skip(Math.Max(0, r.QInt("offset", 0))).Take(Math.Max(0, r.QInt("limit", defaultLimit))).Select(s.Dto).ToList();
        return Http.Json(new { total = list.Count, items = page });
    }

    /// <summary>
    /// Learns terms from the notices marked interested or bid on: words at least two of them share
    /// that no catalog term already covers. Persisting stores them in settings and rescores.
    /// </summary>
    public static JsonObject Learn(Store s, bool persist, bool includeInterested)
    {
        var examples = s.Opps.Where(o => s.ReviewStatus(o.Id) is "bid" || (includeInterested && s.ReviewStatus(o.Id) is "interested")).ToList();
        var catalogTerms = Scoring.Catalog(s).SelectMany(c => c["tags"]!.AsArray().Select(t => (string)t!)).ToList();
        var terms = examples.SelectMany(o => Scoring.Words(o.Title + " " + o.Description)).GroupBy(w => w)
            .Where(g => g.Count() >= 2 && g.Key.Length >= 4 && !Scoring.Generic.Contains(g.Key) && !catalogTerms.Any(t => Scoring.Mentions(g.Key, t) || Scoring.Mentions(t, g.Key)))
            .OrderByDescending(g => g.Count()).ThenBy(g => g.Key).Take(12).Select(g => g.Key).ToList();
        var old = s.Settings["relevance_learned_terms"]?.AsArray().Select(t => (string)t!).ToList() ?? [];
        var changed = !old.SequenceEqual(terms);
        var rescored = 0;
        if (persist)
        {
            s.Settings["relevance_learned_terms"] = new JsonArray(terms.Select(t => (JsonNode)t).ToArray());
            s.Settings["relevance_learned_at"] = Store.Iso(Store.Now);
            Scoring.RescoreAll(s);
            rescored = s.Opps.Count;
        }
        var message = examples.Count == 0 ? "No interested or bid notices to learn from." : $"Learned {terms.Count} term(s) from {examples.Count} notice(s)" + (changed ? "." : " (unchanged).");
        s.Write("relevance", message);
        return new JsonObject
        {
            ["changed"] = changed, ["terms"] = new JsonArray(terms.Select(t => (JsonNode)t).ToArray()),
            ["removed_terms"] = new JsonArray(old.Except(terms).Select(t => (JsonNode)t).ToArray()), ["message"] = message,
            ["examples"] = examples.Count, ["rescored"] = rescored, ["learned_at"] = s.Settings["relevance_learned_at"]?.DeepClone(),
            ["scoring_version"] = s.Settings["relevance_profile"]?["version"]?.DeepClone(), ["ai_used"] = false,
        };
    }

    /// <summary>Rescores the interested notices (optionally relearning first and refreshing their catalog fit), inline or as a background run polled through GET.</summary>
    public static JsonObject Reprocess(Store s, bool background, bool relearn, bool includeInterested, bool refreshAi)
    {
        if ((bool?)s.Reprocess["in_progress"] == true) return s.Reprocess;
        var ids = s.Opps.Where(o => s.ReviewStatus(o.Id) is "bid" || (includeInterested && s.ReviewStatus(o.Id) is "interested")).Select(o => o.Id).ToList();
        var state = new JsonObject
        {
            ["total"] = ids.Count, ["rescored"] = 0, ["refresh_ai"] = refreshAi, ["ai_ok"] = 0, ["ai_failed"] = 0, ["learn_changed"] = false,
            ["learn_terms"] = new JsonArray(), ["message"] = "", ["errors"] = new JsonArray(), ["background"] = background,
            ["in_progress"] = background, ["phase"] = relearn ? "learning" : "rescoring", ["current"] = 0, ["started_at"] = Store.Iso(Store.Now),
        };
        s.Reprocess = state;
        IEnumerable<string> Steps()
        {
            if (relearn)
            {
                var learned = Learn(s, true, includeInterested);
                state["learn_changed"] = learned["changed"]!.DeepClone();
                state["learn_terms"] = learned["terms"]!.DeepClone();
                yield return "Learned terms";
            }
            state["phase"] = refreshAi ? "ai_fit" : "rescoring";
            foreach (var id in ids)
            {
                if (s.Find(id) is not { } o) continue;
                Scoring.Rescore(s, o);
                if (refreshAi)
                {
                    o.Details["ai_fit_json"] = Scoring.Fit(s, o).ToJsonString();
                    state["ai_ok"] = (int)state["ai_ok"]! + 1;
                }
                state["rescored"] = (int)state["rescored"]! + 1;
                state["current"] = (int)state["current"]! + 1;
                yield return $"Rescored {o.Title}";
            }
        }
        string Done()
        {
            state["in_progress"] = false;
            state["phase"] = "done";
            state["finished_at"] = Store.Iso(Store.Now);
            state["message"] = $"Rescored {state["rescored"]} of {ids.Count} notice(s)" + (refreshAi ? $", refreshed {state["ai_ok"]} catalog fit(s)." : ".");
            s.Jobs["interested_ai_fit"] = new JobStatus(null, false, false, null, "done", (string)state["message"]!);
            s.Write("relevance", (string)state["message"]!);
            return (string)state["message"]!;
        }
        if (!background)
        {
            foreach (var _ in Steps()) { }
            Done();
            return state;
        }
        Jobs.Run(s, Steps(), (phase, message) =>
        {
            if (refreshAi) s.Jobs["interested_ai_fit"] = new JobStatus(null, true, true, "on the server", phase, message);
        }, Done);
        state["message"] = $"Reprocessing {ids.Count} notice(s) in the background.";
        return state;
    }
}
