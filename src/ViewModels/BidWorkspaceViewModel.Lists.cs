using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using ProcurementMaui.Helpers;
using ProcurementMaui.Models;

namespace ProcurementMaui.ViewModels;

// Fixed lists, the load helpers the other parts call, and the requirement filter.
public partial class BidWorkspaceViewModel
{
    /// <summary>
    /// The tabs of the workspace, in strip order. Keys match SectionKeys and the sections the
    /// process steps map to.
    /// </summary>
    public static readonly (string Key, string Label, string Icon)[] SectionOptions =
    {
        ("dashboard", "Overview", "🏠"),
        ("docs", "Documents", "📄"),
        ("assess", "Assess", "📝"),
        ("fit", "Fit", "🎯"),
        ("working-docs", "Working", "🗂"),
        ("evaluate", "Requirements", "✅"),
        ("proposal", "Proposal", "✍"),
    };

    /// <summary>Process steps in order, for Previous / Next. Same order as ProcessSteps.</summary>
    public static readonly string[] ProcessKeys =
    {
        "overview", "docs", "extract", "compare", "review", "decide", "draft", "gaps", "polish", "read", "iterate"
    };

    /// <summary>Scorecard dimensions kept in meta.scorecard, one score row each.</summary>
    public static readonly string[] ScoreKeys =
    {
        "tech_match", "geography", "security", "past_performance", "effort"
    };

    /// <summary>
    /// Each label starts with its score and a space, which is what DisplayScore and NormalizeScore
    /// match on ("4 — good" is stored as 4).
    /// </summary>
    public static readonly string[] FitQualityLabels =
    {
        "1 — poor", "2 — weak", "3 — fair", "4 — good", "5 — strong"
    };

    public static readonly string[] EffortLabels =
    {
        "1 — trivial", "2 — light", "3 — moderate", "4 — heavy", "5 — very heavy"
    };

    /// <summary>The code before the dash is what StoredWeight keeps.</summary>
    public static readonly string[] WeightLabels =
    {
        "A — light", "B — medium", "C — heavy"
    };

    /// <summary>Used when the server sends no stage list.</summary>
    public static readonly string[] DefaultStages =
    {
        "evaluating", "drafting", "in_review", "submitted", "won", "lost", "no_bid"
    };

    /// <summary>Where the bid stands, from its stage.</summary>
    public BidPhase Phase => (Stage ?? "").Trim().ToLowerInvariant() switch
    {
        "submitted" => BidPhase.Submitted,
        "won" => BidPhase.Won,
        "lost" => BidPhase.Lost,
        "no_bid" or "no-bid" => BidPhase.NoBid,
        _ => BidPhase.Preparing
    };

    partial void OnStageChanged(string? value) => OnPropertyChanged(nameof(Phase));

    partial void OnFitExplainTextChanged(string? value) => OnPropertyChanged(nameof(HasFitExplain));

    partial void OnAssessmentMdChanged(string? value) => OnPropertyChanged(nameof(HasOverviewAssessment));

    // The walk properties all derive from WalkIndex and the filtered list, so they are raised
    // together whenever either moves.
    partial void OnWalkIndexChanged(int value) => NotifyWalk();

    partial void OnWalkModeChanged(bool value) => NotifyWalk();

    private void NotifyWalk()
    {
        OnPropertyChanged(nameof(CurrentWalkReq));
        OnPropertyChanged(nameof(WalkProgressLabel));
        OnPropertyChanged(nameof(CurrentWalkRef));
        OnPropertyChanged(nameof(CurrentWalkText));
        OnPropertyChanged(nameof(CurrentWalkReason));
        OnPropertyChanged(nameof(CurrentWalkExcerpt));
        OnPropertyChanged(nameof(CurrentWalkVerdict));
        OnPropertyChanged(nameof(CurrentWalkMeta));
    }

    /// <summary>
    /// Re-applies the workspace from the server, keeping the current section. The status line of
    /// the action that asked for the reload is kept: ApplyWorkspaceAsync's busy "Stage …" line is
    /// meant for the first load.
    /// </summary>
    private async Task ReloadAsync()
    {
        if (string.IsNullOrWhiteSpace(OpportunityId))
            return;
        var status = StatusMessage;
        await ApplyWorkspaceAsync();
        StatusMessage = status;
    }

