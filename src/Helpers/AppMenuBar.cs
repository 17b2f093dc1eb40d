/*
 * Builds the application's menu bar as a list of plain menu descriptions, one per top-level menu,
 * with each entry wired to a command on the AppMenuViewModel it is given. Build reads IsConnect,
 * IsBid, ScreenKey and the font flags once, picks which menus to include, and fixes their order.
 * ScreenMenu adds the one menu tied to the current screen. The Cmd, Sub and Sep helpers turn a
 * marked label, a command and an optional accelerator into entry records. Every value is read at
 * build time, so a changed flag only shows once Build runs again.
 */
using Microsoft.Maui;
using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Helpers;

/// <summary>The desktop-style menu bar — File · Edit · View · Opportunity · Bid · Tools · Help, plus one menu
/// for the current screen.
///
/// Accelerators: F5 Refresh, Ctrl+Comma Settings, F1 help, F2 assistant, Ctrl+F find, Ctrl+1..6 views.</summary>
public static class AppMenuBar
{
    /// <summary>
    /// Returns the menus in display order: File, then Edit, View, the screen menu and Opportunity
    /// when IsConnect is false, then Bid when IsBid is true, then Tools when IsConnect is false,
    /// and Help last. With IsConnect true and IsBid true, the result is File, Bid, Help; with
    /// IsConnect true and IsBid false, it is just File and Help.
    /// </summary>
    public static IReadOnlyList<MenuSpec> Build(AppMenuViewModel menu)
    {
        // File is always present and always first; the list starts with it, and every later menu
        // is appended behind it.
        var menus = new List<MenuSpec>
        {
            new("_File", new MenuEntrySpec[]
            {
                Cmd("_Refresh", menu.RefreshCommand, "F5"),
                Sub("_Open",
                    Cmd("_Proposals folder", menu.OpenProposalsFolderCommand),
                    Cmd("_Bid pack folder", menu.OpenBidPackCommand)),
                Cmd("_Write pack to disk", menu.WritePackCommand),
                Sep(),
                Cmd("_Settings…", menu.OpenSettingsCommand, "OemComma", KeyboardAcceleratorModifiers.Ctrl),
                Sep(),
                Cmd("E_xit", menu.ExitCommand)
            })
        };

        // Edit, View, the screen menu and Opportunity sit in one block so they keep this relative
        // order; when IsConnect is true, none of them appear.
        if (!menu.IsConnect)
        {
            // Ctrl+F reaches FindCommand even while the menu is closed, since the accelerator is
            // attached to the entry.
            menus.Add(new("_Edit", new List<MenuEntrySpec>
            {
                Cmd("_Find…", menu.FindCommand, "F", KeyboardAcceleratorModifiers.Ctrl),
                Cmd("_Copy title", menu.CopyTitleCommand)
            }));

            // Ctrl+1 to Ctrl+6 map, in order, to Dashboard, New bids, Interested, All, Zallavo
            // features and Library.
            menus.Add(new("_View", new List<MenuEntrySpec>
            {
                Cmd("_Dashboard", menu.OpenDashboardCommand, "1", KeyboardAcceleratorModifiers.Ctrl),
                Cmd("_New bids", menu.OpenInboxCommand, "2", KeyboardAcceleratorModifiers.Ctrl),
                Cmd("_Interested", menu.OpenInterestedCommand, "3", KeyboardAcceleratorModifiers.Ctrl),
                Cmd("_All", menu.OpenAllCommand, "4", KeyboardAcceleratorModifiers.Ctrl),
                Cmd("_Zallavo features", menu.OpenZallavoCommand, "5", KeyboardAcceleratorModifiers.Ctrl),
                Cmd("_Library", menu.OpenLibraryCommand, "6", KeyboardAcceleratorModifiers.Ctrl),
                Sep(),
                Cmd("S_ettings", menu.OpenSettingsCommand),
                Cmd("_Addons", menu.OpenAddonsCommand),
                Cmd("Sour_ces", menu.OpenSourcesCommand),
                Cmd("_Buyer accounts", menu.OpenBuyerAccountsCommand),
                Cmd("Activity _log", menu.OpenLogCommand),
                Sep(),
                Sub("Text si_ze",
                    Cmd("_Small", menu.FontSmallCommand, null, default, menu.IsFontSmall),
                    Cmd("_Medium", menu.FontMediumCommand, null, default, menu.IsFontMedium),
                    Cmd("_Large", menu.FontLargeCommand, null, default, menu.IsFontLarge),
                    Cmd("E_xtra large", menu.FontXLargeCommand, null, default, menu.IsFontXLarge))
            }));

            // The property pattern only matches a non-null result, so a screen without its own
            // menu adds nothing. The screen menu lands between View and Opportunity, and only
            // outside connect mode.
            if (ScreenMenu(menu) is { } screen)
                menus.Add(screen);

            // The list commands switch which opportunity list is shown, while the Open and
            // Evaluate entries act on the selected opportunity. Whether those commands can run is
            // left to the commands themselves.
            menus.Add(new("_Opportunity", new List<MenuEntrySpec>
            {
                Cmd("_New bids", menu.ShowNewListCommand),
                Cmd("_Interested list", menu.ShowInterestedListCommand),
                Cmd("_All list", menu.ShowAllListCommand),
                Cmd("_Bidding", menu.ShowBiddingListCommand),
                Cmd("_Closed", menu.ShowClosedListCommand),
                Cmd("_Refresh list", menu.RefreshListCommand),
                Sep(),
                Cmd("_Open in workspace", menu.OpenSelectedOpportunityCommand),
                Cmd("Open in _notice browser", menu.OpenNoticeBrowserCommand),
                Sub("_Evaluate",
                    Cmd("Mark _interested", menu.MarkSelectedInterestedCommand),
                    Cmd("Mark _not interested", menu.MarkSelectedNotInterestedCommand),
                    Cmd("Not _applicable", menu.MarkSelectedNotApplicableCommand))
            }));
        }

        // This check does not depend on IsConnect, so the Bid menu is the only one beyond File and
        // Help that can appear in connect mode.
        if (menu.IsBid)
        {
            // The Go to entries follow the numbered workspace steps from 1 to 11. The "1_0" label
            // puts the marker after the 1, so 10 gets a different mnemonic than step 1; "11
            // _Iterate" marks a letter instead.
            menus.Add(new("_Bid", new List<MenuEntrySpec>
            {
                Sub("_Go to",
                    Cmd("_1 Overview", menu.BidOverviewCommand),
                    Cmd("_2 Documents", menu.BidDocumentsCommand),
                    Cmd("_3 Extract", menu.BidExtractCommand),
                    Cmd("_4 Compare", menu.BidCompareCommand),
                    Cmd("_5 Review", menu.BidReviewCommand),
                    Cmd("_6 Decide", menu.BidDecideCommand),
                    Cmd("_7 Draft", menu.BidDraftCommand),
                    Cmd("_8 Gaps", menu.BidGapsCommand),
                    Cmd("_9 Polish", menu.BidPolishCommand),
                    Cmd("1_0 Read", menu.BidReadCommand),
                    Cmd("11 _Iterate", menu.BidIterateCommand)),
                Cmd("Re_assess", menu.ReassessBidCommand),
                Cmd("_Ask Konio", menu.ShowAssistantCommand, "F2"),
                Sep(),
                Sub("_Documents",
                    Cmd("_Collect from buyer site", menu.CollectBidDocsCommand),
                    Cmd("_Read files to text", menu.ProcessBidDocsCommand),
                    Cmd("_Extract zips", menu.ExtractBidZipsCommand),
                    Cmd("_Sync RFP files", menu.SyncBidDocsCommand),
                    Cmd("_Upload file…", menu.UploadBidFileCommand),
                    Cmd("_Download zip", menu.DownloadBidZipCommand),
                    Cmd("Open _buyer site", menu.OpenBidBuyerSiteCommand),
                    Cmd("Open notice _browser", menu.OpenNoticeBrowserCommand),
                    Sep(),
                    Cmd("_Write pack", menu.WritePackCommand),
                    Cmd("Open pack _folder", menu.OpenBidPackCommand)),
                Sub("_Requirements",
                    Cmd("Find reqs (_AI)", menu.ExtractBidRequirementsCommand),
                    Cmd("Find reqs (_rules)", menu.ScanBidRequirementsCommand),
                    Cmd("_Match", menu.MatchBidRequirementsCommand),
                    Cmd("_Walk with Konio", menu.WalkBidCommand),
                    Cmd("Walk _gaps", menu.WalkBidGapsCommand),
                    Cmd("Add _row", menu.AddBidRequirementCommand)),
                Sub("_Fit",
                    Cmd("Refresh catalog _Fit", menu.RefreshBidAiFitCommand),
                    Cmd("Generate _assessment", menu.GenerateBidAssessmentCommand),
                    Cmd("Save _scorecard", menu.SaveBidScorecardCommand)),
                Sub("_Proposal",
                    Cmd("_Generate draft", menu.GenerateBidDraftCommand),
                    Cmd("P_olish draft", menu.PolishBidDraftCommand),
                    Cmd("Keep this _voice", menu.KeepBidVoiceCommand),
                    Cmd("Never this phrasi_ng", menu.RejectBidVoiceCommand),
                    Cmd("Mark as rea_d", menu.MarkBidReadCommand),
                    Cmd("I am _happy", menu.MarkBidHappyCommand),
                    Cmd("E_xport pack", menu.ExportBidPackCommand))
            }));
        }

        // Tools is gated by the same IsConnect check as the earlier block. It is added after Bid
        // so that, when both are present, Bid stays between Opportunity and Tools.
        if (!menu.IsConnect)
        {
            menus.Add(new("_Tools", new List<MenuEntrySpec>
            {
                Cmd("_Ask Konio", menu.ShowAssistantCommand, "F2"),
                Cmd("_Notice browser", menu.OpenNoticeBrowserCommand),
                Cmd("_Fetch active sources", menu.FetchActiveSourcesCommand),
                Cmd("Check for adde_nda", menu.CheckAddendaCommand),
                Cmd("_Write pack to disk", menu.WritePackCommand),
                Cmd("A_ddons", menu.OpenAddonsCommand)
            }));
        }

        // Help is added unconditionally after every other menu, so it is always last. F1 goes to
        // the context-help command, not to the contents page.
        menus.Add(new("_Help", new List<MenuEntrySpec>
        {
            Cmd("_Help", menu.ShowContextHelpCommand, "F1"),
            Cmd("Help _contents", menu.ShowHelpContentsCommand),
            Sep(),
            Cmd("Check for _updates…", menu.CheckForUpdatesCommand),
            Cmd("_About Keryx", menu.ShowAboutCommand)
        }));

        // The List is returned through IReadOnlyList, so callers get the built order and are not
        // meant to change it.
        return menus;
    }

