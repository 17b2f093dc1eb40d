// Part of the stand-in for the procurement back end (see Program.cs): the bid workspace endpoints.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ProcurementServer;

/// <summary>The bid workspace of one opportunity: meta, files, notes, chat, assessment, judgment, drafts and the no-bid archive.</summary>
public static class BidEndpoints
{
    public static void Map(WebApplication app, Store s)
    {
        app.MapGet("/api/bid/{id}", (string id) => Http.Json(Workspace(s, id)));

        app.MapPatch("/api/bid/meta", async (HttpRequest r) =>
        {
            var b = await r.Body();
            var id = b.Str("opportunity_id") ?? throw new ApiError(400, "opportunity_id is required.");
            var o = Opportunities.Need(s, id);
            var meta = s.BidFor(id).Meta;
            if (b.Str("stage") is { } stage)
            {
                stage = stage.Trim().ToLowerInvariant().Replace('-', '_');
                if (!Store.Stages.Contains(stage)) throw new ApiError(400, $"Unknown stage \"{stage}\"; use one of {string.Join(", ", Store.Stages)}.");
                meta.Stage = stage;
                s.Write("bid", $"{o.Title}: stage {stage}");
            }
            if (b["submission"] is JsonArray sub) meta.Submission = sub.Select(x => x!.DeepClone().AsObject()).ToList();
            if (b["competitors"] is JsonArray comp) meta.Competitors = comp.Select(x => x!.DeepClone().AsObject()).ToList();
            // Save scorecard sends its keys (scores, decision, rationale, weight_class); each
            // replaces the stored value and a null clears it.
            if (b["scorecard"] is JsonObject card)
                foreach (var (key, value) in card) meta.Scorecard[key] = value?.DeepClone();
            if (b.ContainsKey("assessment_md")) meta.AssessmentMd = b.Str("assessment_md");
            if (b.Bool("promote", false)) meta.Scorecard["assessment_promoted_at"] = Store.Iso(Store.Now);
            meta.UpdatedAt = Store.Iso(Store.Now);
            return Http.Json(meta);
        });

        app.MapPost("/api/bid/{id}/cost", (string id) =>
        {
            var o = Opportunities.Need(s, id);
            var bid = s.BidFor(id);
            bid.Cost = Cost(s, o);
            s.Write("bid", $"{o.Title}: cost {(string?)bid.Cost["summary"]}");
            return Http.Json(bid.Cost);
        });

        app.MapGet("/api/bid/{id}/similar", (string id) =>
        {
            var o = Opportunities.Need(s, id);
            var words = Scoring.Words(o.Title + " " + o.Description);
            var items = s.Opps.Where(x => x.Id != id)
                .Select(x => (x, score: Scoring.Words(x.Title + " " + x.Description).Intersect(words).Count()))
                .Where(x => x.score >= 2).OrderByDescending(x => x.score).Take(5)
                .Select(x => new
                {
                    id = x.x.Id, title = x.x.Title, organization = x.x.Organization, closing_date = x.x.ClosingDate,
                    relevance_score = x.x.RelevanceScore, interested = s.ReviewStatus(x.x.Id) is "interested" or "bid", url = x.x.Url,
                });
            return Http.Json(new { query = o.Title, items, past_proposals = Misc.SearchProposals(s, o.Title + " " + o.Description, 3) });
        });

        app.MapPost("/api/bid/{id}/assessment", (string id) =>
        {
            var o = Opportunities.Need(s, id);
            var md = Assessment(s, o);
            s.BidFor(id).Meta.AssessmentMd = md;
            s.Write("bid", $"{o.Title}: assessment generated");
            return Http.Json(new { ok = true, assessment_md = md, message = $"Assessment generated ({md.Length} characters)." });
        });

        app.MapPost("/api/bid/{id}/weight-recommendation/apply", async (string id, HttpRequest r) =>
        {
            Opportunities.Need(s, id);
            var (weight, reason) = Weight(s.BidFor(id));
            if ((await r.Body()).Bool("dry_run", false)) return Http.Json(new { message = $"Would set weight class {weight}: {reason}." });
            s.BidFor(id).Meta.Scorecard["weight_class"] = weight;
            return Http.Json(new { ok = true, message = $"Weight class set to {weight}: {reason}." });
        });

        app.MapGet("/api/bid/{id}/judgment", (string id) => Http.Json(Judgment(s, Opportunities.Need(s, id))));

        app.MapPost("/api/bid/{id}/files", async (string id, HttpRequest r) =>
        {
            var o = Opportunities.Need(s, id);
            if (!r.HasFormContentType) throw new ApiError(400, "Send the file as multipart/form-data.");
            var form = await r.ReadFormAsync();
            var upload = form.Files["file"] ?? throw new ApiError(400, "The form has no \"file\" part.");
            using var ms = new MemoryStream();
            await upload.CopyToAsync(ms);
            var kind = form["kind"].FirstOrDefault() is { Length: > 0 } k ? k : "other";
            var file = new BidFile
            {
                Id = s.NextId(), OpportunityId = id, Kind = kind, Side = kind == "proposal" ? "proponent" : "rfp",
                Title = form["title"].FirstOrDefault() is { Length: > 0 } t ? t : Path.GetFileNameWithoutExtension(upload.FileName),
                Filename = upload.FileName, SizeBytes = ms.Length, ContentType = upload.ContentType ?? "application/octet-stream", Bytes = ms.ToArray(),
            };
            s.Files.Add(file);
            s.Write("bid", $"{o.Title}: uploaded {file.Filename} ({file.SizeBytes} bytes)");
            return Http.Json(file);
        });

        app.MapGet("/api/bid/files/{fileId:long}/download", (long fileId) =>
        {
            var f = s.Files.FirstOrDefault(x => x.Id == fileId) ?? throw new ApiError(404, $"No file {fileId}.");
            return Http.File(f.Bytes, f.ContentType, f.Filename);
        });

        app.MapDelete("/api/bid/files/{fileId:long}", (long fileId) =>
        {
            var f = s.Files.FirstOrDefault(x => x.Id == fileId) ?? throw new ApiError(404, $"No file {fileId}.");
            s.Files.Remove(f);
            s.Extracts.RemoveAll(e => e.SourceKind == "file" && e.SourceId == f.Id);
            return Http.Json(new { ok = true, message = $"Deleted {f.Filename}." });
        });

        app.MapPost("/api/bid/outline", async (HttpRequest r) => Http.Json(Upsert(s, await r.Body(), b => b.Outline)));
        app.MapPost("/api/bid/compliance", async (HttpRequest r) => Http.Json(Upsert(s, await r.Body(), b => b.Compliance)));
        app.MapPost("/api/bid/questions", async (HttpRequest r) => Http.Json(Upsert(s, await r.Body(), b => b.Questions)));

        app.MapPost("/api/bid/{id}/outline/generate", (string id) =>
        {
            Opportunities.Need(s, id);
            var bid = s.BidFor(id);
            // Sections follow the documents' own "## " headings, each with the requirements found
            // under it; documents without headings fall back to one section per requirement table.
            var sections = s.Extracts.Where(e => e.OpportunityId == id && e.Status == "ok")
                .SelectMany(e => Regex.Split(e.Text, @"^(?=##\s)", RegexOptions.Multiline).Where(part => part.StartsWith("##")))
                .Select(part => (Title: part.Split('\n')[0].TrimStart('#', ' ').Trim(), Rows: bid.Requirements.Where(q => q.RequirementText is { } t && part.Contains(t)).ToList()))
                .ToList();
            if (sections.Count == 0)
                sections = bid.Requirements.GroupBy(q => q.TableCode ?? q.Category ?? "General").Select(g => (Title: $"{g.Key} requirements", Rows: g.ToList())).ToList();
            var added = 0;
            foreach (var (title, rows) in sections.Where(x => !bid.Outline.Any(o => string.Equals(o.Title, x.Title, StringComparison.OrdinalIgnoreCase))))
            {
                var caps = rows.SelectMany(q => (q.CapabilityIds ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)).Distinct().ToList();
                bid.Outline.Add(new OutlineRow
                {
                    OpportunityId = id, Id = (int)s.NextId(), Title = title, Status = "todo", SortOrder = bid.Outline.Count + 1,
                    EvalCriterion = rows.Count > 0 ? $"{rows.Count} requirement(s), {rows.Count(q => q.Category == "mandatory")} mandatory" : null,
                    StubResponse = caps.Count > 0 ? "Covered by: " + string.Join(", ", Scoring.Catalog(s).Where(c => caps.Contains((string)c["id"]!)).Select(c => (string)c["title"]!)) : null,
                });
                added++;
            }
            return Http.Json(new { message = sections.Count == 0 ? "No document headings or requirements to outline yet." : $"Outline: {added} section(s) added, {bid.Outline.Count} in all." });
        });

        app.MapGet("/api/bid/{id}/roadmap", (string id, HttpRequest r) =>
        {
            var o = Opportunities.Need(s, id);
            var gaps = s.BidFor(id).Requirements.Where(q => Code(q) is "P" or "N").ToList();
            if (r.Q("format") == "json")
            {
                var json = JsonSerializer.SerializeToUtf8Bytes(new
                {
                    opportunity_id = id, title = o.Title, generated_at = Store.Iso(Store.Now),
                    items = gaps.Select(q => new { @ref = q.ExternalRef ?? q.Id.ToString(), requirement = q.RequirementText, code = Code(q), capability_ids = q.CapabilityIds, comment = q.FinalComment ?? q.DraftComment }),
                }, Store.Json);
                return Http.File(json, "application/json", $"{id}-roadmap.json");
            }
            var md = new StringBuilder($"# Product roadmap from {o.Title}\n\n{gaps.Count} requirement(s) Zallavo meets only in part or not yet.\n\n| Ref | Requirement | Code | Comment |\n|---|---|---|---|\n");
            foreach (var q in gaps) md.Append($"| {q.ExternalRef ?? q.Id.ToString()} | {Cell(q.RequirementText)} | {Code(q)} | {Cell(q.FinalComment ?? q.DraftComment)} |\n");
            return Http.File(Encoding.UTF8.GetBytes(md.ToString()), "text/markdown", $"{id}-roadmap.md");
        });

        app.MapPost("/api/bid/{id}/no-bid", async (string id, HttpRequest r) =>
        {
            var o = Opportunities.Need(s, id);
            var reason = (await r.Body()).Str("reason");
            var bid = s.BidFor(id);
            bid.Meta.Stage = "no_bid";
            bid.Meta.UpdatedAt = Store.Iso(Store.Now);
            if (!string.IsNullOrWhiteSpace(reason)) bid.Notes.Add(new Note { Id = (int)s.NextId(), Body = "No-bid: " + reason });
            var entries = new List<(string, byte[])>
            {
                ("notice.md", Encoding.UTF8.GetBytes($"# {o.Title}\n\n{o.Organization} · {o.ReferenceNumber} · closes {o.ClosingDate ?? "unknown"}\n\n{o.Description}\n\n## No-bid reason\n{reason ?? "(none given)"}\n")),
                ("requirements.csv", Encoding.UTF8.GetBytes(Requirements.Csv(bid.Requirements))),
                ("notes.md", Encoding.UTF8.GetBytes(string.Join("\n\n", bid.Notes.Select(n => "- " + n.Body)))),
            };
            if (!string.IsNullOrWhiteSpace(bid.Meta.AssessmentMd)) entries.Add(("assessment.md", Encoding.UTF8.GetBytes(bid.Meta.AssessmentMd)));
            entries.AddRange(s.Attachments.Where(a => a.OpportunityId == id && a.Bytes is not null).Select(a => ("documents/" + a.Title, a.Bytes!)));
            entries.AddRange(s.Files.Where(f => f.OpportunityId == id).Select(f => ("files/" + f.Filename, f.Bytes)));
            s.Write("bid", $"{o.Title}: no-bid" + (reason is null ? "" : $" ({reason})"));
            return Http.File(Store.Zip(entries), "application/zip", $"{id}-no-bid-archive.zip");
        });

        app.MapPost("/api/bid/{id}/chat", async (string id, HttpRequest r) =>
        {
            var o = Opportunities.Need(s, id);
            var message = (await r.Body()).Str("message") ?? "";
            if (message.Trim().Length == 0) throw new ApiError(400, "Type a question first.");
            var bid = s.BidFor(id);
            var user = new ChatMsg { Id = (int)s.NextId(), Speaker = "user", Content = message.Trim() };
            var assistant = new ChatMsg { Id = (int)s.NextId(), Speaker = "assistant", Content = Answer(s, o, message) };
            bid.Chat.Add(user);
            bid.Chat.Add(assistant);
            return Http.Json(new { user, assistant, chat = bid.Chat });
        });

        app.MapPost("/api/bid/{id}/notes", async (string id, HttpRequest r) =>
        {
            Opportunities.Need(s, id);
            var body = (await r.Body()).Str("body") ?? "";
            if (body.Trim().Length == 0) throw new ApiError(400, "The note is empty.");
            var note = new Note { Id = (int)s.NextId(), Body = body.Trim() };
            s.BidFor(id).Notes.Add(note);
            return Http.Json(note);
        });

        app.MapPost("/api/bid/boilerplate", async (HttpRequest r) =>
        {
            var item = (await r.Body()).Deserialize<Boilerplate>(Store.Json)!;
            if (item.Id == 0)
            {
                item.Id = (int)s.NextId();
                s.Boilerplate.Add(item);
            }
            else
            {
                var i = s.Boilerplate.FindIndex(x => x.Id == item.Id);
                if (i < 0) throw new ApiError(404, $"No boilerplate {item.Id}.");
                s.Boilerplate[i] = item;
            }
            return Http.Json(item);
        });

        app.MapGet("/api/bid/{id}/steering", (string id) => Http.Json(Steering(s, id, null, null)));
        app.MapPut("/api/bid/{id}/steering", async (string id, HttpRequest r) =>
        {
            Opportunities.Need(s, id);
            var b = await r.Body();
            var scope = b.Str("scope") == "upcoming" ? "upcoming" : "this";
            if (scope == "upcoming") s.SteeringUpcoming = b.Str("text") ?? "";
            else s.BidFor(id).Meta.SteeringMd = b.Str("text") ?? "";
            return Http.Json(Steering(s, id, scope, scope == "upcoming" ? "Saved for upcoming proposals." : "Saved for this proposal."));
        });

        app.MapPost("/api/bid/{id}/proposal-draft", async (string id, HttpRequest r) =>
        {
            var o = Opportunities.Need(s, id);
            var bid = s.BidFor(id);
            if (bid.Draft is not null && !(await r.Body()).Bool("overwrite", false))
                return Http.Json(new { written = false, skipped = true, filename = "response.md", markdown = bid.Draft, message = "A draft already exists; it was left alone." });
            bid.Draft = Draft(s, o, bid);
            bid.Polished = false;
            s.Write("bid", $"{o.Title}: proposal draft written");
            return Http.Json(new { written = true, skipped = false, filename = "response.md", markdown = bid.Draft, message = $"Draft written ({bid.Draft.Length} characters)." });
        });

        app.MapPost("/api/bid/{id}/proposal-draft/polish", async (string id, HttpRequest r) =>
        {
            Opportunities.Need(s, id);
            var b = await r.Body();
            var bid = s.BidFor(id);
            var (polished, changes) = Polish(s, b.Str("markdown") ?? "");
            if ((b.Str("file_name") ?? "response.md") == "response.md") bid.Draft = polished;
            bid.Polished = true;
            return Http.Json(new { filename = b.Str("file_name") ?? "response.md", markdown = polished, message = changes == 0 ? "Nothing to polish." : $"Polished: {changes} change(s)." });
        });

        app.MapPost("/api/bid/{id}/red-team", (string id) =>
        {
            var o = Opportunities.Need(s, id);
            var md = RedTeam(s, o, s.BidFor(id));
            return Http.Json(new { filename = "red-team-review.md", markdown = md, message = "Red-team review written." });
        });

        app.MapPost("/api/bid/{id}/proposal-flag", async (string id, HttpRequest r) =>
        {
            Opportunities.Need(s, id);
            var flag = (await r.Body()).Str("flag");
            var step = flag switch { "read" => "read", "happy" => "iterate", _ => throw new ApiError(400, "flag must be \"read\" or \"happy\".") };
            s.BidFor(id).Stamps.Add(step);
            return Http.Json(new { ok = true, message = step == "read" ? "Marked the draft as read." : "Marked the draft as final." });
        });

        app.MapPost("/api/bid/{id}/voice", async (string id, HttpRequest r) =>
        {
            Opportunities.Need(s, id);
            var b = await r.Body();
            var kind = b.Str("kind") == "like" ? "like" : "dislike";
            var rule = (b.Str("rule") ?? "").Trim();
            if (rule.Length == 0) throw new ApiError(400, "The rule is empty.");
            var phrase = Quoted(rule).FirstOrDefault() ?? Scoring.Words(rule).FirstOrDefault() ?? rule;
            var example = (s.BidFor(id).Draft ?? "").Split('\n').FirstOrDefault(l => l.Contains(phrase, StringComparison.OrdinalIgnoreCase))?.Trim();
            s.VoiceRules.Add(new JsonObject { ["kind"] = kind, ["rule"] = rule, ["example"] = example });
            return Http.Json(new { kind, rule, example, count = s.VoiceRules.Count(v => (string?)v["kind"] == kind) });
        });
    }

