namespace ProcurementMaui.WinUI;

/// <summary>
/// The Windows head's crash log, kept beside the startup-errors.log that App.xaml.cs writes.
/// </summary>
public static class Log
{
    public static string GetLogPath() => Path.Combine(FileSystem.AppDataDirectory, "winui-errors.log");

    public static void Write(string message) =>
        File.AppendAllText(GetLogPath(), $"[{DateTime.Now:O}] {message}{Environment.NewLine}");
}
