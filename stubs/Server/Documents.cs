// Part of the stand-in for the procurement back end (see Program.cs): a notice's documents and their extracts.
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;

namespace ProcurementServer;

/// <summary>
/// Documents of one notice: "downloading" turns a listed attachment into stored bytes (the seed's
/// text or a real zip), zips unpack into member attachments, and processing reads text extracts
/// from the bytes. The quality report judges extracts by how much text they hold.
/// </summary>
public static class Documents
{
    const int GoodChars = 100;

    public static void Map(WebApplication app, Store s)
    {
        app.MapPost("/api/opportunity/{id}/documents/collect", async (string id, HttpRequest r) =>
        {
            var o = Opportunities.Need(s, id);
            var (downloaded, found) = Collect(s, id, (await r.Body()).Bool("force", false));
            var message = found == 0 ? "The notice lists no documents." : $"Downloaded {downloaded} of {found} document(s).";
            s.Write("documents", $"{o.Title}: {message}");
            return Http.Json(new { downloaded, found, message });
        });

        app.MapPost("/api/opportunity/{id}/documents/extract-zips", (string id) =>
        {
            var o = Opportunities.Need(s, id);
            int zips = 0, added = 0, updated = 0, unchanged = 0, errors = 0;
            foreach (var zip in s.Attachments.Where(a => a.OpportunityId == id && a.Bytes is not null && IsZip(a)).ToList())
            {
                zips++;
                try
                {
                    using var archive = new ZipArchive(new MemoryStream(zip.Bytes!));
                    foreach (var entry in archive.Entries.Where(e => e.Length > 0))
                    {
                        using var ms = new MemoryStream();
                        entry.Open().CopyTo(ms);
                        var url = $"zipmember:{zip.Id}/{entry.FullName}";
                        var member = s.Attachments.FirstOrDefault(a => a.SourceUrl == url);
                        if (member is null)
                        {
                            s.Attachments.Add(new Attachment
                            {
                                Id = s.NextId(), OpportunityId = id, Title = entry.Name, Status = "downloaded", MediaType = MediaType(entry.Name),
                                SourceUrl = url, Remote = ms.ToArray(), Bytes = ms.ToArray(), SizeBytes = ms.Length, LocalPath = $"documents/{id}/{entry.Name}",
                            });
                            added++;
                        }
                        else if (member.Bytes is null || !member.Bytes.AsSpan().SequenceEqual(ms.ToArray()))
                        {
                            member.Bytes = member.Remote = ms.ToArray();
                            member.SizeBytes = ms.Length;
                            member.Status = "downloaded";
                            updated++;
                        }
                        else unchanged++;
                    }
                }
                catch (InvalidDataException) { errors++; }
            }
            var message = zips == 0 ? "No downloaded zip files." : $"Unpacked {zips} zip(s): {added} new, {updated} updated, {unchanged} unchanged" + (errors > 0 ? $", {errors} unreadable." : ".");
            s.Write("documents", $"{o.Title}: {message}");
            return Http.Json(new { zips, @new = added, updated, unchanged, errors, message });
        });

        app.MapPost("/api/opportunity/{id}/documents/process", async (string id, HttpRequest r) =>
        {
            Opportunities.Need(s, id);
            var b = await r.Body();
            var sourceId = (long?)b.Num("source_id");
            return Http.Json(Process(s, id, b.Bool("force", false), b.Str("source_kind"), sourceId));
        });

        app.MapGet("/api/opportunity/{id}/documents/extracts", (string id) =>
        {
            Opportunities.Need(s, id);
            var items = s.Extracts.Where(e => e.OpportunityId == id).ToList();
            return Http.Json(new { opportunity_id = id, total = items.Count, ok = items.Count(e => e.Status == "ok"), items });
        });

        app.MapGet("/api/opportunity/{id}/documents/status", (string id) => Http.Json(Report(s, id, null)));

        app.MapPost("/api/opportunity/{id}/documents/enrich-azure", (string id) =>
        {
            Opportunities.Need(s, id);
            if (!s.AzureConfigured) throw new ApiError(400, "Azure AI is not configured: add the endpoint and a key in Settings.");
            var needs = s.Extracts.Where(e => e.OpportunityId == id && NeedsFurther(e)).ToList();
            // The re-read keeps the text it has: the stand-in has no layout model, so the document
            // counts as read in full with what was extracted.
            foreach (var e in needs) e.Enriched = "azure";
            s.Write("documents", $"Azure re-read {needs.Count} document(s) of {id}");
            return Http.Json(Report(s, id, needs.Count == 0 ? "No document needed a deeper read." : $"Re-read {needs.Count} document(s) with Azure AI."));
        });

        app.MapGet("/api/documents/extracts/{extractId:long}/text", (long extractId) =>
        {
            var e = s.Extracts.FirstOrDefault(x => x.Id == extractId) ?? throw new ApiError(404, $"No extract {extractId}.");
            const int max = 20000;
            return Http.Json(new
            {
                extract_id = e.Id, opportunity_id = e.OpportunityId, e.Label, e.SourceKind, e.SourceId, e.Format, e.Status,
                char_count = e.CharCount, text = e.Text.Length > max ? e.Text[..max] : e.Text, truncated = e.Text.Length > max,
            });
        });

        app.MapGet("/api/opportunity/{id}/documents/enrichment-prompt", (string id) =>
        {
            var o = Opportunities.Need(s, id);
            var needs = s.Extracts.Where(e => e.OpportunityId == id && NeedsFurther(e)).ToList();
            var schema = """{"documents":[{"label":"<document label as listed>","text":"<full text of the document>"}]}""";
            var prompt = new StringBuilder($"Read these documents of \"{o.Title}\" and return their full text as JSON matching the schema.\n\n");
            foreach (var e in needs) prompt.Append($"- {e.Label} ({e.Format}, {e.CharCount} characters read so far)\n");
            prompt.Append("\nSchema:\n" + schema + "\n");
            return Http.Json(new
            {
                opportunity_id = id, prompt = needs.Count == 0 ? "" : prompt.ToString(), document_labels = needs.Select(e => e.Label), schema,
                needs_further_count = needs.Count, message = needs.Count == 0 ? "Every document read well; nothing to enrich." : $"{needs.Count} document(s) need a deeper read.",
            });
        });

        app.MapPost("/api/opportunity/{id}/documents/enrichment", async (string id, HttpRequest r) =>
        {
            Opportunities.Need(s, id);
            var json = (await r.Body()).Str("json") ?? "";
            var docs = (JsonNode.Parse(json) as JsonObject)?["documents"] as JsonArray ?? throw new ApiError(400, "The JSON needs a \"documents\" array.");
            var imported = 0;
            foreach (var d in docs)
            {
                var e = s.Extracts.FirstOrDefault(x => x.OpportunityId == id && string.Equals(x.Label, (string?)d?["label"], StringComparison.OrdinalIgnoreCase));
                if (e is null || (string?)d!["text"] is not { Length: > 0 } text) continue;
                e.Text = text;
                e.CharCount = e.Chars = text.Length;
                e.Status = "ok";
                e.Enriched = "import";
                imported++;
            }
            var message = $"Imported text for {imported} of {docs.Count} document(s).";
            s.Write("documents", $"{id}: {message}");
            return Http.Json(new { opportunity_id = id, imported, message, report = Report(s, id, null) });
        });

        app.MapGet("/api/opportunity/{id}/documents/zip", (string id, HttpRequest r, HttpResponse resp) =>
        {
            Opportunities.Need(s, id);
            string? message = null;
            if (r.QBool("collect_first", false))
            {
                var (downloaded, found) = Collect(s, id, false);
                message = $"Collected {downloaded} new of {found} document(s).";
            }
            var files = s.Attachments.Where(a => a.OpportunityId == id && a.Bytes is not null).ToList();
            message ??= files.Count == 0 ? "No documents downloaded yet." : $"{files.Count} document(s).";
            resp.Headers["X-Message"] = message;
            return Http.File(Store.Zip(files.Select(a => (a.Title, a.Bytes!))), "application/zip", $"{id}-documents.zip");
        });

        app.MapPost("/api/opportunity/{id}/documents/clear-derived", (string id) =>
        {
            Opportunities.Need(s, id);
            var extracts = s.Extracts.RemoveAll(e => e.OpportunityId == id);
            var reqs = 0;
            if (s.Bids.TryGetValue(id, out var bid)) { reqs = bid.Requirements.Count; bid.Requirements.Clear(); }
            var message = $"Removed {extracts} extract(s) and {reqs} requirement row(s); downloaded files kept.";
            s.Write("documents", $"{id}: {message}");
            return Http.Json(new { message, deleted = extracts + reqs });
        });

        app.MapGet("/api/opportunity/attachments/{attachmentId:long}/download", (long attachmentId) =>
        {
            var a = s.Attachments.FirstOrDefault(x => x.Id == attachmentId) ?? throw new ApiError(404, $"No attachment {attachmentId}.");
            if (a.Bytes is null) throw new ApiError(409, $"\"{a.Title}\" is not downloaded yet; collect the documents first.");
            return Http.File(a.Bytes, a.MediaType, a.Title);
        });

        app.MapDelete("/api/opportunity/attachments/{attachmentId:long}", (long attachmentId) =>
        {
            var a = s.Attachments.FirstOrDefault(x => x.Id == attachmentId) ?? throw new ApiError(404, $"No attachment {attachmentId}.");
            s.Attachments.Remove(a);
            s.Extracts.RemoveAll(e => e.SourceKind == "attachment" && e.SourceId == a.Id);
            return Http.Json(new { ok = true, message = $"Deleted {a.Title}." });
        });
    }

