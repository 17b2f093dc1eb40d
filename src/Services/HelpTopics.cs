/*
 * Holds the app's built-in help screens as markdown text constants and registers each one under a
 * string id and a display title. The static constructor builds the ordered topic list first and
 * then derives a case-insensitive id map from that same list, so both views share the same topic
 * objects. Callers use All when they need an ordered index of topics and Lookup when they resolve
 * a topic by id. The text is compiled into the assembly, and no code here reads or writes help at
 * run time.
 */
namespace ProcurementMaui.Services;

/// <summary>Built-in help topics as markdown.</summary>
internal static class HelpTopics
{
    /// <summary>
    /// Case-insensitive map from topic id to topic, filled by the static constructor from All, so
    /// the two always hold the same topics. The indexer throws KeyNotFoundException for an unknown
    /// id, while TryGetValue returns false; a null key throws ArgumentNullException either way.
    /// Readonly only stops the field from being reassigned after type initialization.
    /// </summary>
    public static readonly Dictionary<string, HelpTopic> Lookup;

    /// <summary>
    /// Topics in the exact order they are registered below, with contents first. This is the only
    /// place that order is kept, because Lookup is unordered. It must be assigned before Lookup,
    /// which is built from it.
    /// </summary>
    public static readonly IReadOnlyList<HelpTopic> All;

    /// <summary>
    /// Registered under the id "contents" as the first entry of All. Its page names are plain text,
    /// not links, so nothing here resolves them to other ids. In a raw string literal, the leading
    /// whitespace up to the closing delimiter's column is removed from every line. The stored
    /// markdown therefore starts at column zero and its # headings render. Every content line must
    /// be indented at least that far, or the file does not compile.
    /// </summary>
    private const string Contents = """
        # Help contents

        Press **F1** on any page for help about that screen. Help opens in a small window that stays on top of Keryx so you can keep working. On Windows the same command is **Help → Help**. In a bid, **F2** or **Tools → Ask Selvizo** opens the assistant.

        ## Pages
        - Sign in — Google login and API address
        - Dashboard — pipeline counts, closings, mail and jobs
        - New bids — unreviewed notices with catalog Fit and evaluate buttons
        - Interested — bids you are watching or pursuing
        - All — the full opportunity catalog
        - Zallavo features — product facts, Ask, Trust & ops
        - Library — imported past proposals, outcomes, and search
        - Settings — theme, folders, Azure, email, matching (each section has its own topic)
        - Sources — fetch coverage and portal register links
        - Buyer accounts — aggregator-found buyer sites; create an account or store a login in the vault
        - Activity log — recent server work
        - Bid workspace — one opportunity from docs through the response. Each process step has its own main menu (Documents, Extract, …)
        - View → Text size — Small is current; Medium 140%; Large 200%; Extra large 250%
        - Portal browser — in-app register / subscribe

        ## Chrome
        The **menu** is a full-width strip under the window title. The **left list** is New, Interested, All, Bidding, and Closed. Click a notice to open the bid process at documents. Drag the bar between the list and the workspace to resize; the pointer becomes left-right arrows over that bar. The **status bar** shows when mail and sources were last checked.

        ## Menus (Windows)
        - **File** — refresh, open the proposals or bid pack folder, settings, exit
        - **Edit** — copy the current title, jump to All
        - **View** — Dashboard, New bids, Interested, All, Zallavo, Library, Settings
        - **Current screen** — a named menu (New bids, All, Interested, …) with that page's tools. On New bids: **Catalog Fit** and **AI triage** each have All / 25 / 50 / 100, plus download-and-process documents
        - **Opportunity** — left-list filters and evaluate the selected notice
        - **Bid** — process steps and draft/polish (only while a bid is open)
        - **Tools** — Selvizo, fetch sources, addenda
        - **Help** — this help, contents, check for updates, about
        """;

