/*
 * Checks the windows that open beside the main one (help, assistant, catalog search, document
 * downloads, notice browser) and the update flow. Each test opens a window from a menu entry or
 * button and switches to it with "window 1". It then checks that window's text and that Close
 * removes it from the window list. The update tests start the StandIn server at 9.9.0 and read or
 * preseed settings.json in the data folder. One of them also fetches the release JSON and
 * recomputes the downloaded file's SHA-256 to compare.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;

namespace ProcurementMaui.Tests;

/// <summary>
/// The tool windows (help, assistant, catalog search, document downloads, notice browser), each
/// opened from its menu entry or button as a second window, and the update prompt.
/// </summary>
public class ToolWindowTests
{
    /// <summary>
    /// Extra options are appended after the release version, so a test can add "--token t" without
    /// repeating 1.0.0.
    /// </summary>
    static Task<StandIn> Server(params string[] options) => StandIn.StartAsync(["--release-version", "1.0.0", .. options]);

    [Fact]
    public async Task Help_opens_the_current_screens_topic_follows_the_page_and_pins_contents()
    {
        await using var server = await Server();
        // Help opens on the Dashboard topic and follows the page to Sources. After Help contents
        // is chosen, the window stays on contents when the page changes to the library.
        var run = await Keryx.SignedInAsync(server, "menu Help > Help", "windows", "go //sources", "windows",
            "menu Help > Help contents", "go //library", "windows", "window 1", "pick Topic Proposal library", "show",
            "tap Close", "windows", "window 0", "go help?topic=portal", "show");

        Assert.Contains("1  Keryx help — Dashboard", run.After("windows", 0));
        Assert.Contains("1  Keryx help — Sources", run.After("windows", 1));
        Assert.Contains("1  Keryx help — Help contents", run.After("windows", 2));
        Assert.Contains("Imported past bids and RFIs", run.After("show", 0));
        // After Close, the help window is gone from the list.
        Assert.DoesNotContain("Keryx help", run.After("windows", 3));
        // Opening a help route in the main window (window 0) shows the topic's page there, not in
        // a second window.
        Assert.Contains("HelpPage \"Notice browser\"", run.After("show", 1));
    }

    [Fact]
    public async Task The_assistant_shows_the_bids_chat_and_the_server_answers()
    {
        await using var server = await Server("--token", "t");
        // This must run before signing in, because the chat box only appears once Azure AI is
        // configured on the server.
        await ConfigureAzureAsync(server);
        var run = await Keryx.SignedInAsync(server, "go bid?id=cb-2304&section=overview", "menu Tools > Ask Konio",
            "window 1", "show", "type Ask about this proposal… Does it need preventive maintenance?", "tap Send", "show",
            "tap Close", "windows");

        // The context line truncates the long bid title and names the open section.
        Assert.Contains("Fleet maintenance and work order softwa… · Overview", run.After("show", 0));
        var chat = run.After("show", 1);
        Assert.Contains("Does it need preventive maintenance?", chat);
        Assert.Contains("assistant", chat);
        // After Close, the assistant's window title no longer appears in the window list.
        Assert.DoesNotContain("Selvizo", run.After("windows"));
    }

    [Fact]
    public async Task Catalog_search_finds_code_catalog_and_past_bids_and_a_hit_goes_into_the_walk()
    {
        await using var server = await Server();
        // The walk is started in the main window first, so that "Use in walk" has a walk to fill
        // after the search window closes.
        var run = await Keryx.SignedInAsync(server, "go bid?id=cb-2304&section=evaluate", "tap Walk the requirements",
            "tap Catalog search", "window 1", "type Module, capability, or this requirement… fleet maintenance", "tap Search",
            "show", "tap Use in walk 1", "tap Close", "window 0", "tap Why?", "show");

        var hits = run.After("show", 0);
        // One query returns a code module, a catalog entry and a past bid, each asserted by its
        // title.
        Assert.Contains("Preventive maintenance scheduler", hits);
        Assert.Contains("Work orders and maintenance", hits);
        Assert.Contains("City of Moncton: fleet maintenance", hits);
        // The hit's title, followed by a colon, lands in the main window's question entry for the
        // item.
        Assert.Contains("[entry Ask about this item] = Preventive maintenance scheduler:", run.After("show", 1));
    }

    [Fact]
    public async Task Document_downloads_show_each_notices_status_and_close()
    {
        await using var server = await Server();
        var run = await Keryx.SignedInAsync(server, "go //inbox", "menu New bids > Download and process documents",
            "windows", "window 1", "tap Refresh", "show", "tap Close", "windows");

        Assert.Contains("1  Keryx — document downloads", run.After("windows", 0));
        var shown = run.After("show");
        // The 4 notices match the default New bids list, and one of them reports needs_account.
        Assert.Contains("4 notice(s)", shown);
        Assert.Contains("Municipal service request (311) and resident portal", shown);
        Assert.Contains("needs_account", shown);
        Assert.DoesNotContain("document downloads", run.After("windows", 1));
    }

    [Fact]
    public async Task The_notice_browser_goes_to_an_address_and_asks_what_next()
    {
        await using var server = await Server();
        var run = await Keryx.SignedInAsync(server, "menu Tools > Notice browser", "window 1",
            "type https:// buyer.example.org/tenders", "tap Go", "tap What next", "show", "tap Close", "windows");

        var shown = run.After("show");
        Assert.Contains("[entry https://] = https://buyer.example.org/tenders", shown);
        Assert.Contains("buyer.example.org looks like the buyer's own site.", shown);
        Assert.DoesNotContain("notice browser", run.After("windows"));
    }

    /// <summary>
    /// A data folder in which 9.9.0 was already dismissed: the pushed prompt then stays away and
    /// only Help → Check for updates offers it, so what the test sees does not hang on timing.
    /// </summary>
    static async Task<string> DismissedDataAsync()
    {
        // Marking 9.9.0 as dismissed keeps the pushed prompt away, so only the menu command offers
        // it.
        var data = Keryx.NewDataDir();
        await File.WriteAllTextAsync(Path.Combine(data, "settings.json"),
            "{\"preferences\": {\"\": {\"update_dismissed_version:windows\": \"9.9.0\"}}}");
        return data;
    }

    [Fact]
    public async Task Check_for_updates_offers_a_newer_release_downloads_and_verifies_it()
    {
        await using var server = await StandIn.StartAsync("--release-version", "9.9.0");
        var data = await DismissedDataAsync();
        var run = await Keryx.RunAsync(data, "type API address " + server.Url, "tap Sign in with Google",
            "menu Help > Check for updates…", "show", "tap Update", "show");

        Assert.Contains("Keryx 9.9.0 is available", run.After("show", 0));
        Assert.Contains("(you have 1.0.0)", run.After("show", 0));
        Assert.Contains("Download verified.", run.After("show", 1));
        // The expected hash comes from the server's own release record, not a copy kept in the
        // test.
        var release = await new HttpClient().GetFromJsonAsync<System.Text.Json.JsonElement>(server.Url + "/api/desktop/release");
        var file = Path.Combine(data, "Cache", "updates", "ProcurementSetup.exe");
        // The cached file is hashed and written as lowercase hex, the same form as the server's
        // sha256 field.
        Assert.Equal(release.GetProperty("sha256").GetString(),
            Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(file))).ToLowerInvariant());
    }

    [Fact]
    public async Task A_download_whose_hash_differs_is_refused()
    {
        // The server announces a hash that the served file does not match.
        await using var server = await StandIn.StartAsync("--release-version", "9.9.0", "--release-sha256", new string('0', 64));
        var data = await DismissedDataAsync();
        var run = await Keryx.RunAsync(data, "type API address " + server.Url, "tap Sign in with Google",
            "menu Help > Check for updates…", "tap Update", "show");

        Assert.Contains("Downloaded package failed the SHA-256 check.", run.After("show"));
        // The refused download is not kept in the updates cache.
        Assert.False(File.Exists(Path.Combine(data, "Cache", "updates", "ProcurementSetup.exe")));
    }

    [Fact]
    public async Task Later_remembers_the_dismissed_version()
    {
        await using var server = await StandIn.StartAsync("--release-version", "9.9.0");
        var data = Keryx.NewDataDir();
        await Keryx.RunAsync(data, "type API address " + server.Url, "tap Sign in with Google",
            "menu Help > Check for updates…", "tap Later");

        // Later writes the dismissed version under the platform-specific key, the same key
        // DismissedDataAsync seeds.
        Assert.Contains("\"update_dismissed_version:windows\": \"9.9.0\"", await File.ReadAllTextAsync(Path.Combine(data, "settings.json")));
    }

    /// <summary>The assistant's chat box shows only once Azure AI is configured on the server.</summary>
    static async Task ConfigureAzureAsync(StandIn server)
    {
        using var http = new HttpClient();
        // The bearer value matches the "--token t" the server was started with in the assistant
        // test.
        http.DefaultRequestHeaders.Authorization = new("Bearer", "t");
        var reply = await http.PatchAsJsonAsync(server.Url + "/api/settings",
            new Dictionary<string, string> { ["azure_ai_endpoint"] = "https://ai.example", ["azure_ai_deployment"] = "gpt", ["azure_ai_key1"] = "k" });
        // A rejected PATCH fails the test here, not later as a missing chat box.
        reply.EnsureSuccessStatusCode();
    }
}