    /// <summary>
    /// Fetches the pursuit judgment (checklist, gap themes, table scores, suggested decision).
    /// It is advisory: a failure leaves the last judgment on screen and says so in the status
    /// line instead of failing the whole load.
    /// </summary>
    [RelayCommand]
    private async Task RefreshJudgmentAsync()
    {
        if (string.IsNullOrWhiteSpace(OpportunityId))
            return;
        try
        {
            var judgment = await _api.BidJudgmentAsync(OpportunityId);
            Judgment = judgment;
            ApplyJudgment(judgment);
        }
        catch (Exception ex)
        {
            StatusMessage = "Judgment: " + ex.Message;
        }
    }

    private void ApplyDocReport(DocumentProcessingReportDto? report)
    {
        _docReport = report;
        if (report is null)
        {
            DocReportSummary = "";
            DocNeedsFurther = false;
            DocSuggestAzure = false;
        }
        else
        {
            DocReportSummary = !string.IsNullOrWhiteSpace(report.Summary)
                ? report.Summary
                : report.Total == 0
                    ? "No documents read yet"
                    : $"{report.GoodCount}/{report.Total} document(s) read well";
            DocNeedsFurther = report.NeedsFurtherCount > 0;
            DocSuggestAzure = report.Items.Any(i => i.SuggestAzure);
        }

        OnPropertyChanged(nameof(DocReport));
    }

    /// <summary>
    /// One row per notice document and per issuer file (the bidder's own files stay in Working),
    /// with what reading it to text gave (extract id, quality), so the row menu can open the text
    /// or extract from it.
    /// </summary>
    private void RebuildRfpDocRows()
    {
        var rows = new List<DocRowModel>();
        foreach (var a in Attachments)
            rows.Add(DocRow("attachment", a.Id, a.Title ?? $"Attachment {a.Id}", "portal", a.Status, a.SizeBytes, "rfp"));
        foreach (var f in OpportunityFiles)
            rows.Add(DocRow("file", f.Id, f.Title ?? f.Filename ?? $"File {f.Id}", "upload", f.Kind, f.SizeBytes, "rfp"));

        RfpDocRows.Clear();
        foreach (var row in rows)
            RfpDocRows.Add(row);
    }

    private DocRowModel DocRow(string kind, long id, string label, string origin, string? status, long? size, string side)
    {
        var extract = Extracts.FirstOrDefault(e =>
            string.Equals(e.SourceKind, kind, StringComparison.OrdinalIgnoreCase) && e.SourceId == id);
        var item = _docReport?.Items.FirstOrDefault(i =>
            string.Equals(i.SourceKind, kind, StringComparison.OrdinalIgnoreCase) && i.SourceId == id);
        // The report's quality wins over the bare extract status, since it says whether the text
        // is good enough for the AI steps.
        var quality = item is not null
            ? string.Join(" ", new[] { item.Quality, item.Reason }.Where(s => !string.IsNullOrWhiteSpace(s)))
            : extract is not null ? $"text {extract.Status}".Trim() : "not read yet";
        return new DocRowModel
        {
            SourceKind = kind,
            SourceId = id,
            Label = label,
            Origin = origin,
            Status = status,
            SizeLabel = size is > 0 ? FormatBytes(size.Value) : null,
            Side = side,
            QualityHint = quality,
            ExtractId = item?.ExtractId ?? extract?.Id,
            SuggestCopilot = item?.SuggestCopilot == true,
        };
    }

    /// <summary>Extracts and processing status again (after reading files), then the rows.</summary>
    private async Task ReloadExtractsAndRowsAsync()
    {
        var page = await _api.ListDocumentExtractsAsync(OpportunityId);
        ReplaceCollection(Extracts, page.Items ?? new List<DocumentExtractItemDto>(), e => e.Id);
        try
        {
            ApplyDocReport(await _api.GetDocumentProcessingStatusAsync(OpportunityId));
        }
        catch
        {
            ApplyDocReport(null);
        }

        RebuildRfpDocRows();
        OnPropertyChanged(nameof(RequirementsSummary));
    }

