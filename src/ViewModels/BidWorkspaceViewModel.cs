/*
 * Declares the state behind a bid-workspace screen: the services the view model is built with, the
 * identifiers of what is loaded, and many bindable fields that the CommunityToolkit MVVM source
 * generator turns into public properties raising change notifications. Instance fields belong to a
 * single workspace view model. The static fields near the end are shared by every instance in the
 * process. Everything here is field declarations of a partial class, so behaviour lives in the
 * other parts of the class.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Storage;
using ProcurementMaui.Models;
using ProcurementMaui.Services;

namespace ProcurementMaui.ViewModels;

public partial class BidWorkspaceViewModel : BaseViewModel
{
    /// <summary>
    /// The service fields here and below are readonly, so they can only be assigned in a
    /// constructor or initializer and keep the same instances for the view model's lifetime.
    /// </summary>
    private readonly ApiClient _api;
    private readonly ProposalFolderService _proposals;
    private readonly ProposalWordBridge _word;
    private readonly CatalogSearchWindowService _catalogSearch;
    /// <summary>
    /// Has no initializer, so it is null until assigned.
    /// </summary>
    private string? _loadedId;
    private ProposalFolderInfo? _proposalFolder;
    private readonly OpportunityExplorerViewModel _explorer;
    private readonly BidJobStreamService _jobs;
    private string? _savedReviewLabel;
    private bool _jobWasInProgress;

    /// <summary>
    /// Each [ObservableProperty] field yields a generated property with the field's name minus the
    /// underscore, first letter upper-cased (OpportunityId here). Only assignments through that
    /// property raise PropertyChanged and call the generated partial On…Changing/On…Changed hooks.
    /// Writing the field directly updates no bound control.
    /// </summary>
    [ObservableProperty] private string? _opportunityId;
    [ObservableProperty] private BidWorkspaceDto? _workspace;
    /// <summary>
    /// Starts at "guide", so a fresh view model opens on that section before anything else sets it.
    /// </summary>
    [ObservableProperty] private string _section = "guide";
    [ObservableProperty] private string? _processFocus;
    [ObservableProperty] private bool _showSectionStrip;
    [ObservableProperty] private string? _jobBanner;
    [ObservableProperty] private bool _jobInProgress;
    [ObservableProperty] private bool _jobSafeToClose;
    [ObservableProperty] private string? _currentStepTitle;
    [ObservableProperty] private bool _canGoPrevious;
    [ObservableProperty] private bool _canGoNext;
    [ObservableProperty] private string? _deadlineText;
    [ObservableProperty] private string? _headerHeuristicText;
    [ObservableProperty] private string? _headerAiText;
    [ObservableProperty] private string? _overviewTitle;
    [ObservableProperty] private string? _overviewDescription;
    [ObservableProperty] private string? _overviewNoticeLine;
    [ObservableProperty] private string? _overviewUrl;
    [ObservableProperty] private string? _overviewDecisionLine;
    [ObservableProperty] private string? _overviewDocsLine;
    [ObservableProperty] private string? _deadlineUrgency;
    [ObservableProperty] private string? _stage;
    [ObservableProperty] private string? _reviewLabel;
    [ObservableProperty] private string? _orgLine;
    [ObservableProperty] private string? _closingDateLine;
    [ObservableProperty] private bool _azureAiConfigured;
    [ObservableProperty] private bool _showBoilerplate;
    // Uploads default to the first of UploadKinds, so an upload before any pick is filed as a notice document.
    [ObservableProperty] private string? _uploadKind = "opportunity";
    [ObservableProperty] private string? _newNote;
    [ObservableProperty] private string? _chatInput;
    [ObservableProperty] private bool _chatBusy;
    [ObservableProperty] private string? _decision;
    [ObservableProperty] private string? _rationale;
    [ObservableProperty] private string? _bpTitle;
    [ObservableProperty] private string? _bpCategory;
    [ObservableProperty] private string? _bpBody;
    [ObservableProperty] private string? _fitSnapshotMeta;
    [ObservableProperty] private string? _inventoryWatermark;
    [ObservableProperty] private string? _aiHonestTake;
    [ObservableProperty] private string? _fitExplainText;
    [ObservableProperty] private string? _copilotPromptHint;
    [ObservableProperty] private string? _copilotPromptText;
    [ObservableProperty] private bool _showCopilotPrompt;
    [ObservableProperty] private string? _reqMenu;
    [ObservableProperty] private string? _cursorRemainingPrompt;
    [ObservableProperty] private bool _showCursorApply;
    [ObservableProperty] private string? _cursorApplyText;
    [ObservableProperty] private string? _reqFilter;
    /// <summary>
    /// Walk state starts off, with WalkIndex at 0 as the default for int.
    /// </summary>
    [ObservableProperty] private bool _walkMode;
    [ObservableProperty] private int _walkIndex;
    [ObservableProperty] private string? _walkInput;
    [ObservableProperty] private string? _walkStatus;
    [ObservableProperty] private bool _showWalkWhy;
    [ObservableProperty] private string? _thisProposalSteering;
    [ObservableProperty] private string? _upcomingSteering;
    [ObservableProperty] private string? _steeringStatus;
    [ObservableProperty] private string? _upcomingFactsHint;
    [ObservableProperty] private string? _proposalDraftStatus;
    /// <summary>
    /// A plain readonly field, not observable, so changes to it notify nothing. The reference is
    /// fixed but the contents can change. Its indexer overwrites an existing key, while Add throws
    /// on a duplicate key.
    /// </summary>
    private readonly Dictionary<long, string?> _savedFinalCodes = new();

    [ObservableProperty] private string? _docReportSummary;
    [ObservableProperty] private bool _docNeedsFurther;
    [ObservableProperty] private bool _docSuggestAzure;
    [ObservableProperty] private string? _docViewerTitle;
    [ObservableProperty] private string? _docViewerText;
    [ObservableProperty] private bool _showDocViewer;
    [ObservableProperty] private string? _pricingTotal;
    [ObservableProperty] private string? _localProposalPath;
    [ObservableProperty] private string? _localProposalLabel;
    [ObservableProperty] private string? _localWorkingPath;
    [ObservableProperty] private string? _localWorkingLabel;
    [ObservableProperty] private ProposalDocumentRow? _selectedProposalDoc;
    [ObservableProperty] private string? _proposalDocText;
    /// <summary>
    /// Defaults to false, so a newly loaded proposal document counts as unchanged until the flag is
    /// set.
    /// </summary>
    [ObservableProperty] private bool _proposalDocDirty;
    [ObservableProperty] private string? _proposalDocsSummary;
    [ObservableProperty] private string? _costSummary;
    [ObservableProperty] private string? _costBreakdown;
    [ObservableProperty] private string? _costBasis;
    [ObservableProperty] private string? _costError;
    [ObservableProperty] private bool _costChecked;
    [ObservableProperty] private string? _assessmentMd;
    [ObservableProperty] private string? _weightClass;
    [ObservableProperty] private string? _weightClassReason;
    [ObservableProperty] private string? _suggestedDecision;
    [ObservableProperty] private string? _nextActionLabel;
    [ObservableProperty] private string? _roughOverallLabel;
    /// <summary>
    /// Holds a whole DTO. Replacing it through the property raises a notification, but changing
    /// members inside the same object does not.
    /// </summary>
    [ObservableProperty] private PursuitJudgmentDto? _judgment;
    /// <summary>
    /// A plain field, unlike the observable summary flags above it, so assigning it raises no
    /// notification.
    /// </summary>
    private DocumentProcessingReportDto? _docReport;
    /// <summary>
    /// These static caches are shared by every BidWorkspaceViewModel instance and outlive any
    /// single one. Data cached while one workspace is open is what the next one sees.
    /// </summary>
    private static string? _cachedOperatorFacts;
    private static ZallavoTrustOpsDto? _cachedTrust;
    /// <summary>
    /// Until assigned it holds default(DateTimeOffset), which equals DateTimeOffset.MinValue.
    /// </summary>
    private static DateTimeOffset _proponentCacheAt;
    /// <summary>
    /// A plain string field. It raises no notification and starts as null.
    /// </summary>
    private string? _loadedProposalDocText;
}
