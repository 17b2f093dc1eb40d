// Part of the stand-in for the procurement back end (see Program.cs): sources, fetching, activity and the log.
using System.Text.Json.Nodes;

namespace ProcurementServer;

/// <summary>Sources and fetching, mail check, activity, the log, the auto-fetcher and the inbox document pipeline.</summary>
public static class Sources
{
    public static void Map(WebApplication app, Store s)
    {
        app.MapGet("/api/sources", () => Http.Json(s.Sources.Select(src => Dto(s, src))));

        app.MapPost("/api/sources/fetch", async (HttpRequest r) =>
        {
            var b = await r.Body();
            return Http.Json(Fetch(s, b.Str("source") is { Length: > 0 } id ? id : null, b.Bool("reconcile", false), b.Bool("show_due", false)));
        });

        app.MapDelete("/api/sources/{id}", (string id) =>
        {
            var src = s.Sources.FirstOrDefault(x => x.Id == id) ?? throw new ApiError(404, $"No source \"{id}\".");
            // The source stays listed: its notices and their data go, and its status is cleared.
            var ids = s.Opps.Where(o => o.Source == id).Select(o => o.Id).ToHashSet();
            src.Runtime = null;
            s.Opps.RemoveAll(o => ids.Contains(o.Id));
            s.Attachments.RemoveAll(a => ids.Contains(a.OpportunityId));
            s.Extracts.RemoveAll(e => ids.Contains(e.OpportunityId));
            foreach (var oid in ids) { s.Reviews.Remove(oid); s.Starred.Remove(oid); s.Bids.Remove(oid); }
            var message = $"Removed the stored data of {src.Name}: {ids.Count} opportunit{(ids.Count == 1 ? "y" : "ies")}.";
            s.Write("sources", message);
            return Http.Json(new { deleted = ids.Count, message });
        });

        app.MapGet("/api/mail-check", () => Http.Json(MailCheck(s)));

        app.MapGet("/api/activity", () =>
        {
            JobStatus Job(string name) => s.Jobs.GetValueOrDefault(name) ?? new JobStatus(null, false, false, null, "idle", null);
            var published = s.Opps.Select(o => o.PublishedDate).Where(d => d is not null).Order().ToList();
            return Http.Json(new
            {
                listing = new { in_progress = false, phase = "idle", last_finished_at = s.LastFetchAt, last_error = s.LastFetchError },
                detail = new
                {
                    running = false, in_progress = false, phase = "idle",
                    pending = s.Opps.Count(o => o.Details.GetValueOrDefault("detail_depth") == "listing"),
                    done = s.Opps.Count(o => o.Details.GetValueOrDefault("detail_depth") == "full"),
                },
                published_date_range = new { min = published.FirstOrDefault(), max = published.LastOrDefault() },
                jobs = new
                {
                    interested_ai_fit = Job("interested_ai_fit"), interested_doc_collect = Job("interested_doc_collect"),
                    interested_doc_process = Job("interested_doc_process"), ai_triage = Job("ai_triage"),
                    inbox_doc_pipeline = Job("inbox_doc_pipeline"), bid_action = Job("bid_action"),
                    ai_fit = new { in_progress = s.AiFitRunning.Count > 0, running_ids = s.AiFitRunning },
                },
                mail_check = MailCheck(s),
                auto_fetcher = s.AutoFetcher,
                first_seen_today = s.Opps.Count(o => o.FirstSeen > Store.Now.AddDays(-1)),
            });
        });

        app.MapGet("/api/logs", (HttpRequest r) => Http.Json(s.Log.Take(r.QInt("limit", 200))));

        app.MapPost("/api/auto-fetcher/start", () =>
        {
            // Starting runs the sources that are due now; later runs are announced by next_run_at.
            var result = Fetch(s, null, false, true);
            s.AutoFetcher["running"] = true;
            s.AutoFetcher["last_run_at"] = Store.Iso(Store.Now);
            s.AutoFetcher["next_run_at"] = Store.Iso(Store.Now.AddMinutes(30));
            s.AutoFetcher["last_error"] = (int)result["errors"]! > 0 ? (string?)result["message"] : null;
            s.Write("fetch", "Auto-fetcher started");
            return Http.Json(s.AutoFetcher);
        });

        app.MapPost("/api/auto-fetcher/stop", () =>
        {
            s.AutoFetcher["running"] = false;
            s.AutoFetcher["next_run_at"] = null;
            s.Write("fetch", "Auto-fetcher stopped");
            return Http.Json(s.AutoFetcher);
        });

        app.MapPost("/api/inbox/doc-pipeline", async (HttpRequest r) =>
        {
            if (s.Jobs.GetValueOrDefault("inbox_doc_pipeline") is { InProgress: true } running) return Http.Json(running);
            var ids = ((await r.Body())["ids"]?.AsArray().Select(i => (string)i!) ?? []).Where(id => s.Find(id) is not null).Distinct().ToList();
            s.PipelineItems.Clear();
            foreach (var id in ids)
            {
                var o = s.Find(id)!;
                var buyer = o.Details.GetValueOrDefault("buyer_url");
                var account = s.BuyerAccounts.FirstOrDefault(a => (string?)a["host"] == o.Details.GetValueOrDefault("buyer_host"));
                var source = s.Sources.FirstOrDefault(x => x.Id == o.Source);
                s.PipelineItems.Add(new JsonObject
                {
                    ["opportunity_id"] = id, ["title"] = o.Title, ["status"] = "queued", ["message"] = "Waiting", ["url"] = o.Url,
                    ["signup_url"] = (string?)account?["signup_url"] ?? source?.RegisterUrl, ["has_buyer"] = buyer is not null, ["buyer_url"] = buyer,
                });
            }
            IEnumerable<string> Steps()
            {
                foreach (var item in s.PipelineItems.ToList())
                {
                    var id = (string)item["opportunity_id"]!;
                    var o = s.Find(id);
                    var source = s.Sources.FirstOrDefault(x => x.Id == o?.Source);
                    if (o is null) { item["status"] = "error"; item["message"] = "The notice was removed."; }
                    else if (source?.CredentialSetting is { } cred && cred != "gmail" && !s.CredentialsConfigured(cred))
                    {
                        item["status"] = "needs_account";
                        item["message"] = $"{source.Name} needs a login before documents can be downloaded.";
                    }
                    else
                    {
                        var (downloaded, found) = Documents.Collect(s, id, false);
                        if (found == 0)
                        {
                            item["status"] = "no_documents";
                            item["message"] = (bool)item["has_buyer"]! ? "No documents on the notice; try the buyer's site." : "No documents on the notice and no buyer site known.";
                        }
                        else
                        {
                            var processed = Documents.Process(s, id, false, null, null);
                            item["status"] = "done";
                            item["message"] = $"Downloaded {downloaded} of {found}; {processed["ok"]} read.";
                        }
                    }
                    yield return $"{o?.Title ?? id}: {item["message"]}";
                }
            }
            Jobs.Run(s, Steps(),
                (phase, message) => s.Jobs["inbox_doc_pipeline"] = new JobStatus(null, true, true, "on the server", phase, message),
                () =>
                {
                    var m = $"Documents: {s.PipelineItems.Count(i => (string?)i["status"] == "done")} of {s.PipelineItems.Count} notice(s) done.";
                    s.Jobs["inbox_doc_pipeline"] = new JobStatus(null, false, false, null, "done", m);
                    s.Write("documents", m);
                    return m;
                },
                error => s.Jobs["inbox_doc_pipeline"] = new JobStatus(null, false, false, null, "error", error));
            var status = new JobStatus(null, true, true, "on the server", "queued", $"Collecting documents for {ids.Count} notice(s).");
            s.Jobs["inbox_doc_pipeline"] = status;
            return Http.Json(status);
        });

        app.MapGet("/api/inbox/doc-pipeline/items", () => Http.Json(new
        {
            items = s.PipelineItems,
            message = s.Jobs.GetValueOrDefault("inbox_doc_pipeline")?.Message ?? "No document run yet.",
        }));
    }