    /// <summary>
    /// Which product catalog snapshot Fit uses. It goes into the local pack, so a stale fit can
    /// be spotted; when the catalog cannot be read the pack simply carries no watermark.
    /// </summary>
    private async Task LoadInventoryWatermarkAsync()
    {
        try
        {
            var catalog = await _api.GetZallavoFeatureCatalogAsync();
            InventoryWatermark = catalog.InventoryWatermark ?? "";
        }
        catch
        {
            InventoryWatermark = "";
        }
    }

    /// <summary>
    /// Filters: all, review (not final yet), done (final), met, partial, gap (see Verdict),
    /// translations.
    /// English mirrors of French rows show only under Translations, so each requirement is
    /// listed once.
    /// </summary>
    private void RefreshFilteredRequirements()
    {
        var filter = (ReqFilter ?? "all").Trim().ToLowerInvariant();
        IEnumerable<BidRequirementDto> rows = Requirements;
        rows = filter == "translations"
            ? rows.Where(r => r.IsTranslation)
            : rows.Where(r => !r.IsTranslation);
        rows = filter switch
        {
            "review" => rows.Where(r => !r.Finalized),
            "done" => rows.Where(r => r.Finalized),
            "met" => rows.Where(r => Verdict(r) == "match"),
            "partial" => rows.Where(r => Verdict(r) == "partial"),
            "gap" => rows.Where(r => Verdict(r) == "gap"),
            _ => rows
        };

        var list = rows.ToList();
        FilteredRequirements.Clear();
        foreach (var r in list)
            FilteredRequirements.Add(r);

        if (WalkIndex >= FilteredRequirements.Count)
            WalkIndex = Math.Max(0, FilteredRequirements.Count - 1);
        OnPropertyChanged(nameof(HasFilteredRequirements));
        OnPropertyChanged(nameof(RequirementsSummary));
        NotifyWalk();
    }

    /// <summary>
    /// Match, partial or gap: the settled status when there is one, else the code (final, then
    /// draft, then the AI's): Y/C/Yes have it, P is partial, N/No is not claimed.
    /// </summary>
    private static string Verdict(BidRequirementDto r) => r.Status switch
    {
        "met" => "match",
        "partial" => "partial",
        "unmet" => "gap",
        "na" => "",
        _ => (r.FinalCode ?? r.DraftCode ?? r.AiMatch ?? "").Trim().ToUpperInvariant() switch
        {
            "Y" or "C" or "YES" => "match",
            "P" => "partial",
            "N" or "NO" => "gap",
            _ => ""
        }
    };

    private static readonly string[] TechnicalWords =
    {
        "technical", "functional", "software", "system", "integration", "interface", "api", "data",
        "security", "hosting", "cloud", "saas", "report", "mobile", "user", "module", "configur"
    };

    /// <summary>A row counts as technical when its category, table, module or text reads so.</summary>
    private static bool LooksTechnicalRequirement(BidRequirementDto r)
    {
        var head = $"{r.Category} {r.TableCode} {r.Module}".ToLowerInvariant();
        if (head.Contains("technical") || head.Contains("functional"))
            return true;
        var text = (r.RequirementText ?? "").ToLowerInvariant();
        return TechnicalWords.Any(w => text.Contains(w, StringComparison.Ordinal));
    }

    /// <summary>Blank for zero, so an empty tab shows no badge.</summary>
    private static string CountBadge(int n) => n > 0 ? n.ToString() : "";

    private static string FormatWalkMeta(BidRequirementDto? r)
    {
        if (r is null)
            return "";
        return string.Join(" · ", new[]
        {
            r.Category,
            string.Join(" / ", new[] { r.TableCode, r.Module }.Where(s => !string.IsNullOrWhiteSpace(s))),
            string.IsNullOrWhiteSpace(r.PageRef) ? null : "Source " + r.PageRef,
            string.IsNullOrWhiteSpace(r.Status) ? null : "Status " + r.Status,
            string.IsNullOrWhiteSpace(r.DraftCode) ? null : "Draft " + r.DraftCode,
            string.IsNullOrWhiteSpace(r.FinalCode) ? null : "Final " + r.FinalCode,
            string.IsNullOrWhiteSpace(r.UserAgree) ? null : "You: " + r.UserAgree,
        }.Where(s => !string.IsNullOrWhiteSpace(s)));
    }
}