    public static object Workspace(Store s, string id)
    {
        var o = Opportunities.Need(s, id);
        var bid = s.BidFor(id);
        return new
        {
            opportunity = s.Dto(o), notes = bid.Notes, files = s.Files.Where(f => f.OpportunityId == id),
            attachments = s.Attachments.Where(a => a.OpportunityId == id), chat = bid.Chat, azure_ai_configured = s.AzureConfigured,
            meta = bid.Meta, requirements = bid.Requirements, outline = bid.Outline, questions = bid.Questions, compliance = bid.Compliance,
            boilerplate = s.Boilerplate, stages = Store.Stages, cost = bid.Cost,
        };
    }

    public static T Upsert<T>(Store s, JsonObject b, Func<Bid, List<T>> list) where T : class, IRow, new()
    {
        var oppId = b.Str("opportunity_id") ?? throw new ApiError(400, "opportunity_id is required.");
        Opportunities.Need(s, oppId);
        var rows = list(s.BidFor(oppId));
        var id = (int)(b.Num("id") ?? 0);
        var i = id == 0 ? -1 : rows.FindIndex(x => x.Id == id);
        if (id != 0 && i < 0) throw new ApiError(404, $"No row {id} in this bid.");
        var row = Http.Merge(i >= 0 ? rows[i] : new T { OpportunityId = oppId, Id = (int)s.NextId() }, b);
        if (i >= 0) rows[i] = row; else rows.Add(row);
        return row;
    }