    /// <summary>
    /// Registered as "connect". It covers signing in, the default API address and recovery after a
    /// 401, so it is the topic for the sign-in screen.
    /// </summary>
    private const string Connect = """
        # Sign in

        Keryx talks to the live Tenders site. You sign in with the same Google account that is allowed on tenders.example.

        ## What to do
        - Leave the URL as https://tenders.example unless you were told to point elsewhere
        - Tap **Sign in with Google**
        - Windows opens the system browser and returns here; Android uses procurement://auth

        ## If sign-in fails
        - Confirm the account is on the site approval list
        - Check the API URL has no trailing junk
        - After a 401 mid-session, Keryx sends you back here so you can sign in again
        """;

    /// <summary>
    /// Registered as "dashboard". Each bullet names the page a card opens, which a maintainer must
    /// keep in step if the navigation changes.
    /// </summary>
    private const string Dashboard = """
        # Dashboard

        Snapshot of the pipeline and catalog. Counts are live from the server, not a local cache.

        ## Pipeline cards
        - **Active interested** — still on the working list (opens Interested)
        - **Bids in progress** — marked bid-on
        - **Missed close** — you marked them after the door shut
        - **Didn't fit** — interested, then judged a poor product match
        - **Dismissed** — removed from Interested (opens All)

        ## Catalog
        - **Open opportunities** / **Unreviewed open** — everything still live, and those you have not flagged (opens New bids)
        - Closing-soon rows open that bid workspace

        ## Status lines
        Mail, source last-run, and background jobs (AI fit, triage, fetch). Use **File → Refresh** or the toolbar Refresh to reload.

        ## Related
        - Interested for the working list
        - Sources (under Settings) if a feed looks stale
        """;

    /// <summary>
    /// Registered as "inbox" but titled New bids. It is the longest topic and describes the per-row
    /// evaluate buttons, the batch sizes (All, 25, 50, 100) and the document download job with its
    /// retry flow. Because it is const, any edit here changes the shipped text only after a
    /// rebuild.
    /// </summary>
    private const string Inbox = """
        # New bids

        Full-width queue of notices you have not evaluated yet. Same listing shape as All, with evaluate buttons on each row.

        ## On each row
        - **Catalog fit** — Roadmap inventory + live **code vector** hits. Physical maintenance-service contracts are marked not applicable. If the listing is unclear, documents are collected and read first.
        - **Interested** — move it to the working list
        - **Skip** — not interested
        - **N/A** — outside Zallavo (goods, labour, junk)
        - **Open** — bid workspace overview

        ## New bids menu
        **Catalog Fit** and **AI triage** each score All, 25, 50, or 100 notices. Catalog Fit is the full write-up; triage is a cheaper match/skip pass with suggested dismissals.

        **Download and process documents** collects and rips RFP/RFI files for every notice in the list. The status bar shows `Downloading x/n` (and issue counts). Double-click that line for an owned window: left is the list and filters (fixed), right is findings plus the notice currently downloading. Escape or Close dismisses it. If most notices will be skipped (no stored supplier account, or Find a Tender with no OCDS files), the findings pane says so. **Do not create a Find a Tender account** — that board is the first-level listing. Buyer-site lookup runs as soon as a notice is grabbed (and again for unreviewed aggregator rows already in the catalog). The list shows **Buyer · host** when we found the real site, or a red **Buyer unknown** flag when we still only have the aggregator listing. Files come from the OCDS API or the buyer's e-tendering site when that URL is in the notice metadata. The job remembers both: listing only, listing + buyer site, or listing + buyer documents. **Open listing** / **Open buyer site** use the notice browser. Create-account links appear only for login-gated portals. **Explain issues** asks Azure AI what failed; apply an overlay yourself, then **Retry failed** — retries are never automatic.

        Document downloaders are full addon scripts (Find a Tender uses the public OCDS API — HTML notice pages return 403 and are skipped, not failed). The job window updates rows in place. **Explain issues** asks Azure AI what failed; apply a script or overlay yourself, then **Retry failed**.

        ## Related
        - Interested — after you keep a notice
        - All — the full catalog including reviewed rows
        """;

