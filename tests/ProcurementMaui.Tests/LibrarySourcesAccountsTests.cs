namespace ProcurementMaui.Tests;

/// <summary>
/// Library, Sources, Zallavo features, Buyer accounts and Addons: each job run from its screen or
/// menu entry against the stand-in, and what the server answered shown on the screen.
/// </summary>
public class LibrarySourcesAccountsTests
{
    static Task<StandIn> Server() => StandIn.StartAsync("--release-version", "1.0.0");

    [Fact]
    public async Task Library_lists_searches_and_opens_a_past_proposal()
    {
        await using var server = await Server();
        var run = await Keryx.SignedInAsync(server, "go library", "show",
            "type Search past proposals… fleet", "tap Search", "show",
            "tap City of Moncton: fleet maintenance", "show");

        // After("show", n) reads the screen captured at the n-th "show" step, counting from zero.
        Assert.Contains("3 past proposals", run.After("show", 0));
        Assert.Contains("Fleet maintenance scheduling", run.After("show", 1));
        var opened = run.After("show", 2);
        Assert.Contains("[picker Outcome] = lost", opened);
        Assert.Contains("Lost to an incumbent telematics vendor.", opened);
    }

    [Fact]
    public async Task Library_outcome_notes_and_a_timeline_note_are_there_after_a_reload()
    {
        await using var server = await Server();
        // The row is opened again after Refresh, so the assertions read what the server kept, not
        // what the form still held.
        var run = await Keryx.SignedInAsync(server, "go library",
            "tap York Region: 311 service requests", "pick Outcome shortlisted",
            "type Working notes Strong references.", "tap Save",
            "type Add to timeline Debrief call booked.", "tap Add note",
            "menu Library > Refresh", "tap York Region: 311 service requests", "show");

        var shown = run.After("show");
        Assert.Contains("[picker Outcome] = shortlisted", shown);
        Assert.Contains("[editor Working notes] = Strong references.", shown);
        Assert.Contains("- Debrief call booked.", shown);
    }

    [Fact]
    public async Task Sources_load_filter_and_fetch()
    {
        await using var server = await Server();
        var run = await Keryx.SignedInAsync(server, "go sources", "show", "pick Region United Kingdom", "show",
            "pick Region All regions", "tap ⋯ 1", "Fetch", "show", "menu Sources > Fetch active", "show");

        var loaded = run.After("show", 0);
        Assert.Contains("4 sources", loaded);
        Assert.Contains("CanadaBuys", loaded);
        Assert.Contains("Gmail is not configured", loaded);
        Assert.Contains("0 sources in", run.After("show", 1));
        Assert.Contains("CanadaBuys: fetch finished", run.After("show", 2));
        Assert.Contains("Source fetch requested", run.After("show", 3));
    }

    [Fact]
    public async Task Sources_register_link_opens_the_notice_browser()
    {
        await using var server = await Server();
        var run = await Keryx.SignedInAsync(server, "go sources", "tap Register 1", "windows");

        Assert.Contains("notice browser", run.After("windows"));
    }

    [Fact]
    public async Task Removing_a_source_after_confirming_takes_its_notices_out_of_All_and_keeps_it_with_its_status_cleared()
    {
        await using var server = await Server();
        var run = await Keryx.SignedInAsync(server, "go all", "show",
            "go sources", "tap ⋯ 1", "Remove", "Remove", "show", "go all", "show");

        Assert.Contains("Enterprise asset management system for water", run.After("show", 0));
        // Any count from one up passes, so the test does not depend on how many seeded notices
        // CanadaBuys has.
        Assert.Matches(@"Removed [1-9]\d* opportunities from CanadaBuys", run.After("show", 1));
        // The source stays listed and active, with its dash fields and zero count showing that its
        // status was cleared.
        Assert.Contains("- CanadaBuys\n    active\n    Public feed; no login needed.\n    —\n    —\n    0\n", run.After("show", 1));
        Assert.DoesNotContain("Enterprise asset management system for water", run.After("show", 2));
    }

    [Fact]
    public async Task Zallavo_facts_ask_and_trust_and_ops_are_saved()
    {
        await using var server = await Server();
        var run = await Keryx.SignedInAsync(server, "go zallavo", "show",
            "type Operator facts, one bullet a line - Hosted in Canada Central.", "tap Save facts",
            "type Ask about Zallavo… offline mobile", "tap Ask",
            "tap Show / hide questions", "pick Stance no", "tap Save Trust & ops",
            "menu Zallavo > Refresh", "show");

        Assert.Contains("8 capabilities", run.After("show", 0));
        var after = run.After("show", 1);
        Assert.Contains("- Hosted in Canada Central.", after);
        Assert.Contains("[picker Stance] = no", after);
    }

    [Fact]
    public async Task Zallavo_ask_shows_the_answer()
    {
        await using var server = await Server();
        var run = await Keryx.SignedInAsync(server, "go zallavo",
            "type Ask about Zallavo… Do we work offline on mobile?", "tap Ask", "show");

        var shown = run.After("show");
        Assert.Contains("Asked", shown);
        Assert.Contains("Mobile field app:", shown);
    }

    [Fact]
    public async Task Buyer_account_login_is_stored_filtered_and_cleared()
    {
        await using var server = await Server();
        var run = await Keryx.SignedInAsync(server, "go buyer-accounts", "menu Buyer accounts > Needs account", "show",
            "type Username / email bids@example.org", "type Password (leave blank to keep) s3cret",
            "tap Save to vault", "menu Buyer accounts > Refresh", "menu Buyer accounts > Has login", "show",
            "tap Clear password", "show");

        Assert.Contains("Needs account", run.After("show", 0));
        var stored = run.After("show", 1);
        Assert.Contains("Login stored", stored);
        // Exactly one item: after the save, only this buyer has a stored login.
        Assert.Contains("[list, 1 items]\n  - Halton Water eSolutions", stored);
        Assert.Contains("Password cleared for Halton Water eSolutions", run.After("show", 2));
    }

    [Fact]
    public async Task Addons_improve_save_and_password_advice()
    {
        await using var server = await Server();
        var run = await Keryx.SignedInAsync(server, "go addons", "pick Addon Weekly digest mail",
            "type Script # edited digest", "menu Addons > Save", "menu Addons > Reload", "show",
            "menu Addons > Improve with AI", "show",
            "menu Addons > Do I need a new password?", "https://esolutions.riverside.example/login", "show");

        var saved = run.After("show", 0);
        Assert.Contains("digest · edited", saved);
        Assert.Contains("[editor Script] = # edited digest", saved);
        // The suggestion is only shown, so the script stays as saved.
        Assert.Contains("Suggested script (not applied)", run.After("show", 1));
        var advice = run.After("show", 2);
        Assert.Contains("Yes — this host needs its own account.", advice);
        Assert.Contains("[button] Open signup", advice);
    }
}