    /// <summary>The code a requirement stands at: the final one, else the draft, else the catalog match.</summary>
    public static string? Code(Req q) => (q.FinalCode ?? q.DraftCode ?? q.AiMatch)?.Trim().ToUpperInvariant() switch
    {
        null or "" => null,
        "YES" => "Y",
        "NO" => "N",
        var c => c[..1],
    };

    static string Cell(string? text) => (text ?? "").Replace("|", "/").Replace('\n', ' ');
    static IEnumerable<string> Quoted(string text) => Regex.Matches(text, "[\"'“‘]([^\"'”’]{2,})[\"'”’]").Select(m => m.Groups[1].Value);

    static JsonObject Cost(Store s, Opp o)
    {
        var text = o.Description + "\n" + s.DocumentText(o.Id);
        var sentences = Regex.Split(text, @"(?<=[.!?])\s+|\n").Where(x => Regex.IsMatch(x, @"\bfee\b", RegexOptions.IgnoreCase)).Select(x => x.Trim()).Distinct().ToList();
        double? Fee(string word) => sentences.Where(x => Regex.IsMatch(x, word, RegexOptions.IgnoreCase))
            .Select(x => Regex.Match(x, @"\$\s?(\d[\d,]*(?:\.\d+)?)")).Where(m => m.Success).Select(m => (double?)double.Parse(m.Groups[1].Value.Replace(",", ""), System.Globalization.CultureInfo.InvariantCulture)).FirstOrDefault()
            ?? (sentences.Any(x => Regex.IsMatch(x, @"\bno\b[^.]*" + word, RegexOptions.IgnoreCase)) ? 0 : null);
        var doc = Fee("document");
        var reg = Fee("registration");
        bool? refundable = sentences.Any(x => x.Contains("non-refundable", StringComparison.OrdinalIgnoreCase)) ? false
            : sentences.Any(x => x.Contains("refundable", StringComparison.OrdinalIgnoreCase)) ? true : null;
        var summary = doc is null && reg is null ? "No fee found in the notice or its documents"
            : string.Join("; ", new[] { doc is { } d ? (d == 0 ? "No document fee" : $"Document fee ${d:0.00} CAD" + (refundable == false ? " (non-refundable)" : "")) : null, reg is { } g ? $"Registration fee ${g:0.00} CAD" : null }.Where(x => x is not null));
        var now = Store.Iso(Store.Now);
        return new JsonObject
        {
            ["cost"] = new JsonObject
            {
                ["document_fee"] = doc, ["document_fee_refundable"] = refundable, ["registration_fee"] = reg, ["currency"] = "CAD",
                // A fee read from the text is stated in the documents; with none, the basis is not established.
                ["basis"] = doc is null && reg is null ? "" : "stated-in-documents",
                ["notes"] = new JsonArray(), ["evidence"] = new JsonArray(sentences.Select(x => (JsonNode)x).ToArray()), ["summary"] = summary, ["generated_at"] = now,
            },
            ["summary"] = summary, ["generated_at"] = now, ["error"] = "",
        };
    }