    static JsonObject Dto(Store s, Source src)
    {
        bool? creds = src.CredentialSetting is null ? null : s.CredentialsConfigured(src.CredentialSetting);
        var runtime = src.Runtime?.DeepClone().AsObject();
        if (runtime is not null) runtime["record_count"] = s.Opps.Count(o => o.Source == src.Id);
        return new JsonObject
        {
            ["id"] = src.Id, ["name"] = src.Name, ["state"] = !src.CanFetch ? "disabled" : creds == false ? "needs_login" : "active",
            ["reason"] = creds == false ? "No login stored for this source." : null, ["guidance"] = src.Guidance, ["region"] = src.Region,
            ["can_fetch"] = src.CanFetch, ["credentials_configured"] = creds, ["login_url"] = src.LoginUrl, ["register_url"] = src.RegisterUrl,
            ["subscribe_url"] = src.SubscribeUrl, ["official_url"] = src.OfficialUrl, ["runtime"] = runtime,
        };
    }

    /// <summary>
    /// Runs the fetchers: a source with a stored login (or none needed) adds its pending notices
    /// from the seed and updates the known ones; one without its login records an error.
    /// </summary>
    public static JsonObject Fetch(Store s, string? sourceId, bool reconcile, bool showDue)
    {
        var targets = s.Sources.Where(x => sourceId is null ? x.CanFetch : x.Id == sourceId).ToList();
        if (sourceId is not null && targets.Count == 0) throw new ApiError(404, $"No source \"{sourceId}\".");
        if (showDue)
            targets = targets.Where(x => Store.ParseDate((string?)x.Runtime?["last_success_at"]) is not { } last || last.AddHours(x.ScheduleHours) <= Store.Now).ToList();
        int added = 0, updated = 0, errors = 0;
        var report = new JsonArray();
        foreach (var src in targets)
        {
            var now = Store.Iso(Store.Now);
            var rt = src.Runtime ??= new JsonObject();
            rt["last_started_at"] = now;
            if (src.CredentialSetting is { } cred && !s.CredentialsConfigured(cred))
            {
                var error = $"Login refused: no {src.Name} credentials stored";
                rt["last_error_at"] = now;
                rt["last_error"] = error;
                errors++;
                report.Add(new JsonObject { ["id"] = src.Id, ["added"] = 0, ["error"] = error });
                continue;
            }
            int a = 0, u = 0;
            foreach (var n in s.Pending.Where(p => (string?)p["source"] == src.Id).ToList())
            {
                var (o, isNew) = s.AddNotice(n);
                Scoring.Rescore(s, o);
                s.Pending.Remove(n);
                if (isNew) a++; else u++;
            }
            // A reconciliation re-reads what the source already listed.
            if (reconcile) u += s.Opps.Count(o => o.Source == src.Id);
            rt["last_success_at"] = now;
            rt["last_error"] = null;
            rt["records_added"] = a;
            rt["records_seen"] = s.Opps.Count(o => o.Source == src.Id);
            added += a;
            updated += u;
            report.Add(new JsonObject { ["id"] = src.Id, ["added"] = a, ["seen"] = (int)rt["records_seen"]! });
        }
        var message = targets.Count == 0 ? "No source is due." : $"Fetched {targets.Count} source(s): {added} added, {updated} updated, {errors} error(s).";
        s.LastFetchAt = Store.Iso(Store.Now);
        s.LastFetchError = errors > 0 ? message : null;
        s.Write("fetch", message);
        return new JsonObject { ["added"] = added, ["updated"] = updated, ["errors"] = errors, ["sources"] = report, ["message"] = message };
    }

