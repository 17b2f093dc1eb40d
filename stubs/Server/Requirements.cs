// Part of the stand-in for the procurement back end (see Program.cs): a bid's requirement rows.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ProcurementServer;

/// <summary>
/// Requirement rows of a bid: CRUD, extraction from processed documents (a rules scan and a
/// broader read), catalog matching, the CSV matrix and the JSON import. Extract and match run as
/// background jobs reporting on the bid job stream.
/// </summary>
public static class Requirements
{
    static readonly string[] CsvColumns =
        ["id", "external_ref", "table_code", "module", "category", "priority", "requirement_text", "status", "draft_code", "final_code", "final_comment", "page_ref"];

    public static void Map(WebApplication app, Store s)
    {
        app.MapPost("/api/bid/requirements", async (HttpRequest r) => Http.Json(BidEndpoints.Upsert(s, await r.Body(), b => b.Requirements)));

        app.MapPost("/api/bid/requirements/{reqId:int}/agreement", async (int reqId, HttpRequest r) =>
        {
            var b = await r.Body();
            var q = Find(s, b.Str("opportunity_id"), reqId);
            var verdict = b.Str("verdict") ?? "agree";
            q.UserAgree = verdict;
            q.UserAgreeReason = b.Str("reason");
            if (b.Str("code") is { Length: > 0 } code) { q.FinalCode = code; q.Status = StatusOf(code) ?? q.Status; }
            if (b.Str("portal_comment") is { Length: > 0 } comment) q.FinalComment = comment;
            q.Finalized = true;
            // A disagreement with a reason teaches the catalog a fact, so later matches know it.
            var appended = verdict != "agree" && !string.IsNullOrWhiteSpace(q.UserAgreeReason);
            if (appended)
            {
                s.OperatorFacts = s.OperatorFacts.TrimEnd('\n') + $"\n- {q.UserAgreeReason!.Trim()} (from {q.ExternalRef ?? q.Id.ToString()})\n";
                s.FactsUpdatedAt = Store.Now;
            }
            return Http.Json(new { requirement = q, fact_appended = appended, message = appended ? "Recorded; the reason was added to the operator facts." : "Recorded." });
        });

        app.MapDelete("/api/bid/requirements/{reqId:int}", (int reqId) =>
        {
            var bid = s.Bids.Values.FirstOrDefault(b => b.Requirements.Any(q => q.Id == reqId)) ?? throw new ApiError(404, $"No requirement {reqId}.");
            bid.Requirements.RemoveAll(q => q.Id == reqId);
            return Http.Json(new { ok = true, message = "Requirement deleted.", deleted = 1 });
        });

        app.MapDelete("/api/bid/{id}/requirements", (string id) =>
        {
            Opportunities.Need(s, id);
            var bid = s.BidFor(id);
            var n = bid.Requirements.Count;
            bid.Requirements.Clear();
            return Http.Json(new { message = $"Deleted {n} requirement(s).", deleted = n });
        });

        app.MapPost("/api/bid/{id}/requirements/match", (string id) =>
        {
            var o = Opportunities.Need(s, id);
            var rows = s.BidFor(id).Requirements.ToList();
            IEnumerable<string> Steps()
            {
                foreach (var chunk in rows.Chunk(4))
                {
                    foreach (var q in chunk) Match(s, q);
                    yield return $"Matched {chunk.Length} requirement(s) against the catalog";
                }
            }
            return StartJob(s, id, $"Matching {rows.Count} requirement(s) of {o.Title}", Steps(),
                () => $"Matched {rows.Count} requirement(s): {rows.Count(q => q.AiMatch == "Y")} Y, {rows.Count(q => q.AiMatch == "P")} P, {rows.Count(q => q.AiMatch == "N")} N.");
        });

        app.MapPost("/api/bid/{id}/requirements/accept-high-quality", (string id) =>
        {
            var o = Opportunities.Need(s, id);
            var rows = s.BidFor(id).Requirements.Where(q => q.AiMatch == "Y" && !q.Finalized).ToList();
            IEnumerable<string> Steps()
            {
                foreach (var q in rows)
                {
                    q.FinalCode = "Y";
                    q.Status = "met";
                    q.FinalComment ??= q.DraftComment;
                    q.UserAgree = "agree";
                    q.Finalized = true;
                    yield return $"Accepted {q.ExternalRef ?? q.Id.ToString()}";
                }
            }
            return StartJob(s, id, $"Accepting strong matches of {o.Title}", Steps(), () => $"Accepted {rows.Count} strong match(es).");
        });

        app.MapPost("/api/bid/{id}/requirements/extract-heuristic", async (string id, HttpRequest r) => Extract(s, id, await r.Body(), false));
        app.MapPost("/api/bid/{id}/requirements/extract", async (string id, HttpRequest r) => Extract(s, id, await r.Body(), true));

        app.MapGet("/api/bid/{id}/requirements/matrix.csv", (string id) =>
        {
            Opportunities.Need(s, id);
            return Http.File(Encoding.UTF8.GetBytes(Csv(s.BidFor(id).Requirements)), "text/csv", $"{id}-requirements-matrix.csv");
        });

        app.MapPost("/api/bid/{id}/requirements/matrix.csv", async (string id, HttpRequest r) =>
        {
            Opportunities.Need(s, id);
            var b = await r.Body();
            var rows = ParseCsv(b.Str("csv") ?? "");
            if (rows.Count == 0) throw new ApiError(400, "The CSV is empty.");
            var header = rows[0].Select(h => h.Trim().ToLowerInvariant()).ToList();
            if (!header.Contains("requirement_text") && !header.Contains("id")) throw new ApiError(400, "The CSV needs an id or requirement_text column.");
            var dry = b.Bool("dry_run", false);
            var bid = s.BidFor(id);
            int added = 0, updated = 0;
            foreach (var cells in rows.Skip(1).Where(c => c.Any(x => x.Length > 0)))
            {
                var patch = new JsonObject();
                for (var i = 0; i < header.Count && i < cells.Count; i++)
                    if (header[i] != "id" && CsvColumns.Contains(header[i])) patch[header[i]] = cells[i].Length == 0 ? null : cells[i];
                var idIndex = header.IndexOf("id");
                var existing = idIndex >= 0 && idIndex < cells.Count && int.TryParse(cells[idIndex], out var rid) ? bid.Requirements.FindIndex(q => q.Id == rid) : -1;
                if (existing >= 0)
                {
                    var merged = Http.Merge(bid.Requirements[existing], patch);
                    if (JsonSerializer.Serialize(merged, Store.Json) == JsonSerializer.Serialize(bid.Requirements[existing], Store.Json)) continue;
                    if (!dry) bid.Requirements[existing] = merged;
                    updated++;
                }
                else if (patch.Str("requirement_text") is { Length: > 0 })
                {
                    if (!dry) bid.Requirements.Add(Http.Merge(new Req { OpportunityId = id, Id = (int)s.NextId(), Category = "mandatory", Status = "unmet" }, patch));
                    added++;
                }
            }
            return Http.Json(new { message = $"{(dry ? "Dry run: would update" : "Updated")} {updated} and {(dry ? "add" : "added")} {added} requirement(s)." });
        });

        app.MapGet("/api/bid/{id}/requirements/copilot-prompt", (string id) =>
        {
            var o = Opportunities.Need(s, id);
            var docs = s.Extracts.Where(e => e.OpportunityId == id && e.Status == "ok").ToList();
            const string schema = """{"requirements":[{"external_ref":"FN-01","requirement_text":"…","category":"mandatory|rated","page_ref":"document and page","table_code":"FN","module":"","priority":""}]}""";
            var prompt = new StringBuilder($"List every requirement the buyer states in the documents of \"{o.Title}\" ({o.Organization}). Answer only with JSON matching this schema:\n{schema}\n");
            foreach (var e in docs) prompt.Append($"\n--- {e.Label} ---\n{Scoring.Cut(e.Text, 4000)}\n");
            return Http.Json(new
            {
                opportunity_id = id, title = o.Title, document_count = docs.Count, documents = docs.Select(e => e.Label), schema, prompt = prompt.ToString(),
                message = docs.Count == 0 ? "No processed documents yet; the prompt holds the schema only." : $"{docs.Count} document(s) in the prompt.",
            });
        });

        app.MapPost("/api/bid/{id}/requirements/import-json", async (string id, HttpRequest r) =>
        {
            Opportunities.Need(s, id);
            var b = await r.Body();
            var list = (JsonNode.Parse(b.Str("json") ?? "") as JsonObject)?["requirements"] as JsonArray ?? throw new ApiError(400, "The JSON needs a \"requirements\" array.");
            var bid = s.BidFor(id);
            if (!b.Bool("merge", true)) bid.Requirements.Clear();
            int added = 0, dupes = 0;
            foreach (var item in list.OfType<JsonObject>())
            {
                var text = item.Str("requirement_text");
                if (string.IsNullOrWhiteSpace(text)) continue;
                if (bid.Requirements.Any(q => string.Equals(q.RequirementText, text, StringComparison.OrdinalIgnoreCase))) { dupes++; continue; }
                bid.Requirements.Add(Http.Merge(new Req { OpportunityId = id, Id = (int)s.NextId(), Category = "mandatory", Status = "unmet" }, item));
                added++;
            }
            return Http.Json(new { message = $"Imported {added} requirement(s)" + (dupes > 0 ? $", skipped {dupes} already present." : ".") });
        });
    }