    static (string Weight, string Reason) Weight(Bid bid)
    {
        var n = bid.Requirements.Count;
        var tables = bid.Requirements.Select(q => q.TableCode).Distinct().Count();
        var weight = n < 15 ? "A — light" : n < 60 ? "B — medium" : "C — heavy";
        return (weight, $"{n} requirement(s) in {tables} table(s)");
    }

    static JsonObject Judgment(Store s, Opp o)
    {
        var bid = s.BidFor(o.Id);
        var reqs = bid.Requirements;
        var (recommended, reason) = Weight(bid);
        var fit = o.Details.TryGetValue("ai_fit_json", out var j) ? (int?)JsonNode.Parse(j)!["fit_score"] : null;
        var score = fit ?? (int)o.RelevanceScore;
        var unmet = reqs.Count(q => Code(q) == "N");
        var decision = score < s.Threshold ? "pass" : score >= 60 && (reqs.Count == 0 || unmet < reqs.Count * 0.3) ? "pursue" : "watch";
        var tables = reqs.GroupBy(q => q.TableCode ?? "—").Select(g =>
        {
            int Count(params string[] codes) => g.Count(q => codes.Contains(Code(q)));
            double earned = Count("Y") + Count("C") + 0.5 * Count("P"), max = g.Count();
            return new JsonObject
            {
                ["table"] = g.Key, ["module"] = g.Select(q => q.Module).FirstOrDefault(m => m is not null), ["count"] = g.Count(),
                ["y"] = Count("Y"), ["c"] = Count("C"), ["p"] = Count("P"), ["n"] = Count("N"), ["blank"] = g.Count(q => Code(q) is null),
                ["earned"] = earned, ["maximum"] = max, ["pct"] = Math.Round(100 * earned / max, 1), ["below_floor"] = 100 * earned / max < 60,
            };
        }).ToList();
        var gaps = reqs.Where(q => Code(q) is "N" or "P").GroupBy(q => q.Module ?? q.TableCode ?? q.Category ?? "General")
            .Select(g => new JsonObject
            {
                ["theme"] = g.Key, ["count"] = g.Count(),
                ["sample_req_ids"] = new JsonArray(g.Take(3).Select(q => (JsonNode)(q.ExternalRef ?? q.Id.ToString())).ToArray()),
                ["severity"] = g.Count(q => q.Category == "mandatory" && Code(q) == "N") > 0 ? 3 : g.Any(q => Code(q) == "N") ? 2 : 1,
            }).OrderByDescending(x => (int)x["severity"]!).ToList();
        var docs = s.Attachments.Any(a => a.OpportunityId == o.Id && a.Bytes is not null) || s.Files.Any(f => f.OpportunityId == o.Id);
        var steps = new (string Id, string Label, bool Done, string Section)[]
        {
            ("overview", "Read the notice", true, "dashboard"),
            ("docs", "Collect the documents", docs, "docs"),
            ("extract", "Extract the requirements", reqs.Count > 0, "evaluate"),
            ("compare", "Compare with the catalog", reqs.Count > 0 && reqs.All(q => q.AiMatch is not null), "evaluate"),
            ("review", "Review every requirement", reqs.Count > 0 && reqs.All(q => q.Finalized), "evaluate"),
            ("decide", "Decide bid or no-bid", bid.Meta.Stage != "evaluating" || !string.IsNullOrWhiteSpace(bid.Meta.AssessmentMd), "fit"),
            ("draft", "Write the proposal draft", bid.Draft is not null, "proposal"),
            ("gaps", "Answer the gaps", reqs.Count > 0 && reqs.All(q => Code(q) is not null) && reqs.Where(q => Code(q) == "N").All(q => !string.IsNullOrWhiteSpace(q.FinalComment)), "evaluate"),
            ("polish", "Polish the draft", bid.Polished, "proposal"),
            ("read", "Read the draft through", bid.Stamps.Contains("read"), "proposal"),
            ("iterate", "Iterate until happy", bid.Stamps.Contains("iterate"), "proposal"),
        };
        var coded = tables.Sum(t => (double)t["maximum"]!);
        return new JsonObject
        {
            ["opportunity_id"] = o.Id,
            ["weight_class"] = bid.Meta.Scorecard.TryGetValue("weight_class", out var w) && w is not null ? w.ToString() : recommended,
            ["weight_class_reason"] = reason, ["suggested_decision"] = decision,
            ["gap_themes"] = new JsonArray(gaps.ToArray<JsonNode>()), ["table_scores"] = new JsonArray(tables.ToArray<JsonNode>()),
            ["checklist"] = new JsonArray(steps.Select(x => (JsonNode)new JsonObject { ["id"] = x.Id, ["label"] = x.Label, ["done"] = x.Done, ["section"] = x.Section }).ToArray()),
            ["next_action"] = steps.FirstOrDefault(x => !x.Done).Id ?? "iterate",
            ["assessment_md"] = bid.Meta.AssessmentMd, ["assessment_chars"] = bid.Meta.AssessmentMd?.Length ?? 0,
            ["rough_overall_pct"] = coded == 0 ? null : Math.Round(100 * tables.Sum(t => (double)t["earned"]!) / coded, 1),
        };
    }