    /// <summary>
    /// Registered as "interested". It points the reader to the left list for the working set and to
    /// New bids for incoming notices, so it should change together with those topics.
    /// </summary>
    private const string Interested = """
        # Interested

        Notices you flagged to watch or bid. The working list is the **left explorer**; this page is a short landing card. Incoming notices start on **New bids**.

        ## Left list
        New, Interested, All, Bidding, Closed, plus search. Click a row you already want to open the workspace at **documents** (process step 2).

        ## Interested menu
        **Catalog Fit** All / 25 / 50 / 100, collect and process documents, and mine phrases.

        ## Related
        - New bids — evaluate incoming notices
        - All — find more notices
        - Bid workspace — documents through draft and polish
        """;

    /// <summary>
    /// Named AllPage but registered under the id "all" with the title All opportunities. It
    /// describes the Opportunity menu actions that act on the row selected in the left list.
    /// </summary>
    private const string AllPage = """
        # All opportunities

        The full catalog from every configured source. Search lives on the left list. Opening a row starts the bid process at documents.

        ## Opportunity menu
        - **All list** — switch the explorer to the catalog
        - **Fetch new notices** — pull from active sources
        - **AI triage** — rank a slice with Azure AI (results appear on this page)
        - **Dismiss closed** — mark unreviewed items that have already closed

        Mark interested / skip / not applicable from the same menu after you select a row on the left.
        """;

    /// <summary>
    /// Registered as "zallavo". It explains where the product catalog used by Fit comes from and
    /// which overlays stay local. Other topics such as settings-fit and bid-fit refer back to the
    /// watermark described at its end.
    /// </summary>
    private const string Zallavo = """
        # Zallavo features

        Product truth used by Fit and proposal answers. The live catalog comes from Roadmap (`GET /api/inventory`). Operator facts and Trust & ops stay as local overlays.

        ## Facts about Zallavo
        Free-form bullets. Fit and Ask treat these as high-confidence truth (hosting region, modules you actually ship, and so on). Save writes them back. Turn on **Refresh scoring** if Interested should re-queue after save.

        ## Ask the catalog
        Question in, short answer from the inventory plus your overlays.

        ## Trust & ops
        Structured stances (yes / no / partial / unknown) plus notes. Used when a buyer asks about security, residency, or operating model.

        ## Watermark
        The catalog summary can show which product commit SHAs Fit last used. Tenders never writes the Roadmap inventory.
        """;

    /// <summary>
    /// Registered as "library". It covers outcome tracking and similarity search over imported
    /// proposals, the same index that bid chat and Similar use.
    /// </summary>
    private const string Library = """
        # Proposal library

        Imported past bids and RFIs with a local vector index on the Tenders server. Use this to remember what happened and to feed later bid work.

        ## Outcomes and notes
        Set outcome (submitted, shortlisted, no-bid, awarded, lost) and write why. Zalrator is shortlisted; PELSATO was submitted and did not reach that round. Add more as you go.

        ## Search
        Search finds similar chunks from our responses, claims, and notes — not just buyer PDFs. Bid chat and Similar also use this index.

        ## Related
        - Bid workspace Similar — past packs next to related notices
        - Proposals folder — the source packs under `zallavo-docs\proposals`
        """;

    /// <summary>
    /// Registered as "settings" and serves as the parent page. Each section it lists has its own
    /// "settings-…" topic further down, reached by pressing F1 inside that section.
    /// </summary>
    private const string Settings = """
        # Settings

        Configuration for this machine and the shared Tenders backend. Open a section from the list (or ☰), then press **F1** for help about that section.

        ## Sections
        Appearance, API & folders, Azure, Email & portals, Matching, Fit overview, Help & updates. Sources and the activity log live under Settings on the rail.

        ## Related
        - Sources — fetch coverage
        - Activity log — recent server work
        """;

    /// <summary>
    /// Registered as "settings-appearance". The text size percentages here (140, 200, 250) also
    /// appear in the contents topic and must be kept in agreement by hand, since both are separate
    /// literals.
    /// </summary>
    private const string SettingsAppearance = """
        # Settings · Appearance

        Theme and text size for this machine. It does not change the website for other browsers.

        ## What to do
        Pick System, Light, or Dark, then **Apply theme**. System follows Windows.
        Text size is also on **View → Text size**. Small is today's size. Medium is 140%, Large 200%, Extra large 250%. Every label, button, and field scales.

        ## Related
        The rest of Settings (API, Azure, Matching) is unchanged by theme.
        """;

