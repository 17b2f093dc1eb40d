using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ProcurementMaui.Models;

namespace ProcurementMaui.Services;

/// <summary>
/// Typed access to the Tenders back end. Every screen goes through this one instance, so the
/// bearer token and the JSON convention (snake_case both ways) live here and nowhere else.
/// </summary>
public sealed class ApiClient
{
    private readonly HttpClient _http;
    private readonly AppSettings _settings;

    /// <summary>
    /// The naming policy also applies to request bodies, so anonymous payloads written as
    /// <c>opportunity_id</c> and as <c>OpportunityId</c> both reach the server as opportunity_id.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
    };

    public ApiClient(HttpClient http, AppSettings settings)
    {
        _http = http;
        _settings = settings;
    }

    /// <summary>Set after sign-in; sent on every request while present.</summary>
    public string? BearerToken { get; set; }

    // ── Opportunity lists, flags, review ────────────────────────────────────

    /// <summary>
    /// The list screens name the same filters differently: the explorer says new_only and
    /// min_relevance, the dashboard counts with page/pageSize. Each alias maps onto one query
    /// field; a filter left null is not sent, so the server default applies.
    /// </summary>
    public Task<OpportunityPageDto> OpportunitiesAsync(
        string? query = null,
        int? offset = null,
        int? limit = null,
        string? sortBy = null,
        string? sortDir = null,
        string? source = null,
        bool? onlyOpen = null,
        string? closedWithinDays = null,
        bool? hideReviewed = null,
        double? minScore = null,
        string? region = null,
        bool? new_only = null,
        double? min_relevance = null,
        int? page = null,
        int? pageSize = null,
        bool? needsAi = null)
    {
        limit ??= pageSize;
        offset ??= page * pageSize;
        return GetAsync<OpportunityPageDto>(WithQuery("/api/opportunities",
            ("q", query), ("offset", offset), ("limit", limit), ("sort_by", sortBy), ("sort_dir", sortDir),
            ("source", source), ("only_open", onlyOpen), ("closed_within_days", closedWithinDays),
            ("hide_reviewed", hideReviewed ?? new_only), ("min_score", minScore ?? min_relevance),
            ("region", region), ("needs_ai", needsAi)));
    }

    /// <summary>
    /// Same aliasing as OpportunitiesAsync. The explorer's show_not_responding covers both missed
    /// and no-fit. Its <paramref name="interested"/> is accepted for that call form only: the
    /// show_* flags already choose the sets, so it adds nothing to the query.
    /// </summary>
    public Task<OpportunityPageDto> FlaggedAsync(
        int? offset = null,
        int? limit = null,
        string? sortBy = null,
        string? sortDir = null,
        string? source = null,
        bool? includeClosed = null,
        bool? includeActive = null,
        bool? includeBid = null,
        bool? includeMissed = null,
        bool? includeNoFit = null,
        string? region = null,
        bool? interested = null,
        bool? show_interested = null,
        bool? show_bid = null,
        bool? show_not_responding = null,
        bool? include_closed = null,
        int? page = null,
        int? pageSize = null)
    {
        limit ??= pageSize;
        offset ??= page * pageSize;
        return GetAsync<OpportunityPageDto>(WithQuery("/api/opportunities/flagged",
            ("offset", offset), ("limit", limit), ("sort_by", sortBy), ("sort_dir", sortDir),
            ("source", source), ("region", region),
            ("include_active", includeActive ?? show_interested), ("include_bid", includeBid ?? show_bid),
            ("include_missed", includeMissed ?? show_not_responding),
            ("include_no_fit", includeNoFit ?? show_not_responding),
            ("include_closed", includeClosed ?? include_closed)));
    }

    public Task<OpportunityPageDto> SharedAsync(int offset, int limit, string? sortBy = null, string? sortDir = null) =>
        GetAsync<OpportunityPageDto>(WithQuery("/api/opportunities/shared",
            ("offset", offset), ("limit", limit), ("sort_by", sortBy), ("sort_dir", sortDir)));

    public Task<FlagsResponseDto> FlagsAsync() => GetAsync<FlagsResponseDto>("/api/flags");

    public Task<FlagsResponseDto> SetReviewAsync(string id, string status) =>
        PostAsync<FlagsResponseDto>($"/api/opportunity/{Esc(id)}/review", new { status });

    public Task<FlagsResponseDto> SetFlagAsync(string id, bool flagged) =>
        PostAsync<FlagsResponseDto>($"/api/opportunity/{Esc(id)}/flag", new { flagged });

    /// <summary>
    /// Defaults to a dry run, so a call that forgets the flag only counts matches.
    /// </summary>
    public Task<BulkDismissResultDto> BulkDismissAsync(
        string? source = null,
        double? threshold = null,
        bool onlyUnreviewed = true,
        bool dryRun = true,
        bool dismissClosed = false) =>
        PostAsync<BulkDismissResultDto>("/api/opportunities/bulk-dismiss",
            new { source, threshold, onlyUnreviewed, dryRun, dismissClosed });

    // ── AI fit, triage, relevance ───────────────────────────────────────────

    public Task<AiFitBriefDto> AiFitAsync(string id, bool refresh = false, bool allowFetch = true) =>
        PostAsync<AiFitBriefDto>($"/api/opportunity/{Esc(id)}/ai-fit", new { refresh, allowFetch });

    public Task<AiTriageResponseDto> AiTriageAsync(IEnumerable<string> ids, int limit = 50) =>
        PostAsync<AiTriageResponseDto>("/api/ai/triage", new { ids, limit });

    public Task<AiTriageApplyResultDto> AiTriageApplyAsync(IEnumerable<string> ids) =>
        PostAsync<AiTriageApplyResultDto>("/api/ai/triage/apply", new { ids });

    public Task<RelevanceLearnResultDto> LearnRelevanceAsync(bool persist = true, bool includeInterested = true) =>
        PostAsync<RelevanceLearnResultDto>("/api/relevance/learn", new { persist, includeInterested });

    /// <summary>
    /// The first flag is <paramref name="background"/>, not refreshAi: the Interested screen passes
    /// its refresh choice both positionally (an AI refresh is slow, so it runs in the background)
    /// and as refreshAi by name, and one parameter cannot take both.
    /// </summary>
    public Task<InterestedReprocessResultDto> ReprocessInterestedAsync(
        bool background = false,
        bool relearn = false,
        bool includeInterested = true,
        bool refreshAi = false) =>
        PostAsync<InterestedReprocessResultDto>("/api/interested/reprocess",
            new { background, relearn, includeInterested, refreshAi });

    public Task<InterestedReprocessResultDto> ReprocessInterestedStatusAsync() =>
        GetAsync<InterestedReprocessResultDto>("/api/interested/reprocess");

    // ── Sources, activity, logs ─────────────────────────────────────────────

    public Task<List<SourceInfoDto>> SourcesAsync() => GetAsync<List<SourceInfoDto>>("/api/sources");

    /// <summary>
    /// Returns the raw reply because its counters differ per fetcher; callers read only the ones
    /// they show ("added", "errors").
    /// </summary>
    public Task<JsonElement> FetchSourcesAsync(bool reconcile = false, string? source = null, bool showDue = false) =>
        PostAsync<JsonElement>("/api/sources/fetch",
            new { reconcile, source = string.IsNullOrWhiteSpace(source) ? null : source, showDue });

    public Task<BidActionMessageDto> RemoveSourceAsync(string sourceId) =>
        DeleteAsync<BidActionMessageDto>($"/api/sources/{Esc(sourceId)}");

    public Task<MailCheckDto> MailCheckStatusAsync() => GetAsync<MailCheckDto>("/api/mail-check");

    public Task<ActivityDto> ActivityAsync() => GetAsync<ActivityDto>("/api/activity");

    public Task<List<LogItemDto>> LogsAsync(int limit = 200) =>
        GetAsync<List<LogItemDto>>(WithQuery("/api/logs", ("limit", limit)));

    public Task<AutoFetcherActivityDto> StartAutoFetcherAsync() =>
        PostAsync<AutoFetcherActivityDto>("/api/auto-fetcher/start");

    public Task<AutoFetcherActivityDto> StopAutoFetcherAsync() =>
        PostAsync<AutoFetcherActivityDto>("/api/auto-fetcher/stop");

    public Task<BatchJobStatusDto> StartInboxDocPipelineAsync(IEnumerable<string> ids) =>
        PostAsync<BatchJobStatusDto>("/api/inbox/doc-pipeline", new { ids });

    public Task<InboxDocAnalyzeResultDto> InboxDocPipelineItemsAsync() =>
        GetAsync<InboxDocAnalyzeResultDto>("/api/inbox/doc-pipeline/items");

    // ── Documents of one opportunity ────────────────────────────────────────

    public Task<DocumentsCollectResultDto> CollectDocumentsAsync(string id, bool force = false) =>
        PostAsync<DocumentsCollectResultDto>($"/api/opportunity/{Esc(id)}/documents/collect", new { force });

    public Task<DocumentsExtractZipsResultDto> ExtractDocumentZipsAsync(string id) =>
        PostAsync<DocumentsExtractZipsResultDto>($"/api/opportunity/{Esc(id)}/documents/extract-zips");

    /// <summary>
    /// Without a source, every downloaded document is processed; with one, only that document.
    /// </summary>
    public Task<DocumentsProcessResultDto> ProcessDocumentsAsync(
        string id,
        bool force = false,
        string? sourceKind = null,
        long? sourceId = null) =>
        PostAsync<DocumentsProcessResultDto>($"/api/opportunity/{Esc(id)}/documents/process",
            new { force, sourceKind, sourceId });

    public Task<DocumentExtractsPageDto> ListDocumentExtractsAsync(string id) =>
        GetAsync<DocumentExtractsPageDto>($"/api/opportunity/{Esc(id)}/documents/extracts");

    public Task<DocumentProcessingReportDto> GetDocumentProcessingStatusAsync(string id) =>
        GetAsync<DocumentProcessingReportDto>($"/api/opportunity/{Esc(id)}/documents/status");

    /// <summary>
    /// Re-reads the documents the status report marked as needing more with Azure Document
    /// Intelligence, then answers with the new report.
    /// </summary>
    public Task<DocumentProcessingReportDto> EnrichDocumentsAzureAsync(string id) =>
        PostAsync<DocumentProcessingReportDto>($"/api/opportunity/{Esc(id)}/documents/enrich-azure");

    public Task<DocumentExtractTextDto> DocumentExtractTextAsync(long extractId) =>
        GetAsync<DocumentExtractTextDto>($"/api/documents/extracts/{extractId}/text");

    public Task<DocumentCopilotEnrichmentPromptDto> DocumentCopilotEnrichmentPromptAsync(string id) =>
        GetAsync<DocumentCopilotEnrichmentPromptDto>($"/api/opportunity/{Esc(id)}/documents/enrichment-prompt");

    public Task<DocumentEnrichImportResultDto> ImportDocumentEnrichmentAsync(string id, string json) =>
        PostAsync<DocumentEnrichImportResultDto>($"/api/opportunity/{Esc(id)}/documents/enrichment", new { json });

    /// <summary>
    /// The server reports what it collected first in an X-Message header, since the body is the zip.
    /// </summary>
    public async Task<(byte[] Bytes, string FileName, string? Message)> DownloadDocumentsZipAsync(string id, bool collectFirst = false)
    {
        var file = await FetchFileAsync(HttpMethod.Get,
            WithQuery($"/api/opportunity/{Esc(id)}/documents/zip", ("collect_first", collectFirst)));
        return (file.Bytes, file.FileName, file.Message);
    }

    public Task<BidActionMessageDto> ClearDerivedKeepDownloadsAsync(string id) =>
        PostAsync<BidActionMessageDto>($"/api/opportunity/{Esc(id)}/documents/clear-derived");

    public Task<BidActionMessageDto> DeleteAttachmentAsync(long attachmentId) =>
        DeleteAsync<BidActionMessageDto>($"/api/opportunity/attachments/{attachmentId}");

    // ── Bid workspace ───────────────────────────────────────────────────────

    public Task<BidWorkspaceDto> BidWorkspaceAsync(string id) => GetAsync<BidWorkspaceDto>($"/api/bid/{Esc(id)}");

    /// <summary>
    /// A partial update: the body names opportunity_id plus only the fields it changes.
    /// </summary>
    public Task<BidMetaDto> UpdateBidMetaAsync(object body) => PatchAsync<BidMetaDto>("/api/bid/meta", body);

    public Task<BidCostStateDto> BidRefreshCostAsync(string id, bool useAi = false) =>
        PostAsync<BidCostStateDto>($"/api/bid/{Esc(id)}/cost", new { useAi });

    public Task<BidSimilarResultDto> BidSimilarAsync(string id) =>
        GetAsync<BidSimilarResultDto>($"/api/bid/{Esc(id)}/similar");

    public Task<AssessmentGenerateResultDto> BidGenerateAssessmentAsync(string id) =>
        PostAsync<AssessmentGenerateResultDto>($"/api/bid/{Esc(id)}/assessment");

    public Task<BidActionMessageDto> BidApplyWeightRecommendationAsync(string id, bool dryRun = false) =>
        PostAsync<BidActionMessageDto>($"/api/bid/{Esc(id)}/weight-recommendation/apply", new { dryRun });

    public Task<PursuitJudgmentDto> BidJudgmentAsync(string id) =>
        GetAsync<PursuitJudgmentDto>($"/api/bid/{Esc(id)}/judgment");

    public Task<BidFileDto> UploadBidFileAsync(
        string id,
        string kind,
        string fileName,
        byte[] bytes,
        string? contentType,
        string? title)
    {
        var file = new ByteArrayContent(bytes);
        file.Headers.ContentType = new MediaTypeHeaderValue(
            string.IsNullOrWhiteSpace(contentType) ? "application/octet-stream" : contentType);
        var form = new MultipartFormDataContent
        {
            { new StringContent(kind), "kind" },
            { new StringContent(title ?? ""), "title" },
            { file, "file", fileName },
        };
        return SendJsonAsync<BidFileDto>(HttpMethod.Post, $"/api/bid/{Esc(id)}/files", form);
    }

    public Task<BidActionMessageDto> DeleteBidFileAsync(long fileId) =>
        DeleteAsync<BidActionMessageDto>($"/api/bid/files/{fileId}");

    /// <summary>
    /// Creates the row when the body carries no id, otherwise updates that row.
    /// </summary>
    public Task<BidRequirementDto> UpsertBidRequirementAsync(object row) =>
        PostAsync<BidRequirementDto>("/api/bid/requirements", row);

    public Task<BidRequirementAgreementResultDto> BidRequirementAgreementAsync(
        string id,
        int requirementId,
        string verdict,
        string? reason,
        string? code,
        string? portalComment) =>
        PostAsync<BidRequirementAgreementResultDto>($"/api/bid/requirements/{requirementId}/agreement",
            new { opportunityId = id, verdict, reason, code, portalComment });

    public Task<BidOutlineSectionDto> UpsertBidOutlineAsync(object row) =>
        PostAsync<BidOutlineSectionDto>("/api/bid/outline", row);

    public Task<BidComplianceDto> UpsertBidComplianceAsync(object row) =>
        PostAsync<BidComplianceDto>("/api/bid/compliance", row);

    public Task<BidQuestionDto> UpsertBidQuestionAsync(object row) =>
        PostAsync<BidQuestionDto>("/api/bid/questions", row);

    public Task<BidActionMessageDto> BidGenerateOutlineAsync(string id) =>
        PostAsync<BidActionMessageDto>($"/api/bid/{Esc(id)}/outline/generate");

    public Task<BidActionMessageDto> DeleteBidRequirementAsync(int requirementId) =>
        DeleteAsync<BidActionMessageDto>($"/api/bid/requirements/{requirementId}");

    public Task<BidActionMessageDto> ClearRequirementsAsync(string id) =>
        DeleteAsync<BidActionMessageDto>($"/api/bid/{Esc(id)}/requirements");

    public Task<BidActionMessageDto> BidMatchRequirementsAsync(string id) =>
        PostAsync<BidActionMessageDto>($"/api/bid/{Esc(id)}/requirements/match");

    public Task<BidActionMessageDto> BidAcceptHighQualityMatchesAsync(string id) =>
        PostAsync<BidActionMessageDto>($"/api/bid/{Esc(id)}/requirements/accept-high-quality");

    public Task<BidActionMessageDto> BidExtractRequirementsHeuristicAsync(
        string id,
        bool background = true,
        long? extractId = null,
        string? sourceKind = null,
        long? sourceId = null) =>
        PostAsync<BidActionMessageDto>($"/api/bid/{Esc(id)}/requirements/extract-heuristic",
            new { background, extractId, sourceKind, sourceId });

    /// <summary>
    /// As a background job it covers every document and reports on the job stream; inline it
    /// reads one extract (or the document named by source) and answers when done.
    /// </summary>
    public Task<BidActionMessageDto> BidExtractRequirementsAsync(
        string id,
        bool background = true,
        long? extractId = null,
        string? sourceKind = null,
        long? sourceId = null) =>
        PostAsync<BidActionMessageDto>($"/api/bid/{Esc(id)}/requirements/extract",
            new { background, extractId, sourceKind, sourceId });

    public async Task<(byte[] Bytes, string FileName)> BidExportMatrixCsvAsync(string id)
    {
        var file = await FetchFileAsync(HttpMethod.Get, $"/api/bid/{Esc(id)}/requirements/matrix.csv");
        return (file.Bytes, file.FileName);
    }

    public Task<BidActionMessageDto> BidImportMatrixCsvAsync(string id, string csv, bool dryRun = false) =>
        PostAsync<BidActionMessageDto>($"/api/bid/{Esc(id)}/requirements/matrix.csv", new { csv, dryRun });

    public Task<CopilotRequirementsPromptDto> BidCopilotRequirementsPromptAsync(string id) =>
        GetAsync<CopilotRequirementsPromptDto>($"/api/bid/{Esc(id)}/requirements/copilot-prompt");

    public Task<BidActionMessageDto> BidImportRequirementsJsonAsync(string id, string json, bool merge = true) =>
        PostAsync<BidActionMessageDto>($"/api/bid/{Esc(id)}/requirements/import-json", new { json, merge });

    public async Task<(byte[] Bytes, string FileName)> BidExportRoadmapAsync(string id, string format = "md")
    {
        var file = await FetchFileAsync(HttpMethod.Get, WithQuery($"/api/bid/{Esc(id)}/roadmap", ("format", format)));
        return (file.Bytes, file.FileName);
    }

    /// <summary>
    /// Marks the bid no-bid and returns the archive zip in the same call.
    /// </summary>
    public async Task<(byte[] Bytes, string FileName)> BidNoBidArchiveAsync(string id, string? reason)
    {
        var file = await FetchFileAsync(HttpMethod.Post, $"/api/bid/{Esc(id)}/no-bid", new { reason });
        return (file.Bytes, file.FileName);
    }

    public Task<BidChatResultDto> BidChatAsync(string id, string message) =>
        PostAsync<BidChatResultDto>($"/api/bid/{Esc(id)}/chat", new { message });

    public Task<BidNoteDto> AddBidNoteAsync(string id, string body) =>
        PostAsync<BidNoteDto>($"/api/bid/{Esc(id)}/notes", new { body });

    /// <summary>
    /// Boilerplate is shared across bids; Id 0 creates a snippet, any other Id replaces it.
    /// </summary>
    public Task<BoilerplateDto> SaveBoilerplateAsync(BoilerplateDto item) =>
        PostAsync<BoilerplateDto>("/api/bid/boilerplate", item);

    public Task<BidSteeringDto> BidSteeringAsync(string id) =>
        GetAsync<BidSteeringDto>($"/api/bid/{Esc(id)}/steering");

    /// <summary>
    /// Scope "this" steers only this proposal; "upcoming" carries forward to later bids.
    /// </summary>
    public Task<BidSteeringDto> SaveBidSteeringAsync(string id, string scope, string text) =>
        PutAsync<BidSteeringDto>($"/api/bid/{Esc(id)}/steering", new { scope, text });

    /// <summary>
    /// Without <paramref name="overwrite"/> the server leaves an existing draft alone and says so.
    /// </summary>
    public Task<BidProposalDraftDto> BidProposalDraftAsync(string id, bool overwrite = false) =>
        PostAsync<BidProposalDraftDto>($"/api/bid/{Esc(id)}/proposal-draft", new { overwrite });

    /// <summary>
    /// Sends the editor's text, not the server's copy, because the draft lives in the local pack.
    /// </summary>
    public Task<BidProposalDraftDto> BidPolishProposalDraftAsync(string id, string fileName, string markdown) =>
        PostAsync<BidProposalDraftDto>($"/api/bid/{Esc(id)}/proposal-draft/polish", new { fileName, markdown });

    public Task<BidProposalDraftDto> BidRedTeamAsync(string id) =>
        PostAsync<BidProposalDraftDto>($"/api/bid/{Esc(id)}/red-team");

    /// <summary>
    /// Flag "read" or "happy" ticks the last process steps; the judgment's checklist reflects it.
    /// </summary>
    public Task<BidActionMessageDto> BidStampProposalFlagAsync(string id, string flag, string? fileName = null) =>
        PostAsync<BidActionMessageDto>($"/api/bid/{Esc(id)}/proposal-flag", new { flag, fileName });

    public Task<BidVoiceRuleDto> RecordBidVoiceAsync(string id, string kind, string rule, string? fileName = null) =>
        PostAsync<BidVoiceRuleDto>($"/api/bid/{Esc(id)}/voice", new { kind, rule, fileName });

    // ── Library ─────────────────────────────────────────────────────────────

    public Task<PastProposalListDto> LibraryProposalsAsync() =>
        GetAsync<PastProposalListDto>("/api/library/proposals");

    public Task<PastProposalSearchDto> LibrarySearchAsync(string query, int limit = 8) =>
        GetAsync<PastProposalSearchDto>(WithQuery("/api/library/search", ("q", query), ("limit", limit)));

    public Task<PastProposalDto> LibraryProposalAsync(string slug) =>
        GetAsync<PastProposalDto>($"/api/library/proposals/{Esc(slug)}");

    public Task<PastProposalDto> UpdateLibraryProposalAsync(string slug, string outcome, string outcomeNotes, string notes) =>
        PatchAsync<PastProposalDto>($"/api/library/proposals/{Esc(slug)}", new { outcome, outcomeNotes, notes });

    public Task<PastProposalDto> AddLibraryNoteAsync(string slug, string note) =>
        PostAsync<PastProposalDto>($"/api/library/proposals/{Esc(slug)}/notes", new { note });

    // ── Zallavo catalog, facts, Trust & ops ─────────────────────────────────

    public Task<ZallavoFeatureCatalogDto> GetZallavoFeatureCatalogAsync() =>
        GetAsync<ZallavoFeatureCatalogDto>("/api/zallavo/catalog");

    public Task<ZallavoOperatorFactsDto> GetOperatorFactsAsync() =>
        GetAsync<ZallavoOperatorFactsDto>("/api/zallavo/operator-facts");

    public Task<ZallavoFactsSaveResultDto> SaveOperatorFactsAsync(string text, bool rescore = false, bool requeueInterested = false) =>
        PutAsync<ZallavoFactsSaveResultDto>("/api/zallavo/operator-facts", new { text, rescore, requeueInterested });

    public Task<ZallavoTrustOpsDto> GetTrustOpsQuestionnaireAsync() =>
        GetAsync<ZallavoTrustOpsDto>("/api/zallavo/trust-ops");

    public Task<ZallavoTrustOpsSaveResultDto> SaveTrustOpsQuestionnaireAsync(
        IEnumerable<ZallavoTrustOpsQuestionDto> questions,
        bool rescore = false,
        bool requeueInterested = false) =>
        PutAsync<ZallavoTrustOpsSaveResultDto>("/api/zallavo/trust-ops", new { questions, rescore, requeueInterested });

    public Task<ZallavoAskResultDto> AskZallavoFeatureAsync(string question) =>
        PostAsync<ZallavoAskResultDto>("/api/zallavo/ask", new { question });

    public Task<ZallavoSearchResultDto> ZallavoSearchAsync(string query, int limit = 8) =>
        GetAsync<ZallavoSearchResultDto>(WithQuery("/api/zallavo/search", ("q", query), ("limit", limit)));

    public Task<FitOverviewDto> FitOverviewAsync() => GetAsync<FitOverviewDto>("/api/fit/overview");

    // ── Portal browser, buyer accounts, addons ──────────────────────────────

    /// <summary>
    /// Links go out as objects because System.Text.Json writes a value tuple as an empty object.
    /// </summary>
    public Task<PortalInspectDto> InspectPortalAsync(
        string url,
        string title,
        string text,
        string status,
        IEnumerable<(string Url, string Text)> links,
        string? opportunityId) =>
        PostAsync<PortalInspectDto>("/api/portal/inspect", new
        {
            url,
            title,
            text,
            status,
            links = links.Select(l => new { url = l.Url, text = l.Text }),
            opportunityId,
        });

    public Task<PortalCredentialAdviceDto> AdvisePortalCredentialAsync(string url) =>
        PostAsync<PortalCredentialAdviceDto>("/api/portal/credential-advice", new { url });

    public Task<AggregatorSourcesDto> BuyerAccountsAsync() => GetAsync<AggregatorSourcesDto>("/api/buyer-accounts");

    public Task<AggregatorSourceDto> SaveBuyerAccountAsync(string id, string username, string password) =>
        PutAsync<AggregatorSourceDto>($"/api/buyer-accounts/{Esc(id)}/credentials", new { username, password });

    public Task<AggregatorSourceDto> ClearBuyerAccountPasswordAsync(string id) =>
        DeleteAsync<AggregatorSourceDto>($"/api/buyer-accounts/{Esc(id)}/password");

    public Task<AddonListDto> AddonsAsync() => GetAsync<AddonListDto>("/api/addons");

    public Task<AddonSaveResultDto> SaveAddonAsync(string id, string script) =>
        PutAsync<AddonSaveResultDto>($"/api/addons/{Esc(id)}", new { script });

    /// <summary>
    /// Only suggests a rewrite; nothing is saved until SaveAddonAsync.
    /// </summary>
    public Task<AddonImproveResultDto> ImproveAddonAsync(string id, string? problem = null) =>
        PostAsync<AddonImproveResultDto>($"/api/addons/{Esc(id)}/improve", new { problem });

    public Task<AddonSaveResultDto> ResetAddonAsync(string id) =>
        PostAsync<AddonSaveResultDto>($"/api/addons/{Esc(id)}/reset");

    // ── Settings ────────────────────────────────────────────────────────────

    public Task<SettingsPublicDto> SettingsAsync() => GetAsync<SettingsPublicDto>("/api/settings");

    /// <summary>
    /// A partial update: only the fields in the body change. Secrets go in here but never come
    /// back, only their Has* flags.
    /// </summary>
    public Task<SettingsPublicDto> UpdateSettingsAsync(object patch) =>
        PatchAsync<SettingsPublicDto>("/api/settings", patch);

    /// <summary>
    /// A blank value in UpdateSettingsAsync means "unchanged", so removing a secret is its own call.
    /// </summary>
    public Task<SettingsPublicDto> ClearSecretAsync(string key) =>
        DeleteAsync<SettingsPublicDto>($"/api/settings/secrets/{Esc(key)}");

    /// <summary>
    /// Target is one of gmail, key_vault, azure_ai, nbon, bids, ontario or sap_bn.
    /// </summary>
    public Task<BidActionMessageDto> TestSettingAsync(string target) =>
        PostAsync<BidActionMessageDto>($"/api/settings/test/{Esc(target)}");

    public Task<SettingsPublicDto> SaveRelevanceProfileAsync(ScoringProfileDto profile) =>
        PutAsync<SettingsPublicDto>("/api/settings/relevance-profile", profile.ToPayload());

    public Task<RelevanceResetResponseDto> ResetRelevanceProfileAsync(bool rescore = true) =>
        PostAsync<RelevanceResetResponseDto>("/api/settings/relevance-profile/reset", new { rescore });

    public Task<ProcurementSenderResultDto> AddProcurementSenderAsync(string sender) =>
        PostAsync<ProcurementSenderResultDto>("/api/settings/senders", new { sender });

    // ── Downloads and updates ───────────────────────────────────────────────

    public Task<DesktopReleaseDto> DesktopReleaseAsync(CancellationToken ct = default) =>
        SendJsonAsync<DesktopReleaseDto>(HttpMethod.Get, "/api/desktop/release", null, ct);

    public async Task<(byte[] Bytes, string FileName, string ContentType)> DownloadAuthenticatedAsync(string path)
    {
        var file = await FetchFileAsync(HttpMethod.Get, path);
        return (file.Bytes, file.FileName, file.ContentType);
    }

    /// <summary>
    /// Streams to disk so an installer never sits whole in memory. When the caller passes
    /// <paramref name="onBytes"/> it turns the counts into progress itself (it may know a size the
    /// server does not send), so <paramref name="progress"/> is reported here only without it.
    /// A failed or cancelled download deletes the partial file.
    /// </summary>
    public async Task DownloadToFileAsync(
        string relUrl,
        string destPath,
        IProgress<double>? progress = null,
        Action<long, long>? onBytes = null,
        CancellationToken ct = default)
    {
        // Headers-only completion: the HttpClient timeout then covers the request, not the body.
        using var response = await SendAsync(HttpMethod.Get, relUrl, null, HttpCompletionOption.ResponseHeadersRead, ct);
        var total = response.Content.Headers.ContentLength ?? -1L;
        try
        {
            await using var source = await response.Content.ReadAsStreamAsync(ct);
            await using var target = new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
            var buffer = new byte[81920];
            long read = 0;
            int n;
            while ((n = await source.ReadAsync(buffer, ct)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, n), ct);
                read += n;
                if (onBytes is not null)
                    onBytes(read, total);
                else if (total > 0)
                    progress?.Report((double)read / total);
            }
        }
        catch
        {
            try { File.Delete(destPath); } catch { /* best effort */ }
            throw;
        }
    }

    // ── Transport ───────────────────────────────────────────────────────────

    private Task<T> GetAsync<T>(string path) => SendJsonAsync<T>(HttpMethod.Get, path, null);

    private Task<T> PostAsync<T>(string path, object? body = null) => SendJsonAsync<T>(HttpMethod.Post, path, ToJson(body));

    private Task<T> PutAsync<T>(string path, object body) => SendJsonAsync<T>(HttpMethod.Put, path, ToJson(body));

    private Task<T> PatchAsync<T>(string path, object body) => SendJsonAsync<T>(HttpMethod.Patch, path, ToJson(body));

    private Task<T> DeleteAsync<T>(string path) => SendJsonAsync<T>(HttpMethod.Delete, path, null);

    /// <summary>
    /// An empty reply (204 or a blank body) gives default rather than a parse error, so an action
    /// whose result nobody reads may answer with nothing.
    /// </summary>
    private async Task<T> SendJsonAsync<T>(HttpMethod method, string path, HttpContent? content, CancellationToken ct = default)
    {
        using var response = await SendAsync(method, path, content, HttpCompletionOption.ResponseContentRead, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        return string.IsNullOrWhiteSpace(text) ? default! : JsonSerializer.Deserialize<T>(text, Json)!;
    }

    /// <summary>
    /// File name from Content-Disposition (the RFC 5987 form first, since it carries non-ASCII
    /// names), else the last path segment.
    /// </summary>
    private async Task<(byte[] Bytes, string FileName, string ContentType, string? Message)> FetchFileAsync(
        HttpMethod method,
        string path,
        object? body = null)
    {
        using var response = await SendAsync(method, path, ToJson(body), HttpCompletionOption.ResponseContentRead, default);
        var bytes = await response.Content.ReadAsByteArrayAsync();
        var disposition = response.Content.Headers.ContentDisposition;
        var name = (disposition?.FileNameStar ?? disposition?.FileName)?.Trim('"');
        if (string.IsNullOrWhiteSpace(name))
            name = Path.GetFileName(path.Split('?')[0]);
        var contentType = response.Content.Headers.ContentType?.MediaType ?? "application/octet-stream";
        var message = response.Headers.TryGetValues("X-Message", out var values) ? values.FirstOrDefault() : null;
        return (bytes, name, contentType, message);
    }

    /// <summary>
    /// The one place a request is built: base address read now (the user may have changed it on
    /// the Connect page), bearer attached, and a failure turned into ApiException with the
    /// server's own words.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(
        HttpMethod method,
        string path,
        HttpContent? content,
        HttpCompletionOption completion,
        CancellationToken ct)
    {
        var baseUrl = (_settings.ApiBaseUrl ?? "").Trim().TrimEnd('/');
        using var request = new HttpRequestMessage(method, new Uri(baseUrl + path)) { Content = content };
        if (!string.IsNullOrWhiteSpace(BearerToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", BearerToken);

        var response = await _http.SendAsync(request, completion, ct);
        if (response.IsSuccessStatusCode)
            return response;

        using (response)
        {
            var message = await ReadErrorAsync(response, ct);
            throw new ApiException(message, (int)response.StatusCode);
        }
    }

    /// <summary>
    /// Back ends differ in where they put the reason (FastAPI "detail", others "error" or
    /// "message"); a non-JSON body is shown as it is, an empty one falls back to the status line.
    /// </summary>
    private static async Task<string> ReadErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var body = "";
        try
        {
            body = (await response.Content.ReadAsStringAsync(ct)).Trim();
        }
        catch (HttpRequestException)
        {
            // A body that breaks off still leaves the status line to report.
        }

        if (body.StartsWith('{'))
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                foreach (var key in new[] { "detail", "error", "message" })
                {
                    if (doc.RootElement.TryGetProperty(key, out var value) && value.ValueKind != JsonValueKind.Null)
                        return value.ValueKind == JsonValueKind.String ? value.GetString() ?? body : value.GetRawText();
                }
            }
            catch (JsonException)
            {
                // Not JSON after all: the raw text below is still the best message.
            }
        }

        if (body.Length > 0)
            return body;
        return string.IsNullOrWhiteSpace(response.ReasonPhrase)
            ? $"HTTP {(int)response.StatusCode}"
            : response.ReasonPhrase;
    }

    private static HttpContent? ToJson(object? body) =>
        body is null ? null : JsonContent.Create(body, body.GetType(), options: Json);

    /// <summary>
    /// Null and empty values are left out, so an unset filter falls back to the server default
    /// instead of filtering on "".
    /// </summary>
    private static string WithQuery(string path, params (string Name, object? Value)[] args)
    {
        var pairs = args
            .Where(a => a.Value is not null && a.Value is not "")
            .Select(a => Uri.EscapeDataString(a.Name) + "=" + Uri.EscapeDataString(Format(a.Value!)));
        var query = string.Join("&", pairs);
        return query.Length == 0 ? path : path + "?" + query;
    }

    /// <summary>
    /// Invariant culture, so a decimal score never goes out as "0,01"; bools in lower case.
    /// </summary>
    private static string Format(object value) => value switch
    {
        bool b => b ? "true" : "false",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };

    private static string Esc(string segment) => Uri.EscapeDataString(segment);
}