    static string Assessment(Store s, Opp o)
    {
        var fit = Scoring.Fit(s, o);
        var bid = s.BidFor(o.Id);
        var reqs = bid.Requirements;
        var md = new StringBuilder($"# Assessment: {o.Title}\n\n{o.Organization} · {o.ReferenceNumber} · closes {o.ClosingDate ?? "unknown"}\n\n");
        md.Append($"## Catalog fit\nFit {fit["fit_score"]}/100 ({fit["recommendation"]}). {fit["fit_why"]}\n\n### Meets\n");
        foreach (var m in fit["meets"]!.AsArray()) md.Append($"- {m!["label"]}: {m["explanation"]}\n");
        md.Append("\n### Gaps\n");
        foreach (var g in fit["gaps"]!.AsArray()) md.Append($"- [{g!["id"]}] {g["label"]}\n");
        if (fit["gaps"]!.AsArray().Count == 0) md.Append("- None stated.\n");
        md.Append($"\n## Requirements\n{reqs.Count} row(s): {reqs.Count(q => Code(q) is "Y" or "C")} met, {reqs.Count(q => Code(q) == "P")} partial, {reqs.Count(q => Code(q) == "N")} unmet, {reqs.Count(q => Code(q) is null)} open.\n");
        md.Append($"\n## Cost\n{((string?)bid.Cost["summary"] is { Length: > 0 } c ? c : "Not estimated yet.")}\n");
        md.Append($"\n## Decision\nSuggested: {Judgment(s, o)["suggested_decision"]}.\n");
        return md.ToString();
    }

