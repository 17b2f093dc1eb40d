/*
 * Checks the two start-up paths: a fresh data folder opens on the connect screen and the app exits
 * with code 0, while a settings.json that already holds an API address, a bearer token and a last
 * route connects by itself. In that second case it also shows a newer release's prompt over the
 * restored screen.
 */
namespace ProcurementMaui.Tests;

public class StartTests
{
    [Fact]
    public async Task The_shell_opens_on_its_first_section_and_quits_cleanly()
    {
        var run = await Keryx.RunAsync(Keryx.NewDataDir(), "show");

        Assert.Contains("//connect", run.After("show"));
        Assert.Contains("Sign in with Google", run.After("show"));
        Assert.Equal(0, run.ExitCode);
    }

    [Fact]
    public async Task A_saved_sign_in_restores_the_last_screen_and_offers_a_newer_release_over_it()
    {
        // The server accepts the token "saved", which is the same value written into settings.json
        // below.
        await using var server = await StandIn.StartAsync("--release-version", "9.9.9", "--token", "saved");
        var data = Keryx.NewDataDir();
        // The preferences hold the API address and the last route, and the secure section holds
        // the token, so the app needs no sign-in steps.
        await File.WriteAllTextAsync(Path.Combine(data, "settings.json"),
            "{\"preferences\": {\"\": {\"api_base_url\": \"" + server.Url + "\", \"last_shell_route\": \"//all\"}}, \"secure\": {\"api_bearer_token\": \"saved\"}}");

        var run = await Keryx.RunAsync(data, "show", "show", "tap Later", "show");

        // 9.9.9 is newer than the app's 1.0.0, so the prompt shows; it is still there on the
        // second show and leaves only after Later.
        Assert.Contains("Keryx 9.9.9 is available", run.After("show", 0));
        Assert.Contains("Keryx 9.9.9 is available", run.After("show", 1));
        Assert.Contains("//all", run.After("show", 2));
    }
}
