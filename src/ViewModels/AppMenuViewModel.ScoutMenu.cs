/*
 * Turns app menu selections into calls on Services.ScoutUi and Services.ScoutAutomation, with one
 * private method per menu action. The [RelayCommand] attribute makes the CommunityToolkit source
 * generator emit a bindable command property for each method, named after it with any Async suffix
 * dropped and Command appended, so InboxFit25Async becomes InboxFit25Command. Task-returning
 * methods get async commands, which by default refuse a second execution while the first is still
 * running, so a menu item stays disabled until its call finishes. Every async method catches all
 * exceptions and writes a [Menu]-tagged line to the debug output; only LibrarySaveAsync also shows
 * an alert, and the void utility methods catch nothing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls;
using System.Windows.Input;
using ProcurementMaui.Services;

namespace ProcurementMaui.ViewModels;

/// <summary>
/// View model responsible for handling the app menu bar commands.
/// Each property exposes an ICommand suitable for binding to MenuBarItem elements.
/// </summary>
public partial class AppMenuViewModel : ObservableObject
{
    // Inbox scouting
    [RelayCommand] private async Task InboxTriage100Async() { try { await Services.ScoutUi.RunInboxTriage100Async(); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] TRIAGE 100 failed: {ex.Message}"); } }
    /// <summary>
    /// Same shape as the triage command above: the awaited call sits inside try, so a failure is
    /// logged under its own label instead of escaping the command. Debug.WriteLine is compiled only
    /// when DEBUG is defined, so in other builds these failures leave no trace.
    /// </summary>
    [RelayCommand] private async Task InboxDownloadDocsAsync() { try { await Services.ScoutUi.RunInboxDownloadDocsAsync(); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] DOWNLOAD DOCS failed: {ex.Message}"); } }
    /// <summary>
    /// Bound as DismissClosedCommand, but its log label reads SWEEP CLOSED, so search the debug
    /// output for that text when tracing it.
    /// </summary>
    [RelayCommand] private async Task DismissClosedAsync() { try { await Services.ScoutUi.RunClosedDismissAsync(); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] SWEEP CLOSED failed: {ex.Message}"); } }
    /// <summary>
    /// The FitAll variant passes null to RunInboxFitAsync, while the numbered variants pass the
    /// number in their names; the same null-or-number pattern repeats for the Interested and All
    /// groups below.
    /// </summary>
    [RelayCommand] private async Task InboxFitAllAsync() { try { await Services.ScoutUi.RunInboxFitAsync(null); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] INBOX FIT failed: {ex.Message}"); } }
    /// <summary>
    /// The values 25, 50 and 100 are passed through unchanged. Because the generated commands take
    /// no parameter, adding another size means adding another method.
    /// </summary>
    [RelayCommand] private async Task InboxFit25Async() { try { await Services.ScoutUi.RunInboxFitAsync(25); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] INBOX FIT25 failed: {ex.Message}"); } }
    [RelayCommand] private async Task InboxFit50Async() { try { await Services.ScoutUi.RunInboxFitAsync(50); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] INBOX FIT50 failed: {ex.Message}"); } }
    [RelayCommand] private async Task InboxFit100Async() { try { await Services.ScoutUi.RunInboxFitAsync(100); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] INBOX FIT100 failed: {ex.Message}"); } }
    [RelayCommand] private async Task InboxAssessPageAsync() { try { await Services.ScoutUi.RunInboxAssessPageAsync(); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] ASSESS PAGE failed: {ex.Message}"); } }
    /// <summary>
    /// The Reload commands for Inbox, Interested and All each run RunBadgeScanAsync and differ only
    /// in their log label, so changing that scan changes all three menus.
    /// </summary>
    [RelayCommand] private async Task InboxReloadAsync() { try { await Services.ScoutUi.RunBadgeScanAsync(); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] INBOX RELOAD failed: {ex.Message}"); } }
    [RelayCommand] private async Task InterestedFitAllAsync() { try { await Services.ScoutUi.RunInterestedFitAsync(null); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] INTERESTED FIT failed: {ex.Message}"); } }
    [RelayCommand] private async Task InterestedFit25Async() { try { await Services.ScoutUi.RunInterestedFitAsync(25); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] INTERESTED FIT25 failed: {ex.Message}"); } }
    [RelayCommand] private async Task InterestedFit50Async() { try { await Services.ScoutUi.RunInterestedFitAsync(50); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] INTERESTED FIT50 failed: {ex.Message}"); } }
    [RelayCommand] private async Task InterestedFit100Async() { try { await Services.ScoutUi.RunInterestedFitAsync(100); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] INTERESTED FIT100 failed: {ex.Message}"); } }
    [RelayCommand] private async Task InterestedMinePhrasesAsync() { try { await Services.ScoutUi.RunInterestedMinePhrasesAsync(); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] MINE PHRASES failed: {ex.Message}"); } }
    [RelayCommand] private async Task InterestedReloadAsync() { try { await Services.ScoutUi.RunBadgeScanAsync(); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] INTERESTED RELOAD failed: {ex.Message}"); } }
    /// <summary>
    /// Mirrors the Inbox fit commands, using RunAllFitAsync: AllFitAll passes null and the others
    /// pass 25, 50 and 100.
    /// </summary>
    [RelayCommand] private async Task AllFitAllAsync() { try { await Services.ScoutUi.RunAllFitAsync(null); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] ALL FIT failed: {ex.Message}"); } }
    [RelayCommand] private async Task AllFit25Async() { try { await Services.ScoutUi.RunAllFitAsync(25); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] ALL FIT25 failed: {ex.Message}"); } }
    [RelayCommand] private async Task AllFit50Async() { try { await Services.ScoutUi.RunAllFitAsync(50); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] ALL FIT50 failed: {ex.Message}"); } }
    [RelayCommand] private async Task AllFit100Async() { try { await Services.ScoutUi.RunAllFitAsync(100); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] ALL FIT100 failed: {ex.Message}"); } }
    [RelayCommand] private async Task AllReloadAsync() { try { await Services.ScoutUi.RunBadgeScanAsync(); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] ALL RELOAD failed: {ex.Message}"); } }
    /// <summary>
    /// The command name says FetchNew, while the log label says FETCH INTO INBOX.
    /// </summary>
    [RelayCommand] private async Task AllFetchNewAsync() { try { await Services.ScoutUi.RunAllFetchNewAsync(); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] FETCH INTO INBOX failed: {ex.Message}"); } }
    [RelayCommand] private async Task AllTriageAsync() { try { await Services.ScoutUi.RunAllTriageAsync(); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] TRIAGE failed: {ex.Message}"); } }
    [RelayCommand] private async Task AllDismissLowAsync() { try { await Services.ScoutUi.RunAllDismissLowAsync(); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] DISMISS LOW failed: {ex.Message}"); } }
    /// <summary>
    /// Like its neighbours, this returns normally after logging, so whatever invoked the command
    /// cannot tell that the call failed.
    /// </summary>
    [RelayCommand] private async Task AllReconcileAsync() { try { await Services.ScoutUi.RunAllReconcileAsync(); } catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] RECONCILE failed: {ex.Message}"); } }

    // ── Dashboard / Library / Sources ──
    [RelayCommand] private async Task DashboardRefreshAsync()
    {
        // From here down the methods use a multi-line layout but keep the same await, catch and
        // log pattern as the one-line commands above.
        try { await Services.ScoutUi.RunDashboardRefreshAsync(); }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] DASHBOARD REFRESH failed: {ex.Message}"); }
    }

    [RelayCommand] private async Task LibraryRefreshAsync()
    {
        try { await Services.ScoutUi.RunLibraryRefreshAsync(); }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] LIBRARY REFRESH failed: {ex.Message}"); }
    }

    [RelayCommand] private async Task LibrarySaveAsync()
    {
        // This is the one command whose failure the user sees: after the debug line, an alert
        // titled Library save failed shows the exception message. The alert is awaited inside the
        // catch, so anything it throws is not caught by this method.
        try { await Services.ScoutUi.RunLibrarySaveAsync(); }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] LIBRARY SAVE failed: {ex.Message}"); await Helpers.PageActions.AlertAsync("Library save failed", ex.Message); }
    }

    [RelayCommand] private async Task LibraryAddNoteAsync()
    {
        // A failure to add a note is only logged; no alert is raised here, unlike the save above.
        try { await Services.ScoutUi.RunLibraryAddNoteAsync(); }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] LIBRARY ADD NOTE failed: {ex.Message}"); }
    }

    [RelayCommand] private async Task SourcesRefreshAsync()
    {
        try { await Services.ScoutUi.RunSourcesRefreshAsync(); }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] SOURCES REFRESH failed: {ex.Message}"); }
    }

    [RelayCommand] private async Task SourcesFetchAllAsync()
    {
        // The refresh and fetch-all commands for sources are independent, and neither one triggers
        // the other after finishing.
        try { await Services.ScoutUi.RunSourcesFetchAllAsync(); }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] SOURCES FETCH ALL failed: {ex.Message}"); }
    }

    // ── Buyer Accounts ──
    [RelayCommand] private async Task BuyerAccountsRefreshAsync()
    {
        try { await Services.ScoutUi.RunBuyerAccountsRefreshAsync(); }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] ACCOUNTS REFRESH failed: {ex.Message}"); }
    }
    [RelayCommand] private async Task BuyerAccountsNeedsAsync()
    {
        // Needs, Ready and All each call their own ScoutUi method. Their log labels (NEEDS
        // ATTENTION, READY, SHOW ALL) are the strings to search for, since they differ from the
        // method names.
        try { await Services.ScoutUi.RunBuyerAccountsNeedsAsync(); }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] NEEDS ATTENTION failed: {ex.Message}"); }
    }
    [RelayCommand] private async Task BuyerAccountsReadyAsync()
    {
        try { await Services.ScoutUi.RunBuyerAccountsReadyAsync(); }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] READY failed: {ex.Message}"); }
    }
    [RelayCommand] private async Task BuyerAccountsAllAsync()
    {
        try { await Services.ScoutUi.RunBuyerAccountsAllAsync(); }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] SHOW ALL failed: {ex.Message}"); }
    }

    // ── Log ──
    [RelayCommand] private async Task LogRefreshAsync()
    {
        try { await Services.ScoutUi.RunLogRefreshAsync(); }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] LOG REFRESH failed: {ex.Message}"); }
    }
    [RelayCommand] private async Task LogStartAutoAsync()
    {
        // Start is awaited before the log refresh, so the refreshed log is read only after Start
        // completes. If Start throws, the refresh is skipped and only the debug line is written.
        try { await Services.ScoutAutomation.Start(); await Services.ScoutUi.RunLogRefreshAsync(); }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] START AUTO failed: {ex.Message}"); }
    }
    [RelayCommand] private async Task LogStopAutoAsync()
    {
        // Stop is called synchronously, then the log is refreshed; the method is async only for
        // that refresh. A throw from Stop skips the refresh as well.
        try { Services.ScoutAutomation.Stop(); await Services.ScoutUi.RunLogRefreshAsync(); }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] STOP AUTO failed: {ex.Message}"); }
    }

    // ── ZallaVo ──
    [RelayCommand] private async Task ZallavoRefreshAsync()
    {
        try { await Services.ScoutUi.RunZallavoRefreshAsync(); }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] ZALLAVO REFRESH failed: {ex.Message}"); }
    }
    [RelayCommand] private async Task ZallavoAskAsync()
    {
        // Ask follows the same catch-and-log pattern as the other ZallaVo commands, so a failure
        // leaves whatever the page already shows unchanged from this method's side.
        try { await Services.ScoutUi.RunZallavoAskAsync(); }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] ZALLAVO ASK failed: {ex.Message}"); }
    }
    [RelayCommand] private async Task ZallavoSaveFactsAsync()
    {
        // A failed save of facts produces only a debug line, unlike the library save, which also
        // alerts the user.
        try { await Services.ScoutUi.RunZallavoSaveFactsAsync(); }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] ZALLAVO SAVE FACTS failed: {ex.Message}"); }
    }

    // ── Settings ──
    [RelayCommand] private async Task SettingsReloadAsync()
    {
        // Settings has only a reload command, with no save counterpart here.
        try { await Services.ScoutUi.RunSettingsReloadAsync(); }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] SETTINGS RELOAD failed: {ex.Message}"); }
    }

    // ── Add-ons ──
    [RelayCommand] private async Task AddonsReloadAsync()
    {
        try { await Services.ScoutUi.RunAddonsReloadAsync(); }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] ADDONS RELOAD failed: {ex.Message}"); }
    }
    [RelayCommand] private async Task AddonsImproveAsync()
    {
        // Improve sits between reload and save, but calling it does not run either of them from
        // this method.
        try { await Services.ScoutUi.RunAddonsImproveAsync(); }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] IMPROVE ADDONS failed: {ex.Message}"); }
    }
    [RelayCommand] private async Task AddonsSaveAsync()
    {
        // Unlike LibrarySaveAsync, a failed add-on save is not shown to the user; it appears only
        // as an ADDONS SAVE debug line.
        try { await Services.ScoutUi.RunAddonsSaveAsync(); }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] ADDONS SAVE failed: {ex.Message}"); }
    }
    [RelayCommand] private async Task AddonsAdviseLoginAsync()
    {
        try { await Services.ScoutUi.RunAddonsAdviseLoginAsync(); }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[Menu] ADVISE LOGIN failed: {ex.Message}"); }
    }

    // ── Utilities ──
    [RelayCommand] private void FontSmall()      => Services.ScoutUi.RunFontSmall();
    /// <summary>
    /// These utility commands are synchronous and have no try/catch, so an exception from ScoutUi
    /// propagates out of the generated command's Execute instead of being logged.
    /// </summary>
    [RelayCommand] private void FontMedium()     => Services.ScoutUi.RunFontMedium();
    [RelayCommand] private void FontLarge()      => Services.ScoutUi.RunFontLarge();
    [RelayCommand] private void FontXLarge()     => Services.ScoutUi.RunFontXLarge();
    /// <summary>
    /// The Bid commands are synchronous too: each returns as soon as its ScoutUi call returns, so
    /// any asynchronous work those calls start is not awaited or guarded here.
    /// </summary>
    [RelayCommand] private void BidOverview()    => Services.ScoutUi.RunBidOverview();
    [RelayCommand] private void BidDocuments()   => Services.ScoutUi.RunBidDocuments();
    [RelayCommand] private void BidExtract()     => Services.ScoutUi.RunBidExtract();
    [RelayCommand] private void BidCompare()     => Services.ScoutUi.RunBidCompare();
    [RelayCommand] private void BidReview()      => Services.ScoutUi.RunBidReview();
}
