namespace ProcurementMaui.Tests;

/// <summary>
/// The bid workspace's view model through its page and the Bid menu: loading a bid, saving and
/// reloading its stage, a server job whose result arrives on the job stream, and the local pack.
/// Each run keeps its pack folder in a temporary proposals root.
/// </summary>
public class BidWorkspaceTests
{
    const string OpenBid = "go bid?id=cb-2291&section=overview";

    static Task<StandIn> Server() => StandIn.StartAsync("--release-version", "1.0.0");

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
        if (!commands.Contains("@pause"))
            return (await Keryx.RunAsync(data, ["type API address " + server.Url, "tap Sign in with Google", .. commands]), root);

        // The same host build Keryx.RunAsync starts.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !Directory.Exists(Path.Combine(dir.FullName, "stubs", "Headless")))
            dir = dir.Parent;
        var config = AppContext.BaseDirectory.Contains($"{Path.DirectorySeparatorChar}Release{Path.DirectorySeparatorChar}") ? "Release" : "Debug";
        var host = Path.Combine(dir!.FullName, "stubs", "Headless", "bin", config, "net10.0", "Headless.dll");
        var start = new System.Diagnostics.ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        foreach (var arg in new[] { host, "--data", data }) start.ArgumentList.Add(arg);
        using var process = System.Diagnostics.Process.Start(start)!;
        var output = new System.Text.StringBuilder();
        var reading = Task.Run(async () =>
        {
            while (await process.StandardOutput.ReadLineAsync() is { } line)
                lock (output) output.AppendLine(line);
        });
        var stderr = process.StandardError.ReadToEndAsync();
        var sent = "";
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
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        await process.WaitForExitAsync(timeout.Token);
        await reading;
        return (new Transcript(output.ToString(), await stderr, process.ExitCode), root);

        bool Echoed(string line)
        {
            lock (output) return output.ToString().Contains("> " + line + "\n");
        }
    }

    [Fact]
    public async Task A_bid_opens_with_its_overview_scores_cost_and_pack_folder()
    {
        await using var server = await Server();
        var (run, root) = await RunAsync(server, OpenBid, "show");

        var shown = run.After("show");
        Assert.Contains("Halton Regional Water Services · CanadaBuys", shown);
        Assert.Contains("Rules  92  high", shown);
        Assert.Contains("WS-2291", shown);
        Assert.Contains("Cost to bid not checked", shown);
        Assert.Single(Directory.GetFiles(root, "README.md", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task The_stage_is_saved_and_comes_back_when_the_bid_is_opened_again()
    {
        await using var server = await Server();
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
}