    static Req Find(Store s, string? oppId, int reqId) =>
        (oppId is not null && s.Bids.TryGetValue(oppId, out var bid) ? bid.Requirements : s.Bids.Values.SelectMany(b => b.Requirements)).FirstOrDefault(q => q.Id == reqId)
        ?? throw new ApiError(404, $"No requirement {reqId}.");

    static string? StatusOf(string code) => code.Trim().ToUpperInvariant() switch
    {
        "Y" or "C" or "YES" => "met", "P" => "partial", "N" or "NO" => "unmet", _ => null,
    };

    /// <summary>The catalog item whose terms the requirement mentions most: two terms or more is Y, one is P, none N.</summary>
    public static void Match(Store s, Req q)
    {
        var hits = Scoring.Match(s, "", q.RequirementText ?? "");
        var best = hits.OrderByDescending(h => h.Terms.Count).FirstOrDefault();
        q.AiMatch = best is null ? "N" : best.Terms.Count >= 2 ? "Y" : "P";
        q.AiMatchReason = best is null ? "No catalog capability mentions this." : $"{best.Title}: mentions {string.Join(", ", best.Terms)}.";
        q.CapabilityIds = string.Join(",", hits.Select(h => h.Id));
        q.DraftCode ??= q.AiMatch;
        q.DraftComment ??= best is null ? null : (string?)best.Item["body"];
    }

