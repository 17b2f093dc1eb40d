/*
 * Registers the app's push-navigation routes when the shell is built, and after every completed
 * navigation rebinds the shared secretary overlay to the page now current. Each route string maps
 * to the page type Shell creates when GoToAsync is given that string. This lets the pages listed
 * here be reached by name from anywhere, not only through the shell's declared items.
 */
using ProcurementMaui.Services;
using ProcurementMaui.Views;

namespace ProcurementMaui;

public partial class AppShell : Shell
{
    /// <summary>
    /// Routes are registered in the constructor so they exist before the first GoToAsync that names
    /// one of them.
    /// </summary>
    public AppShell()
    {
        // Builds the shell items declared in XAML before the extra routes are added.
        InitializeComponent();
        // Each route name comes from nameof, so renaming a page class also changes its route
        // string, and every caller that passes the name as a literal must change with it.
        Routing.RegisterRoute(nameof(ServicesPage), typeof(ServicesPage));
        Routing.RegisterRoute(nameof(ProposalsPage), typeof(ProposalsPage));
        Routing.RegisterRoute(nameof(ChecklistPage), typeof(ChecklistPage));
        Routing.RegisterRoute(nameof(BuildOrderWizardPage), typeof(BuildOrderWizardPage));
        Routing.RegisterRoute(nameof(ComplianceCheckPage), typeof(ComplianceCheckPage));
        Routing.RegisterRoute(nameof(ExcelViewerPage), typeof(ExcelViewerPage));
        Routing.RegisterRoute(nameof(ExecutiveSummaryPage), typeof(ExecutiveSummaryPage));
        Routing.RegisterRoute(nameof(ExportPage), typeof(ExportPage));
        Routing.RegisterRoute(nameof(SessionDebriefPage), typeof(SessionDebriefPage));
        Routing.RegisterRoute(nameof(NotebookPage), typeof(NotebookPage));
        Routing.RegisterRoute(nameof(PastProposalsPage), typeof(PastProposalsPage));
        Routing.RegisterRoute(nameof(CreateProposalPage), typeof(CreateProposalPage));
        Routing.RegisterRoute(nameof(AssumptionsPage), typeof(AssumptionsPage));
        Routing.RegisterRoute(nameof(PastWorkPage), typeof(PastWorkPage));
        Routing.RegisterRoute(nameof(LessonsLearnedPage), typeof(LessonsLearnedPage));
        Routing.RegisterRoute(nameof(ClaudeReviewPage), typeof(ClaudeReviewPage));
        Routing.RegisterRoute(nameof(SubcontractorsPage), typeof(SubcontractorsPage));
        Routing.RegisterRoute(nameof(OpportunityWorkspacePage), typeof(OpportunityWorkspacePage));
        Routing.RegisterRoute(nameof(DealBoardPage), typeof(DealBoardPage));
        Routing.RegisterRoute(nameof(SuggestionsHubPage), typeof(SuggestionsHubPage));
        // The route named after SubmittedProposalPage creates its nested IdleView type, not
        // SubmittedProposalPage itself.
        Routing.RegisterRoute(nameof(SubmittedProposalPage), typeof(SubmittedProposalPage.IdleView));
        // A separate literal route, "submittedProposal", maps to the nested QuayView type, so
        // which view opens depends on which of the two strings a caller navigates to.
        Routing.RegisterRoute("submittedProposal", typeof(SubmittedProposalPage.QuayView));
        Routing.RegisterRoute(nameof(ResearchAgentPage), typeof(ResearchAgentPage));
        Routing.RegisterRoute(nameof(LibraryPage), typeof(LibraryPage));
        Routing.RegisterRoute(nameof(BidSolicitationReleasePage), typeof(BidSolicitationReleasePage));
        Routing.RegisterRoute(nameof(BidEvaluationTablePage), typeof(BidEvaluationTablePage));
        Routing.RegisterRoute(nameof(VoiceCapturePage), typeof(VoiceCapturePage));
        Routing.RegisterRoute(nameof(ComingUpPage), typeof(ComingUpPage));
        Routing.RegisterRoute(nameof(SchedulePage), typeof(SchedulePage));
        Routing.RegisterRoute(nameof(ShoreLeavePage), typeof(ShoreLeavePage));
        Routing.RegisterRoute(nameof(OfflineLaunchPage), typeof(OfflineLaunchPage));
        Routing.RegisterRoute(nameof(AccountSettingsPage), typeof(AccountSettingsPage));
        Routing.RegisterRoute(nameof(ProfileSetupWizardPage), typeof(ProfileSetupWizardPage));
        Routing.RegisterRoute(nameof(AccessibilityPage), typeof(AccessibilityPage));
        Routing.RegisterRoute(nameof(ScanQrPage), typeof(ScanQrPage));
        Routing.RegisterRoute(nameof(CaptainsQuartersPage), typeof(CaptainsQuartersPage));
        Routing.RegisterRoute(nameof(OpsCrewPage), typeof(OpsCrewPage));
        Routing.RegisterRoute(nameof(CrewScoutPage), typeof(CrewScoutPage));
        Routing.RegisterRoute(nameof(SeaTalksPage), typeof(SeaTalksPage));
        Routing.RegisterRoute(nameof(SafeHavenPage), typeof(SafeHavenPage));
        Routing.RegisterRoute(nameof(CfoDivisionPage), typeof(CfoDivisionPage));
        Routing.RegisterRoute(nameof(BullProfilePage), typeof(BullProfilePage));
        Routing.RegisterRoute(nameof(LayupPage), typeof(LayupPage));
        Routing.RegisterRoute(nameof(TaskBuilderPage), typeof(TaskBuilderPage));
        Routing.RegisterRoute(nameof(DeviceTestingPage), typeof(DeviceTestingPage));
        Routing.RegisterRoute(nameof(TriageBoardPage), typeof(TriageBoardPage));
    }

    /// <summary>
    /// Runs after each navigation completes, including back navigation and tab switches, once
    /// Shell.CurrentPage points at the new page.
    /// </summary>
    protected override void OnNavigated(ShellNavigatedEventArgs args)
    {
        base.OnNavigated(args);
        // Called after base.OnNavigated so the overlay attaches to the page just shown rather than
        // the one being left.
        SecretaryOverlay.Instance.BindToCurrentPage();
    }

}
