/*
 * Checks the Settings screen: that its sections are filled from the StandIn server, that saved
 * values survive a second run on the same data folder, what the test buttons report, which empty
 * or malformed entries are refused with a message, and how the proposals folder is set, opened and
 * reset. Most tests sign in through Keryx.SignedInAsync. The restart test instead drives
 * Keryx.RunAsync twice on one folder from Keryx.NewDataDir, signing in by hand in the first run
 * only. It asserts that the second run reads back what the first one saved.
 */
namespace ProcurementMaui.Tests;

/// <summary>
/// Settings: what the server holds, saves that outlast a restart, test buttons, entry checks,
/// theme and text size, and the proposals folder. A restart is a second run on the same data
/// folder against the same stand-in.
/// </summary>
public class SettingsTests
{
    /// <summary>
    /// Release 1.0.0 matches the app's version, so no update prompt appears over Settings.
    /// </summary>
    static Task<StandIn> Server() => StandIn.StartAsync("--release-version", "1.0.0");

    [Fact]
    public async Task Sections_load_what_the_server_holds()
    {
        await using var server = await Server();
        var run = await Keryx.SignedInAsync(server, "go //settings", "show");

        var shown = run.After("show");
        // The status line names the exact URL the server was started on, which confirms the
        // section loaded from this server.
        Assert.Contains("Settings loaded from " + server.Url, shown);
        Assert.Contains("alerts@canadabuys.example", shown);
        Assert.Contains("[entry Rule name] = Zallavo capability", shown);
        Assert.Contains("[entry Band name] = high", shown);
        // The threshold appears twice: once on its own and once in the rules-version line.
        Assert.Contains("Threshold 35", shown);
        Assert.Contains("relevance-rules-v1 · threshold 35", shown);
        Assert.Contains("NBON: no login · no password", shown);
    }

    [Fact]
    public async Task Saved_values_are_there_after_a_restart()
    {
        await using var server = await Server();
        var data = Keryx.NewDataDir();
        var folder = Path.Combine(data, "packs");
        // The first run signs in, then saves Key Vault, email, theme, text size and folder; the OK
        // dismisses the dialog that follows the email save.
        await Keryx.RunAsync(data,
            "type API address " + server.Url, "tap Sign in with Google", "go //settings",
            "type \"Key Vault URL\" https://kv-test.vault.azure.net/", "tap Save Key Vault",
            "type \"From address\" tenders@zallavo.example", "tap Save email settings", "OK",
            "pick Theme Dark", "tap Apply theme", "pick \"Text size\" Large",
            "type \"Proposals folder\" " + folder, "tap Save folder");

        // The second run has no sign-in steps, so Settings can only load if the first run's
        // connection was kept in the data folder.
        var run = await Keryx.RunAsync(data, "go //settings", "show");

        var shown = run.After("show");
        // The URL was typed with a trailing slash and comes back without one, so the value is
        // normalised before it is stored or shown.
        Assert.Contains("[entry Key Vault URL] = https://kv-test.vault.azure.net", shown);
        Assert.Contains("[entry From address] = tenders@zallavo.example", shown);
        Assert.Contains("[picker Theme] = Dark", shown);
        // Text size was only picked, with no apply button, and still persisted.
        Assert.Contains("[picker Text size] = Large", shown);
        Assert.Contains("[entry Proposals folder] = " + folder, shown);
    }

    [Fact]
    public async Task Test_buttons_report_the_servers_answer()
    {
        await using var server = await Server();
        // Test NBON runs before any portal login is saved, and Test Gmail IMAP runs after the
        // Gmail credentials are saved.
        var run = await Keryx.SignedInAsync(server, "go //settings",
            "tap Test NBON",
            "type \"Gmail address\" me@gmail.example", "type \"Gmail app password\" abcd", "tap Save credentials", "OK",
            "tap Test Gmail IMAP", "OK", "show");

        // The text is read after the Gmail test tap, where the dialog shows before its OK.
        Assert.Contains("Address and app password stored for me@gmail.example.", run.After("tap Test Gmail IMAP"));
        var shown = run.After("show");
        // NBON has no stored login, so its test asks for one first.
        Assert.Contains("Save the username and password first.", shown);
        Assert.Contains("An app password is saved.", shown);
    }

    [Fact]
    public async Task Empty_or_malformed_entries_show_their_message()
    {
        await using var server = await Server();
        // Each check is tapped with its entry left empty or invalid; "foo" has no @ and no dot.
        var run = await Keryx.SignedInAsync(server, "go //settings",
            "tap Save Key Vault", "show",
            "type \"Sender address or domain\" foo", "tap Add sender", "show",
            "tap Advise", "show",
            "tap Add capability rule", "tap Save matching profile", "show");

        Assert.Contains("Paste the Key Vault URL first.", run.After("show", 0));
        Assert.Contains("Give a mail address or a domain.", run.After("show", 1));
        Assert.Contains("Paste a notice or portal URL (https://…) first.", run.After("show", 2));
        // Add capability rule leaves a blank rule, so saving the profile is refused.
        Assert.Contains("Every rule needs a name and at least one term.", run.After("show", 3));
    }

    [Fact]
    public async Task The_proposals_folder_is_set_reset_and_opened()
    {
        await using var server = await Server();
        // The folder does not exist yet; the test expects Open proposals folder to create it.
        var folder = Path.Combine(Keryx.NewDataDir(), "packs");
        var run = await Keryx.SignedInAsync(server, "go //settings",
            "type \"Proposals folder\" " + folder, "tap Save folder", "tap Open proposals folder",
            "tap Documents fallback", "show");

        // Opening the folder is recorded as a launcher request instead of a real shell launch.
        Assert.Contains("[launcher] open file " + folder, run.After("tap Open proposals folder"));
        Assert.True(Directory.Exists(folder));
        // DoNotVerify returns the Documents path even when that folder does not exist, so the
        // expected value is stable on any machine.
        var fallback = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify),
            "Proposals", "konio");
        Assert.Contains("[entry Proposals folder] = " + fallback, run.After("show"));
    }
}