    static IResult Extract(Store s, string id, JsonObject b, bool broad)
    {
        var o = Opportunities.Need(s, id);
        if (!s.Extracts.Any(e => e.OpportunityId == id) && s.Attachments.Any(a => a.OpportunityId == id && a.Bytes is not null))
            Documents.Process(s, id, false, null, null);
        var extractId = (long?)b.Num("extract_id");
        var kind = b.Str("source_kind");
        var sourceId = (long?)b.Num("source_id");
        var docs = s.Extracts.Where(e => e.OpportunityId == id && e.Status == "ok"
                                         && (extractId is null || e.Id == extractId) && (kind is null || e.SourceKind == kind) && (sourceId is null || e.SourceId == sourceId)).ToList();
        var bid = s.BidFor(id);
        var total = 0;
        int Read(Extract e)
        {
            var added = 0;
            foreach (var (reference, text) in Scoring.Obligations(e.Text, broad))
            {
                if (bid.Requirements.Any(q => (reference is not null && q.ExternalRef == reference) || string.Equals(q.RequirementText, text, StringComparison.OrdinalIgnoreCase))) continue;
                bid.Requirements.Add(new Req
                {
                    OpportunityId = id, Id = (int)s.NextId(), RequirementText = text, ExternalRef = reference, PageRef = e.Label, SourceExcerpt = text,
                    TableCode = reference?.Split('-')[0], Status = "unmet", SortOrder = bid.Requirements.Count + 1,
                    Category = System.Text.RegularExpressions.Regex.IsMatch(text, @"\b(must|shall|required|mandatory)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase) ? "mandatory" : "rated",
                });
                added++;
            }
            total += added;
            return added;
        }
        if (!b.Bool("background", true))
        {
            if (docs.Count == 0) throw new ApiError(404, "No processed document matches; process the documents first.");
            foreach (var e in docs) Read(e);
            s.Write("bid", $"{o.Title}: {total} requirement(s) extracted from {string.Join(", ", docs.Select(e => e.Label))}");
            return Http.Json(new { ok = true, message = $"Added {total} requirement(s) from {string.Join(", ", docs.Select(e => e.Label))}.", count = total });
        }
        IEnumerable<string> Steps()
        {
            foreach (var e in docs) yield return $"Read {e.Label}: {Read(e)} new requirement(s)";
        }
        return StartJob(s, id, $"{(broad ? "Reading" : "Scanning")} {docs.Count} document(s) of {o.Title}", Steps(),
            () => docs.Count == 0 ? "No processed documents: collect and process them first." : $"Extracted {total} new requirement(s) from {docs.Count} document(s).");
    }

    static IResult StartJob(Store s, string id, string label, IEnumerable<string> steps, Func<string> done)
    {
        if (s.BidJobs.TryGetValue(id, out var current) && current.InProgress) throw new ApiError(409, "A job is already running for this bid: " + current.Message);
        Jobs.RunBid(s, id, label, steps, done);
        return Http.Json(new { ok = true, message = label + " on the server.", in_progress = true, safe_to_close = true, where = "on the server" });
    }

    public static string Csv(IEnumerable<Req> rows)
    {
        static string Cell(string? v) => v is null ? "" : v.IndexOfAny([',', '"', '\n', '\r']) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
        var sb = new StringBuilder(string.Join(",", CsvColumns) + "\n");
        foreach (var q in rows)
        {
            var node = JsonSerializer.SerializeToNode(q, Store.Json)!.AsObject();
            sb.Append(string.Join(",", CsvColumns.Select(c => Cell(node[c] is JsonValue v ? v.ToString() : null)))).Append('\n');
        }
        return sb.ToString();
    }

    static List<List<string>> ParseCsv(string text)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (quoted)
            {
                if (ch == '"' && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else if (ch == '"') quoted = false;
                else cell.Append(ch);
            }
            else if (ch == '"') quoted = true;
            else if (ch == ',') { row.Add(cell.ToString()); cell.Clear(); }
            else if (ch == '\n' || ch == '\r')
            {
                if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(cell.ToString()); cell.Clear();
                rows.Add(row); row = new List<string>();
            }
            else cell.Append(ch);
        }
        if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); rows.Add(row); }
        return rows;
    }
}