    /// <summary>One menu per screen, or null for a screen that has none.</summary>
    static MenuSpec? ScreenMenu(AppMenuViewModel menu)
    {
        // The match is an exact, case-sensitive string comparison. A null, empty or unknown
        // ScreenKey falls through to default and gets no screen menu.
        switch (menu.ScreenKey)
        {
            // The New bids screen offers catalog fit and AI triage in four batch sizes (All, 25,
            // 50, 100), each bound to its own command.
            case "inbox":
                return new("_New bids", new List<MenuEntrySpec>
                {
                    Sub("_Catalog Fit",
                        Cmd("_All", menu.InboxFitAllCommand),
                        Cmd("_25", menu.InboxFit25Command),
                        Cmd("_50", menu.InboxFit50Command),
                        Cmd("_100", menu.InboxFit100Command)),
                    Cmd("Catalog this _page", menu.InboxAssessPageCommand),
                    Cmd("_Fetch new notices", menu.FetchNewNoticesCommand),
                    Sub("AI _triage",
                        Cmd("_All", menu.InboxTriageAllCommand),
                        Cmd("_25", menu.InboxTriage25Command),
                        Cmd("_50", menu.InboxTriage50Command),
                        Cmd("_100", menu.InboxTriage100Command)),
                    Cmd("_Download and process documents", menu.InboxDownloadDocsCommand),
                    Cmd("_Buyer accounts", menu.OpenBuyerAccountsCommand),
                    Sep(),
                    Cmd("_Reload", menu.InboxReloadCommand)
                });
            // The Interested screen keeps the same four-way catalog fit submenu but bound to the
            // Interested commands.
            case "interested":
                return new("_Interested", new List<MenuEntrySpec>
                {
                    Sub("_Catalog Fit",
                        Cmd("_All", menu.InterestedFitAllCommand),
                        Cmd("_25", menu.InterestedFit25Command),
                        Cmd("_50", menu.InterestedFit50Command),
                        Cmd("_100", menu.InterestedFit100Command)),
                    Cmd("_Collect docs", menu.CollectInterestedDocsCommand),
                    Cmd("_Process docs", menu.ProcessInterestedDocsCommand),
                    Cmd("_Mine phrases", menu.InterestedMinePhrasesCommand),
                    Sep(),
                    Cmd("_Reload", menu.InterestedReloadCommand)
                });
            // The All screen has its own fit commands plus single triage and dismissal entries,
            // with Reload last after a separator.
            case "all":
                return new("_All", new List<MenuEntrySpec>
                {
                    Sub("_Catalog Fit",
                        Cmd("_All", menu.AllFitAllCommand),
                        Cmd("_25", menu.AllFit25Command),
                        Cmd("_50", menu.AllFit50Command),
                        Cmd("_100", menu.AllFit100Command)),
                    Cmd("_Fetch new notices", menu.AllFetchNewCommand),
                    Cmd("AI _triage", menu.AllTriageCommand),
                    Cmd("Dismiss _low", menu.AllDismissLowCommand),
                    Cmd("Dismiss _closed", menu.DismissClosedCommand),
                    Cmd("_Reconcile", menu.AllReconcileCommand),
                    Sep(),
                    Cmd("_Reload", menu.AllReloadCommand)
                });
            // The dashboard menu mostly repeats navigation commands also found under View, plus
            // its own refresh.
            case "dashboard":
                return new("_Dashboard", new List<MenuEntrySpec>
                {
                    Cmd("_Refresh", menu.DashboardRefreshCommand),
                    Cmd("_New bids", menu.OpenInboxCommand),
                    Cmd("_Interested", menu.OpenInterestedCommand),
                    Cmd("_All", menu.OpenAllCommand),
                    Cmd("Sour_ces", menu.OpenSourcesCommand)
                });
            case "library":
                return new("_Library", new List<MenuEntrySpec>
                {
                    Cmd("_Refresh", menu.LibraryRefreshCommand),
                    Cmd("_Save", menu.LibrarySaveCommand),
                    Cmd("Add _note", menu.LibraryAddNoteCommand)
                });
            case "sources":
                return new("_Sources", new List<MenuEntrySpec>
                {
                    Cmd("_Refresh", menu.SourcesRefreshCommand),
                    Cmd("_Fetch active", menu.SourcesFetchAllCommand),
                    Cmd("_Buyer accounts", menu.OpenBuyerAccountsCommand)
                });
            // The key "buyer-accounts" has a hyphen, so it must match ScreenKey exactly as
            // written.
            case "buyer-accounts":
                return new("_Buyer accounts", new List<MenuEntrySpec>
                {
                    Cmd("_Refresh", menu.BuyerAccountsRefreshCommand),
                    Cmd("_Needs account", menu.BuyerAccountsNeedsCommand),
                    Cmd("_Has login", menu.BuyerAccountsReadyCommand),
                    Cmd("_All", menu.BuyerAccountsAllCommand),
                    Cmd("Sour_ces", menu.OpenSourcesCommand)
                });
            case "log":
                return new("_Log", new List<MenuEntrySpec>
                {
                    Cmd("_Refresh", menu.LogRefreshCommand),
                    Cmd("_Start auto-check", menu.LogStartAutoCommand),
                    Cmd("S_top auto-check", menu.LogStopAutoCommand)
                });
            case "zallavo":
                return new("_Zallavo", new List<MenuEntrySpec>
                {
                    Cmd("_Refresh", menu.ZallavoRefreshCommand),
                    Cmd("_Ask", menu.ZallavoAskCommand),
                    Cmd("_Save facts", menu.ZallavoSaveFactsCommand)
                });
            case "settings":
                return new("Se_ttings", new List<MenuEntrySpec>
                {
                    Cmd("_Reload", menu.SettingsReloadCommand),
                    Cmd("Sour_ces", menu.OpenSourcesCommand),
                    Cmd("_Buyer accounts", menu.OpenBuyerAccountsCommand),
                    Cmd("Activity _log", menu.OpenLogCommand),
                    Cmd("_Addons", menu.OpenAddonsCommand)
                });
            case "addons":
                return new("_Addons", new List<MenuEntrySpec>
                {
                    Cmd("_Reload", menu.AddonsReloadCommand),
                    Cmd("_Improve with AI", menu.AddonsImproveCommand),
                    Cmd("_Save", menu.AddonsSaveCommand),
                    Cmd("Do I need a new _password?", menu.AddonsAdviseLoginCommand)
                });
            // Keys starting with "bid-" cover the numbered workspace steps. Their menus reuse the
            // Bid menu's commands, so a change to one of those commands affects both places.
            case "bid-overview":
                return new("_Overview", new List<MenuEntrySpec>
                {
                    Cmd("Re_assess", menu.ReassessBidCommand),
                    Cmd("Refresh catalog _Fit", menu.RefreshBidAiFitCommand),
                    Cmd("Generate _assessment", menu.GenerateBidAssessmentCommand),
                    Cmd("Refresh _cost", menu.RefreshBidCostCommand),
                    Cmd("Open _listing", menu.OpenBidListingCommand),
                    Cmd("Open _buyer site", menu.OpenBidBuyerSiteCommand),
                    Cmd("Open notice _browser", menu.OpenNoticeBrowserCommand)
                });
            // The Documents step adds entries missing from the Bid menu's Documents submenu, such
            // as the local folder, addenda check, Azure enrich and resetting extracted data while
            // keeping the files.
            case "bid-docs":
                return new("_Documents", new List<MenuEntrySpec>
                {
                    Cmd("_Collect from buyer site", menu.CollectBidDocsCommand),
                    Cmd("_Read files to text", menu.ProcessBidDocsCommand),
                    Cmd("_Extract zips", menu.ExtractBidZipsCommand),
                    Cmd("_Sync RFP files", menu.SyncBidDocsCommand),
                    Cmd("_Upload file…", menu.UploadBidFileCommand),
                    Cmd("_Download zip", menu.DownloadBidZipCommand),
                    Cmd("Open _buyer site", menu.OpenBidBuyerSiteCommand),
                    Cmd("Open notice _browser", menu.OpenNoticeBrowserCommand),
                    Cmd("Open local _folder", menu.OpenBidFolderCommand),
                    Cmd("_Write pack", menu.WritePackCommand),
                    Cmd("Check for adde_nda", menu.CheckAddendaCommand),
                    Cmd("_Azure enrich", menu.EnrichBidAzureCommand),
                    Cmd("_Reset extract (keep files)", menu.ClearBidDerivedCommand)
                });
            // Read files to text sits here as well as under Documents because both entries point
            // to the same ProcessBidDocsCommand.
            case "bid-extract":
                return new("_Extract", new List<MenuEntrySpec>
                {
                    Cmd("Find reqs (_AI)", menu.ExtractBidRequirementsCommand),
                    Cmd("Find reqs (_rules)", menu.ScanBidRequirementsCommand),
                    Cmd("Add _row", menu.AddBidRequirementCommand),
                    Cmd("_Import JSON…", menu.ImportBidRequirementsCommand),
                    Cmd("Read files to _text", menu.ProcessBidDocsCommand),
                    Cmd("_Reset extract (keep files)", menu.ClearBidDerivedCommand)
                });
            // The Compare step alone has the accept-matches and CSV export commands.
            case "bid-compare":
                return new("_Compare", new List<MenuEntrySpec>
                {
                    Cmd("_Match", menu.MatchBidRequirementsCommand),
                    Cmd("_Accept high-quality matches", menu.AcceptBidMatchesCommand),
                    Cmd("Export _CSV", menu.ExportBidMatrixCommand)
                });
            case "bid-review":
                return new("_Review", new List<MenuEntrySpec>
                {
                    Cmd("_Walk with Konio", menu.WalkBidCommand),
                    Cmd("Walk _gaps", menu.WalkBidGapsCommand),
                    Cmd("Add _row", menu.AddBidRequirementCommand),
                    Cmd("_Ask Konio", menu.ShowAssistantCommand, "F2")
                });
            // The No-bid archive entry appears only on the Decide screen menu.
            case "bid-decide":
                return new("_Decide", new List<MenuEntrySpec>
                {
                    Cmd("Save _scorecard", menu.SaveBidScorecardCommand),
                    Cmd("Generate _assessment", menu.GenerateBidAssessmentCommand),
                    Cmd("Refresh catalog _Fit", menu.RefreshBidAiFitCommand),
                    Cmd("Re_assess", menu.ReassessBidCommand),
                    Cmd("_No-bid archive", menu.NoBidArchiveCommand)
                });
            case "bid-draft":
                return new("_Draft", new List<MenuEntrySpec>
                {
                    Cmd("_Generate draft", menu.GenerateBidDraftCommand),
                    Cmd("Keep this _voice", menu.KeepBidVoiceCommand),
                    Cmd("Never this phrasi_ng", menu.RejectBidVoiceCommand),
                    Cmd("_Write pack", menu.WritePackCommand),
                    Cmd("Open pack _folder", menu.OpenBidPackCommand)
                });
            case "bid-gaps":
                return new("_Gaps", new List<MenuEntrySpec>
                {
                    Cmd("Walk _gaps", menu.WalkBidGapsCommand),
                    Cmd("_Walk with Konio", menu.WalkBidCommand),
                    Cmd("_Ask Konio", menu.ShowAssistantCommand, "F2")
                });
            case "bid-polish":
                return new("_Polish", new List<MenuEntrySpec>
                {
                    Cmd("P_olish draft", menu.PolishBidDraftCommand),
                    Cmd("Keep this _voice", menu.KeepBidVoiceCommand),
                    Cmd("Never this phrasi_ng", menu.RejectBidVoiceCommand),
                    Cmd("Mark as rea_d", menu.MarkBidReadCommand)
                });
            case "bid-read":
                return new("_Read", new List<MenuEntrySpec>
                {
                    Cmd("Mark as rea_d", menu.MarkBidReadCommand),
                    Cmd("P_olish draft", menu.PolishBidDraftCommand),
                    Cmd("E_xport pack", menu.ExportBidPackCommand),
                    Cmd("Open pack _folder", menu.OpenBidPackCommand)
                });
            case "bid-iterate":
                return new("_Iterate", new List<MenuEntrySpec>
                {
                    Cmd("I am _happy", menu.MarkBidHappyCommand),
                    Cmd("P_olish draft", menu.PolishBidDraftCommand),
                    Cmd("_Generate draft", menu.GenerateBidDraftCommand),
                    Cmd("E_xport pack", menu.ExportBidPackCommand)
                });
            // The plain "bid" key is a separate case from the "bid-" steps, with a short menu for
            // reaching Overview, Documents and the first document actions.
            case "bid":
                return new("_Bid", new List<MenuEntrySpec>
                {
                    Cmd("_1 Overview", menu.BidOverviewCommand),
                    Cmd("_2 Documents", menu.BidDocumentsCommand),
                    Cmd("_Collect from buyer site", menu.CollectBidDocsCommand),
                    Cmd("_Read files to text", menu.ProcessBidDocsCommand)
                });
            // Returning null here is what lets Build skip the screen menu entirely.
            default:
                return null;
        }
    }

