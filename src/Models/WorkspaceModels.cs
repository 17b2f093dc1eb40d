/*
 * Data shapes for the bid workspace and the server replies around it, read and written with
 * System.Text.Json. Most types only hold values. Defaults on lists and strings mean a field left
 * out of the JSON comes back empty rather than null, though an explicit JSON null still sets null.
 * Three places hold logic: BidRequirementDto.TranslationBadge, DocRowModel.MetaLine, and
 * FlexibleNullableBoolConverter, which only BidActionMessageDto.Ok uses. BidWorkspaceDto gathers
 * many of the other types into one payload for a single opportunity.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace ProcurementMaui.Models;

/// <summary>
/// Collects one opportunity's workspace into one object. Each collection starts empty, so a section
/// left out of the payload can still be looped over without a null check.
/// </summary>
public sealed class BidWorkspaceDto
{
    public OpportunityDto Opportunity { get; set; } = new();
    public List<BidNoteDto> Notes { get; set; } = new();
    public List<BidFileDto> Files { get; set; } = new();
    public List<BidAttachmentDto> Attachments { get; set; } = new();
    public List<BidChatMessageDto> Chat { get; set; } = new();
    /// <summary>
    /// A plain bool, so it reads false when the payload leaves it out.
    /// </summary>
    public bool AzureAiConfigured { get; set; }
    public BidMetaDto Meta { get; set; } = new();
    public List<BidRequirementDto> Requirements { get; set; } = new();
    public List<BidOutlineSectionDto> Outline { get; set; } = new();
    public List<BidQuestionDto> Questions { get; set; } = new();
    public List<BidComplianceDto> Compliance { get; set; } = new();
    public List<BidPricingDto> Pricing { get; set; } = new();
    public List<BoilerplateDto> Boilerplate { get; set; } = new();
    public List<string> Stages { get; set; } = new();
    /// <summary>
    /// Never null by default, but the estimate inside it can be.
    /// </summary>
    public BidCostStateDto Cost { get; set; } = new();
}

// ── Cost estimate ───────────────────────────────────────────────────────────

public sealed class BidCostStateDto
{
    /// <summary>
    /// Nullable, so "no estimate yet" differs from an estimate whose fees are all zero. A failed
    /// attempt is reported in Error rather than by leaving this null.
    /// </summary>
    public BidCostDto? Cost { get; set; }
    public string Summary { get; set; } = "";
    public string GeneratedAt { get; set; } = "";
    public string Error { get; set; } = "";
}

/// <summary>
/// Fees are nullable doubles, so an unknown fee stays null instead of reading as zero.
/// </summary>
public sealed class BidCostDto
{
    public double? DocumentFee { get; set; }
    /// <summary>
    /// Three states: true, false, or null when refundability is unknown.
    /// </summary>
    public bool? DocumentFeeRefundable { get; set; }
    public double? RegistrationFee { get; set; }
    /// <summary>
    /// Falls back to "CAD" only when the JSON leaves the field out.
    /// </summary>
    public string Currency { get; set; } = "CAD";
    public string Basis { get; set; } = "";
    public List<string> Notes { get; set; } = new();
    public List<string> Evidence { get; set; } = new();
    public string Summary { get; set; } = "";
    public string GeneratedAt { get; set; } = "";
}

// ── Bid meta ───────────────────────────────────────────────────────────────

public sealed class BidMetaDto
{
    public string OpportunityId { get; set; } = "";
    /// <summary>
    /// Defaults to "evaluating" when no stage is sent.
    /// </summary>
    public string Stage { get; set; } = "evaluating";
    public string? UpdatedAt { get; set; }
    /// <summary>
    /// The values are typed object, so System.Text.Json gives them back as JsonElement. Callers
    /// must check each element's kind before using it. Addenda works the same way.
    /// </summary>
    public Dictionary<string, object?> Scorecard { get; set; } = new();
    public List<BidSubmissionItemDto> Submission { get; set; } = new();
    public List<BidCompetitorDto> Competitors { get; set; } = new();
    public Dictionary<string, object?> Addenda { get; set; } = new();
    public string? AssessmentMd { get; set; }
    public string? SteeringMd { get; set; }
}

/// <summary>Bid-phase judgment prep (pursuit-judgment protocol) — gap clusters, scope weight class, submission checklist.</summary>
public sealed class PursuitJudgmentDto
{
    public string OpportunityId { get; set; } = "";
    /// <summary>
    /// Defaults stand in when the server leaves a field out: "stretch" here, "watch" for
    /// SuggestedDecision and "docs" for NextAction.
    /// </summary>
    public string WeightClass { get; set; } = "stretch";
    public string WeightClassReason { get; set; } = "";
    public string SuggestedDecision { get; set; } = "watch";
    public List<GapThemeDto> GapThemes { get; set; } = new();
    public List<TableScoreDto> TableScores { get; set; } = new();
    public List<PursuitChecklistItemDto> Checklist { get; set; } = new();
    public string NextAction { get; set; } = "docs";
    public string? AssessmentMd { get; set; }
    /// <summary>
    /// Sent separately from AssessmentMd, so it can be nonzero even when AssessmentMd is null.
    /// </summary>
    public int AssessmentChars { get; set; }
    /// <summary>
    /// Null means no overall figure was sent, which differs from 0%.
    /// </summary>
    public double? RoughOverallPct { get; set; }
}

/// <summary>
/// One cluster of gaps. SampleReqIds holds some requirement ids as strings, and its length need not
/// equal Count.
/// </summary>
public sealed class GapThemeDto
{
    public string Theme { get; set; } = "";
    public int Count { get; set; }
    public List<string> SampleReqIds { get; set; } = new();
    public int Severity { get; set; }
}

/// <summary>
/// Per-table scoring as sent by the server.
/// </summary>
public sealed class TableScoreDto
{
    public string Table { get; set; } = "";
    public string? Module { get; set; }
    public int Count { get; set; }
    public int Y { get; set; }
    public int C { get; set; }
    public int P { get; set; }
    public int N { get; set; }
    public int Blank { get; set; }
    public double Earned { get; set; }
    public double Maximum { get; set; }
    /// <summary>
    /// Used as received. Nothing here works it out from Earned and Maximum, so the three values can
    /// disagree if the server sends them that way.
    /// </summary>
    public double Pct { get; set; }
    public bool BelowFloor { get; set; }
}

/// <summary>
/// When Ok is false, Message carries the reason and AssessmentMd may be null.
/// </summary>
public sealed class AssessmentGenerateResultDto
{
    public bool Ok { get; set; }
    public string? AssessmentMd { get; set; }
    public string? Message { get; set; }
}

public sealed class BidSubmissionItemDto
{
    public string? Id { get; set; }
    public string? Label { get; set; }
    public bool Done { get; set; }
}

public sealed class BidCompetitorDto
{
    public string? Name { get; set; }
    public string? Notes { get; set; }
    public string? Tags { get; set; }
}

/// <summary>
/// One requirement row. Draft and final pairs of code and comment sit side by side. Finalized and
/// the user-agreement fields are sent as stored.
/// </summary>
public sealed class BidRequirementDto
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
    /// <summary>
    /// One string, not a list. Any splitting into separate ids happens outside this type.
    /// </summary>
    public string? CapabilityIds { get; set; }
    public string? ReviewFlag { get; set; }
    public string? SourceExcerpt { get; set; }
    public string? AiMatch { get; set; }
    public string? AiMatchReason { get; set; }
    public string? UserAgree { get; set; }
    public string? UserAgreeReason { get; set; }
    public bool Finalized { get; set; }
    public string? SourceLanguage { get; set; }

    /// <summary>True when this row is an English mirror of a French source (same ext_ref, source_language=fr).</summary>
    public bool IsTranslation { get; set; }

    public long? TranslationOfId { get; set; }
    public string? TranslationNote { get; set; }
    public int? SortOrder { get; set; }

    /// <summary>
    /// Computed and get-only. The serializer writes it on output and ignores it on input. For
    /// example, IsTranslation true with TranslationNote "  " gives "French translation", a
    /// non-blank note is shown as is, and IsTranslation false gives "".
    /// </summary>
    public string TranslationBadge =>
        IsTranslation
            ? (string.IsNullOrWhiteSpace(TranslationNote) ? "French translation" : TranslationNote)
            : "";
}

public sealed class BidOutlineSectionDto
{
    public string OpportunityId { get; set; } = "";
    public int Id { get; set; }
    public string? Title { get; set; }
    public string? EvalCriterion { get; set; }
    public string? Weight { get; set; }
    public string? StubResponse { get; set; }
    public string? Status { get; set; }
    /// <summary>
    /// Nullable, so rows without an order can be told apart from rows at position 0.
    /// </summary>
    public int? SortOrder { get; set; }
}

public sealed class BidQuestionDto
{
    public string OpportunityId { get; set; } = "";
    public int Id { get; set; }
    public string? Question { get; set; }
    public string? Status { get; set; }
    public string? DueDate { get; set; }
    public string? Answer { get; set; }
    public int? SortOrder { get; set; }
}

/// <summary>
/// Qty and UnitCost are nullable, and no line total is worked out here. Any total must treat null
/// as missing, not as zero.
/// </summary>
public sealed class BidPricingDto
{
    public string OpportunityId { get; set; } = "";
    public int Id { get; set; }
    public string? Item { get; set; }
    public double? Qty { get; set; }
    public string? Unit { get; set; }
    public double? UnitCost { get; set; }
    public string? Notes { get; set; }
    public int? SortOrder { get; set; }
}

/// <summary>
/// Result of a bid action. InProgress and SafeToClose report a background job, while Count and
/// Deleted are null when not sent.
/// </summary>
public sealed class BidActionMessageDto
{
    /// <summary>
    /// Only Ok goes through the flexible converter. InProgress and SafeToClose use the default bool
    /// converter, which accepts only JSON true and false.
    /// </summary>
    [JsonConverter(typeof(FlexibleNullableBoolConverter))]
    public bool? Ok { get; set; }
    public bool InProgress { get; set; }
    public bool SafeToClose { get; set; }
    public string? Message { get; set; }
    public string? Where { get; set; }
    public int? Count { get; set; }
    public int? Deleted { get; set; }
    public string? Action { get; set; }
}

/// <summary>Server may send bool or number; treat 0 as false.</summary>
public sealed class FlexibleNullableBoolConverter : JsonConverter<bool?>
{
    /// <summary>
    /// Maps a JSON token to a nullable bool. Null gives null, literal booleans map directly, and
    /// numbers and strings follow the rules below.
    /// </summary>
    public override bool? Read(ref System.Text.Json.Utf8JsonReader reader, System.Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case System.Text.Json.JsonTokenType.Null:
                return null;
            case System.Text.Json.JsonTokenType.True:
                return true;
            case System.Text.Json.JsonTokenType.False:
                return false;
            case System.Text.Json.JsonTokenType.Number:
                // An integer such as 0 gives false and 5 gives true. Fractional or out-of-range
                // numbers fail TryGetInt64 and fall through to GetDouble, so 0.0 gives false and
                // 2.5 gives true.
                if (reader.TryGetInt64(out var l))
                    return l != 0;
                return reader.GetDouble() != 0;
            case System.Text.Json.JsonTokenType.String:
                // bool.TryParse ignores case, so "TRUE" works. Digit strings go through
                // long.TryParse, so "0" gives false and "7" gives true. Any other text, such as
                // "yes", gives null instead of throwing.
                var s = reader.GetString();
                if (bool.TryParse(s, out var b))
                    return b;
                if (long.TryParse(s, out var n))
                    return n != 0;
                return null;
            default:
                // Arrays and objects throw JsonException, which stops deserialization of the whole
                // message.
                throw new System.Text.Json.JsonException($"Cannot convert {reader.TokenType} to bool.");
        }
    }

    /// <summary>
    /// Always writes true, false or null and never a number, so a numeric Ok read in goes back out
    /// as a boolean.
    /// </summary>
    public override void Write(System.Text.Json.Utf8JsonWriter writer, bool? value, System.Text.Json.JsonSerializerOptions options)
    {
        if (value is null)
            writer.WriteNullValue();
        else
            writer.WriteBooleanValue(value.Value);
    }
}

public sealed class BidProposalDraftDto
{
    /// <summary>
    /// Written and Skipped are separate flags. Message explains the outcome when neither is set.
    /// </summary>
    public bool Written { get; set; }
    public bool Skipped { get; set; }
    public string? Filename { get; set; }
    public string? Markdown { get; set; }
    public string? Message { get; set; }
}

public sealed class BidVoiceRuleDto
{
    /// <summary>
    /// Defaults to "dislike" when Kind is missing.
    /// </summary>
    public string Kind { get; set; } = "dislike";
    public string Rule { get; set; } = "";
    public string? Example { get; set; }
    public int Count { get; set; }
}

public sealed class BidRequirementAgreementResultDto
{
    /// <summary>
    /// Holds the updated requirement when one is sent. FactAppended tells whether something was
    /// also recorded as a fact.
    /// </summary>
    public BidRequirementDto? Requirement { get; set; }
    public bool FactAppended { get; set; }
    public string? Message { get; set; }
}

/// <summary>
/// Details for one platform's downloadable build. Available false means the remaining fields may be
/// empty.
/// </summary>
public sealed class DesktopReleasePackageDto
{
    public bool Available { get; set; }
    public string? Platform { get; set; }
    public string? Filename { get; set; }
    public string? Url { get; set; }
    public long SizeBytes { get; set; }
    public string? Version { get; set; }
    public string? Sha256 { get; set; }
    public string? UploadedAt { get; set; }
    public string? OriginalName { get; set; }
}

/// <summary>
/// Top-level fields describe one release. Windows and Android each hold their own package and can
/// be null on their own.
/// </summary>
public sealed class DesktopReleaseDto
{
    public bool Available { get; set; }
    public string? Platform { get; set; }
    public string? Filename { get; set; }
    public string? Url { get; set; }
    public long SizeBytes { get; set; }
    public string? Version { get; set; }
    public string? Sha256 { get; set; }
    public string? UploadedAt { get; set; }
    public string? OriginalName { get; set; }
    public DesktopReleasePackageDto? Windows { get; set; }
    public DesktopReleasePackageDto? Android { get; set; }
}

/// <summary>
/// Prompt defaults to "" so it can be shown without a null check. Documents lists the inputs behind
/// DocumentCount.
/// </summary>
public sealed class CopilotRequirementsPromptDto
{
    public string? OpportunityId { get; set; }
    public string? Title { get; set; }
    public int DocumentCount { get; set; }
    public List<string> Documents { get; set; } = new();
    public string? Schema { get; set; }
    public string Prompt { get; set; } = "";
    public string? Message { get; set; }
}

public sealed class BidSimilarResultDto
{
    public string? Query { get; set; }
    public List<BidSimilarItemDto> Items { get; set; } = new();
    public List<PastProposalHitDto> PastProposals { get; set; } = new();
}

/// <summary>
/// Search results split into code, catalog and past-proposal hit lists, each empty when left out.
/// </summary>
public sealed class ZallavoSearchResultDto
{
    public string Query { get; set; } = "";
    public List<ZallavoSearchHitDto> Code { get; set; } = new();
    public List<ZallavoSearchHitDto> Catalog { get; set; } = new();
    public List<PastProposalHitDto> PastProposals { get; set; } = new();
}

/// <summary>
/// ThisProposal and Upcoming are text blocks. UpcomingCount and UpcomingMessage describe the second
/// one.
/// </summary>
public sealed class BidSteeringDto
{
    public string ThisProposal { get; set; } = "";
    public string Upcoming { get; set; } = "";
    public int UpcomingCount { get; set; }
    public string? UpcomingMessage { get; set; }
    public string? Scope { get; set; }
    public string? Message { get; set; }
}

public sealed class PastProposalHitDto
{
    public string Slug { get; set; } = "";
    public string? Title { get; set; }
    public string? Buyer { get; set; }
    public string? ArchiveKind { get; set; }
    public string? Outcome { get; set; }
    public string? Label { get; set; }
    public string? Excerpt { get; set; }
    /// <summary>
    /// A plain double defaulting to 0. Nothing here sorts or limits hits by it.
    /// </summary>
    public double Score { get; set; }
}

public sealed class PastProposalListDto
{
    public List<PastProposalDto> Items { get; set; } = new();
}

public sealed class PastProposalSearchDto
{
    public string? Query { get; set; }
    public List<PastProposalHitDto> Items { get; set; } = new();
}

public sealed class BidSimilarItemDto
{
    public string Id { get; set; } = "";
    public string? Title { get; set; }
    public string? Organization { get; set; }
    public string? ClosingDate { get; set; }
    /// <summary>
    /// Nullable, so an unscored item differs from one scored 0.
    /// </summary>
    public double? RelevanceScore { get; set; }
    public bool Interested { get; set; }
    public string? Url { get; set; }
}

/// <summary>
/// Error can be set while Chat still holds the conversation as the server returned it.
/// </summary>
public sealed class BidChatResultDto
{
    public BidChatMessageDto? User { get; set; }
    public BidChatMessageDto? Assistant { get; set; }
    public string? Error { get; set; }
    public List<BidChatMessageDto> Chat { get; set; } = new();
}

/// <summary>
/// Counts are nullable, so a count not reported is null rather than 0.
/// </summary>
public sealed class DocumentsCollectResultDto
{
    public int? Downloaded { get; set; }
    public int? Found { get; set; }
    public string? Message { get; set; }
}

public sealed class DocumentsExtractZipsResultDto
{
    public int? Zips { get; set; }
    public int? New { get; set; }
    public int? Updated { get; set; }
    public int? Unchanged { get; set; }
    public int? Errors { get; set; }
    public string? Message { get; set; }
}

/// <summary>
/// Unlike the zip and collect results, these counts are plain ints and read 0 when missing.
/// </summary>
public sealed class DocumentsProcessResultDto
{
    public string? OpportunityId { get; set; }
    public int Candidates { get; set; }
    public int Processed { get; set; }
    public int Skipped { get; set; }
    public int Ok { get; set; }
    public int Empty { get; set; }
    public int Unsupported { get; set; }
    public int Errors { get; set; }
    public string? Message { get; set; }
    public List<DocumentExtractItemDto> Items { get; set; } = new();
}

/// <summary>
/// Items, Good and NeedsFurther arrive as separate lists with their own counts. Nothing here keeps
/// the counts in line with the list lengths.
/// </summary>
public sealed class DocumentProcessingReportDto
{
    public string? OpportunityId { get; set; }
    public string? Title { get; set; }
    public List<DocumentProcessingItemDto> Items { get; set; } = new();
    public List<DocumentProcessingItemDto> Good { get; set; } = new();
    public List<DocumentProcessingItemDto> NeedsFurther { get; set; } = new();
    public int GoodCount { get; set; }
    public int NeedsFurtherCount { get; set; }
    public int Total { get; set; }
    public string? Overall { get; set; }
    public string? Summary { get; set; }
    public bool AzureAiConfigured { get; set; }
    public string? Message { get; set; }
}

/// <summary>
/// ExtractId is null when no extract exists. SuggestAzure and SuggestCopilot are server hints about
/// which further step to offer.
/// </summary>
public sealed class DocumentProcessingItemDto
{
    public string? Label { get; set; }
    public string? SourceKind { get; set; }
    public long SourceId { get; set; }
    public string? Format { get; set; }
    public string? Quality { get; set; }
    public string? Reason { get; set; }
    public int CharCount { get; set; }
    public long? ExtractId { get; set; }
    public bool SuggestAzure { get; set; }
    public bool SuggestCopilot { get; set; }
}

public sealed class DocumentCopilotEnrichmentPromptDto
{
    public string? OpportunityId { get; set; }
    public string Prompt { get; set; } = "";
    public List<string> DocumentLabels { get; set; } = new();
    public string? Schema { get; set; }
    public int NeedsFurtherCount { get; set; }
    public string? Message { get; set; }
    public DocumentProcessingReportDto? Report { get; set; }
}

public sealed class DocumentEnrichImportResultDto
{
    public string? OpportunityId { get; set; }
    public int Imported { get; set; }
    public string? Message { get; set; }
    public DocumentProcessingReportDto? Report { get; set; }
}

public sealed class DocumentExtractsPageDto
{
    public string? OpportunityId { get; set; }
    public int Total { get; set; }
    public int Ok { get; set; }
    public List<DocumentExtractItemDto> Items { get; set; } = new();
}

/// <summary>
/// CharCount and Chars are separate fields, and both are taken as sent.
/// </summary>
public sealed class DocumentExtractItemDto
{
    public int Id { get; set; }
    public string? SourceKind { get; set; }
    public int SourceId { get; set; }
    public string? Label { get; set; }
    public string? Format { get; set; }
    public int CharCount { get; set; }
    public int Chars { get; set; }
    public string? Status { get; set; }
    public string? Error { get; set; }
    public string? LocalPath { get; set; }
    public string? ExtractedAt { get; set; }
    public bool Skipped { get; set; }
}

/// <summary>
/// When Truncated is true, Text holds only part of the extract.
/// </summary>
public sealed class DocumentExtractTextDto
{
    public long ExtractId { get; set; }
    public string? OpportunityId { get; set; }
    public string? Label { get; set; }
    public string? SourceKind { get; set; }
    public long SourceId { get; set; }
    public string? Format { get; set; }
    public string? Status { get; set; }
    public int CharCount { get; set; }
    public string Text { get; set; } = "";
    public bool Truncated { get; set; }
}

/// <summary>
/// A display row for one document. Side defaults to "rfp".
/// </summary>
public sealed class DocRowModel
{
    public string SourceKind { get; set; } = "";
    public long SourceId { get; set; }
    public string Label { get; set; } = "";
    public string Origin { get; set; } = "";
    public string? Status { get; set; }
    public string? SizeLabel { get; set; }
    public string Side { get; set; } = "rfp";
    public string? QualityHint { get; set; }
    public long? ExtractId { get; set; }
    public bool SuggestCopilot { get; set; }
    /// <summary>
    /// Joins Origin, Status, SizeLabel and QualityHint with " · ", leaving out any that are null or
    /// blank. For example, "Portal", null, "2 MB" and "" give "Portal · 2 MB", and all blank gives
    /// "".
    /// </summary>
    public string MetaLine
    {
        get
        {
            var parts = new[] { Origin, Status, SizeLabel, QualityHint }
                .Where(x => !string.IsNullOrWhiteSpace(x));
            return string.Join(" · ", parts);
        }
    }
}
public sealed class LogItemDto
{
    public string? At { get; set; }
    public string? Kind { get; set; }
    public string? Message { get; set; }
}
/// <summary>
/// Each section is nullable, so a reply can carry only some sections. FirstSeenToday defaults to 0.
/// </summary>
public sealed class ActivityDto
{
    public ListingActivityDto? Listing { get; set; }
    public DetailActivityDto? Detail { get; set; }
    public PublishedRangeDto? PublishedDateRange { get; set; }
    public JobsActivityDto? Jobs { get; set; }
    public MailCheckDto? MailCheck { get; set; }
    public AutoFetcherActivityDto? AutoFetcher { get; set; }
    public int FirstSeenToday { get; set; }
}

/// <summary>
/// Run times are kept as strings exactly as sent.
/// </summary>
public sealed class AutoFetcherActivityDto
{
    public bool Running { get; set; }
    public string? LastRunAt { get; set; }
    public string? NextRunAt { get; set; }
    public string? LastError { get; set; }
}
/// <summary>
/// One status object per background batch. Any job may be null when not reported.
/// </summary>
public sealed class JobsActivityDto
{
    public BatchJobStatusDto? InterestedAiFit { get; set; }
    public BatchJobStatusDto? InterestedDocCollect { get; set; }
    public BatchJobStatusDto? InterestedDocProcess { get; set; }
    public BatchJobStatusDto? AiTriage { get; set; }
    public BatchJobStatusDto? InboxDocPipeline { get; set; }
    public BatchJobStatusDto? BidAction { get; set; }
    public AiFitActivityDto? AiFit { get; set; }
}
/// <summary>
/// RunningIds starts empty, so it can be looped over even when InProgress is false.
/// </summary>
public sealed class AiFitActivityDto
{
    public bool InProgress { get; set; }
    public List<string> RunningIds { get; set; } = new();
}
