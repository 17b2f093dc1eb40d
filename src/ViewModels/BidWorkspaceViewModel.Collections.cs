/*
 * Holds the bindable state of one bid workspace: collections that mirror the loaded bid, fixed
 * choice lists for pickers, and flags computed on each read from Section, ProcessFocus, ReqMenu,
 * SelectedProposalDoc and Workspace. The constructor stores the services, subscribes to job and
 * Word events, marks the active tab, and wires seven collections so that any change to them
 * recomputes the tab badges. RefreshSectionProgress reads those collections plus Checklist,
 * AssessmentMd, Decision and ProposalDocuments, then writes badge text and a completion flag onto
 * the matching SectionTabs entry through SetSectionProgress.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui.Storage;
using ProcurementMaui.Models;
using ProcurementMaui.Services;

namespace ProcurementMaui.ViewModels;

/// <summary>
/// Per-bid workspace.
/// </summary>
public partial class BidWorkspaceViewModel : BaseViewModel
{
    /// <summary>
    /// Static, so other code can reach the workspace without holding a reference; it stays null
    /// until the first instance is constructed.
    /// </summary>
    public static BidWorkspaceViewModel? Current { get; private set; }

    /// <summary>App-wide API client.</summary>
    internal ApiClient Api => _api;

    /// <summary>
    /// Registers this instance as the shared Current workspace, so the most recently constructed
    /// instance wins; the job-stream and Word-bridge events stay subscribed until ReleaseJobStream.
    /// </summary>
    public BidWorkspaceViewModel(ApiClient api, ProposalFolderService proposals, ProposalWordBridge word, OpportunityExplorerViewModel explorer, BidJobStreamService jobs, CatalogSearchWindowService catalogSearch)
    {
        _api = api;
        _proposals = proposals;
        _word = word;
        _explorer = explorer;
        _jobs = jobs;
        _catalogSearch = catalogSearch;
        // The services are singletons; ReleaseJobStream removes these handlers when the workspace
        // closes, so a discarded workspace stops receiving job pushes and Word imports.
        _jobs.Updated += OnJobPushed;
        _word.MarkdownUpdated += OnWordImported;
        Title = "Bid";
        Current = this;
        // Sets IsActive on exactly the tab whose key equals the starting Section and clears it on
        // all the others.
        foreach (var t in SectionTabs)
            t.IsActive = t.Key == Section;
        SyncProcessSteps();
        // The handler ignores which collection changed and what kind of change it was, so every
        // add, remove or reset recomputes all tabs; Checklist and ProposalDocuments are not in
        // this list, so changes to them alone do not trigger a refresh here.
        foreach (var coll in new System.Collections.Specialized.INotifyCollectionChanged[]
        {
            Attachments, OpportunityFiles, WorkingFiles, Requirements, Outline, Submission, Chat
        })
            coll.CollectionChanged += (_, _) => RefreshSectionProgress();
    }

    public ObservableCollection<OverviewFact> OverviewFacts { get; } = new();
    public ObservableCollection<string> OverviewReasons { get; } = new();
    public bool HasOverviewDescription => !string.IsNullOrWhiteSpace(OverviewDescription);
    public bool HasOverviewUrl => !string.IsNullOrWhiteSpace(OverviewUrl);
    public bool HasOverviewAssessment => !string.IsNullOrWhiteSpace(AssessmentMd);
    public bool HasOverviewFacts => OverviewFacts.Count > 0;
    public bool HasOverviewReasons => OverviewReasons.Count > 0;
    public bool HasOverviewNotes => Notes.Count > 0;
    /// <summary>
    /// A fixed array created once per instance, so its entries cannot be added or removed at
    /// runtime.
    /// </summary>
    public IReadOnlyList<string> ReviewChoices { get; } = new[]
    {
        "Interested", "Not interested", "Not applicable", "Bid on", "Missed close", "Didn't fit"
    };

    /// <summary>
    /// The comparisons are ordinal and case-sensitive, so at most one of these three flags is true,
    /// and a null or unknown ReqMenu makes all three false.
    /// </summary>
    public bool ReqLoadOpen => string.Equals(ReqMenu, "load", StringComparison.Ordinal);
    public bool ReqEvaluateOpen => string.Equals(ReqMenu, "evaluate", StringComparison.Ordinal);
    public bool ReqMoreOpen => string.Equals(ReqMenu, "more", StringComparison.Ordinal);

    public bool ShowCursorRemainingPrompt => !string.IsNullOrWhiteSpace(CursorRemainingPrompt);

    public DocumentProcessingReportDto? DocReport => _docReport;

    public ObservableCollection<string> Stages { get; } = new();

    public ObservableCollection<string> SectionKeys { get; } = new()
    {
        "dashboard", "docs", "assess", "fit", "working-docs", "evaluate", "proposal"
    };

    /// <summary>
    /// Accessing Label directly on FirstOrDefault needs a value-type element; when no option
    /// matches, the default element has a null Label and the raw key is shown instead, so an
    /// unmatched "docs" displays as "docs".
    /// </summary>
    public string SectionLabel =>
        SectionOptions.FirstOrDefault(o => o.Key == Section).Label ?? Section;

    /// <summary>
    /// Builds up to three parts joined by " · ". For example, Title "Road works" with a selected
    /// file "draft.md" gives "Road works · " followed by the section label and " · draft.md". A
    /// blank Title falls back to "This bid".
    /// </summary>
    public string AssistantContextLabel
    {
        get
        {
            if (string.IsNullOrWhiteSpace(OpportunityId))
                return "Open a bid to ask Selvizo about the proposal.";
            var bid = string.IsNullOrWhiteSpace(Title) ? "This bid" : Title;
            var file = SelectedProposalDoc?.FileName;
            if (!string.IsNullOrWhiteSpace(file))
                return $"{bid} · {SectionLabel} · {file}";
            return $"{bid} · {SectionLabel}";
        }
    }

    /// <summary>
    /// Built once from SectionOptions in the same order, with one tab per option;
    /// SetSectionProgress later finds tabs by key.
    /// </summary>
    public ObservableCollection<BidSectionTab> SectionTabs { get; } = new(
        SectionOptions.Select(o => new BidSectionTab(o.Key, o.Label, o.Icon)));

    /// <summary>
    /// The second argument is the displayed step number and the fourth is the Section key the step
    /// belongs to. Several steps share "evaluate" or "proposal", so one section hosts more than one
    /// step.
    /// </summary>
    public ObservableCollection<BidProcessStep> ProcessSteps { get; } = new()
    {
        new("overview", "1", "Overview", "dashboard"),
        new("docs", "2", "Documents", "docs"),
        new("extract", "3", "Extract", "evaluate"),
        new("compare", "4", "Compare", "evaluate"),
        new("review", "5", "Review", "evaluate"),
        new("decide", "6", "Decide", "fit"),
        new("draft", "7", "Draft", "proposal"),
        new("gaps", "8", "Gaps", "evaluate"),
        new("polish", "9", "Polish", "proposal"),
        new("read", "10", "Read", "proposal"),
        new("iterate", "11", "Iterate", "proposal"),
    };

    public ObservableCollection<ProposalDocumentRow> ProposalDocuments { get; } = new();
    public bool HasProposalDocs => ProposalDocuments.Count > 0;
    public bool HasSelectedProposalDoc => SelectedProposalDoc != null;
    public bool ProposalDocCanSave => SelectedProposalDoc?.Editable == true;
    /// <summary>
    /// Both this flag and ProposalDocIsPlain require an editable selection, so a read-only or
    /// missing document makes both false; among editable documents exactly one of them is true.
    /// </summary>
    public bool ProposalDocIsMarkdown =>
        SelectedProposalDoc?.Editable == true
        && ProposalPackLayout.IsMarkdownProposalDocument(SelectedProposalDoc.FileName);

    public bool ProposalDocIsPlain =>
        SelectedProposalDoc?.Editable == true && !ProposalDocIsMarkdown;

    public bool CanOpenInWord => ProposalDocIsMarkdown;

    /// <summary>
    /// Returns an empty string both when nothing is selected and when GetDirectoryName yields null,
    /// for example for a root path.
    /// </summary>
    public string ProposalDocDirectory =>
        SelectedProposalDoc is { } r
            ? Path.GetDirectoryName(r.FullPath) ?? ""
            : "";

    /// <summary>Set by the page code-behind to flush the editor before workspace refresh.</summary>
    public Func<Task>? FlushProposalEditor { get; set; }

    /// <summary>
    /// This flag and ShowEvaluateList are exact opposites, so exactly one of the two layouts is
    /// visible.
    /// </summary>
    public bool ShowScrollingSections => Section != "evaluate";
    public bool ShowEvaluateList => Section == "evaluate";
    public bool ShowExtractTools => ProcessFocus == "extract";
    public bool ShowCompareTools => ProcessFocus == "compare";
    public bool ShowReviewTools => ProcessFocus == "review";
    public bool ShowGapTools => ProcessFocus == "gaps";
    public bool ShowDecideTools => ProcessFocus == "decide";
    public bool ShowDraftTools => ProcessFocus == "draft";
    public bool ShowPolishTools => ProcessFocus == "polish";
    public bool ShowReadTools => ProcessFocus == "read";
    public bool ShowIterateTools => ProcessFocus == "iterate";
    /// <summary>
    /// The requirement editors are shared by the compare, review and gaps steps, while each of the
    /// Show*Tools flags above matches a single step.
    /// </summary>
    public bool ShowRequirementEditors => ProcessFocus is "compare" or "review" or "gaps";

    public string RequirementsSummary
    {
        get
        {
            // A null Workspace or a null requirement list counts as empty, so the text falls
            // through to the "no rows" guidance.
            var reqs = Workspace?.Requirements ?? new List<BidRequirementDto>();
            if (reqs.Count == 0)
            {
                if (Extracts.Count > 0)
                    return $"No requirement rows. {Extracts.Count} document(s) already have text — Find reqs (rules) or Find reqs (AI).";
                return "No requirements yet. Read files to text first, then Find reqs (rules) or Find reqs (AI).";
            }

            // For example, 12 rows with 5 technical, 8 shown and 2 translations gives "12 row(s) ·
            // 5 technical · 8 shown · 2 French translation(s) hidden unless you open
            // Translations". The shown count comes from the current filtered view, not from this
            // list.
            var technical = reqs.Count(LooksTechnicalRequirement);
            var translations = reqs.Count(r => r.IsTranslation);
            return $"{reqs.Count} row(s) · {technical} technical · {FilteredRequirements.Count} shown" +
                   (translations > 0 ? $" · {translations} French translation(s) hidden unless you open Translations" : "");
        }
    }

    /// <summary>Tab strip = end-to-end status (not just proposal depth).</summary>
    public void RefreshSectionProgress()
    {
        // The checklist takes priority over submission items for the dashboard badge; with 3 of 4
        // checklist items done the badge is "3/4" and the tab is not complete.
        if (Checklist.Count > 0)
        {
            var done = Checklist.Count(c => c.Done);
            SetSectionProgress("dashboard", $"{done}/{Checklist.Count}", done == Checklist.Count);
        }
        else
        {
            var submitted = Submission.Count(s => s.Done);
            // With no submission items the badge is empty and the tab is not complete, rather than
            // vacuously complete.
            SetSectionProgress("dashboard", Submission.Count > 0 ? $"{submitted}/{Submission.Count}" : "",
                Submission.Count > 0 && submitted == Submission.Count);
        }

        // The "n0" format adds group separators for the current culture, so a length of 12345
        // shows as "12,345" under en-US; a null assessment counts as zero.
        var aiLen = AssessmentMd?.Length ?? 0;
        SetSectionProgress("assess", aiLen > 0 ? $"{aiLen:n0}" : "", aiLen > 0);

        var dec = Decision;
        // The badge shows the raw decision text. Only these five values mark the tab complete, so
        // "skip", "—" or null leave it incomplete.
        SetSectionProgress("fit", dec, dec is "go" or "no-go" or "watch" or "no-bid" or "pursue");

        var docCount = Attachments.Count + OpportunityFiles.Count;
        SetSectionProgress("docs", CountBadge(docCount), docCount > 0);
        SetSectionProgress("working-docs", CountBadge(WorkingFiles.Count), WorkingFiles.Count > 0);

        // Both "met" and "na" count as resolved, so 4 met plus 1 na out of 5 rows gives "5/5" and
        // a complete tab.
        var reqDone = Requirements.Count(r => r.Status is "met" or "na");
        SetSectionProgress("evaluate", Requirements.Count > 0 ? $"{reqDone}/{Requirements.Count}" : "",
            Requirements.Count > 0 && reqDone == Requirements.Count);

        var outlineDone = Outline.Count(o => o.Status == "done");
        var proposalDocs = ProposalDocuments.Count;
        var proposalReady = ProposalDocuments.Any(d => d.Role == "submit");
        // The document count takes precedence over outline progress: 1 document gives "1 doc" and
        // 3 give "3 docs", otherwise outline progress such as "2/5" is shown. The tab is complete
        // if any document has the "submit" role or every outline section is done.
        SetSectionProgress("proposal", proposalDocs > 0 ? $"{proposalDocs} doc{(proposalDocs == 1 ? "" : "s")}"
                : Outline.Count > 0 ? $"{outlineDone}/{Outline.Count}" : "",
            proposalReady || (Outline.Count > 0 && outlineDone == Outline.Count));
    }

    /// <summary>
    /// Unknown keys are ignored without error, and a null badge is stored as an empty string so
    /// bindings never receive null.
    /// </summary>
    private void SetSectionProgress(string key, string? badge, bool complete)
    {
        var tab = SectionTabs.FirstOrDefault(t => t.Key == key);
        if (tab is null)
            return;
        tab.Badge = badge ?? "";
        tab.IsComplete = complete;
    }

    /// <summary>
    /// Each collection is a copy of its static array made at construction; ScoreChoices and
    /// FitQualityChoices are separate copies of the same labels.
    /// </summary>
    public ObservableCollection<string> ScoreKeyOptions { get; } = new(ScoreKeys);
    public ObservableCollection<string> ScoreChoices { get; } = new(FitQualityLabels);
    public ObservableCollection<string> FitQualityChoices { get; } = new(FitQualityLabels);
    public ObservableCollection<string> EffortScoreChoices { get; } = new(EffortLabels);
    public ObservableCollection<string> DecisionChoices { get; } = new() { "—", "go", "pursue", "watch", "skip", "no-bid", "no-go" };
    public ObservableCollection<string> WeightChoices { get; } = new(WeightLabels);
    public ObservableCollection<FitScoreRow> ScoreRows { get; } = new();
    public ObservableCollection<string> RequirementStatuses { get; } = new() { "unmet", "partial", "met", "na" };
    /// <summary>
    /// The leading empty string lets a requirement have no response code selected.
    /// </summary>
    public ObservableCollection<string> RequirementResponseCodes { get; } = new() { "", "Y", "C", "N", "P", "Yes", "No" };
    public ObservableCollection<string> OutlineStatuses { get; } = new() { "todo", "drafting", "done" };
    public ObservableCollection<string> ComplianceStatuses { get; } = new() { "missing", "uploaded", "na" };
    public ObservableCollection<string> QuestionStatuses { get; } = new() { "draft", "submitted", "answered" };
    public ObservableCollection<string> UploadKinds { get; } = new() { "opportunity", "other" };

    public ObservableCollection<BidAttachmentDto> Attachments { get; } = new();
    public ObservableCollection<BidFileDto> OpportunityFiles { get; } = new();
    public ObservableCollection<BidFileDto> WorkingFiles { get; } = new();
    public ObservableCollection<BidRequirementDto> Requirements { get; } = new();
    public ObservableCollection<BidRequirementDto> FilteredRequirements { get; } = new();
    public bool HasFilteredRequirements => FilteredRequirements.Count > 0;
    public ObservableCollection<BidOutlineSectionDto> Outline { get; } = new();
    public ObservableCollection<BidComplianceDto> Compliance { get; } = new();
    public ObservableCollection<BidQuestionDto> Questions { get; } = new();
    public ObservableCollection<BidPricingDto> Pricing { get; } = new();
    public ObservableCollection<BidNoteDto> Notes { get; } = new();
    public ObservableCollection<BidChatMessageDto> Chat { get; } = new();
    public ObservableCollection<BoilerplateDto> Boilerplate { get; } = new();
    public ObservableCollection<DocumentExtractItemDto> Extracts { get; } = new();
    public ObservableCollection<DocRowModel> RfpDocRows { get; } = new();
    public ObservableCollection<BidSubmissionItemDto> Submission { get; } = new();
    public ObservableCollection<BidCompetitorDto> Competitors { get; } = new();
    public ObservableCollection<BidSimilarItemDto> Similar { get; } = new();
    public ObservableCollection<PastProposalHitDto> SimilarLibrary { get; } = new();
    public ObservableCollection<FitSnapshotRow> MatchItems { get; } = new();
    public ObservableCollection<FitSnapshotRow> GapItems { get; } = new();
    public ObservableCollection<string> AiCaveats { get; } = new();
    public ObservableCollection<PursuitChecklistItemDto> Checklist { get; } = new();
    public ObservableCollection<GapThemeDto> GapThemes { get; } = new();
    public ObservableCollection<TableScoreDto> TableScores { get; } = new();
    /// <summary>
    /// A plain Dictionary that raises no change notifications, so the UI does not update on its own
    /// when entries change.
    /// </summary>
    public Dictionary<string, string> ScoreDraft { get; } = new();

    /// <summary>
    /// A null Workspace or a null attachment list gives false rather than throwing.
    /// </summary>
    public bool HasZipAttachment => Workspace?.Attachments?.Any(IsZipAttachment) == true;
    /// <summary>
    /// True only when the opportunity details contain an "ai_fit_json" entry that is not blank; a
    /// missing details map counts as false.
    /// </summary>
    public bool HasAiFitJson => Workspace?.Opportunity.Details is not null
                                && Workspace.Opportunity.Details.TryGetValue("ai_fit_json", out var fj)
                                && !string.IsNullOrWhiteSpace(fj);
    public bool HasAiCaveats => AiCaveats.Count > 0;
    public bool HasFitExplain => !string.IsNullOrWhiteSpace(FitExplainText);
    public bool HasGapThemes => GapThemes.Count > 0;
    public bool HasTableScores => TableScores.Count > 0;
    public bool HasChecklist => Checklist.Count > 0;
}
