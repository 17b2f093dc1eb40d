using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Diagnostics;
using System.Text.Json;
using ProcurementMaui.Helpers;
using ProcurementMaui.Models;
using ProcurementMaui.Services;

namespace ProcurementMaui.ViewModels;

public partial class BidWorkspaceViewModel : BaseViewModel
{
    // ---------------- Shell / header ----------------

    [ObservableProperty] private string _opportunityId = string.Empty;

    /// <summary>
    /// Nullable and unset at construction, so bindings must tolerate a null workspace until one is
    /// assigned.
    /// </summary>
    [ObservableProperty] private BidWorkspaceDto? _workspace;

    /// <summary>
    /// Starts on the "process" section, so the first screen shown is the pipeline panel rather than
    /// the overview.
    /// </summary>
    [ObservableProperty] private string _section = "process";
    /// <summary>
    /// Defaults to "job", the background job view, within the process section.
    /// </summary>
    [ObservableProperty] private string _processFocus = "job";

    [ObservableProperty] private bool _showSectionStrip = true;

    [ObservableProperty] private string _jobBanner = string.Empty;
    /// <summary>
    /// Kept separate from the banner text, so the banner can still show a message while no job is
    /// running.
    /// </summary>
    [ObservableProperty] private bool _jobInProgress;
    [ObservableProperty] private bool _jobSafeToClose;

    [ObservableProperty] private string _currentStepTitle = string.Empty;
    /// <summary>
    /// Set together with CanGoNext and CurrentStepTitle so the step navigation buttons match the
    /// title shown.
    /// </summary>
    [ObservableProperty] private bool _canGoPrevious;
    [ObservableProperty] private bool _canGoNext;

    /// <summary>Alert next to deadlines.</summary>
    [ObservableProperty] private string _deadlineText = string.Empty;

    [ObservableProperty] private string _headerHeuristicText = string.Empty;
    [ObservableProperty] private string _headerAiText = string.Empty;

    // ---------------- Overview RFP card ----------------

    [ObservableProperty] private string _overviewTitle = "Invitation for Bids";

    /// <summary>One-line auto summary.</summary>
    [ObservableProperty] private string _overviewDescription = string.Empty;

    /// <summary>Full notice text.</summary>
    [ObservableProperty] private string _overviewNoticeLine = string.Empty;

    /// <summary>Hyperlink under the title. Empty when missing.</summary>
    [ObservableProperty] private string _overviewUrl = string.Empty;

    /// <summary>Current go/no-go/pending plus the engine's one-liner.</summary>
    [ObservableProperty] private string _overviewDecisionLine = string.Empty;

    /// <summary>
    /// "Documents: N commercial · M technical" — surfaced under the notice
    /// so the user can see at a glance what the AI has to work with.
    /// </summary>
    [ObservableProperty] private string _overviewDocsLine = string.Empty;

    /// <summary>
    /// Held as a string key, starting at "none", rather than an enum.
    /// </summary>
    [ObservableProperty] private string _deadlineUrgency = "none";

    // ---------------- Process / pipeline panel ----------------

    [ObservableProperty] private string _stage = string.Empty;
    [ObservableProperty] private string _reviewLabel = string.Empty;
    [ObservableProperty] private string _orgLine = string.Empty;
    [ObservableProperty] private string _closingDateLine = string.Empty;

    // ---------------- AI document section ----------------

    [ObservableProperty] private bool _azureAiConfigured;
    /// <summary>Toggled by the "Show preparation checklist" button. Hides the big boilerplate block by default to reduce clutter.</summary>
    [ObservableProperty] private bool _showBoilerplate;
    /// <summary>Document kind the user picked when uploading a new version.</summary>
    [ObservableProperty] private string _uploadKind = "commercial";

    // ---------------- Comments tab ----------------

    [ObservableProperty] private string _newNote = string.Empty;

    // ---------------- Chat tab ----------------

    [ObservableProperty] private string _chatInput = string.Empty;
    /// <summary>
    /// Lets chat send actions be blocked while a reply is outstanding, independently of other busy
    /// state.
    /// </summary>
    [ObservableProperty] private bool _chatBusy;

    // ---------------- Go/No-Go decision ----------------

    [ObservableProperty] private string _decision = "pending";

    /// <summary>
    /// Starts empty while Decision starts at "pending", so a pending decision carries no rationale
    /// by default.
    /// </summary>
    [ObservableProperty] private string _rationale = string.Empty;

    // ---------------- Best practices helper ----------------

    [ObservableProperty] private string _bpTitle = string.Empty;
    /// <summary>
    /// Paired with BpTitle; both start empty, so the best-practice draft begins blank.
    /// </summary>
    [ObservableProperty] private string _bpCategory = string.Empty;
}