    static object Steering(Store s, string id, string? scope, string? message)
    {
        Opportunities.Need(s, id);
        var count = s.SteeringUpcoming.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length;
        return new
        {
            this_proposal = s.BidFor(id).Meta.SteeringMd ?? "", upcoming = s.SteeringUpcoming, upcoming_count = count,
            upcoming_message = count == 0 ? "No guidance carried to upcoming proposals." : $"{count} line(s) of guidance carry to upcoming proposals.",
            scope, message,
        };
    }

    static string Draft(Store s, Opp o, Bid bid)
    {
        var md = new StringBuilder($"# Response to {o.Title}\n\nPrepared for {o.Organization} · {o.ReferenceNumber}\n\n");
        foreach (var b in s.Boilerplate.Where(b => b.Category == "corporate")) md.Append($"## {b.Title}\n{b.Body}\n\n");
        foreach (var sec in bid.Outline.OrderBy(x => x.SortOrder ?? 0)) md.Append($"## {sec.Title}\n{sec.StubResponse ?? "_To write._"}\n\n");
        if (bid.Requirements.Count > 0)
        {
            md.Append("## Requirements response\n\n| Ref | Requirement | Response |\n|---|---|---|\n");
            foreach (var q in bid.Requirements) md.Append($"| {q.ExternalRef ?? q.Id.ToString()} | {Cell(q.RequirementText)} | {Cell(q.FinalComment ?? q.DraftComment ?? "—")} |\n");
        }
        return md.ToString();
    }