    /// <summary>
    /// The params array keeps the entries in the order given, so a submenu lists its items exactly
    /// as written.
    /// </summary>
    static MenuSubmenuSpec Sub(string marked, params MenuEntrySpec[] entries) => new(marked, entries);

    /// <summary>
    /// The modifiers argument defaults to none, so an accelerator given without it, such as "F5" or
    /// "F2", is the bare key. The key is passed as a string name ("OemComma", "1", "F") and is
    /// resolved elsewhere.
    /// </summary>
    static MenuCommandSpec Cmd(string marked, System.Windows.Input.ICommand command,
        string? acceleratorKey = null, KeyboardAcceleratorModifiers modifiers = default, bool isChecked = false)
    {
        // MenuMnemonic.Parse takes the label with its underscore marker, such as "E_xit", and
        // returns the display label and the mnemonic as a pair.
        var (label, mnemonic) = MenuMnemonic.Parse(marked);
        return new MenuCommandSpec(label, mnemonic, command, acceleratorKey, modifiers, isChecked);
    }

    /// <summary>
    /// Every separator is the same shared Instance, so one menu can hold it several times; nothing
    /// should set state on it for a single position.
    /// </summary>
    static MenuSeparatorSpec Sep() => MenuSeparatorSpec.Instance;
}