    public static JsonObject MailCheck(Store s)
    {
        var configured = s.CredentialsConfigured("gmail");
        var rt = s.Sources.FirstOrDefault(x => x.Id == "gmail-alerts")?.Runtime;
        var success = Store.ParseDate((string?)rt?["last_success_at"]);
        var error = (string?)rt?["last_error"];
        return new JsonObject
        {
            ["configured"] = configured, ["address"] = s.Setting("gmail_address"),
            ["state"] = !configured ? "not_configured" : error is not null ? "error" : "ok",
            ["last_attempt_at"] = (string?)rt?["last_started_at"], ["last_success_at"] = (string?)rt?["last_success_at"], ["last_error_at"] = (string?)rt?["last_error_at"],
            ["success_age_seconds"] = success is { } t ? (int)(Store.Now - t).TotalSeconds : null,
            ["next_check_at"] = (bool)s.AutoFetcher["running"]! ? (string?)s.AutoFetcher["next_run_at"] : null,
            ["auto_check_enabled"] = (bool)s.AutoFetcher["running"]!, ["in_progress"] = false, ["last_error"] = error ?? "",
            ["summary"] = !configured ? "Gmail is not configured (Settings, Logins)." : error is not null ? "Last check failed: " + error
                : success is { } at ? $"Last checked {Math.Round((Store.Now - at).TotalHours)} h ago." : "Not checked yet.",
        };
    }
}