    /// <summary>
    /// Registered as "settings-api". The path placeholder in braces is literal text in the
    /// markdown. A raw string with single-quote delimiters does no interpolation, so braces need no
    /// escaping.
    /// </summary>
    private const string SettingsApi = """
        # Settings · API & folders

        Where Keryx talks to Tenders and where bid packs are written.

        ## API
        Base URL is normally https://tenders.example. Leave it unless you were told otherwise.

        ## Folders
        - **Use Zallavo repo** — packs under `zallavo-docs\proposals\selvizo\{name}\`
        - **Documents fallback** — for machines without that checkout
        - File → Open proposals folder jumps to the same root

        ## Related
        Bid workspace **Write pack** uses this folder. It does not overwrite `proposal/` drafts.
        """;

    /// <summary>
    /// Registered as "settings-azure". It notes that secret names use hyphens in the vault and
    /// underscores in Settings, a naming rule a reader may need when adding a secret.
    /// </summary>
    private const string SettingsAzure = """
        # Settings · Azure

        Key Vault and Azure OpenAI used by Fit, triage, and bid chat.

        ## Key Vault
        Shared vault `kv-zallavo-shared-cae`. Paste the vault URL and test. Secrets use `-` in the vault and `_` in Settings.

        ## Azure OpenAI
        Endpoint, deployment, and keys. **Test Azure AI** proves a chat call works. Status lines say whether the vault or the model answered.

        ## Related
        Fit overview (below) shows the prompts the server is actually using. Matching is the heuristic layer, not this.
        """;

    /// <summary>
    /// Registered as "settings-email". It covers both inbound mail checks and portal logins,
    /// including the rule that one shared supplier login serves every tenant of the same board.
    /// </summary>
    private const string SettingsEmail = """
        # Settings · Email & portals

        Mailbox download and portal logins for live fetches.

        ## Mail
        Gmail IMAP (app password) and SendGrid for outbound. **Test Gmail IMAP** proves the mailbox. Procurement senders plus portal URLs decide which mail looks like a tender.

        ## Portals
        One bids&tenders supplier login covers every daily-bids tenant. Paste a notice URL and ask **Do I need a new password?** — Azure AI (or the catalog) says whether to reuse an existing login or open a signup link. Register opens the in-app notice browser.

        ## Related
        Sources shows last-run per board. Red mail on the status bar means IMAP or classification failed.
        """;

    /// <summary>
    /// Registered as "addons" and placed after the settings entries in All, not beside them. It
    /// describes editable downloader scripts, where they live on the server, and that AI rewrites
    /// are never applied automatically.
    /// </summary>
    private const string Addons = """
        # Addons

        Each portal downloader and email digest is a C# script you can read in Keryx. There is no hidden compiled portal base.

        ## What you can do
        - Open a script, edit it, **Save**, then retry a download
        - **Improve with AI** to rewrite the script (never auto-applied)
        - **Reset to seed** to restore the shipped version
        - **Do I need a new password?** — one bids&tenders login covers all tenants; other hosts get a signup link when a new account is required

        Scripts live on the server volume under `/app/data/addons`. Seeds ship in `content/addons`.
        """;

    /// <summary>
    /// Registered as "settings-matching". It describes the heuristic layer only, and says the AI
    /// fit and triage pass is separate and shown read-only under Fit overview.
    /// </summary>
    private const string SettingsMatching = """
        # Settings · Matching

        Heuristic rank for the All list: capability hits, procurement intent, and exclusions.

        ## What you can edit
        Threshold, capability / procurement / negative terms, field weights, and score bands. **Reset & rescore** rebuilds All from the built-in seed plus your edits.

        ## Related
        AI fit / triage on Interested is a separate Azure pass. Fit overview shows both layers read-only.
        """;

    /// <summary>
    /// Registered as "settings-fit". It describes a read-only view and tells the reader where each
    /// scoring input is edited instead: Matching, the product facts page and Azure.
    /// </summary>
    private const string SettingsFit = """
        # Settings · Fit overview

        Read-only look at what scores opportunities today.

        ## What you see
        Heuristic rules and weights, plus the AI fit / triage prompts and a catalog excerpt. Edit rules under Matching; manage product facts on Zallavo features; Azure keys live under Azure.

        ## Related
        Bid workspace Fit uses this same catalog snapshot. The watermark is which product commit SHAs Fit last used.
        """;

