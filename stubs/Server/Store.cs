// Part of the stand-in for the procurement back end (see Program.cs): the in-memory state and its rows.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ProcurementServer;

// ── Rows the store holds. Names follow the client's DTOs; JSON is snake_case by policy. ─────

public sealed record Opp
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Url { get; set; }
    public string? Organization { get; set; }
    public string? Source { get; set; }
    public string? SourceName { get; set; }
    public string? NoticeType { get; set; }
    public string? Category { get; set; }
    public string? NormalizedStatus { get; set; }
    public string? PublishedDate { get; set; }
    public string? ClosingDate { get; set; }
    public string? Description { get; set; }
    public string? ReferenceNumber { get; set; }
    public string? SolicitationNumber { get; set; }
    public string? ProcurementNumber { get; set; }
    public string? Region { get; set; }
    public string? Jurisdiction { get; set; }
    public string? ContactName { get; set; }
    public string? ContactEmail { get; set; }
    public string? ContactPhone { get; set; }
    public string? Unspsc { get; set; }
    public string? Gsin { get; set; }
    public double RelevanceScore { get; set; }
    public string? RelevanceBand { get; set; }
    public List<string> RelevanceReasons { get; set; } = new();
    /// <summary>Stored extras (buyer_url, ai_fit_json, ai_triage_*…); counts are added per reply.</summary>
    public Dictionary<string, string> Details { get; set; } = new();
    [JsonIgnore] public DateTimeOffset FirstSeen { get; set; }
    [JsonIgnore] public DateTimeOffset? Closing => Store.ParseDate(ClosingDate);
}

public sealed class Review
{
    public string Status { get; set; } = "";
    public string By { get; set; } = "";
    public DateTimeOffset At { get; set; }
}

public sealed class Attachment
{
    public long Id { get; set; }
    public string Title { get; set; } = "";
    public string Status { get; set; } = "listed";
    public string MediaType { get; set; } = "application/octet-stream";
    public string? LocalPath { get; set; }
    public string? SourceUrl { get; set; }
    public long? SizeBytes { get; set; }
    [JsonIgnore] public string OpportunityId { get; set; } = "";
    /// <summary>What a download yields; Bytes is only set once the file counts as downloaded.</summary>
    [JsonIgnore] public byte[] Remote { get; set; } = [];
    [JsonIgnore] public byte[]? Bytes { get; set; }
}

public sealed class Extract
{
    public long Id { get; set; }
    public string SourceKind { get; set; } = "attachment";
    public long SourceId { get; set; }
    public string Label { get; set; } = "";
    public string Format { get; set; } = "";
    public int CharCount { get; set; }
    public int Chars { get; set; }
    public string Status { get; set; } = "ok";
    public string? Error { get; set; }
    public string? LocalPath { get; set; }
    public string? ExtractedAt { get; set; }
    [JsonIgnore] public string OpportunityId { get; set; } = "";
    [JsonIgnore] public string Text { get; set; } = "";
    /// <summary>Set when a deeper read (Azure re-read or imported enrichment) replaced the text.</summary>
    [JsonIgnore] public string? Enriched { get; set; }
}

public sealed class BidFile
{
    public long Id { get; set; }
    public string Kind { get; set; } = "other";
    public string Side { get; set; } = "rfp";
    public string Title { get; set; } = "";
    public string Filename { get; set; } = "";
    public long SizeBytes { get; set; }
    [JsonIgnore] public string OpportunityId { get; set; } = "";
    [JsonIgnore] public string ContentType { get; set; } = "application/octet-stream";
    [JsonIgnore] public byte[] Bytes { get; set; } = [];
}

