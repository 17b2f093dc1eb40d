/*
 * Checks the list screens against the StandIn server's seeded notices, one fresh server per test.
 * Each test signs in through Keryx, replays a script of steps (go, tap, type, check, pick, menu,
 * show), and reads back the screen text captured after a given step. The second argument of After
 * picks which occurrence of that step, counting from zero. Most counts asserted here follow from
 * the seed: of 8 notices, 6 are open, and 6 are unreviewed once cb-2304 (interested) and cb-2188
 * (bid on) are taken out.
 */
namespace ProcurementMaui.Tests;

/// <summary>
/// The list screens (Dashboard, New bids, Interested, All, Activity log) against the stand-in's seed:
/// 8 notices, cb-2304 interested, cb-2188 bid on (closed), two no-match notices (snow clearing in 3
/// days, roof in 8), one unreviewed closed notice (occupational health).
/// </summary>
public class ListTests
{
    /// <summary>
    /// The server announces release 1.0.0 so that no update prompt covers the screens under test.
    /// </summary>
    static Task<StandIn> Server() => StandIn.StartAsync("--release-version", "1.0.0");

    // The page's own part of a screen, past the explorer on the left (which lists titles too).
    static string From(string shown, string mark) => shown[shown.IndexOf(mark)..];

    /// <summary>
    /// Full notice titles are shared by the assertions, so a renamed seed notice breaks every test
    /// that looks for it.
    /// </summary>
    const string Snow = "Snow clearing services, winter 2025-2026", Roof = "Roof replacement, Building 14",
        Eam = "Enterprise asset management system", Road = "Road inspection mobile app", Ohs = "Occupational health and safety";

    [Fact]
    public async Task Dashboard_counts_and_closing_soon_rows_come_from_the_server()
    {
        await using var server = await Server();
        // Snow and Roof are searched for and marked interested with Hide junk off, because both
        // are no-match notices that New bids hides by default; the dashboard is refreshed
        // afterwards so it reloads the new counts.
        var run = await Keryx.SignedInAsync(server, "show", "go //inbox", "check Hide junk off",
            "type Search title or buyer snow", "tap Interested 2", "type Search title or buyer roof", "tap Interested 2",
            "go //dashboard", "menu Dashboard > Refresh", "show", "tap Open", "show");

        var first = run.After("show", 0);
        // Unreviewed open 5 is the 6 open notices minus cb-2304, which is already interested.
        foreach (var count in new[] { "Active interested 1", "Bids in progress 1", "Dismissed 0", "Open opportunities 6", "Unreviewed open 5" })
            Assert.Contains(count, first);
        // This is the first snapshot, taken before Snow is marked interested, so no interested
        // notice closes within a week.
        Assert.Contains("Nothing in the next week.", first);
        Assert.Contains("Sources: 1 / 3 healthy · 1 with errors", first);
        // From cuts off the explorer, so a title found here sits in the dashboard's closing-soon
        // section and not in the side list.
        var soon = From(run.After("show", 1), "Closing within 7 days");
        Assert.Contains("Active interested 3", run.After("show", 1));
        // After marking, Active interested rises from 1 to 3, but only Snow (3 days) falls inside
        // the 7-day window; Roof (8 days) stays out, so the section holds one row.
        Assert.StartsWith("Closing within 7 days\n1\n", soon);
        Assert.Contains(Snow, soon);
        Assert.DoesNotContain(Roof, soon);
        // Tapping Open on the closing-soon row routes to the bid workspace.
        Assert.Contains("/bid | BidWorkspacePage", run.After("show", 2));
    }