    /// <summary>
    /// Registered as "settings-help". It documents the F1 behaviour of the help window itself, so
    /// it should change if the help window's behaviour changes.
    /// </summary>
    private const string SettingsHelp = """
        # Settings · Help & updates

        In-app help and Keryx self-update.

        ## Help
        **F1** or **Help → Help** opens a window for the screen you are on. It stays on top of Keryx. **Help contents** is the index. **About** is the product name and version.

        ## Updates
        **Check for updates** downloads the package for this device (Windows installer or Android APK) and restarts. Android never fetches the Windows exe. The app also listens for catalog changes over SSE and prompts when a build is published.
        """;

    /// <summary>
    /// Registered as "sources". It lists which boards support a live fetch and which are
    /// email-only, and names the Key Vault secret one source needs before it can fetch.
    /// </summary>
    private const string Sources = """
        # Sources

        Coverage for each procurement board Keryx can pull.

        ## Columns
        Last run, last successful pull, and total notices. Detail text explains email-only boards (MERX, BC Bid, and similar stay on Gmail).

        ## What you can do
        - **Fetch** on a row that supports live pull (CanadaBuys, CivicInfo, NS, Ontario, UK, SAM.gov when keyed). NBON is email-only.
        - **Fetch active** (Tools or ☰) runs every live source
        - **Register** / **Subscribe** opens the notice browser with that board's guidance

        ## Mail
        The header line is the last mailbox check. Red means IMAP or classification failed — fix Gmail under Settings.

        SAM.gov needs `sam_gov_api_key` in Key Vault. Quebec-only portals are out of scope.
        """;

    /// <summary>
    /// Registered as "buyer-accounts". It distinguishes the buyer's own portal from the aggregator
    /// listing that led to it, and states that saved credentials go to Key Vault.
    /// </summary>
    private const string BuyerAccounts = """
        # Buyer accounts

        Buyer e-tendering sites found on aggregator listings (Find a Tender, Contracts Finder, CivicInfo). This is not the aggregator itself — it is the real portal the buyer used.

        ## What you can do
        - **Create account** opens the signup page in the notice browser
        - **Open login** if you already have a supplier account
        - Save username and password — both go to Azure Key Vault (`kv-zallavo-shared-cae`)
        - One bids&tenders login covers every daily-bids tenant; do not create a second password for those hosts

        Filter **Needs account** to see portals we found but have no stored login for.

        ## Related
        Settings → Email & portals still holds Gmail and the built-in catalog. Sources is fetch coverage.
        """;

    /// <summary>
    /// Registered as "log". It is kept short because the screen only refreshes, toggles the
    /// background worker or returns to Settings.
    /// </summary>
    private const string Log = """
        # Activity log

        Recent server-side work: fetches, AI runs, mail, errors.

        ## ☰
        Refresh, start or stop the auto-check worker, or return to Settings.

        Use this when a count on Dashboard looks stale or a fetch seemed to hang. Kind plus message is enough to see whether a job is still running or failed.
        """;

    /// <summary>
    /// Registered as "bid" and acts as the parent for the "bid-…" topics. Its eleven numbered
    /// process steps are the sections the closing line says help follows as the user changes step.
    /// </summary>
    private const string Bid = """
        # Bid workspace

        One opportunity. The left list stays visible. Clicking a notice opens the **overview**: title, description, fit, assessment, cost, and process.

        ## Process
        1 Overview · 2 Documents · 3 Extract · 4 Compare · 5 Review · 6 Decide · 7 Draft · 8 Gaps · 9 Polish · 10 Read · 11 Iterate

        The header shows the close date, **heuristic (rules)** score, **AI assessment** score, **evaluation** (interested / not interested / not applicable / bid on / missed / didn't fit), and stage. Changing evaluation updates the left list. If the notice leaves that list, the workspace clears.

        ## Bid menu
        Short top level: Go to, Reassess, Ask Selvizo. Documents, Requirements, Fit, and Proposal are submenus.

        ## Local pack
        Opening a bid writes structured files under `proposals/selvizo\{folder}\`. **Write pack** refreshes those. It does **not** overwrite `proposal/` drafts.

        Press F1 after you change step — help follows the process section.
        """;

