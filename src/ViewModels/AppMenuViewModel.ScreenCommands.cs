/*
 * Holds the top menu's command handlers; for each [RelayCommand] method the CommunityToolkit
 * generator makes a bindable command named after it without the Async suffix. Screen items pass a
 * shell route plus a deferred lookup of a view model's static Current instance to RunAfterAsync,
 * or a selector to RunScreen or RunBuyerFilter. Bid items act on whatever ActiveBid returns:
 * section switches go through BidSection, and actions go through RunBid or RunBidText. Those
 * helpers alert when there is no workspace and otherwise run the chosen command only if its
 * CanExecute allows. Font items call _fonts directly.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ProcurementMaui.Helpers;
using ProcurementMaui.Services;

namespace ProcurementMaui.ViewModels;

/// <summary>
/// Backing for the top menu. Item actions route to the ACTIVE screen's commands so the
/// menu drives exactly what's on the page.
/// </summary>
public partial class AppMenuViewModel : ObservableObject
{
    /// <summary>
    /// The lambda is not run here, so InboxViewModel.Current is read only when RunAfterAsync
    /// invokes it; if no inbox view model exists then, the ?. makes the lambda return null instead
    /// of throwing.
    /// </summary>
    [RelayCommand]
    private Task InboxAssessPageAsync() => RunAfterAsync("//inbox", () => InboxViewModel.Current?.AssessPageCommand);
    [RelayCommand]
    private Task InboxReloadAsync() => RunAfterAsync("//inbox", () => InboxViewModel.Current?.ReloadCommand);

    /// <summary>
    /// The "fit all" item on this screen selects GenerateMissingAiCommand, while the 25, 50 and 100
    /// items below select the matching CatalogFit commands.
    /// </summary>
    [RelayCommand]
    private Task InterestedFitAllAsync() => RunAfterAsync("//interested", () => InterestedViewModel.Current?.GenerateMissingAiCommand);
    [RelayCommand]
    private Task InterestedFit25Async() => RunAfterAsync("//interested", () => InterestedViewModel.Current?.CatalogFit25Command);
    [RelayCommand]
    private Task InterestedFit50Async() => RunAfterAsync("//interested", () => InterestedViewModel.Current?.CatalogFit50Command);
    [RelayCommand]
    private Task InterestedFit100Async() => RunAfterAsync("//interested", () => InterestedViewModel.Current?.CatalogFit100Command);
    [RelayCommand]
    private Task InterestedMinePhrasesAsync() => RunAfterAsync("//interested", () => InterestedViewModel.Current?.MineInterestedPhrasesCommand);
    [RelayCommand]
    private Task InterestedReloadAsync() => RunAfterAsync("//interested", () => InterestedViewModel.Current?.ReloadCommand);

    /// <summary>
    /// Each route string and the view model read in its lambda are paired by hand, so a new item
    /// must use the route whose screen owns the command it selects.
    /// </summary>
    [RelayCommand]
    private Task AllFitAllAsync() => RunAfterAsync("//all", () => AllViewModel.Current?.CatalogFitAllCommand);
    [RelayCommand]
    private Task AllFit25Async() => RunAfterAsync("//all", () => AllViewModel.Current?.CatalogFit25Command);
    [RelayCommand]
    private Task AllFit50Async() => RunAfterAsync("//all", () => AllViewModel.Current?.CatalogFit50Command);
    [RelayCommand]
    private Task AllFit100Async() => RunAfterAsync("//all", () => AllViewModel.Current?.CatalogFit100Command);
    [RelayCommand]
    private Task AllReloadAsync() => RunAfterAsync("//all", () => AllViewModel.Current?.ReloadCommand);
    [RelayCommand]
    private Task AllFetchNewAsync() => RunAfterAsync("//all", () => AllViewModel.Current?.FetchNewCommand);
    [RelayCommand]
    private Task AllTriageAsync() => RunAfterAsync("//all", () => AllViewModel.Current?.RunAiTriageCommand);
    [RelayCommand]
    private Task AllDismissLowAsync() => RunAfterAsync("//all", () => AllViewModel.Current?.DismissLowCommand);
    [RelayCommand]
    private Task AllReconcileAsync() => RunAfterAsync("//all", () => AllViewModel.Current?.ReconcileCommand);

    /// <summary>
    /// From here on, screens go through RunScreen, which takes the view model type as a generic
    /// argument and a selector over an instance, in place of a route string and a static Current
    /// lookup.
    /// </summary>
    [RelayCommand]
    private Task DashboardRefreshAsync() => RunScreen<DashboardViewModel>(d => d.RefreshCommand);

    [RelayCommand]
    private Task LibraryRefreshAsync() => RunScreen<LibraryViewModel>(l => l.RefreshCommand);
    [RelayCommand]
    private Task LibrarySaveAsync() => RunScreen<LibraryViewModel>(l => l.SaveCommand);
    [RelayCommand]
    private Task LibraryAddNoteAsync() => RunScreen<LibraryViewModel>(l => l.AddNoteCommand);

    [RelayCommand]
    private Task SourcesRefreshAsync() => RunScreen<SourcesViewModel>(s => s.RefreshCommand);
    [RelayCommand]
    private Task SourcesFetchAllAsync() => RunScreen<SourcesViewModel>(s => s.FetchAllCommand);

    [RelayCommand]
    private Task BuyerAccountsRefreshAsync() => RunScreen<BuyerAccountsViewModel>(s => s.RefreshCommand);
    /// <summary>
    /// The three filter items use RunBuyerFilter instead of RunScreen and differ only in the
    /// command they select: ShowNeedsOnly, ShowReadyOnly or ShowEverything.
    /// </summary>
    [RelayCommand]
    private Task BuyerAccountsNeedsAsync() => RunBuyerFilter(s => s.ShowNeedsOnlyCommand);
    [RelayCommand]
    private Task BuyerAccountsReadyAsync() => RunBuyerFilter(s => s.ShowReadyOnlyCommand);
    [RelayCommand]
    private Task BuyerAccountsAllAsync() => RunBuyerFilter(s => s.ShowEverythingCommand);

    [RelayCommand]
    private Task LogRefreshAsync() => RunScreen<LogViewModel>(l => l.RefreshCommand);
    [RelayCommand]
    private Task LogStartAutoAsync() => RunScreen<LogViewModel>(l => l.StartAutoCommand);
    [RelayCommand]
    private Task LogStopAutoAsync() => RunScreen<LogViewModel>(l => l.StopAutoCommand);

    [RelayCommand]
    private Task ZallavoRefreshAsync() => RunScreen<ZallavoFeaturesViewModel>(s => s.RefreshCommand);
    [RelayCommand]
    private Task ZallavoAskAsync() => RunScreen<ZallavoFeaturesViewModel>(s => s.AskCommand);
    [RelayCommand]
    private Task ZallavoSaveFactsAsync() => RunScreen<ZallavoFeaturesViewModel>(s => s.SaveFactsCommand);

    /// <summary>
    /// There is no separate reload command for settings; the item runs the screen's
    /// AppearingCommand again.
    /// </summary>
    [RelayCommand]
    private Task SettingsReloadAsync() => RunScreen<SettingsViewModel>(s => s.AppearingCommand);

    [RelayCommand]
    private Task AddonsReloadAsync() => RunScreen<AddonsViewModel>(a => a.ReloadCommand);
    [RelayCommand]
    private Task AddonsImproveAsync() => RunScreen<AddonsViewModel>(a => a.ImproveCommand);
    [RelayCommand]
    private Task AddonsSaveAsync() => RunScreen<AddonsViewModel>(a => a.SaveCommand);
    [RelayCommand]
    private Task AddonsAdviseLoginAsync() => RunScreen<AddonsViewModel>(a => a.AdviseLoginCommand);

    // ----- View -----
    [RelayCommand] private void FontSmall() => _fonts.SetSize(FontScaleSize.Small);
    /// <summary>
    /// Like FontSmall above, each size item passes one fixed FontScaleSize to _fonts.SetSize and
    /// returns synchronously, so its generated command is a plain relay command rather than an
    /// async one.
    /// </summary>
    [RelayCommand] private void FontMedium() => _fonts.SetSize(FontScaleSize.Medium);
    [RelayCommand] private void FontLarge() => _fonts.SetSize(FontScaleSize.Large);
    [RelayCommand] private void FontXLarge() => _fonts.SetSize(FontScaleSize.XLarge);

    // ----- Bid (acts on the active workspace) -----
    [RelayCommand] private void BidOverview() => BidSection("overview");
    /// <summary>
    /// Each key goes unchanged to SelectSectionCommand; BidDocuments, for example, sends "docs",
    /// not "documents", and a key the command rejects in CanExecute does nothing.
    /// </summary>
    [RelayCommand] private void BidDocuments() => BidSection("docs");
    [RelayCommand] private void BidExtract() => BidSection("extract");
    [RelayCommand] private void BidCompare() => BidSection("compare");
    [RelayCommand] private void BidReview() => BidSection("review");
    [RelayCommand] private void BidDecide() => BidSection("decide");
    [RelayCommand] private void BidDraft() => BidSection("draft");
    [RelayCommand] private void BidGaps() => BidSection("gaps");
    [RelayCommand] private void BidPolish() => BidSection("polish");
    [RelayCommand] private void BidRead() => BidSection("read");
    [RelayCommand] private void BidIterate() => BidSection("iterate");
    /// <summary>
    /// Parameterless workspace actions go through RunBid, whose selector picks an
    /// IAsyncRelayCommand property from the workspace ActiveBid returns at click time.
    /// </summary>
    [RelayCommand] private Task CollectBidDocsAsync() => RunBid(b => b.CollectDocsCommand);
    [RelayCommand] private Task SyncBidDocsAsync() => RunBid(b => b.SyncLocalOpportunityDocsCommand);
    [RelayCommand] private Task UploadBidFileAsync() => RunBid(b => b.PickUploadOpportunityCommand);
    [RelayCommand] private Task ExtractBidRequirementsAsync() => RunBid(b => b.ExtractRequirementsAiCommand);
    [RelayCommand] private Task ScanBidRequirementsAsync() => RunBid(b => b.ScanRequirementsCommand);
    [RelayCommand] private Task MatchBidRequirementsAsync() => RunBid(b => b.MatchRequirementsCommand);
    [RelayCommand] private Task AddBidRequirementAsync() => RunBid(b => b.AddRequirementCommand);
    [RelayCommand] private Task ReassessBidAsync() => RunBid(b => b.ReassessOpportunityCommand);
    [RelayCommand] private Task RefreshBidAiFitAsync() => RunBid(b => b.RefreshAiFitCommand);
    [RelayCommand] private Task GenerateBidAssessmentAsync() => RunBid(b => b.GenerateAssessmentCommand);
    [RelayCommand] private Task SaveBidScorecardAsync() => RunBid(b => b.SaveScorecardCommand);
    /// <summary>
    /// Both voice items target RecordVoiceCommand and differ only in the text argument: Keep sends
    /// "like", Reject sends "dislike".
    /// </summary>
    [RelayCommand] private Task KeepBidVoiceAsync() => RunBidText(b => b.RecordVoiceCommand, "like");
    [RelayCommand] private Task RejectBidVoiceAsync() => RunBidText(b => b.RecordVoiceCommand, "dislike");
    /// <summary>
    /// Same pattern for StampProposalFlagCommand, with "read" or "happy" as the argument.
    /// </summary>
    [RelayCommand] private Task MarkBidReadAsync() => RunBidText(b => b.StampProposalFlagCommand, "read");
    [RelayCommand] private Task MarkBidHappyAsync() => RunBidText(b => b.StampProposalFlagCommand, "happy");
    [RelayCommand] private Task ExtractBidZipsAsync() => RunBid(b => b.ExtractZipsCommand);
    [RelayCommand] private Task ProcessBidDocsAsync() => RunBid(b => b.ProcessDocsCommand);
    [RelayCommand] private Task ClearBidDerivedAsync() => RunBid(b => b.ClearDerivedKeepDownloadsCommand);
    [RelayCommand] private Task WalkBidAsync() => RunBid(b => b.StartWalkCommand);
    [RelayCommand] private Task WalkBidGapsAsync() => RunBid(b => b.StartGapWalkCommand);
    [RelayCommand] private Task GenerateBidDraftAsync() => RunBid(b => b.GenerateProposalDraftCommand);
    [RelayCommand] private Task PolishBidDraftAsync() => RunBid(b => b.PolishProposalDraftCommand);
    [RelayCommand] private Task ExportBidPackAsync() => RunBid(b => b.ExportPackCommand);
    [RelayCommand] private Task DownloadBidZipAsync() => RunBid(b => b.DownloadZipCommand);
    [RelayCommand] private Task OpenBidFolderAsync() => RunBid(b => b.OpenLocalFolderCommand);
    [RelayCommand] private Task OpenBidListingAsync() => RunBid(b => b.OpenOverviewUrlCommand);
    [RelayCommand] private Task OpenBidBuyerSiteAsync() => RunBid(b => b.OpenBuyerPortalCommand);
    [RelayCommand] private Task EnrichBidAzureAsync() => RunBid(b => b.EnrichAzureCommand);
    [RelayCommand] private Task RefreshBidCostAsync() => RunBid(b => b.RefreshCostCommand);
    [RelayCommand] private Task ImportBidRequirementsAsync() => RunBid(b => b.ImportRequirementsJsonCommand);
    [RelayCommand] private Task AcceptBidMatchesAsync() => RunBid(b => b.AcceptHighQualityMatchesCommand);
    [RelayCommand] private Task ExportBidMatrixAsync() => RunBid(b => b.ExportMatrixCsvCommand);
    [RelayCommand] private Task NoBidArchiveAsync() => RunBid(b => b.NoBidArchiveCommand);

    /// <summary>
    /// Switches the active workspace to a named section; it is void because SelectSectionCommand is
    /// used through its synchronous Execute.
    /// </summary>
    private void BidSection(string key)
    {
        var bid = ActiveBid();
        // With no active workspace the user is told to pick an opportunity first; RunBid and
        // RunBidText show the same message.
        if (bid is null)
        {
            PageActions.AlertAsync("Bid", "Select an opportunity on the left first.");
            return;
        }
        // The key is checked with CanExecute first, so a section the command refuses is skipped
        // silently, with no alert.
        if (bid.SelectSectionCommand.CanExecute(key))
        {
            bid.SelectSectionCommand.Execute(key);
        }
    }

    /// <summary>
    /// Runs a workspace command that takes a string. For example, MarkBidHappyAsync passes
    /// StampProposalFlagCommand and "happy", so CanExecute("happy") is checked and then
    /// ExecuteAsync("happy") is awaited; the returned Task completes only after the command does.
    /// </summary>
    private async Task RunBidText(System.Func<BidWorkspaceViewModel, IAsyncRelayCommand<string>> command, string arg)
    {
        var bid = ActiveBid();
        if (bid is null)
        {
            await PageActions.AlertAsync("Bid", "Select an opportunity on the left first.");
            return;
        }
        // The selector is applied to the workspace captured above, so the command comes from that
        // instance even if the active workspace changes while the alert or command is awaited.
        var cmd = command(bid);
        // A false CanExecute ends the call without any message, unlike the missing-workspace case.
        if (cmd.CanExecute(arg))
        {
            await cmd.ExecuteAsync(arg);
        }
    }

    /// <summary>
    /// Same flow as RunBidText, for commands that take no parameter.
    /// </summary>
    private async Task RunBid(System.Func<BidWorkspaceViewModel, IAsyncRelayCommand> command)
    {
        var bid = ActiveBid();
        if (bid is null)
        {
            await PageActions.AlertAsync("Bid", "Select an opportunity on the left first.");
            return;
        }
        var cmd = command(bid);
        // null goes to both CanExecute and ExecuteAsync because these commands take no argument;
        // the non-generic IAsyncRelayCommand accepts an object? parameter.
        if (cmd.CanExecute(null))
        {
            await cmd.ExecuteAsync(null);
        }
    }
}