    [Fact]
    public async Task New_bids_lists_searches_and_marking_interested_moves_a_notice()
    {
        await using var server = await Server();
        var run = await Keryx.SignedInAsync(server, "go //inbox", "show", "type Search title or buyer portal", "show",
            "tap Interested 2", "show", "go //interested", "show", "go //dashboard", "menu Dashboard > Refresh", "show");

        var listed = From(run.After("show", 0), "[entry Search title or buyer]");
        // 6 unreviewed minus the 2 hidden no-match notices leaves 4; the closed Ohs notice still
        // counts as unreviewed.
        Assert.Contains("4 unreviewed (no-match hidden)", listed);
        Assert.Contains(Ohs, listed);
        Assert.DoesNotContain(Snow, listed);
        var searched = From(run.After("show", 1), "[entry Search title or buyer]");
        // The search "portal" narrows the 4 rows to 2, one of them Eam.
        Assert.Contains("[list, 2 items]", searched);
        Assert.Contains(Eam, searched);
        Assert.DoesNotContain(Ohs, searched);
        // Once marked interested, Eam leaves New bids and a confirmation appears.
        Assert.DoesNotContain(Eam, run.After("show", 2));
        Assert.Contains("Marked interested", run.After("show", 2));
        Assert.Contains(Eam, From(run.After("show", 3), "[check Active]"));
        // Active interested goes from 1 (cb-2304) to 2 with Eam added.
        Assert.Contains("Active interested 2", run.After("show", 4));
    }

    [Fact]
    public async Task Catalog_fit_fills_a_score_and_dismisses_a_notice_with_no_match()
    {
        await using var server = await Server();
        // The first Catalog fit runs on the default list; the second runs on Snow alone, found
        // with Hide junk off and a search.
        var run = await Keryx.SignedInAsync(server, "go //inbox", "tap Catalog fit", "show",
            "check Hide junk off", "type Search title or buyer snow", "tap Catalog fit", "show");

        var fitted = run.After("show", 0);
        // The fitted notice shows both the fit text and the AI score column.
        Assert.Contains("catalog Fit 95/100 · pursue", fitted);
        Assert.Contains("95 AI", fitted);
        var dismissed = From(run.After("show", 1), "[entry Search title or buyer]");
        Assert.Contains(Snow + ": not applicable", dismissed);
        // A notice judged not applicable is dismissed at once, so the search that found it now
        // lists nothing.
        Assert.Contains("[list, 0 items]", dismissed);
    }

    [Fact]
    public async Task Catalog_fit_of_all_ends_and_counts_the_failures_when_the_server_cannot_be_reached()
    {
        await using var server = await Server();
        // The API URL is pointed at port 1 on the local machine, where nothing answers, so every
        // call to the server fails.
        var run = await Keryx.SignedInAsync(server, "go //inbox", "go //settings", "type API URL http://127.0.0.1:1",
            "tap Save API URL", "go //inbox", "menu New bids > Catalog Fit > All", "show");

        // All 4 notices in the default New bids list are attempted and each failure is counted,
        // rather than the batch stopping at the first.
        Assert.Contains("Catalog Fit on 4 notice(s), 4 failed", run.After("show"));
    }

    [Fact]
    public async Task Ai_triage_suggests_and_applies_dismissals()
    {
        await using var server = await Server();
        var run = await Keryx.SignedInAsync(server, "go //inbox", "check Hide junk off", "tap AI triage",
            "tap Select suggested", "show", "tap Apply dismiss", "show");

        var triaged = run.After("show", 0);
        // With junk shown, all 6 unreviewed notices are triaged; the 2 no-match ones score below
        // the threshold of 35.
        Assert.Contains("Triaged 6 notice(s); 2 suggested for dismissal (fit below 35).", triaged);
        // Select suggested ticks only the rows under the threshold: Snow at 0 is on, while a row
        // at 50 stays off because 50 is not below 35.
        Assert.Contains("[check skip · 0] = on\n    skip · 0\n    " + Snow, triaged);
        Assert.Contains("[check maybe · 50] = off", triaged);
        var applied = From(run.After("show", 1), "[entry Search title or buyer]");
        // After dismissing the 2 suggestions, 4 remain unreviewed, and neither no-match title is
        // listed.
        Assert.Contains("4 unreviewed", applied);
        Assert.DoesNotContain(Snow, applied);
        Assert.DoesNotContain(Roof, applied);
    }