    /// <summary>
    /// Constant named BidDashboard and registered as "bid-dashboard" with the title Bid ·
    /// Dashboard, while its own heading reads Bid · Overview. The window title comes from the
    /// registration, not from this text.
    /// </summary>
    private const string BidDashboard = """
        # Bid · Overview

        The first screen for a notice. Title, description, buyer facts, heuristic and AI fit, the written assessment, cost to bid, and what is next in the process.

        **Reassess** on the Fit card reruns AI fit and the written brief, using the live catalog and comparable past work (for example Zalrator PD). Geography alone should not tank a notice we have already delivered for a similar buyer.

        Tap a process row to jump to that step. Open the notice link when you need the portal page. Bid → Reassess opportunity does the same from the menu.
        """;

    /// <summary>
    /// Registered as "bid-docs". It separates reading files into text from building the
    /// requirements list, a distinction the requirements topic repeats.
    /// </summary>
    private const string BidDocs = """
        # Bid · Docs

        Buyer files: the solicitation and addenda. The **Documents** main menu has the tools.

        ## Typical use
        - **Collect from buyer site** downloads the pack from the buyer portal
        - **Open buyer site** / **Open notice browser** when the portal needs a click
        - **Read files to text** turns PDFs and Office files into searchable text. It does not build the requirements list
        - **Sync RFP files** copies them into `rfp/` and `addenda/`
        - Extract zip members, then read files to text so Assess and Reqs can use them

        Do not save HTML as a zip. Bids&tenders prefers individual documents over a fake package.
        """;

    /// <summary>
    /// Registered as "bid-assess". It describes operator-only markdown that feeds Fit and the
    /// proposal outline, not customer-facing output.
    /// </summary>
    private const string BidAssess = """
        # Bid · Assess

        Your written read of the notice — bottom line, scope, risks.

        ## Typical use
        Draft or paste markdown. This feeds Fit and later the proposal outline. It is operator work, not the customer-facing PDF.
        """;

    /// <summary>
    /// Registered as "bid-fit". It lists the scoring dimensions and decision values a user can set,
    /// and when to refresh the AI fit.
    /// </summary>
    private const string BidFit = """
        # Bid · Fit

        Heuristic + AI scorecard against the Zallavo catalog.

        ## Typical use
        - Review dimension scores (tech, geography, security, past performance, effort)
        - Set a decision: go / pursue / watch / skip / no-bid
        - Read matches and gaps; they come from inventory facts, not from inventing modules
        - **Refresh AI fit** when the catalog watermark or the notice text changed

        Pursue/Go unlocks a comfortable Proposal path. You can still generate an outline earlier.
        """;

    /// <summary>
    /// Named BidWorking but registered as "bid-working-docs". It covers scratch folders that are
    /// neither buyer files nor the customer draft.
    /// </summary>
    private const string BidWorking = """
        # Bid · Working

        Local drafts and tool output (`working/`, `tools/`, extracts).

        ## Typical use
        Scratch files, Cursor prompts, and exports that are not the official RFP and not the customer draft. Open the Working or Tools folder from Actions when you want Explorer.
        """;

    /// <summary>
    /// Named BidEvaluate, registered as "bid-evaluate" and titled Bid · Requirements. It defines
    /// the Y / C / P / N answer codes and the met / partial / unmet / na statuses, and states that
    /// replacing or extracting requirements must keep final answers and agreement flags.
    /// </summary>
    private const string BidEvaluate = """
        # Bid · Requirements

        Extracted shall-statements and your answers. Filter All / Needs review / Done, or Match / Partial / Gap.

        **Walk with Selvizo** is the intended review: one requirement, surrounding text, concise reason, then settle match / partial / gap and move on. **Walk gaps** is the same walk on gap rows only.

        ## Codes
        Y / C / P / N (and Yes / No) map to have / configure / partial / not claimed. Status met / partial / unmet / na is your settlement of the row.

        ## Typical use
        - **Find reqs (rules)** pulls numbered / shall-must lines with no AI. Needs **Read files to text** first
        - **Find reqs (AI)** asks Azure to build the requirements list from that same text
        - **Read files to text** on this screen is the same Documents action — it prepares files, it does not invent rows
        - Extract or replace requirements without losing Final, Agree, or comments
        - Set draft then final codes; comments are what you paste on the portal
        - Walk with Selvizo, or Cursor remaining-prompt for unanswered rows

        Replace/extract must keep Final/Agree. The server merge is scoped to this opportunity.
        """;

