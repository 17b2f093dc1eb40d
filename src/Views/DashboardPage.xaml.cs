using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views;

public partial class DashboardPage : ContentPage
{
    /// <summary>
    /// Code-behind only wires help navigation; the XAML declares x:DataType="vm:DashboardViewModel"
    /// for compiled bindings, so the BindingContext must be set to that view model elsewhere or
    /// every count, list and command binding stays empty.
    /// </summary>
    public DashboardPage()
    {
        // InitializeComponent must run first: it builds the XAML tree and hooks the Help toolbar
        // item to OnHelpClicked, so anything touching named elements has to come after it.
        InitializeComponent();
    }

    /// <summary>
    /// async void is required by the Clicked event signature; an exception thrown by PushAsync is
    /// not returned to any caller, so it surfaces as an unhandled exception instead.
    /// </summary>
    private async void OnHelpClicked(object sender, EventArgs e)
    {
        // Navigation.PushAsync only works when this page is hosted inside a NavigationPage or
        // Shell navigation stack; on a bare page it throws. A new HelpPage is built on every tap,
        // so repeated taps stack separate copies. The text is a verbatim string: line breaks
        // inside it are kept as written and blank lines separate the sections, and a literal
        // double quote inside it would have to be doubled. Its first line is on the same line as
        // the opening @" so no leading newline appears. It is plain text handed to HelpPage, so
        // anything it says about menus, thresholds or windows is not enforced here and must be
        // edited by hand when the behaviour it describes changes.
        await Navigation.PushAsync(new HelpPage(@"How to use this page

Start with sorting and segmentation — don't work every opportunity.
Pick the segment you'll actually work today (Closing soon, or High-matched close to 3, or High-matched jobs missing an agency — see the Sort menu)
and stay inside the Done criteria. Everything outside stays until your next pass.
Review each open-regular opportunity and flag it Apply (bid within 21 days) or Ignore (for now) — removes it from the unreviewed count.

Start here, daily
Read the banner — it summarises what needs doing now (Helped / Reviewed / Closing soon / exclusions cleared, plus IA-to-review) so you don't hunt for the highlights.
Sort menu: sort by Closing date, Matched jobs (high/medium/low counts), High-matched jobs (with an agency yet), High-matched close to 3, or Missing an agency — then tap any card to open it (Agency alerts rows emailed, SAM alerts rows in the Agency opps browser).
Pipeline total is a running count of all (or awaiting-review) opportunities — tap it to go to the Agency opps browser, and filter Awaiting review to work the flag-to-review queue.
IAs to review (opportunities that are an Interagency Agreement) shows which agencies in your sources picked one up; open each (or Filter by agency; tap the agency name to email that agency) and flag Apply/Ignore.
Expires today / Exclusion watch sits between banner and Operations: what expires today (count + 30-day window total), and a counter of how many source exclusions would drop opportunities within 30 days.
⚠ Something broken? on the banner fixes stuck sync jobs or a stuck Ollama match queue (clears them and resets failures, keeping source counters and dismiss filters) — needs admin sign-on.

Done criteria (be specific, or the queues grow without limit)
Closing soon: nothing older than ~45 days goes to Apply. Either flag it Apply (bid within 21d) or Ignore — both clear it from the unreviewed count — and anything whose published close passed stays set to Ignore.
High-matched close to 3: nothing bigger than $100M goes to Apply — clear by deflagging; work it before the agency's $250M contract threshold crosses.
Missing an agency: focus on matched jobs with a source agency Ollama already gave but the global lookup missed (globalMatchedAgency is blank). A flag-to-review row picks once the source-agency lookup resolves it; map anything left to UU under Agencies. Not every match is fixable — don't over-index on these.
If you ran out of time, act on the last segment flagged first. Ignore just stays removed from the unreviewed count.

Opportunity pages
Review page (from Agency opps, Closing soon or the briefing): the wide opportunity shows Engaging (flagged Apply); the top bar has Apply (bid within 21 days), Ignore (for now), Flag for review, Save note — everything else is one-off, rare-use actions under More.
Review next (same page, below the opportunity): only opportunities still in the configured close window — confirmed Apply / otherwise-surviving first (closing soonest to latest), not-applied last behind a gray divider, rest hidden; tap any card to open it (from the full Review page it stays there and reloads in place). The top of the list shows how long you've been working the queue (elapsed) and how many of those were closing soon, so you can see how fast you're clearing the deadline-sensitive ones — it resets when you come back later.
Page shareable?: denies breaches and records the answer — use it when a source page won't open from your side.
Next: saves the note, then jumps to the next item in the Agency opps filter you came from (shared briefing note and the source-breach flows jump too; off during the closing-soon walk, where Ignore advances instead).
Opportunity-page changes elsewhere (Agency opps, Interagency agreements) reload in place — after a Copy stamp, deflag, or ignore you stay where you are (and keep the list's filters) rather than re-entering from the top.
On the opportunity page: More → Review filters… (which opportunities reachable from here show in Review next) and find a specific opportunity.
‘Why matched’ is the global pairing's IA lane of the briefing; ‘Why other sources’ is the matching their source burden list already did.
Notes show everywhere you saw the opportunity (banner, Agency opps, opportunity page).

Settings (more button, in the top right corner, next to the suite selector)
Look: sets the look of this screen only — Standard (default), Compact, Spacious.

Sync and changes
Refresh pulls the latest opportunities and runs the matching again automatically (on by default) — a long refresh with matching turns it off so it doesn't time out (switch it back on after); toggle it off if matching has issues and run it later yourself.
Every refresh counts changes count-first: only real additions and changes sent to you (which matched agencies each — 21d vs 30d for IAs) and the bid/NAT/IA alert emails when the configured window has opportunities and Ollama matching's done; nothing to send saves one WebApp run (result Unchanged, 'matching may be incomplete', or 'from earlier today').
What changed / what to scroll: swipe on a row for Copy stamp+send, Ignore, or Delete · Edit a row's notes (shared by everyone) · tap Email agency to re-send alerts to chosen agencies · sort · filter · refresh once matching's done (nothing new → uses earlier today's report).
The page bottom is the Source impact list — automatic, since sources can run out of opportunities to recommend (including a source not in the view you're in, which tells you to change it in the suite selector): tap a source's 83↔1375 to set one query and change it in solicitations; use the most recent result.
Change query per source: 83↔1375 as above (query text = current listings plus an S-party with the company difference) · ✎ query saves it to Salesforce; run it (Sources in solicitations run) before it counts · reset this query · run/clear run once registered · clear a finish time (leaves the run running).
Blank Sources in solicitations: open that report until solicitations pull (~30s), come back, Refresh.

Suites: look is per suite; exclusions, notes and matches show what's shared between them.
"
                             ));
    }
}
