/*
 * Backs the app's menu and flyout. It works out which screen is showing, picks the help topic for
 * it, and turns menu clicks into navigation or into commands on the screen's own view model. Two
 * lookups are the base for the rest: WorkspaceShell finds the shell, and WorkspacePage finds the
 * top page, which may be a modal. TopicViewModel then unwraps a chrome wrapper to reach the real
 * view model. Most list and pipeline actions are passed on to the shared opportunity explorer, or
 * to the Inbox, Interested or All view models. Navigation errors and command failures are shown as
 * alerts and are not thrown.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using ProcurementMaui.Helpers;
using ProcurementMaui.Services;
using ProcurementMaui.Views;

namespace ProcurementMaui.ViewModels;

/// <summary>Session, preferences, exit.</summary>
public partial class AppMenuViewModel : ObservableObject
{
    /// <summary>
    /// Key of the screen under the menu, set by RefreshContext. It is empty when neither the view
    /// model nor the route matches a known screen.
    /// </summary>
    [ObservableProperty]
    private string _screenKey = "";

    /// <summary>
    /// Keeps the injected services and the shared explorer. It also subscribes to font scale
    /// changes for as long as this instance lives.
    /// </summary>
    public AppMenuViewModel(
        AppUpdateService updates,
        ProposalFolderService proposals,
        HelpWindowService help,
        AssistantWindowService assistant,
        OpportunityExplorerViewModel explorer,
        FontScaleService fonts)
    {
        _updates = updates;
        _proposals = proposals;
        _help = help;
        _assistant = assistant;
        _explorer = explorer;
        _fonts = fonts;
        // The IsFont flags and FontFactor are read from _fonts each time and raise no change
        // notice here. Bumping MenuRevision is the only signal this class sends when the scale
        // changes.
        _fonts.Changed += () => MenuRevision++;
    }

    /// <summary>
    /// Exactly one of these four flags is true when Size holds one of the four named values. That
    /// lets a menu show a check mark on the current size.
    /// </summary>
    public bool IsFontSmall  => _fonts.Size == FontScaleSize.Small;
    public bool IsFontMedium => _fonts.Size == FontScaleSize.Medium;
    public bool IsFontLarge  => _fonts.Size == FontScaleSize.Large;
    public bool IsFontXLarge => _fonts.Size == FontScaleSize.XLarge;

    /// <summary>Live scale factor for font sizes inside view models.</summary>
    public double FontFactor => _fonts.Factor;

    /// <summary>Called when the flyout opens — bind Bid menu only on bid pages.</summary>
    public void RefreshContext()
    {
        // The route string is a fallback for pages whose binding context does not identify the
        // screen. A missing shell or state gives an empty string, which matches nothing below.
        var location = WorkspaceShell()?.CurrentState?.Location?.OriginalString ?? "";
        var page = WorkspacePage();
        // Either test is enough. A view model match covers pages reached without a matching route,
        // and the route match covers pages bound to something else.
        IsConnect =
            (page?.BindingContext is ConnectViewModel) ||
            location.Contains("connect", StringComparison.OrdinalIgnoreCase);
        IsBid =
            (page?.BindingContext is BidWorkspaceViewModel) ||
            location.Contains("/bid", StringComparison.OrdinalIgnoreCase);
        // ScreenKey is recomputed on every flyout open, and MenuRevision is bumped afterwards so
        // the menu re-reads the new context.
        ScreenKey = DetectScreenKey(page, location);
        MenuRevision++;
    }

    /// <summary>
    /// Checks the view model type first and the route text second. For example, a page bound to
    /// LogViewModel yields "log" whatever the route says.
    /// </summary>
    private static string DetectScreenKey(Page? page, string loc)
    {
        switch (TopicViewModel(page))
        {
            case InboxViewModel: return "inbox";
            case InterestedViewModel: return "interested";
            case AllViewModel: return "all";
            case DashboardViewModel: return "dashboard";
            case LibraryViewModel: return "library";
            case SourcesViewModel: return "sources";
            case BuyerAccountsViewModel: return "buyer-accounts";
            case LogViewModel: return "log";
            case ZallavoFeaturesViewModel: return "zallavo";
            case SettingsViewModel: return "settings";
            case AddonsViewModel: return "addons";
            case BidWorkspaceViewModel bid: return BidScreenKey(bid);
            case ConnectViewModel: return "connect";
        }
        // The route checks run in a fixed order and the first substring hit wins. A route
        // containing both "inbox" and "settings" yields "inbox", so moving a line changes the
        // result.
        if (loc.Contains("inbox", StringComparison.OrdinalIgnoreCase)) return "inbox";
        if (loc.Contains("interested", StringComparison.OrdinalIgnoreCase)) return "interested";
        // The "all" check needs "/all" or a trailing "all" rather than a plain substring.
        // "//interested" is already caught one line up.
        if (loc.Contains("/all", StringComparison.OrdinalIgnoreCase) ||
            loc.EndsWith("all", StringComparison.OrdinalIgnoreCase)) return "all";
        if (loc.Contains("dashboard", StringComparison.OrdinalIgnoreCase)) return "dashboard";
        if (loc.Contains("library", StringComparison.OrdinalIgnoreCase)) return "library";
        if (loc.Contains("sources", StringComparison.OrdinalIgnoreCase)) return "sources";
        if (loc.Contains("buyer-accounts", StringComparison.OrdinalIgnoreCase)) return "buyer-accounts";
        if (loc.Contains("/log", StringComparison.OrdinalIgnoreCase)) return "log";
        if (loc.Contains("zallavo", StringComparison.OrdinalIgnoreCase)) return "zallavo";
        if (loc.Contains("settings", StringComparison.OrdinalIgnoreCase)) return "settings";
        if (loc.Contains("addons", StringComparison.OrdinalIgnoreCase)) return "addons";
        // A bid route with no recognised view model takes the bid from ActiveBid. If no bid is
        // found, BidScreenKey(null) gives plain "bid".
        if (loc.Contains("/bid", StringComparison.OrdinalIgnoreCase)) return BidScreenKey(ActiveBid());
        return "";
    }

    /// <summary>Process-specific menu keys match HelpCatalog BidScreens exactly.</summary>
    private static string BidScreenKey(BidWorkspaceViewModel? bid)
    {
        // The focus is trimmed and lower-cased before matching. " Docs " becomes "bid-docs", any
        // focus not in the list becomes "bid", and a null bid or focus also gives "bid".
        var focus = bid?.ProcessFocus?.Trim().ToLowerInvariant();
        return focus switch
        {
            // Wizard + legacy process focuses map to existing BidScreens keys.
            "overview" or "docs" or "gaps" or "read" or "extract" or "compare" or
            "iterate" or "review" or "decide" or "polish" or "draft" =>
                "bid-" + focus,
            _ => "bid",
        };
    }

    /// <summary>Help key for the workspace underneath us (the page that sent the call).</summary>
    public string CurrentTopicId()
    {
        // host is already the top modal when one exists. top then looks one level further, at the
        // modal stack of that page's own navigation.
        var host = WorkspacePage();
        var top = host?.Navigation.ModalStack.LastOrDefault();

        // An update prompt wins over help, and help wins over the workspace underneath. So opening
        // context help from inside the help window gives the contents topic.
        if (top is UpdatePromptPage)
            return "update";
        if (top is HelpPage)
            return "contents";
        if (host is UpdatePromptPage)
            return "update";

        // Bid and settings screens pass their current section so help can open a more specific
        // topic. The other screens map to a fixed key.
        switch (TopicViewModel(host))
        {
            case BidWorkspaceViewModel bid:
                return HelpCatalog.Resolve("bid", bid.Section);
            case SettingsViewModel settings:
                return HelpCatalog.ResolveSettings(settings.HelpSection);
            case DashboardViewModel: return "dashboard";
            case InboxViewModel: return "inbox";
            case InterestedViewModel: return "interested";
            case AllViewModel: return "all";
            case ZallavoFeaturesViewModel: return "zallavo";
            case LibraryViewModel: return "library";
            case SourcesViewModel: return "sources";
            case BuyerAccountsViewModel: return "buyer-accounts";
            case LogViewModel: return "log";
            case ConnectViewModel: return "connect";
        }

        // If no view model matches, the current shell route is handed to HelpCatalog.Resolve, and
        // that result is returned.
        var route = WorkspaceShell()?.CurrentState?.Location?.OriginalString ?? "";
        return HelpCatalog.Resolve(route);
    }

    private static Shell? WorkspaceShell()
    {
        // Prefers the root page of the first window that hosts a Shell. Shell.Current is only the
        // fallback, used when no window root is a Shell.
        return Application.Current?.Windows
                   .Select(w => w.Page)
                   .OfType<Shell>()
                   .FirstOrDefault()
               ?? Shell.Current;
    }

    private static Page? WorkspacePage()
    {
        // Returns the topmost modal pushed on the current shell page, or the page itself when its
        // modal stack is empty.
        var page = WorkspaceShell()?.CurrentPage;
        return page?.Navigation.ModalStack.LastOrDefault() ?? page;
    }

    private static object? TopicViewModel(Page? page)
    {
        // A page whose binding context is an AppChromeViewModel is a wrapper. Its real subject is
        // the bid held by the chrome control in its Content.
        if (page?.BindingContext is not null and not AppChromeViewModel)
            return page.BindingContext;

        if (page is ContentPage { Content: ProcurementMaui.Views.Controls.AppChrome chrome } &&
            chrome.BindingContext is AppChromeViewModel wrapper &&
            wrapper.Bid is not null)
        {
            return wrapper.Bid;
        }

        // Reached when the chrome holds no bid, or the page is not a ContentPage with an AppChrome
        // as its content. In that case the wrapper or a null context is returned unchanged.
        return page?.BindingContext;
    }

    /// <summary>
    /// The toolkit generates a command for each [RelayCommand] method, named after the method
    /// without its Async suffix; this one becomes ShowContextHelpCommand.
    /// </summary>
    [RelayCommand]
    public Task ShowContextHelpAsync() =>
        OpenHelpAsync(CurrentTopicId());

    /// <summary>
    /// Contents and About pass pin: true; context help does not pin.
    /// </summary>
    [RelayCommand]
    public Task ShowHelpContentsAsync() =>
        OpenHelpAsync("contents", pin: true);

    [RelayCommand]
    public Task ShowAboutAsync() =>
        OpenHelpAsync("about", pin: true);

    /// <summary>Re-show the pinned help window when changelog loads (entries on top).</summary>
    public Task FollowHelpIfOpenAsync() =>
        _help.FollowAsync(CurrentTopicId());

    [RelayCommand]
    public Task ShowAssistantAsync()
    {
        // The assistant needs a bid. Without one, the user gets an alert and the assistant service
        // is not called.
        var bid = ActiveBid();
        if (bid is null)
            return PageActions.AlertAsync("Konio", "Open a bid workspace first.");

        return _assistant.ShowAsync(bid);
    }

    private static BidWorkspaceViewModel? ActiveBid()
    {
        // Looks in order at the static current bid, then the top page's context, then the bid held
        // by the registered chrome view model. The first one that is not null wins.
        return BidWorkspaceViewModel.Current
               ?? (WorkspacePage()?.BindingContext as BidWorkspaceViewModel)
               ?? IPlatformApplication.Current?.Services
                    .GetService<AppChromeViewModel>()?.Bid;
    }

    public async Task OpenHelpAsync(string topicId, bool pin = false)
    {
        // A null, empty or whitespace topic falls back to the contents page. Errors from the help
        // service are shown as an alert instead of reaching the caller.
        var tid = string.IsNullOrWhiteSpace(topicId) ? "contents" : topicId;
        try
        {
            await _help.ShowAsync(tid, pin);
        }
        catch (Exception ex)
        {
            await PageActions.AlertAsync("Help", ex.Message);
        }
    }

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        try
        {
            // Any exception from the update check is turned into an alert titled for this action.
            await _updates.CheckFromUiAsync();
        }
        catch (Exception ex)
        {
            await PageActions.AlertAsync("Check for updates", ex.Message);
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Refresh the current view only — plus the shared What next candidate
        // list.
        var page = Shell.Current?.CurrentPage;
        // Uses Shell.Current directly, so the refresh targets the page the shell itself reports.
        var ctx = page?.BindingContext;
        try
        {
            switch (ctx)
            {
                case DashboardViewModel dv:
                    await dv.RefreshCommand.ExecuteAsync(null);
                    break;
                case InboxViewModel inbox:
                    await inbox.ReloadCommand.ExecuteAsync(null);
                    break;
                case InterestedViewModel interested:
                    await interested.ReloadCommand.ExecuteAsync(null);
                    break;
                case AllViewModel all:
                    await all.SearchCommand.ExecuteAsync(null);
                    break;
                case ZallavoFeaturesViewModel zallavoFeatures:
                    await zallavoFeatures.RefreshCommand.ExecuteAsync(null);
                    break;
                case SourcesViewModel sources:
                    await sources.RefreshCommand.ExecuteAsync(null);
                    break;
                case BuyerAccountsViewModel buyerAccounts:
                    await buyerAccounts.RefreshCommand.ExecuteAsync(null);
                    break;
                case LibraryViewModel lib:
                    await lib.RefreshCommand.ExecuteAsync(null);
                    break;
                case LogViewModel log:
                    await log.RefreshCommand.ExecuteAsync(null);
                    break;
                case SettingsViewModel settings:
                    await settings.AppearingCommand.ExecuteAsync(null);
                    break;
                case AddonsViewModel addons:
                    await addons.AppearingCommand.ExecuteAsync(null);
                    break;
                case BidWorkspaceViewModel bid:
                    await bid.LoadCommand.ExecuteAsync(null);
                    break;
                // Help has no reload command. Assigning Topic from TopicId re-applies the current
                // topic.
                case HelpViewModel help:
                    help.Topic = help.TopicId;
                    break;
                default:
                    // Any other page gets its Appearing event sent again, so it reruns its own
                    // on-appear loading.
                    page?.SendAppearing();
                    break;
            }
            // The explorer list is reloaded after every screen refresh. If the screen refresh
            // throws, this reload is skipped and only the alert is shown.
            await _explorer.ReloadCommand.ExecuteAsync(null);
        }
        catch (Exception ex)
        {
            await PageActions.AlertAsync("Refresh", ex.Message);
        }
    }

    [RelayCommand]
    private async Task OpenSettingsAsync()
    {
        await GoAsync("//settings");
    }

    [RelayCommand]
    private async Task OpenAddonsAsync()
    {
        await GoAsync("//addons");
    }

    [RelayCommand]
    private Task OpenNoticeBrowserAsync()
    {
        // With no selection, the URL, description and id are all passed as null, and the window
        // title falls back to a generic label.
        var opp = _explorer.SelectedItem;
        return PortalBrowser.OpenAsync(
            opp?.Url,
            string.IsNullOrWhiteSpace(opp?.Title) ? "Notice browser" : opp!.Title,
            "Load the listing first. What next looks for the buyer's e-tendering site in the page. " +
            "Find a Tender is a public listing — do not create an account there.",
            opp?.Description,
            opp?.Id);
    }

    [RelayCommand]
    private async Task OpenDashboardAsync()
    {
        await GoAsync("//dashboard");
    }

    [RelayCommand]
    private async Task OpenInboxAsync()
    {
        // The explorer filter is set before navigating, so the shared list already matches the
        // destination screen when it appears.
        _explorer.Filter = "new";
        await GoAsync("//inbox");
    }

    [RelayCommand]
    private async Task OpenInterestedAsync()
    {
        _explorer.Filter = "interested";
        await GoAsync("//interested");
    }

    [RelayCommand]
    private async Task OpenAllAsync()
    {
        _explorer.Filter = "all";
        await GoAsync("//all");
    }

    [RelayCommand]
    private async Task OpenZallavoAsync()
    {
        await GoAsync("//zallavo");
    }

    [RelayCommand]
    private async Task OpenLibraryAsync()
    {
        await GoAsync("//library");
    }

    [RelayCommand]
    private async Task OpenSourcesAsync()
    {
        await GoAsync("//sources");
    }

    [RelayCommand]
    private async Task OpenBuyerAccountsAsync()
    {
        await GoAsync("//buyer-accounts");
    }

    [RelayCommand]
    private async Task OpenLogAsync()
    {
        await GoAsync("//log");
    }

    [RelayCommand]
    private async Task FindAsync()
    {
        // Find goes to the All route but leaves the explorer filter unchanged, unlike
        // OpenAllAsync.
        await GoAsync("//all");
    }

    [RelayCommand]
    private async Task CopyTitleAsync()
    {
        var page = Shell.Current?.CurrentPage;
        // Title precedence is the bid title, then any BaseViewModel title, then the page title,
        // then a fixed fallback. Blank view model titles are skipped.
        var title = page?.BindingContext is BidWorkspaceViewModel bid && !string.IsNullOrWhiteSpace(bid.Title)
            ? bid.Title
            : page?.BindingContext is BaseViewModel vm && !string.IsNullOrWhiteSpace(vm.Title)
                ? vm.Title
                : page?.Title ?? "Keryx";

        await Clipboard.Default.SetTextAsync(title);
    }

    [RelayCommand]
    private async Task OpenProposalsFolderAsync()
    {
        try
        {
            // Opens the proposals root folder. Errors are shown as an alert.
            await _proposals.OpenPathAsync(_proposals.GetRootPath());
        }
        catch (Exception ex)
        {
            await PageActions.AlertAsync("Could not open folder", ex.Message);
        }
    }

    /// <summary>Pull the app's current source definitions from Prilabex so the inbox sees every active source.</summary>
    [RelayCommand]
    private async Task FetchActiveSourcesAsync()
    {
        // When already on the inbox, fetching runs right away. Otherwise it navigates to the inbox
        // first.
        var page = Shell.Current?.CurrentPage;
        if (page?.BindingContext is InboxViewModel inbox)
        {
            await inbox.FetchSourcesCommand.ExecuteAsync(null);
            return;
        }

        await GoAsync("//inbox");
        // GoAsync swallows navigation errors. This check is what stops the fetch when the inbox
        // did not actually open.
        if (Shell.Current?.CurrentPage?.BindingContext is InboxViewModel inbox2)
            await inbox2.FetchSourcesCommand.ExecuteAsync(null);
    }

    /// <summary>Select the synced shortlist and explicitly run Prilabex addenda checks.</summary>
    [RelayCommand]
    private async Task CheckAddendaAsync()
    {
        // The chosen option's text is returned and matched below by exact string, so an option's
        // label and its case must change together.
        var choice = await PageActions.SheetAsync(
            "Check addenda",
            null,
            ["Select all synced and check",
            "Check selected synced only",
            "Select all synced only"]);

        // A dismissed sheet returns null, empty or "Cancel". Any of these ends the action before
        // navigating.
        if (choice is null or "" or "Cancel")
            return;

        var page = Shell.Current?.CurrentPage;
        // Reuses the open inbox if there is one. Otherwise it navigates there, and gives up
        // silently if the new page is not an inbox.
        if (page?.BindingContext is not InboxViewModel inbox)
        {
            await GoAsync("//inbox");
            if (Shell.Current?.CurrentPage?.BindingContext is InboxViewModel opened)
                inbox = opened;
            else
                return;
        }

        // A label that matches no case does nothing.
        switch (choice)
        {
            case "Select all synced and check":
                await inbox.InboxTriageAllCommand.ExecuteAsync(null);
                break;
            case "Check selected synced only":
                await inbox.TriageCheckCommand.ExecuteAsync(null);
                break;
            case "Select all synced only":
                await inbox.SelectAllSyncedCommand.ExecuteAsync(null);
                break;
        }
    }

    /// <summary>
    /// Show the three handoff tiers in plain wording instead of Markdown-looking
    /// service IDs such as PACK:CLI_PLUS_CODEX.
    /// </summary>
    /// <remarks>
    /// Local proposal writing only creates/refreshes the files Codex needs. Codex
    /// still owns the actual drafting work and its timeout; Keryx must not run
    /// Codex through a fixed 120-second GUI watchdog.
    /// </remarks>
    [RelayCommand]
    private async Task WritePackAsync()
    {
        var page = Shell.Current?.CurrentPage;
        // Only a page bound directly to a bid works here. A bid reached through the chrome wrapper
        // or ActiveBid is not used.
        if (page?.BindingContext is not BidWorkspaceViewModel bid)
        {
            await PageActions.AlertAsync("Write pack", "Open a tender first.");
            return;
        }
        // Submitted, won and lost bids are refused, so only bids still in preparation can have
        // their files written.
        if (bid.Phase is BidPhase.Submitted or BidPhase.Won or BidPhase.Lost)
        {
            await PageActions.AlertAsync(
                "Write pack",
                "Write pack is for bid preparation. Move the process forward before preparing or rewriting proposal files.");
            return;
        }

        // Spell out exactly how Konio is involved — don't guess. CLI packs hand
        // off to Codex; the desktop pack drafts inside the app via Konio.
        var choice = await PageActions.SheetAsync(
            "Write proposal",
            null,
            ["CLI — reasoned draft for Codex",
            "CLI + Codex — writer + reviewer handoff",
            "Desktop — drafted by Konio in the app"]);

        // Dismissing the sheet writes nothing.
        if (choice is null or "" or "Cancel")
            return;

        // The two CLI options call the same WritePack command with a different pack id and then
        // show an alert. The desktop option calls DraftProposalCommand and shows no alert.
        switch (choice)
        {
            case "CLI — reasoned draft for Codex":
                await bid.WritePackCommand.ExecuteAsync("PACK:CLI");
                await PageActions.AlertAsync(
                    "CLI handoff created",
                    "Prepared files for Codex to draft a reasoned CLI proposal from the tender data and photographs. Keryx is not making that decision; open Codex when ready.");
                break;

            case "CLI + Codex — writer + reviewer handoff":
                await bid.WritePackCommand.ExecuteAsync("PACK:CLI_PLUS_CODEX");
                await PageActions.AlertAsync(
                    "Codex handoff created",
                    "Prepared files for Codex CLI workflows. In your terminal, run: konio solve path/to/CODEX-SOLVER.md ahead. That creates the actual proposal. Add --write-proposal only when you want the completed solve written into the proposal for review and feeding forward.");
                break;

            case "Desktop — drafted by Konio in the app":
                await bid.DraftProposalCommand.ExecuteAsync(null);
                break;
        }
    }

    [RelayCommand]
    private void Exit()
    {
        // Does nothing when there is no current application.
        Application.Current?.Quit();
    }

    private static async Task GoAsync(string route)
    {
        try
        {
            // Callers continue after a failed navigation, because the error becomes an alert and
            // is not rethrown. Any follow-up work must check the current page again.
            await Shell.Current.GoToAsync(route);
        }
        catch (Exception ex)
        {
            await PageActions.AlertAsync("Go", ex.Message);
        }
    }

    // ------ Opportunity search-result switching (Find window) ------
    //
    // Find shows the shared list; these menu commands switch which stored
    // result set we're viewing. Every command is always enabled — the set can
    // be empty, and the Find window makes the current set's meaning explicit.

    [RelayCommand]
    private Task ShowNewListAsync() => _explorer.ShowNewCommand.ExecuteAsync(null);

    /// <summary>
    /// Each list switch calls the matching explorer command with a null parameter and returns its
    /// task.
    /// </summary>
    [RelayCommand]
    private Task ShowInterestedListAsync() => _explorer.ShowInterestedCommand.ExecuteAsync(null);

    [RelayCommand]
    private Task ShowAllListAsync() => _explorer.ShowAllCommand.ExecuteAsync(null);

    [RelayCommand]
    private Task ShowBiddingListAsync() => _explorer.ShowBiddingCommand.ExecuteAsync(null);

    [RelayCommand]
    private Task ShowClosedListAsync() => _explorer.ShowClosedCommand.ExecuteAsync(null);

    /// <summary>
    /// Same reload that RefreshAsync runs after refreshing a screen.
    /// </summary>
    [RelayCommand]
    private Task RefreshListAsync() => _explorer.ReloadCommand.ExecuteAsync(null);

    // ------ Opportunity item actions (Actions menu) ------

    [RelayCommand]
    private Task OpenSelectedOpportunityAsync() => _explorer.OpenSelectedCommand.ExecuteAsync(null);

    /// <summary>
    /// These act on whatever the explorer has selected. This class does no selection check of its
    /// own.
    /// </summary>
    [RelayCommand]
    private Task MarkSelectedInterestedAsync() => _explorer.MarkInterestedCommand.ExecuteAsync(null);

    [RelayCommand]
    private Task MarkSelectedNotInterestedAsync() => _explorer.MarkNotInterestedCommand.ExecuteAsync(null);

    [RelayCommand]
    private Task MarkSelectedNotApplicableAsync() => _explorer.MarkNotApplicableCommand.ExecuteAsync(null);

    // ------ Global pipeline actions: usable from any lifecycle screen ------
    // These delegate to the view model's own commands so downloads, AI fit, and
    // provenance behave identically whether you click the button or the menu.

    /// <summary>Download every scanned interested row to its portal or file link.</summary>
    [RelayCommand]
    private Task CollectInterestedDocsAsync() =>
        RunAfterAsync("//interested", () => InterestedViewModel.Current?.CollectAllCommand);

    /// <summary>Run the saved restricted processor across downloaded interested rows.</summary>
    [RelayCommand]
    private Task ProcessInterestedDocsAsync() =>
        RunAfterAsync("//interested", () => InterestedViewModel.Current?.ProcessAllCommand);

    /// <summary>Score the interested rows that are still missing AI fit.</summary>
    [RelayCommand]
    private Task FitInterestedAsync() =>
        RunAfterAsync("//interested", () => InterestedViewModel.Current?.GenerateMissingAiCommand);

    /// <summary>Pull new Find a Tender + Manchester notices (incremental sync).</summary>
    [RelayCommand]
    private Task FetchNewNoticesAsync() =>
        RunAfterAsync("//inbox", () => InboxViewModel.Current?.FetchNewCommand);

    /// <summary>Triage every inbox notice currently in the catalog.</summary>
    [RelayCommand]
    private Task TriageAllAsync() =>
        RunAfterAsync("//inbox", () => InboxViewModel.Current?.InboxTriageAllCommand);

    /// <summary>
    /// Same route and command as TriageAllAsync, exposed under a second command name.
    /// </summary>
    [RelayCommand]
    private Task InboxTriageAllAsync() =>
        RunAfterAsync("//inbox", () => InboxViewModel.Current?.InboxTriageAllCommand);

    /// <summary>
    /// Each lambda reads InboxViewModel.Current only when RunAfterAsync invokes it, not when this
    /// command starts.
    /// </summary>
    [RelayCommand]
    private Task InboxTriage25Async() =>
        RunAfterAsync("//inbox", () => InboxViewModel.Current?.InboxTriage25Command);

    [RelayCommand]
    private Task InboxTriage50Async() =>
        RunAfterAsync("//inbox", () => InboxViewModel.Current?.InboxTriage50Command);

    [RelayCommand]
    private Task InboxTriage100Async() =>
        RunAfterAsync("//inbox", () => InboxViewModel.Current?.InboxTriage100Command);

    /// <summary>
    /// Runs the inbox's download command for its process list.
    /// </summary>
    [RelayCommand]
    private Task InboxDownloadDocsAsync() =>
        RunAfterAsync("//inbox", () => InboxViewModel.Current?.DownloadProcessListCommand);

    /// <summary>Dismiss all closed listings from every buyer's All and Interested
    /// lists — e-tendering's lifecycle (closed/awarded/cancelled) makes these
    /// unbiddable; Keep is the per-row way to override. Runs on the All page,
    /// which holds the shared passive roster.</summary>
    [RelayCommand]
    private Task DismissClosedAsync() =>
        RunAfterAsync("//all", () => AllViewModel.Current?.DismissClosedCommand);

    /// <summary>score every catalogued notice against the client's capability.</summary>
    [RelayCommand]
    private Task InboxFitAllAsync() =>
        RunAfterAsync("//inbox", () => InboxViewModel.Current?.CatalogFitAllCommand);

    /// <summary>
    /// The 25, 50 and 100 variants differ only in which inbox command the lambda returns.
    /// </summary>
    [RelayCommand]
    private Task InboxFit25Async() =>
        RunAfterAsync("//inbox", () => InboxViewModel.Current?.CatalogFit25Command);

    [RelayCommand]
    private Task InboxFit50Async() =>
        RunAfterAsync("//inbox", () => InboxViewModel.Current?.CatalogFit50Command);

    [RelayCommand]
    private Task InboxFit100Async() =>
        RunAfterAsync("//inbox", () => InboxViewModel.Current?.CatalogFit100Command);
}
