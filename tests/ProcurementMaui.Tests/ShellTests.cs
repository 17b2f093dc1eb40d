/*
 * Checks sign-in, the frame around every page and the start-up behaviour, reading each screen from
 * the captured text after a step. Most tests start the StandIn server at release 1.0.0 and sign in
 * through Keryx.SignedInAsync; two instead drive Keryx.RunAsync on a fresh data folder. One does
 * so to type a dead address, the other to run twice on the same folder and test what a second
 * start restores.
 */
namespace ProcurementMaui.Tests;

/// <summary>
/// Sign-in, the app frame around every page, the explorer, the menu strip, the status bar and the
/// start-up jobs. The stand-in announces the app's own version, so no update prompt gets in the way.
/// </summary>
public class ShellTests
{
    static Task<StandIn> Server() => StandIn.StartAsync("--release-version", "1.0.0");

    [Fact]
    public async Task An_unreachable_address_is_explained_on_Connect()
    {
        // Port 1 on the loopback address normally has no listener, so the connect attempt fails
        // quickly.
        var run = await Keryx.RunAsync(Keryx.NewDataDir(),
            "type API address http://127.0.0.1:1", "tap Sign in with Google", "show");

        var shown = run.After("show");
        // A failed sign-in leaves the app on the connect route.
        Assert.Contains("//connect", shown);
        Assert.Contains("Could not reach http://127.0.0.1:1", shown);
    }

    [Fact]
    public async Task Signing_in_leads_to_the_dashboard_inside_the_chrome()
    {
        await using var server = await Server();
        var run = await Keryx.SignedInAsync(server, "show");

        var shown = run.After("show");
        Assert.Contains("//dashboard", shown);
        Assert.Contains("[button] File", shown);
        Assert.Contains("[button] Opportunity", shown);
        // A seeded notice title shows in the explorer as soon as the dashboard opens.
        Assert.Contains("Fleet maintenance and work order software subscription", shown);
        Assert.Contains("[link] Documents: idle", shown);
        Assert.Contains("Sources: last checked", shown);
    }

    [Fact]
    public async Task Explorer_filters_and_search_change_the_list_and_a_row_opens_the_bid()
    {
        await using var server = await Server();
        // The explorer's All filter shows every notice, and the search narrows it; tapping a row
        // by its title opens that notice.
        var run = await Keryx.SignedInAsync(server,
            "tap All", "show", "type Search resident portal", "show",
            "tap Municipal service request (311) and resident portal", "show");

        Assert.Contains("Snow clearing services", run.After("show", 0));
        var searched = run.After("show", 1);
        Assert.Contains("Municipal service request (311)", searched);
        // The search removes Snow, which the All filter had shown.
        Assert.DoesNotContain("Snow clearing services", searched);
        Assert.Contains("/bid | BidWorkspacePage", run.After("show", 2));
    }

    [Fact]
    public async Task Menu_entries_run_their_commands()
    {
        await using var server = await Server();
        var run = await Keryx.SignedInAsync(server,
            "menu View > All", "show", "menu Opportunity > Bidding", "show", "menu Help > About Keryx", "windows");

        Assert.Contains("//all", run.After("show", 0));
        Assert.Contains("Bidding", run.After("show", 1));
        Assert.Contains("About Keryx", run.After("windows"));
    }

    [Fact]
    public async Task The_status_bar_words_the_servers_health_and_its_documents_line_opens_the_job_window()
    {
        await using var server = await Server();
        var run = await Keryx.SignedInAsync(server, "show", "tap Documents: idle", "windows");

        var shown = run.After("show");
        Assert.Contains("Gmail is not configured (Settings, Logins).", shown);
        // The health text is worded as elapsed time and error count, taken from the server's
        // source data.
        Assert.Contains("Sources: last checked 5 hours ago · 1 error", shown);
        // The first extra window sits at index 1, after the main window at 0.
        Assert.Contains("1  Keryx — document downloads", run.After("windows"));
    }

    [Fact]
    public async Task The_next_start_connects_by_itself_and_restores_the_last_route()
    {
        await using var server = await Server();
        var data = Keryx.NewDataDir();
        // The first run signs in and ends on //all; the second run gives only show.
        await Keryx.RunAsync(data, "type API address " + server.Url, "tap Sign in with Google", "go //all");

        var again = await Keryx.RunAsync(data, "show");

        Assert.Contains("//all", again.After("show"));
    }
}
