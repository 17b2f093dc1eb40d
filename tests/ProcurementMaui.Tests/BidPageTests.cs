namespace ProcurementMaui.Tests;

/// <summary>
/// The bid workspace page: opening a notice, the route's section, the section strip and process
/// steps, the status line in the sections without the document panels, a fit row's explanation,
/// and a proposal draft edited and saved in the editor.
/// </summary>
public class BidPageTests
{
    static Task<StandIn> Server() => StandIn.StartAsync("--release-version", "1.0.0");

    /// <summary>Signs in with a data folder whose proposals root is a fresh temporary folder.</summary>
    static async Task<(Transcript Run, string Root)> RunAsync(StandIn server, params string[] commands)
    {
        var data = Keryx.NewDataDir();
        var root = Directory.CreateTempSubdirectory("keryx-packs-").FullName;
        // The root is serialized as JSON so that backslashes or quotes in a Windows temporary path
        // still give valid JSON.
        await File.WriteAllTextAsync(Path.Combine(data, "settings.json"),
            "{\"preferences\": {\"\": {\"proposals_root_path\": " + System.Text.Json.JsonSerializer.Serialize(root) + "}}}");
        return (await Keryx.RunAsync(data, ["type API address " + server.Url, "tap Sign in with Google", .. commands]), root);
    }

    [Fact]
    public async Task Opening_a_notice_from_New_bids_shows_its_workspace_overview()
    {
        await using var server = await Server();
        var (run, _) = await RunAsync(server, "go inbox", "tap Open 1", "show");

        var shown = run.After("show");
        Assert.Contains("BidWorkspacePage", shown);
        Assert.Contains("[picker Section] = Overview", shown);
        Assert.Contains("Enterprise asset management system for water and wastewater utilities", shown);
        Assert.Contains("Why it fits", shown);
        Assert.Contains("Reference", shown);
    }

    [Fact]
    public async Task The_route_section_the_section_strip_and_the_process_steps_switch_the_page()
    {
        await using var server = await Server();
        var (run, _) = await RunAsync(server, "go bid?id=cb-2291&section=review", "show",
            "pick Section Documents", "show", "tap Decide", "show", "check Gaps on", "show");

        // The number picks which "show" to read, counted from zero: 0 is the review section, and 3
        // is the output after Gaps is checked.
        Assert.Contains("[picker Filter]", run.After("show", 0));
        Assert.Contains("[button] Walk the requirements", run.After("show", 0));
        Assert.Contains("[button] Collect from portal", run.After("show", 1));
        Assert.Contains("[picker Section] = Fit", run.After("show", 2));
        Assert.Contains("[picker 投标决策]", run.After("show", 2));
        Assert.Contains("[button] Walk the gaps", run.After("show", 3));
    }

    [Fact]
    public async Task The_status_line_shows_in_Overview_and_Requirements()
    {
        await using var server = await Server();
        var (run, _) = await RunAsync(server, "go bid?id=cb-2291&section=overview", "tap Add note", "show",
            "pick Section Requirements", "tap Evaluate ▾", "tap Paste Cursor reply", "type Cursor reply (JSON) looks good", "tap Apply reply", "show");

        // Add note is tapped with no text typed, so the status line has to carry the required-text
        // message.
        Assert.Contains("Write the note first.", run.After("show", 0));
        // The pasted reply has no "ref | code | comment" line, so Apply reply finds nothing to
        // apply.
        Assert.Contains("No ref | Y/C/N/D | comment lines found in the paste", run.After("show", 1));
    }

    [Fact]
    public async Task Tapping_a_fit_row_explains_it()
    {
        await using var server = await Server();
        var (run, _) = await RunAsync(server, "go bid?id=cb-2291&section=decide", "tap Catalog: Asset registry", "show");

        Assert.Contains("From the rules score", run.After("show"));
    }

    [Fact]
    public async Task A_proposal_draft_opens_in_the_editor_is_changed_and_saved()
    {
        await using var server = await Server();
        var (run, root) = await RunAsync(server,
            "go settings", "type Azure OpenAI endpoint " + server.Url + "/azure", "type Primary key k1", "tap Save Azure AI", "OK",
            "go bid?id=cb-2291&section=draft", "tap Generate draft 1", "show",
            "type Markdown # Response edited in Keryx", "tap Save 1", "show");

        Assert.Contains("[editor Markdown] = # Response to", run.After("show", 0));
        Assert.Contains("Saved response.md", run.After("show", 1));
        // Exactly one response.md may exist anywhere under the root. A second copy in another
        // folder fails the test.
        var saved = Assert.Single(Directory.GetFiles(root, "response.md", SearchOption.AllDirectories));
        Assert.Equal("# Response edited in Keryx", File.ReadAllText(saved));
    }
}