public sealed class Req : IRow
{
    public string OpportunityId { get; set; } = "";
    public int Id { get; set; }
    public string? RequirementText { get; set; }
    public string? Category { get; set; }
    public string? ExternalRef { get; set; }
    public string? PageRef { get; set; }
    public string? Status { get; set; }
    public string? Notes { get; set; }
    public string? TableCode { get; set; }
    public string? Module { get; set; }
    public string? Priority { get; set; }
    public string? DraftCode { get; set; }
    public string? FinalCode { get; set; }
    public string? DraftComment { get; set; }
    public string? FinalComment { get; set; }
    public string? CapabilityIds { get; set; }
    public string? ReviewFlag { get; set; }
    public string? SourceExcerpt { get; set; }
    public string? AiMatch { get; set; }
    public string? AiMatchReason { get; set; }
    public string? UserAgree { get; set; }
    public string? UserAgreeReason { get; set; }
    public bool Finalized { get; set; }
    public string? SourceLanguage { get; set; }
    public bool IsTranslation { get; set; }
    public long? TranslationOfId { get; set; }
    public string? TranslationNote { get; set; }
    public int? SortOrder { get; set; }
}

public sealed class OutlineRow : IRow
{
    public string OpportunityId { get; set; } = "";
    public int Id { get; set; }
    public string? Title { get; set; }
    public string? EvalCriterion { get; set; }
    public string? Weight { get; set; }
    public string? StubResponse { get; set; }
    public string? Status { get; set; }
    public int? SortOrder { get; set; }
}

public sealed class QuestionRow : IRow
{
    public string OpportunityId { get; set; } = "";
    public int Id { get; set; }
    public string? Question { get; set; }
    public string? Status { get; set; }
    public string? DueDate { get; set; }
    public string? Answer { get; set; }
    public int? SortOrder { get; set; }
}

public sealed class ComplianceRow : IRow
{
    public string OpportunityId { get; set; } = "";
    public int Id { get; set; }
    public string? Requirement { get; set; }
    public string? Status { get; set; }
}

/// <summary>A row of a bid list that the client creates and updates by id.</summary>
public interface IRow { string OpportunityId { get; set; } int Id { get; set; } }

public sealed class Note { public int Id { get; set; } public string Body { get; set; } = ""; }
public sealed class ChatMsg { public int Id { get; set; } public string Speaker { get; set; } = ""; public string Content { get; set; } = ""; }
public sealed class Boilerplate { public int Id { get; set; } public string Title { get; set; } = ""; public string Category { get; set; } = ""; public string Body { get; set; } = ""; }

public sealed class BidMeta
{
    public string OpportunityId { get; set; } = "";
    public string Stage { get; set; } = "evaluating";
    public string? UpdatedAt { get; set; }
    public Dictionary<string, object?> Scorecard { get; set; } = new();
    public List<JsonObject> Submission { get; set; } = new();
    public List<JsonObject> Competitors { get; set; } = new();
    public string? AssessmentMd { get; set; }
    public string? SteeringMd { get; set; }
}

/// <summary>Everything the bid workspace of one opportunity keeps.</summary>
public sealed class Bid
{
    public BidMeta Meta { get; set; } = new();
    public List<Note> Notes { get; } = new();
    public List<ChatMsg> Chat { get; } = new();
    public List<Req> Requirements { get; } = new();
    public List<OutlineRow> Outline { get; } = new();
    public List<QuestionRow> Questions { get; } = new();
    public List<ComplianceRow> Compliance { get; } = new();
    public JsonObject Cost { get; set; } = new();
    public string? Draft { get; set; }
    public bool Polished { get; set; }
    public HashSet<string> Stamps { get; } = new();
}

public sealed class Source
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Region { get; set; }
    public bool CanFetch { get; set; }
    public string? Guidance { get; set; }
    public string? LoginUrl { get; set; }
    public string? RegisterUrl { get; set; }
    public string? SubscribeUrl { get; set; }
    public string? OfficialUrl { get; set; }
    public double ScheduleHours { get; set; } = 24;
    /// <summary>Which stored login the fetcher needs ("nbon", "gmail"…); null for public feeds.</summary>
    public string? CredentialSetting { get; set; }
    public JsonObject? Runtime { get; set; }
}

/// <summary>State of one background job as the bid job stream and /api/activity send it.</summary>
public sealed record JobStatus(string? OpportunityId, bool InProgress, bool SafeToClose, string? Where, string Phase, string? Message);