    /// <summary>
    /// Registered as "bid-proposal". It describes the on-disk proposal folder as the source of
    /// truth and states that neither Generate draft nor Write pack overwrites existing files there.
    /// </summary>
    private const string BidProposal = """
        # Bid · Proposal

        Customer-facing markdown in the pack `proposal/` folder. This is the source of truth on disk. Edit it as formatted text. Keryx stores markdown, not a Word file.

        **Generate draft** writes `response.md` from the walk, outline, and past packs. It will not overwrite an existing file. **Polish this draft** rewrites the open file in your voice. **Keep this voice** / **Never this phrasing** teaches Selvizo what you like. **Mark as read** / **I am happy** tick the last bid-process steps.

        ## Document roles
        - **Submit** — the file you convert to PDF (name contains Response or Submission)
        - **Transmittal** — cover letter (`00-` or transmittal)
        - **Appendix** — matrices and attachments
        - **Internal** — README, BEFORE-SUBMIT, and similar checklists

        ## Editing
        Tap a markdown file and use the formatted editor (headings, lists, tables, images). **Save** writes the `.md`. **Open in Word** makes a matching `.docx` and launches Word. When Word closes that file, Keryx asks whether to update the markdown so tables and images stay in sync. Reload from disk after Cursor or Explorer changes. **Open proposal/** opens that folder. **Write pack** never overwrites these files.

        Outline, compliance, questions, and pricing below the drafts are workspace stubs, not the submit PDF.
        """;

    /// <summary>
    /// Registered as "bid-assistant". It describes the assistant as a separate always-on-top window
    /// opened with F2, not a section of the bid rail.
    /// </summary>
    private const string BidAssistant = """
        # Bid · Assistant

        Selvizo sits in an always-on-top window, not in the bid rail. It sees the screen and draft you are on.

        ## Typical use
        Open it with **F2**, **Tools → Ask Selvizo**, or the chat glyph under the bid sections. Ask about the open proposal, requirements, or Fit. Notes now live on the bid Dashboard. Escape closes the tool.
        """;

    /// <summary>
    /// Registered as "portal" and titled Notice browser. It explains why an in-app browser exists
    /// alongside automated download and how a found buyer URL is stored on the notice for later
    /// downloads.
    /// </summary>
    private const string Portal = """
        # Notice browser

        In-app browser Keryx uses to load a notice the way you would, then recommend the next step.

        ## Why it exists
        Automated download sees the listing URL and any public API (OCDS on Find a Tender). It cannot read WAF-blocked HTML. The built-in browser can show the real page. **What next** (and auto-inspect after load) sends the visible URL, text, and links to a heuristic plus Azure AI. It looks for document files, a login/signup, or the buyer's actual e-tendering site (bids&tenders, Jaggaer, In-Tend, …). Buyer lookup also runs at grab time from OCDS/metadata. When a buyer URL is found it is stored on the notice as `buyer_url` so later downloads know we have the listing and the real site. If we cannot find it, the row stays on the aggregator and shows **Buyer unknown**.

        ## Typical use
        **Opportunity → Open in notice browser**, **Tools → Notice browser**, or **Open notice** on a download row. Type an address if you need a different page. Follow a finding to navigate there. **External** opens the system browser. Escape or Close dismisses the window.

        Find a Tender / Contracts Finder listings are public — do not create an account there. Create an account only on the buyer portal if that site asks for one.

        Authorized personal use of public procurement sites only — no WAF or CAPTCHA bypass.
        """;