    /// <summary>Tidies whitespace and drops the phrases that recorded "dislike" voice rules quote.</summary>
    static (string Text, int Changes) Polish(Store s, string markdown)
    {
        var changes = 0;
        string Apply(string text, string pattern, string with)
        {
            var n = Regex.Matches(text, pattern, RegexOptions.IgnoreCase).Count;
            changes += n;
            return n == 0 ? text : Regex.Replace(text, pattern, with, RegexOptions.IgnoreCase);
        }
        var t = Apply(markdown, @"[ \t]+(?=\r?\n)", "");
        t = Apply(t, @"(\r?\n){3,}", "\n\n");
        t = Apply(t, @"(?<=\S)  +(?=\S)", " ");
        foreach (var phrase in s.VoiceRules.Where(v => (string?)v["kind"] == "dislike").SelectMany(v => Quoted((string)v["rule"]!)))
            t = Apply(t, @"\s?" + Regex.Escape(phrase), "");
        return (t, changes);
    }

    static string RedTeam(Store s, Opp o, Bid bid)
    {
        var draft = bid.Draft ?? "";
        var md = new StringBuilder($"# Red-team review: {o.Title}\n\nRead as an evaluator scoring against the stated requirements.\n\n## Weak spots\n");
        var weak = bid.Requirements.Where(q => Code(q) is "N" or "P" or null).ToList();
        foreach (var q in weak) md.Append($"- [{q.ExternalRef ?? q.Id.ToString()}] {q.RequirementText} — {(Code(q) is { } c ? $"coded {c}" : "no answer yet")}\n");
        if (weak.Count == 0) md.Append(bid.Requirements.Count == 0 ? "- No requirements extracted, so nothing can be scored.\n" : "- Every requirement is answered as met.\n");
        md.Append("\n## Sections\n");
        foreach (var sec in bid.Outline.Where(x => x.Status != "done")) md.Append($"- {sec.Title}: {(sec.StubResponse is null ? "empty" : "not finished")}\n");
        if (!bid.Outline.Any(x => x.Status != "done")) md.Append("- No open outline sections.\n");
        var missing = bid.Requirements.Where(q => q.ExternalRef is not null && !draft.Contains(q.ExternalRef)).Select(q => q.ExternalRef).ToList();
        md.Append($"\n## Draft\n{(draft.Length == 0 ? "No draft written yet." : $"{Regex.Matches(draft, @"\S+").Count} words; {missing.Count} requirement reference(s) not mentioned" + (missing.Count > 0 ? ": " + string.Join(", ", missing) : "") + ".")}\n");
        return md.ToString();
    }