    static bool IsZip(Attachment a) => a.MediaType == "application/zip" || a.Title.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);

    static string MediaType(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".md" => "text/markdown", ".txt" => "text/plain", ".csv" => "text/csv", ".zip" => "application/zip", ".pdf" => "application/pdf",
        ".json" => "application/json", ".html" or ".htm" => "text/html", _ => "application/octet-stream",
    };

    /// <summary>Downloads the listed attachments (all of them again with force).</summary>
    public static (int Downloaded, int Found) Collect(Store s, string id, bool force)
    {
        var found = s.Attachments.Where(a => a.OpportunityId == id && !(a.SourceUrl ?? "").StartsWith("zipmember:")).ToList();
        var downloaded = 0;
        foreach (var a in found.Where(a => force || a.Bytes is null))
        {
            a.Bytes = a.Remote;
            a.SizeBytes = a.Remote.Length;
            a.Status = "downloaded";
            a.LocalPath = $"documents/{id}/{a.Title}";
            downloaded++;
        }
        return (downloaded, found.Count);
    }

    /// <summary>Reads text from downloaded attachments and uploaded bid files into extracts.</summary>
    public static JsonObject Process(Store s, string id, bool force, string? kind, long? sourceId)
    {
        // A zip is a container: its members are read once unpacked (extract-zips), not the zip itself.
        var sources = s.Attachments.Where(a => a.OpportunityId == id && a.Bytes is not null && !IsZip(a)).Select(a => ("attachment", a.Id, a.Title, a.Bytes!, a.LocalPath))
            .Concat(s.Files.Where(f => f.OpportunityId == id).Select(f => ("file", f.Id, f.Filename, f.Bytes, (string?)$"bid/{id}/{f.Filename}")))
            .Where(x => (kind is null || x.Item1 == kind) && (sourceId is null || x.Item2 == sourceId)).ToList();
        var items = new List<Extract>();
        int processed = 0, skipped = 0;
        foreach (var (k, sid, label, bytes, path) in sources)
        {
            var e = s.Extracts.FirstOrDefault(x => x.OpportunityId == id && x.SourceKind == k && x.SourceId == sid);
            if (e is not null && !force) { skipped++; items.Add(e); continue; }
            if (e is null) s.Extracts.Add(e = new Extract { Id = s.NextId(), OpportunityId = id, SourceKind = k, SourceId = sid });
            var format = Path.GetExtension(label).TrimStart('.').ToLowerInvariant();
            var textual = format is "md" or "txt" or "csv" or "json" or "html" or "htm" or "xml";
            e.Label = label;
            e.Format = format;
            e.LocalPath = path;
            e.ExtractedAt = Store.Iso(Store.Now);
            e.Text = textual ? Encoding.UTF8.GetString(bytes) : "";
            e.CharCount = e.Chars = e.Text.Length;
            e.Status = !textual ? "unsupported" : e.Text.Trim().Length == 0 ? "empty" : "ok";
            e.Error = textual ? null : $"No text reader for .{format} files.";
            e.Enriched = null;
            processed++;
            items.Add(e);
        }
        int Count(string status) => items.Count(e => e.Status == status);
        var message = sources.Count == 0 ? "No downloaded documents to process." : $"Processed {processed}, skipped {skipped} already read.";
        s.Write("documents", $"{id}: {message}");
        return new JsonObject
        {
            ["opportunity_id"] = id, ["candidates"] = sources.Count, ["processed"] = processed, ["skipped"] = skipped, ["ok"] = Count("ok"),
            ["empty"] = Count("empty"), ["unsupported"] = Count("unsupported"), ["errors"] = 0, ["message"] = message,
            ["items"] = System.Text.Json.JsonSerializer.SerializeToNode(items, Store.Json),
        };
    }

    static bool NeedsFurther(Extract e) => e.Enriched is null && (e.Status != "ok" || e.CharCount < GoodChars);

    public static JsonObject Report(Store s, string id, string? message)
    {
        var o = Opportunities.Need(s, id);
        var items = s.Extracts.Where(e => e.OpportunityId == id).Select(e => new JsonObject
        {
            ["label"] = e.Label, ["source_kind"] = e.SourceKind, ["source_id"] = e.SourceId, ["format"] = e.Format,
            ["quality"] = NeedsFurther(e) ? "needs_further" : "good",
            ["reason"] = e.Enriched is { } how ? $"Read in full ({how})." : e.Status != "ok" ? e.Error ?? $"Extract is {e.Status}." : e.CharCount < GoodChars ? $"Only {e.CharCount} characters of text." : $"{e.CharCount} characters of text.",
            ["char_count"] = e.CharCount, ["extract_id"] = e.Id, ["suggest_azure"] = NeedsFurther(e) && s.AzureConfigured, ["suggest_copilot"] = NeedsFurther(e),
        }).ToList();
        var good = items.Where(i => (string)i["quality"]! == "good").ToList();
        var needs = items.Where(i => (string)i["quality"]! != "good").ToList();
        var summary = items.Count == 0 ? "No documents processed yet." : $"{good.Count} of {items.Count} document(s) read well" + (needs.Count > 0 ? $"; {needs.Count} need a deeper read." : ".");
        JsonArray Arr(IEnumerable<JsonObject> list) => new(list.Select(i => (JsonNode)i.DeepClone()).ToArray());
        return new JsonObject
        {
            ["opportunity_id"] = id, ["title"] = o.Title, ["items"] = Arr(items), ["good"] = Arr(good), ["needs_further"] = Arr(needs),
            ["good_count"] = good.Count, ["needs_further_count"] = needs.Count, ["total"] = items.Count,
            ["overall"] = items.Count == 0 ? "empty" : needs.Count == 0 ? "good" : "needs_further", ["summary"] = summary,
            ["azure_ai_configured"] = s.AzureConfigured, ["message"] = message ?? summary,
        };
    }
}
