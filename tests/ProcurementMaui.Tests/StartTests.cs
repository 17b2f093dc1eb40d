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
}