    [Fact]
    public async Task All_filters_sorts_and_dismisses_closed_after_the_preview()
    {
        await using var server = await Server();
        // Dismiss closed asks for confirmation; OK accepts it, and Hide reviewed on then drops
        // every notice that now has a review state.
        var run = await Keryx.SignedInAsync(server, "go //all", "type Search… inspection", "show",
            "pick SortByPicker Relevance", "pick SortDirPicker Descending", "show",
            "tap Dismiss closed", "OK", "check Hide reviewed on", "show");

        var byClosing = From(run.After("show", 0), "[entry Search…]");
        Assert.Contains("3 in total", byClosing);
        // Three notices match "inspection", and the default order is by closing date: Ohs, then
        // Road, then Eam.
        Assert.True(byClosing.IndexOf(Ohs) < byClosing.IndexOf(Road) && byClosing.IndexOf(Road) < byClosing.IndexOf(Eam));
        var byScore = From(run.After("show", 1), "[entry Search…]");
        // Sorting by relevance, descending, gives exactly the reverse order.
        Assert.True(byScore.IndexOf(Eam) < byScore.IndexOf(Road) && byScore.IndexOf(Road) < byScore.IndexOf(Ohs));
        // Only Ohs is both closed and unreviewed, so the prompt counts 1.
        Assert.Contains("Mark 1 unreviewed closed item(s) as not interested?", run.After("tap Dismiss closed"));
        var dismissed = From(run.After("show", 2), "[entry Search…]");
        // With Ohs dismissed and reviewed rows hidden, 1 of the 3 matches remains.
        Assert.Contains("1 in total", dismissed);
        Assert.DoesNotContain(Ohs, dismissed);
    }

    [Fact]
    public async Task A_cancelled_bulk_dismiss_changes_nothing()
    {
        await using var server = await Server();
        // Cancel is the only difference from the test above.
        var run = await Keryx.SignedInAsync(server, "go //all", "tap Dismiss closed", "Cancel",
            "check Hide reviewed on", "show");

        var shown = From(run.After("show"), "[entry Search…]");
        // Ohs stays unreviewed, so it is still listed with Hide reviewed on.
        Assert.Contains("4 in total", shown);
        Assert.Contains(Ohs, shown);
    }

    [Fact]
    public async Task Interested_toggles_and_row_actions_change_the_list()
    {
        await using var server = await Server();
        // Bid on brings in cb-2188 (Road), which is closed, so Hide closed then removes it; the
        // two row actions run with closed rows shown again.
        var run = await Keryx.SignedInAsync(server, "go //interested", "check Bid on on", "show",
            "check Hide closed on", "show", "check Hide closed off", "tap Missed 1", "tap Remove 1", "show",
            "check Missed close on", "show");

        var withBids = From(run.After("show", 0), "[check Active]");
        // cb-2304 plus the bid-on Road notice make 2 rows.
        Assert.Contains("2 listed", withBids);
        Assert.Contains(Road, withBids);
        Assert.DoesNotContain(Road, From(run.After("show", 1), "[check Active]"));
        Assert.Contains("Nothing on the working list.", From(run.After("show", 2), "[check Active]"));
        // After Missed and Remove, the working list is empty, and the Missed close filter brings
        // back the one missed row, Road.
        var missed = From(run.After("show", 3), "[check Active]");
        Assert.Contains("1 listed", missed);
        Assert.Contains(Road, missed);
    }

    [Fact]
    public async Task Log_shows_entries_and_starts_and_stops_the_auto_check()
    {
        await using var server = await Server();
        // Refresh is tapped last so the server's own log entries for the start and stop are
        // loaded.
        var run = await Keryx.SignedInAsync(server, "go //log", "show", "tap Start auto-check", "show",
            "tap Stop auto-check", "show", "tap Refresh", "show");

        // The sign-in itself is the first log entry.
        Assert.Contains("Signed in bids@zallavo.example", run.After("show", 0));
        Assert.Contains("Auto-check started", run.After("show", 1));
        Assert.Contains("Auto-check stopped", run.After("show", 2));
        var log = run.After("show", 3);
        // The app's messages say auto-check, while the server's log lines say auto-fetcher; both
        // are asserted.
        Assert.Contains("Auto-fetcher started", log);
        Assert.Contains("Auto-fetcher stopped", log);
    }
}