    /// <summary>Answers from the notice, its processed documents and requirement rows: the sentences sharing most words with the question.</summary>
    static string Answer(Store s, Opp o, string question)
    {
        var words = Scoring.Words(question);
        var sources = new[] { ("Notice", o.Description ?? "") }
            .Concat(s.Extracts.Where(e => e.OpportunityId == o.Id && e.Status == "ok").Select(e => (e.Label, e.Text)))
            .Concat(s.BidFor(o.Id).Requirements.Select(q => ("Requirement " + (q.ExternalRef ?? q.Id.ToString()), q.RequirementText ?? "")));
        var best = sources.SelectMany(src => Regex.Split(src.Item2, @"(?<=[.!?])\s+|\n").Select(x => (Label: src.Item1, Text: x.Trim())))
            .Select(x => (x.Label, x.Text, Score: Scoring.Words(x.Text).Intersect(words).Count()))
            .Where(x => x.Score > 0).OrderByDescending(x => x.Score).Take(3).ToList();
        if (best.Count == 0)
            return $"Nothing in the notice or its {s.Extracts.Count(e => e.OpportunityId == o.Id && e.Status == "ok")} processed document(s) mentions {string.Join(", ", words.DefaultIfEmpty(question.Trim()))}.";
        return string.Join("\n", best.Select(x => $"{x.Label}: {x.Text}"));
    }
}