    /// <summary>
    /// Registered as "update". It describes what the self-update does on each platform and where to
    /// go if it fails.
    /// </summary>
    private const string Update = """
        # App update

        A newer Keryx installer is on the site. Download applies it and restarts this machine.

        ## What happens
        Windows runs the Inno setup silently and reopens the last page. Android installs the APK. You stay signed in.

        ## If it fails
        Install from https://tenders.example/install instead. Help → Check for updates retries the same catalog.
        """;

    /// <summary>
    /// Registered as "about" and placed last in All. The Greek word in it is ordinary UTF-8 text
    /// inside the literal, so the source file's encoding must keep it intact.
    /// </summary>
    private const string About = """
        # About Keryx

        Native client for watching tenders and answering them. The name is the Greek public herald (κῆρυξ). Selvizo stays the assistant.

        ## Live site
        https://tenders.example

        ## Updates
        Help → Check for updates (also Settings → Help). The app listens for catalog changes over SSE and prompts when a newer Windows installer or Android APK is published.

        ## Packs
        Bid working copies live in `zallavo-docs/proposals/selvizo`. Finished pursuits can be promoted to submitted / no-bid / pipeline in that repo.
        """;

    /// <summary>
    /// Runs once, before the first read of All or Lookup. If it throws, for example because two
    /// entries share an id, the type stays unusable and every later access throws
    /// TypeInitializationException.
    /// </summary>
    static HelpTopics()
    {
        // Each entry pairs a lowercase, hyphenated id with a window title and one of the constants
        // above. The order written here is the order of All. Adding a topic takes both a constant
        // and an entry here, because a constant that is not listed cannot be reached through All
        // or Lookup.
        All =
        [
            Topic("contents", "Help contents", Contents),
            Topic("connect", "Sign in", Connect),
            Topic("dashboard", "Dashboard", Dashboard),
            Topic("inbox", "New bids", Inbox),
            Topic("interested", "Interested", Interested),
            Topic("all", "All opportunities", AllPage),
            Topic("zallavo", "Zallavo features", Zallavo),
            Topic("library", "Proposal library", Library),
            Topic("settings", "Settings", Settings),
            Topic("settings-appearance", "Settings · Appearance", SettingsAppearance),
            Topic("settings-api", "Settings · API & folders", SettingsApi),
            Topic("settings-azure", "Settings · Azure", SettingsAzure),
            Topic("settings-email", "Settings · Email & portals", SettingsEmail),
            Topic("settings-matching", "Settings · Matching", SettingsMatching),
            Topic("settings-fit", "Settings · Fit overview", SettingsFit),
            Topic("settings-help", "Settings · Help & updates", SettingsHelp),
            Topic("addons", "Addons", Addons),
            Topic("sources", "Sources", Sources),
            Topic("buyer-accounts", "Buyer accounts", BuyerAccounts),
            Topic("log", "Activity log", Log),
            Topic("bid", "Bid workspace", Bid),
            Topic("bid-dashboard", "Bid · Dashboard", BidDashboard),
            Topic("bid-docs", "Bid · Docs", BidDocs),
            Topic("bid-assess", "Bid · Assess", BidAssess),
            Topic("bid-fit", "Bid · Fit", BidFit),
            Topic("bid-working-docs", "Bid · Working", BidWorking),
            Topic("bid-evaluate", "Bid · Requirements", BidEvaluate),
            Topic("bid-proposal", "Bid · Proposal", BidProposal),
            Topic("bid-assistant", "Bid · Assistant", BidAssistant),
            Topic("portal", "Notice browser", Portal),
            Topic("update", "App update", Update),
            Topic("about", "About Keryx", About)
        ];
        // Keys use OrdinalIgnoreCase, so "Settings-Azure" finds the same topic as
        // "settings-azure". ToDictionary throws ArgumentException if two topics share an id under
        // that comparison, so a duplicate fails at type initialization instead of one topic
        // silently hiding the other.
        Lookup = All.ToDictionary(t => t.Id, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps the list above readable as id, title, text. The target-typed new passes the three
    /// values to the HelpTopic constructor in that order.
    /// </summary>
    private static HelpTopic Topic(string id, string title, string markdown) => new(id, title, markdown);
}
