/*
 * Hosts the MAUI app on WinUI and catches exceptions raised through the WinUI application's
 * UnhandledException event. Each such exception is logged, an alert holding the exception text and
 * the log path is queued on the main thread, and the process is then ended with exit code 1.
 */
using System;
using Microsoft.Maui.Hosting;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace ProcurementMaui.WinUI;

public partial class App : MauiWinUIApplication
{
    public App()
    {
        UnhandledException += (_, e) =>
        {
            try
            {
                ReportFatalCrash("WinUI unhandled exception", e.Exception);
            }
            catch
            {
                // Best-effort diagnostics only.
            }

            // Marking the event handled stops WinUI's own handling, and because the alert is
            // queued and not awaited, TryExitProcess runs right after it.
            e.Handled = true;
            TryExitProcess();
        };
    }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();

    private void ReportFatalCrash(string title, Exception? ex)
    {
        string? logPath = null;
        try
        {
            Log.Write($"{title}: {ex}");
            logPath = Log.GetLogPath();
        }
        catch
        {
            // Best-effort logging only.
        }

        try
        {
            // The log-path line is added only when Log.GetLogPath succeeded; for example, if
            // Log.Write throws, logPath stays null and the message holds just the title and the
            // exception.
            var message = logPath is null
                ? $"{title}\n\n{ex}"
                : $"{title}\n\n{ex}\n\nLog file:\n{logPath}";

            _ = MainThread.InvokeOnMainThreadAsync(async () =>
            {
                try
                {
                    // The page is looked up inside the main-thread callback, and with no window or
                    // page no alert is shown.
                    var page = Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Page;
                    if (page is not null)
                    {
                        await page.DisplayAlert("Procurement MAUI Fatal Error", message, "OK");
                    }
                }
                catch
                {
                    // Best-effort UI only.
                }
            });
        }
        catch
        {
            // Best-effort UI only.
        }
    }

    private static void TryExitProcess()
    {
        try
        {
            Environment.Exit(1);
        }
        catch
        {
            // Best-effort shutdown only.
        }
    }
}