/// <summary>
/// All state of the stand-in, in memory, seeded from the data file. Requests are serialised by
/// the gate in Program.cs and the background jobs take the same gate, so nothing here locks.
/// </summary>
public sealed class Store
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static readonly string[] ReviewStatuses = ["interested", "not_interested", "not_applicable", "bid", "missed", "no_fit"];
    public static readonly string[] Stages = ["evaluating", "drafting", "in_review", "submitted", "won", "lost", "no_bid"];
    public static readonly string[] SecretKeys =
        ["sendgrid_key", "gmail_app_password", "nbon_password", "bidsandtenders_password", "ontario_tenders_password", "sap_bn_password", "azure_ai_key1", "azure_ai_key2"];

    public SemaphoreSlim Gate { get; } = new(1, 1);
    public JobHub Hub { get; } = new();
    public JsonObject Seed { get; }
    public string User { get; }
    public HashSet<string> Tokens { get; } = new(StringComparer.Ordinal);

    public List<Opp> Opps { get; } = new();
    public List<JsonObject> Pending { get; } = new();
    public Dictionary<string, Review> Reviews { get; } = new();
    public HashSet<string> Starred { get; } = new();
    public List<Attachment> Attachments { get; } = new();
    public List<Extract> Extracts { get; } = new();
    public List<BidFile> Files { get; } = new();
    public Dictionary<string, Bid> Bids { get; } = new();
    public List<Source> Sources { get; } = new();
    public List<Boilerplate> Boilerplate { get; } = new();
    public List<JsonObject> Proposals { get; } = new();
    public List<JsonObject> BuyerAccounts { get; } = new();
    public List<JsonObject> Addons { get; } = new();
    public List<JsonObject> TrustOps { get; set; } = new();
    public string OperatorFacts { get; set; } = "";
    public DateTimeOffset FactsUpdatedAt { get; set; }
    public JsonObject Settings { get; }
    public Dictionary<string, string> Secrets { get; } = new();
    public List<JsonObject> Log { get; } = new();
    public Dictionary<string, JobStatus> Jobs { get; } = new();
    public Dictionary<string, JobStatus> BidJobs { get; } = new();
    public JsonObject Reprocess { get; set; } = new() { ["phase"] = "idle" };
    public List<JsonObject> PipelineItems { get; } = new();
    public HashSet<string> AiFitRunning { get; } = new();
    public string SteeringUpcoming { get; set; } = "";
    public List<JsonObject> VoiceRules { get; } = new();
    public JsonObject AutoFetcher { get; } = new() { ["running"] = false };
    public string? LastFetchAt { get; set; }
    public string? LastFetchError { get; set; }
    public Release Release { get; }
    private long _nextId = 1000;

    public Store(string dataFile, string? releaseVersion = null)
    {
        Seed = JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject();
        User = (string?)Seed["user"] ?? "you";
        Settings = Seed["settings"]!.DeepClone().AsObject();
        foreach (var s in Seed["sources"]!.AsArray())
        {
            var src = s.Deserialize<Source>(Json)!;
            if (s!["runtime"] is JsonObject rt)
            {
                var at = Iso(Now.AddHours(-(double?)rt["hours_ago"] ?? 0));
                src.Runtime = new JsonObject
                {
                    ["last_started_at"] = at, ["last_success_at"] = rt["last_error"] is null ? at : null,
                    ["last_error_at"] = rt["last_error"] is null ? null : at, ["last_error"] = rt["last_error"]?.DeepClone(),
                    ["records_added"] = rt["records_added"]?.DeepClone(), ["records_seen"] = rt["records_seen"]?.DeepClone(),
                };
            }
            Sources.Add(src);
        }
        foreach (var n in Seed["opportunities"]!.AsArray()) AddNotice(n!.AsObject());
        foreach (var n in Seed["pending"]!.AsArray()) Pending.Add(n!.AsObject());
        foreach (var b in Seed["boilerplate"]!.AsArray())
        {
            var item = b.Deserialize<Boilerplate>(Json)!;
            item.Id = (int)NextId();
            Boilerplate.Add(item);
        }
        foreach (var p in Seed["past_proposals"]!.AsArray()) Proposals.Add(p!.DeepClone().AsObject());
        foreach (var a in Seed["buyer_accounts"]!.AsArray()) BuyerAccounts.Add(a!.DeepClone().AsObject());
        foreach (var a in Seed["addons"]!.AsArray()) Addons.Add(a!.DeepClone().AsObject());
        TrustOps = Seed["trust_ops"]!.AsArray().Select(q => q!.DeepClone().AsObject()).ToList();
        OperatorFacts = (string?)Seed["operator_facts"] ?? "";
        FactsUpdatedAt = Now.AddDays(-7);
        Release = new Release(Seed["release"]!.AsObject(), releaseVersion);
        Scoring.RescoreAll(this);
    }

    public static DateTimeOffset Now => DateTimeOffset.UtcNow;
    public static string Iso(DateTimeOffset t) => t.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
    public static DateTimeOffset? ParseDate(string? s) => DateTimeOffset.TryParse(s, out var d) ? d : null;
    public long NextId() => Interlocked.Increment(ref _nextId);

    /// <summary>
    /// Adds (or, for a known id, updates) a notice from seed JSON: day offsets become dates
    /// relative to now, so the seed stays fresh, and its documents become listed attachments.
    /// </summary>
    public (Opp Opp, bool Added) AddNotice(JsonObject n)
    {
        var o = n.Deserialize<Opp>(Json)!;
        var hour = new DateTimeOffset(Now.Year, Now.Month, Now.Day, Now.Hour, 0, 0, TimeSpan.Zero);
        o.PublishedDate = Iso(hour.AddDays(-((int?)n["published_days_ago"] ?? 0)));
        o.ClosingDate = n["closing_in_days"] is { } c ? Iso(hour.AddDays((int)c).AddHours(14 - hour.Hour)) : null;
        o.SourceName = Sources.FirstOrDefault(s => s.Id == o.Source)?.Name ?? o.Source;
        o.NormalizedStatus = o.Closing is { } close && close < Now ? "closed" : "open";
        o.FirstSeen = Now.AddDays(-((int?)n["published_days_ago"] ?? 0));
        var existing = Opps.FindIndex(x => x.Id == o.Id);
        if (existing >= 0)
        {
            o.Details = new Dictionary<string, string>(Opps[existing].Details.Concat(o.Details).GroupBy(kv => kv.Key).Select(g => g.Last()));
            o.FirstSeen = Opps[existing].FirstSeen;
            Opps[existing] = o;
        }
        else Opps.Add(o);
        foreach (var a in n["attachments"]?.AsArray() ?? [])
        {
            var title = (string)a!["title"]!;
            if (Attachments.Any(x => x.OpportunityId == o.Id && x.Title == title)) continue;
            var bytes = a["members"] is JsonArray members
                ? Zip(members.Select(m => ((string)m!["name"]!, Encoding.UTF8.GetBytes((string)m["text"]!))))
                : Encoding.UTF8.GetBytes((string?)a["text"] ?? "");
            var id = NextId();
            Attachments.Add(new Attachment
            {
                Id = id, OpportunityId = o.Id, Title = title, MediaType = (string?)a["media_type"] ?? "application/octet-stream",
                SourceUrl = (o.Url ?? "https://documents.example") + "/documents/" + Uri.EscapeDataString(title), Remote = bytes,
            });
        }
        if (n["review"] is JsonObject r)
            Reviews[o.Id] = new Review { Status = (string)r["status"]!, By = (string?)r["by"] ?? User, At = Now.AddDays(-((int?)r["days_ago"] ?? 0)) };
        return (o, existing < 0);
    }

    public static byte[] Zip(IEnumerable<(string Name, byte[] Bytes)> entries)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, bytes) in entries)
            {
                using var s = zip.CreateEntry(name).Open();
                s.Write(bytes);
            }
        return ms.ToArray();
    }

    public Opp? Find(string id) => Opps.FirstOrDefault(o => o.Id == id);

    public Bid BidFor(string id)
    {
        if (!Bids.TryGetValue(id, out var bid))
        {
            bid = new Bid();
            bid.Meta.OpportunityId = id;
            bid.Meta.Submission = Seed["submission_template"]!.AsArray()
                .Select(t => new JsonObject { ["id"] = t!["id"]!.DeepClone(), ["label"] = t["label"]!.DeepClone(), ["done"] = false }).ToList();
            Bids[id] = bid;
        }
        return bid;
    }

    public string? ReviewStatus(string id) => Reviews.TryGetValue(id, out var r) ? r.Status : null;

    public void SetReview(string id, string? status)
    {
        if (string.IsNullOrWhiteSpace(status)) Reviews.Remove(id);
        else Reviews[id] = new Review { Status = status, By = User, At = Now };
    }

    /// <summary>The full snapshot of every review set; interested notices count as flagged too, as the client keeps them.</summary>
    public object Flags() => new
    {
        interested_ids = Ids("interested"), not_interested_ids = Ids("not_interested"),
        flagged_ids = Starred.Union(Ids("interested")).ToList(), bid_ids = Ids("bid"), missed_ids = Ids("missed"),
        no_fit_ids = Ids("no_fit"), not_applicable_ids = Ids("not_applicable"),
    };

    private List<string> Ids(string status) => Reviews.Where(r => r.Value.Status == status).Select(r => r.Key).ToList();

    /// <summary>A notice as the client reads it: the stored details plus the counts and review state of now.</summary>
    public Opp Dto(Opp o)
    {
        var d = new Dictionary<string, string>(o.Details)
        {
            ["attachments_downloaded"] = Attachments.Count(a => a.OpportunityId == o.Id && a.Bytes is not null).ToString(),
            ["documents_processed_ok"] = Extracts.Count(e => e.OpportunityId == o.Id && e.Status == "ok").ToString(),
        };
        if (Reviews.TryGetValue(o.Id, out var r))
        {
            d["review_status"] = r.Status;
            d["reviewed_by"] = r.By;
            d["reviewed_at"] = Iso(r.At);
        }
        if (Bids.TryGetValue(o.Id, out var bid) && (string?)bid.Cost["summary"] is { Length: > 0 } cost) d["bid_cost_summary"] = cost;
        return o with { Details = d, NormalizedStatus = o.Closing is { } c && c < Now ? "closed" : "open" };
    }

    public void Write(string kind, string message)
    {
        Log.Insert(0, new JsonObject { ["at"] = Iso(Now), ["kind"] = kind, ["message"] = message });
        if (Log.Count > 1000) Log.RemoveAt(Log.Count - 1);
    }

    public bool Has(string secret) => Secrets.TryGetValue(secret, out var v) && v.Length > 0;
    public string Setting(string key) => Settings[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
    public double Threshold => Settings["relevance_threshold"]?.GetValue<double>() ?? 35;
    public bool AzureConfigured => Setting("azure_ai_endpoint").Length > 0 && Has("azure_ai_key1");

    /// <summary>A source's login is complete when its username (or Gmail address) and password are both stored.</summary>
    public bool CredentialsConfigured(string setting) => setting == "gmail"
        ? Setting("gmail_address").Length > 0 && Has("gmail_app_password")
        : Setting(setting + "_username").Length > 0 && Has(setting + "_password");

    public string DocumentText(string oppId) => string.Join("\n", Extracts.Where(e => e.OpportunityId == oppId && e.Status == "ok").Select(e => e.Text));
}

