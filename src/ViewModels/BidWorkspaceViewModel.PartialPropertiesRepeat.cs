/*
 * Declares the workspace view model's bindable state as partial properties, covering text, flags,
 * an index and a nullable menu value. CommunityToolkit.Mvvm's source generator supplies each
 * property's body, backing storage and the PropertyChanging and PropertyChanged notifications that
 * bound views listen to. The generator also emits partial OnXChanging and OnXChanged hooks that
 * other parts of this class may implement to react to assignments.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace ProcurementMaui.ViewModels;

public partial class BidWorkspaceViewModel : BaseViewModel
{
    /// <summary>
    /// The generated setter compares the new value with the stored one using the default equality
    /// comparer, and raises notifications only when they differ. Assigning an identical string
    /// again therefore does not refresh any binding.
    /// </summary>
    [ObservableProperty]
    public partial string BpBody { get; set; }

    [ObservableProperty]
    public partial string FitSnapshotMeta { get; set; }

    [ObservableProperty]
    public partial string InventoryWatermark { get; set; }

    [ObservableProperty]
    public partial string AiHonestTake { get; set; }

    [ObservableProperty]
    public partial string FitExplainText { get; set; }

    [ObservableProperty]
    public partial string CopilotPromptHint { get; set; }

    [ObservableProperty]
    public partial string CopilotPromptText { get; set; }

    [ObservableProperty]
    public partial bool ShowCopilotPrompt { get; set; }

    /// <summary>
    /// This is the only property here declared nullable, so null is an expected value for bindings
    /// and for the generated change hooks.
    /// </summary>
    [ObservableProperty]
    public partial string? ReqMenu { get; set; }

    [ObservableProperty]
    public partial string CursorRemainingPrompt { get; set; }

    [ObservableProperty]
    public partial bool ShowCursorApply { get; set; }

    [ObservableProperty]
    public partial string CursorApplyText { get; set; }

    [ObservableProperty]
    public partial string ReqFilter { get; set; }

    [ObservableProperty]
    public partial bool WalkMode { get; set; }

    /// <summary>
    /// This is the only numeric property in this part, and it follows the same equality rule, so
    /// setting the current index again raises no change notification.
    /// </summary>
    [ObservableProperty]
    public partial int WalkIndex { get; set; }

    [ObservableProperty]
    public partial string WalkInput { get; set; }

    [ObservableProperty]
    public partial string WalkStatus { get; set; }

    [ObservableProperty]
    public partial bool ShowWalkWhy { get; set; }

    [ObservableProperty]
    public partial string ThisProposalSteering { get; set; }

    [ObservableProperty]
    public partial string UpcomingSteering { get; set; }

    [ObservableProperty]
    public partial string SteeringStatus { get; set; }

    [ObservableProperty]
    public partial string UpcomingFactsHint { get; set; }

    [ObservableProperty]
    public partial string ProposalDraftStatus { get; set; }

    [ObservableProperty]
    public partial string DocReportSummary { get; set; }

    [ObservableProperty]
    public partial bool DocNeedsFurther { get; set; }

    [ObservableProperty]
    public partial bool DocSuggestAzure { get; set; }

    [ObservableProperty]
    public partial string DocViewerTitle { get; set; }

    [ObservableProperty]
    public partial string DocViewerText { get; set; }

    [ObservableProperty]
    public partial bool ShowDocViewer { get; set; }

    [ObservableProperty]
    public partial string PricingTotal { get; set; }

    [ObservableProperty]
    public partial string LocalProposalPath { get; set; }

    [ObservableProperty]
    public partial string LocalProposalLabel { get; set; }

    [ObservableProperty]
    public partial string LocalWorkingPath { get; set; }

    [ObservableProperty]
    public partial string LocalWorkingLabel { get; set; }
}
