namespace ProcurementMaui.Tests;

/// <summary>
/// The bid workspace's view model through its page and the Bid menu: loading a bid, saving and
/// reloading its stage, a server job whose result arrives on the job stream, the local pack,
/// documents, requirement edits, the matrix CSV, the Cursor handoff and a required-field message.
/// Each run keeps its pack folder in a temporary proposals root.
/// </summary>
public class BidWorkspaceTests
{
    const string OpenBid = "go bid?id=cb-2291&section=overview";

    static Task<StandIn> Server() => StandIn.StartAsync("--release-version", "1.0.0");

    /// <summary>A small file for the file picker, under its own name in a fresh temporary folder.</summary>
    static string TempFile(string name, string text)
    {
        // Each file gets its own temporary folder, so it keeps exactly the given name and cannot
        // clash with a file from another run.
        var path = Path.Combine(Directory.CreateTempSubdirectory("keryx-pick-").FullName, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Signs in with a data folder whose proposals root is a fresh temporary folder. A line
    /// "@pause" is not sent: once the host has taken the line before it, the next line follows five
    /// seconds later while the host keeps running,
    /// as a user who waits for a server job before looking again.
    /// </summary>
    static async Task<(Transcript Run, string Root)> RunAsync(StandIn server, params string[] commands)
    {
        var data = Keryx.NewDataDir();
        var root = Directory.CreateTempSubdirectory("keryx-packs-").FullName;
        await File.WriteAllTextAsync(Path.Combine(data, "settings.json"),
            "{\"preferences\": {\"\": {\"proposals_root_path\": " + System.Text.Json.JsonSerializer.Serialize(root) + "}}}");
        // Without "@pause" the shared Keryx.RunAsync is enough; with it, the host has to be driven
        // line by line here.
        if (!commands.Contains("@pause"))
            return (await Keryx.RunAsync(data, ["type API address " + server.Url, "tap Sign in with Google", .. commands]), root);

        // The same host build Keryx.RunAsync starts.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test binaries until a folder holds stubs/Headless. If none does, dir
        // ends as null and the path below throws.
        while (dir is not null && !Directory.Exists(Path.Combine(dir.FullName, "stubs", "Headless")))
            dir = dir.Parent;
        // The host must be built in the same configuration as the tests, and for net10.0. Any path
        // without a Release folder counts as Debug.
        var config = AppContext.BaseDirectory.Contains($"{Path.DirectorySeparatorChar}Release{Path.DirectorySeparatorChar}") ? "Release" : "Debug";
        var host = Path.Combine(dir!.FullName, "stubs", "Headless", "bin", config, "net10.0", "Headless.dll");
        var start = new System.Diagnostics.ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        // ArgumentList passes each argument whole, so a data folder path with spaces stays one
        // argument.
        foreach (var arg in new[] { host, "--data", data }) start.ArgumentList.Add(arg);
        using var process = System.Diagnostics.Process.Start(start)!;
        var output = new System.Text.StringBuilder();
        // Standard output and standard error are both read while commands are sent, so a full pipe
        // cannot stall the host.
        var reading = Task.Run(async () =>
        {
            while (await process.StandardOutput.ReadLineAsync() is { } line)
                lock (output) output.AppendLine(line);
        });
        var stderr = process.StandardError.ReadToEndAsync();
        var sent = "";
        // The two sign-in lines always go first and "quit" last, so the host ends once the
        // commands are done.
        foreach (var line in new[] { "type API address " + server.Url, "tap Sign in with Google" }.Concat(commands).Append("quit"))
        {
            if (line == "@pause")
            {
                // Until the host has echoed the last line sent, then the pause itself.
                for (var i = 0; i < 600 && !Echoed(sent); i++) await Task.Delay(100);
                await Task.Delay(TimeSpan.FromSeconds(5));
                continue;
            }
            await process.StandardInput.WriteLineAsync(line);
            await process.StandardInput.FlushAsync();
            sent = line;
        }
        process.StandardInput.Close();
        // If the host is still running after three minutes, WaitForExitAsync throws and the test
        // fails.
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        await process.WaitForExitAsync(timeout.Token);
        // Awaited after exit so the transcript holds every line the host wrote.
        await reading;
        return (new Transcript(output.ToString(), await stderr, process.ExitCode), root);

        bool Echoed(string line)
        {
            // The host echoes each command it takes as "> " followed by the line.
            lock (output) return output.ToString().Contains("> " + line + "\n");
        }
    }

    [Fact]
    public async Task A_bid_opens_with_its_overview_scores_cost_and_pack_folder()
    {
        await using var server = await Server();
        var (run, root) = await RunAsync(server, OpenBid, "show", "tap Refresh cost", "show");

        var shown = run.After("show");
        Assert.Contains("Halton Regional Water Services · CanadaBuys", shown);
        Assert.Contains("Rules  92  high", shown);
        Assert.Contains("WS-2291", shown);
        Assert.Contains("Cost to bid not checked", shown);
        Assert.Contains("Stated in the notice or documents", run.After("show", 1));
        // A single README.md proves that opening the bid wrote its pack folder into this run's
        // root.
        Assert.Single(Directory.GetFiles(root, "README.md", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task The_stage_is_saved_and_comes_back_when_the_bid_is_opened_again()
    {
        await using var server = await Server();
        // Leaving for the list and opening the bid again makes the stage come from a reload, not
        // from the page that was still open.
        var (run, _) = await RunAsync(server, OpenBid, "pick Stage drafting", "tap Save stage", "go //all", OpenBid, "show");

        Assert.Contains("[picker Stage] = drafting", run.After("show"));
    }

    [Fact]
    public async Task The_rule_scan_runs_on_the_server_and_its_result_arrives_on_the_job_stream()
    {
        await using var server = await Server();
        var (run, _) = await RunAsync(server, OpenBid,
            "menu Bid > Documents > Collect from buyer site", "menu Bid > Requirements > Find reqs (rules)", "@pause", "show", "@pause", "show");

        var shown = run.Last("show");
        Assert.Contains("Extracted 11 new requirement(s)", shown);
        Assert.Contains("11 row(s)", shown);
    }

    [Fact]
    public async Task Write_pack_puts_the_pack_and_the_Codex_handoff_in_the_proposals_folder()
    {
        await using var server = await Server();
        var (run, root) = await RunAsync(server, OpenBid, "menu Bid > Documents > Write pack", "CLI + Codex", "OK");

        Assert.Contains("Codex handoff created", run.After("CLI + Codex"));
        Assert.Single(Directory.GetFiles(root, "CODEX-SOLVER.md", SearchOption.AllDirectories));
        Assert.Single(Directory.GetFiles(root, "CLI-HANDOFF.md", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task Documents_are_uploaded_opened_deleted_and_synced_into_the_pack_folder()
    {
        await using var server = await Server();
        var (run, root) = await RunAsync(server, "go bid?id=cb-2291&section=docs", "tap Upload working file…", TempFile("note.txt", "hello"),
            "tap Open file", "show", "tap Delete file", "tap Collect from portal", "tap Sync RFP files to pack", "show");

        Assert.Contains(Path.Combine("working", "note.txt"), run.After("tap Open file"));
        Assert.Contains("- note.txt\n    proposal", run.After("show", 0));
        Assert.Contains("Upload working file…\n[list, 0 items]", run.After("show", 1));
        Assert.Contains("5 document(s). · 5 local file(s)", run.After("show", 1));
        Assert.Single(Directory.GetFiles(root, "note.txt", SearchOption.AllDirectories));
        Assert.Single(Directory.GetFiles(root, "RFP-2291 Requirements.md", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task A_requirements_final_code_and_comment_are_saved_and_come_back()
    {
        await using var server = await Server();
        var (run, _) = await RunAsync(server, "go bid?id=cb-2291&section=evaluate", "tap Load ▾", "tap Add requirement", "The system shall export work orders",
            "pick Final code Y", "type Final comment Exports via REST", "tap Save final", "go //all", "go bid?id=cb-2291&section=evaluate", "show");

        var shown = run.After("show");
        Assert.Contains("[picker Final code] = Y", shown);
        Assert.Contains("[entry Final comment] = Exports via REST", shown);
        Assert.Contains("- met", shown);
    }

    [Fact]
    public async Task The_matrix_CSV_is_imported_from_Working_and_exported_there()
    {
        await using var server = await Server();
        var csv = TempFile("matrix.csv", "external_ref,requirement_text\nFN-01,The system shall track assets\n");
        var (run, root) = await RunAsync(server, "go bid?id=cb-2291&section=docs", "tap Upload working file…", csv, "pick Section Requirements",
            "tap Load ▾", "tap Import matrix CSV", "matrix.csv", "show", "tap More ▾", "tap Export matrix CSV");

        Assert.Contains("- FN-01", run.After("show"));
        var exported = Assert.Single(Directory.GetFiles(root, "cb-2291-requirements-matrix.csv", SearchOption.AllDirectories));
        // The imported ref and text come back, and mandatory and unmet are filled in, since the
        // CSV gave neither.
        Assert.Contains("FN-01,,,mandatory,,The system shall track assets,unmet", File.ReadAllText(exported));
    }

    [Fact]
    public async Task The_Cursor_prompt_lists_the_open_rows_and_a_pasted_reply_finalizes_them()
    {
        await using var server = await Server();
        var (run, _) = await RunAsync(server, "go bid?id=cb-2291&section=evaluate", "tap Load ▾", "tap Add requirement", "The system shall export work orders",
            "tap Evaluate ▾", "tap Cursor prompt", "tap Evaluate ▾", "tap Paste Cursor reply", "type Cursor reply (JSON) #1009 | Y | Exports via REST",
            "tap Apply reply", "show");

        var shown = run.After("show");
        // The reply names #1009, the number the prompt lists for the added requirement, so it
        // finalizes exactly that one row.
        Assert.Contains("Remaining to respond: 1\n  \n  ### 1. #1009", shown);
        Assert.Contains("Applied 1 of 1 Cursor row(s) as Final", shown);
    }

    [Fact]
    public async Task Boilerplate_without_a_title_is_not_saved_and_says_why()
    {
        await using var server = await Server();
        var (run, _) = await RunAsync(server, "go bid?id=cb-2291&section=draft", "tap Actions…", "Boilerplate",
            "type Text We have run EAM since 2009", "tap Save 3", "show");

        Assert.Contains("Boilerplate needs a title and a text.", run.After("show"));
    }
}