/// <summary>The published installer: generated bytes, so the SHA-256 in the record matches what is served.</summary>
public sealed class Release
{
    public string Version { get; }
    public byte[] Bytes { get; }
    public JsonObject Record { get; }

    public Release(JsonObject seed, string? version)
    {
        Version = string.IsNullOrWhiteSpace(version) ? (string)seed["version"]! : version;
        var text = new StringBuilder();
        for (var i = 0; text.Length < 256 * 1024; i++) text.Append($"Keryx stand-in installer {Version}, block {i}\n");
        Bytes = Encoding.ASCII.GetBytes("MZ" + text);
        var package = new JsonObject
        {
            ["available"] = true, ["platform"] = "windows", ["filename"] = (string?)seed["filename"] ?? "ProcurementSetup.exe",
            ["url"] = "/download/procurement-setup.exe", ["size_bytes"] = Bytes.Length, ["version"] = Version,
            ["sha256"] = Convert.ToHexString(SHA256.HashData(Bytes)).ToLowerInvariant(),
            ["uploaded_at"] = Store.Iso(Store.Now.AddDays(-((int?)seed["uploaded_days_ago"] ?? 0))),
            ["original_name"] = (string?)seed["original_name"],
        };
        Record = package.DeepClone().AsObject();
        Record["windows"] = package;
    }
}
