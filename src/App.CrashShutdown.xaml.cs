/*
 * Manages the application lifetime around one shutdown token and one fatal-crash path. OnStart
 * creates the token source, prepares logging and the default data files, starts the IPC host and
 * then a background settings task, while the window's Destroying event cancels the token.
 * AppDomain, unobserved-task and background-task failures all go to ReportFatalCrash, which shows
 * an alert when a page exists and then runs TryUserInitiatedShutdown. A registry value is reset to
 * 0 at start and set to 1 on that shutdown path, so a 1 seen before the next start marks a
 * crash-driven exit.
 */
using System.Diagnostics;
using Microsoft.Win32;

namespace ProcurementMaui;

public partial class App : Application
{
    /// <summary>
    /// Falls back to CancellationToken.None until OnStart creates the source, so callers that read
    /// it earlier get a token that never cancels.
    /// </summary>
    public static CancellationToken ShutdownToken
        => _shutdownCts?.Token ?? CancellationToken.None;

    /// <summary>
    /// Created in OnStart and cancelled when the window is destroyed; ReportFatalCrash reads its
    /// state to tell shutdown cancellations apart from real crashes.
    /// </summary>
    private static CancellationTokenSource? _shutdownCts;

    public App()
    {
        InitializeComponent();
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        // ExceptionObject is cast with as, so an exception object that is not an Exception reaches
        // ReportFatalCrash as null.
        AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) =>
        {
            ReportFatalCrash("Unhandled AppDomain exception", eventArgs.ExceptionObject as Exception);
        };

        TaskScheduler.UnobservedTaskException += (_, eventArgs) =>
        {
            ReportFatalCrash("Unobserved task exception", eventArgs.Exception);
            // Runs after reporting; when an alert is shown ReportFatalCrash returns before
            // shutting down, so the exception is marked observed first.
            eventArgs.SetObserved();
        };

        var window = new Window(new AppShell())
        {
            Title = $"Procurement MAUI (secret source v{GetDisplayVersion()})",
            MinimumWidth = 560,
            MinimumHeight = 640,
            Width = 1180,
            Height = 860
        };
        window.Destroying += (_, _) =>
        {
            try
            {
                // Cancelling first means an OperationCanceledException raised by in-flight work
                // after this point is logged as benign by ReportFatalCrash instead of opening the
                // crash alert.
                _shutdownCts?.Cancel();
                Log.Write(Log.Category.App, "Window destroying: shutdown token cancelled.");
            }
            catch
            {
                // Ignore shutdown notification failures.
            }
        };
        return window;
    }

    protected override async void OnStart()
    {
        base.OnStart();
        Log.Write(Log.Category.App, "OnStart started.");
        // The flag is reset before anything else can fail, clearing a value left by an earlier
        // crash-driven exit.
        TryResetUnexpectedExitMessage();
        // Created before the awaits below, so the ShutdownToken passed while creating the vault
        // file is already cancellable.
        _shutdownCts = new CancellationTokenSource();

        try
        {
            // Log is initialized before the path is written and before the file checks, so their
            // failures can be logged by ReportFatalCrash.
            await Log.InitializeAsync();
            Log.Write(Log.Category.App, $"Startup diagnostics path: {Log.GetLogPath()}");
            await EnsureDefaultAppDataFilesAsync();
            IpcHost.Start();
        }
        catch (Exception ex)
        {
            // Any startup failure here is treated as fatal, and the return skips the background
            // task.
            ReportFatalCrash("Unable to create app data files", ex);
            return;
        }

        // Not awaited, so OnStart finishes while the optimization runs.
        StartBackgroundStartupTask("LegacyCustomNamesOptimizer", OptimizeLegacyCustomNamesAsync);
    }

    protected override void OnSleep()
    {
        base.OnSleep();
        Log.Write(Log.Category.App, "OnSleep invoked.");
    }

    protected override void OnResume()
    {
        base.OnResume();
        Log.Write(Log.Category.App, "OnResume invoked.");
    }

    private static async Task EnsureDefaultAppDataFilesAsync()
    {
        // Each default file is written only when missing, so existing settings are not
        // overwritten; the checks run in order and the first exception stops the rest.
        if (!File.Exists(GeneralSettings.DefaultFilePath))
        {
            await JsonPersistence.SaveAsync(GeneralSettings.DefaultFilePath, new GeneralSettings());
        }


        if (!File.Exists(PlatformSecretStore.VaultFilePath))
        {
            await PlatformSecretStore.SaveAllAsync(new Dictionary<string, string>(), App.ShutdownToken);
        }

        if (!File.Exists(Compari.SettingsFilePath))
        {
            await JsonPersistence.SaveAsync(Compari.SettingsFilePath, new Compari.Settings());
        }

        if (!File.Exists(Scpc.SettingsFilePath))
        {
            await JsonPersistence.SaveAsync(Scpc.SettingsFilePath, new Scpc.Settings());
        }

        if (!File.Exists(Nyseg.SettingsFilePath))
        {
            await JsonPersistence.SaveAsync(Nyseg.SettingsFilePath, new Nyseg.Settings());
        }

        if (!File.Exists(SourceProfiles.DefaultFilePath))
        {
            await SourceProfiles.SaveAsync(new SourceProfiles());
        }

        // Runs after the vault file is ensured and takes CancellationToken.None, so cancelling the
        // shutdown token does not affect this call.
        await PersistentState.SecretVault.WarmupFromDiskAsync(CancellationToken.None);
    }

    private static async Task OptimizeLegacyCustomNamesAsync()
    {
        // Exceptions, including cancellation through ShutdownToken, are logged as errors and
        // swallowed, so the returned task normally completes without reaching the faulted
        // continuation.
        try
        {
            bool saved = await GeneralSettings.OptimizeCustomNamesIfNeededAsync(App.ShutdownToken);
            Log.Write(Log.Category.App,
                saved
                    ? $"Legacy general settings optimized: {GeneralSettings.DefaultFilePath}"
                    : "No legacy general-settings optimization needed.");
        }
        catch (Exception ex)
        {
            Log.Write(Log.Category.Error, $"Legacy general-settings optimization skipped: {ex.Message}");
        }
    }

    private void StartBackgroundStartupTask(string taskName, Func<Task> start)
    {
        // start() runs synchronously on the calling thread up to its first await.
        var task = start();
        // The continuation runs only for faulted tasks; GetBaseException unwraps the
        // AggregateException to its innermost cause, and a substitute exception is built if none
        // is present.
        _ = task.ContinueWith(
            t =>
            {
                var ex = t.Exception?.GetBaseException()
                    ?? new InvalidOperationException("Startup task failed without an exception object.");
                ReportFatalCrash($"Background startup task failed: {taskName}", ex);
            },
            TaskContinuationOptions.OnlyOnFaulted);
    }

    private void ReportFatalCrash(string title, Exception? ex)
    {
        // A cancellation counts as benign only once the shutdown token is cancelled; the same
        // exception during normal running still takes the crash path.
        if (ex is OperationCanceledException && _shutdownCts?.IsCancellationRequested == true)
        {
            Log.Write(Log.Category.App, $"{title}: Ignoring benign operation-canceled shutdown.");
            return;
        }

        string? logPath = null;
        try
        {
            // Logging comes before any UI, so the exception text is recorded even if the alert or
            // the shutdown fails.
            Log.Write($"{title}: {ex}");
            logPath = Log.GetLogPath();
        }
        catch
        {
            // Best-effort logging only.
        }

        try
        {
            // Only the first window's page is used; with no window or page the process shuts down
            // at once without an alert.
            var winform = Windows?.FirstOrDefault();
            if (winform?.Page is not null)
            {
                var threadDocument = $"Thread technical data:\n{ex}";
                // The alert is shown from the page's UI thread, since a crash may be reported from a
                // thread with no synchronization context; shutdown starts only after the user
                // dismisses it. The dump is part of the message, under the single Exit button.
                var page = winform.Page;
                page.Dispatcher.Dispatch(async () =>
                {
                    await page.DisplayAlert(
                        title,
                        "Application encountered a failure and will close.\n\n" + threadDocument,
                        "Exit");
                    TryUserInitiatedShutdown();
                });
                // Returning here leaves shutdown to the dispatched callback, which runs after the
                // user presses Exit.
                return;
            }

            TryUserInitiatedShutdown();
        }
        catch
        {
            // If showing the alert throws, shutdown still runs, so the crash path still ends the
            // process.
            TryUserInitiatedShutdown();
        }
    }

    private static void TryResetUnexpectedExitMessage()
    {
        try
        {
            // OpenSubKey returns null when the key is absent, so on a first run nothing is created
            // and the value is set to 0 only where the key already exists.
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\ProcurementMaui", writable: true);
            key?.SetValue("LastUnexpectedExit", 0, RegistryValueKind.DWord);
        }
        catch
        {
            // Best-effort startup resilience only; never block app boot on registry access.
        }
    }

    private void TryUserInitiatedShutdown()
    {
        try
        {
            // The flag is written first so it is recorded even when a later cleanup step throws.
            TryWriteUnexpectedExitRegistry();

            // Quit, the IPC stop, the WinUI window close and CloseMainWindow are each wrapped
            // separately, so one failing step does not skip the next.
            Quit();

            try
            {
                IpcHost.Stop();
            }
            catch
            {
                // Best-effort cleanup only.
            }

            try
            {
                var mauiWindow = (Windows?.FirstOrDefault() as Window)?.Handler?.PlatformView;
                if (mauiWindow is Microsoft.UI.Xaml.Window winuiWindow)
                {
                    winuiWindow.Close();
                }
            }
            catch
            {
                // Best-effort cleanup only.
            }

            try
            {
                Process.GetCurrentProcess().CloseMainWindow();
            }
            catch
            {
                // Best-effort cleanup only.
            }
        }
        finally
        {
            try
            {
                // The finally block ends the process with exit code 1 whatever happened above, and
                // Kill is the fallback if Exit throws.
                Environment.Exit(1);
            }
            catch
            {
                Process.GetCurrentProcess().Kill();
            }
        }
    }

    private static void TryWriteUnexpectedExitRegistry()
    {
        try
        {
            // CreateSubKey creates the key when missing, so the value is written even when the
            // startup reset found no key.
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\ProcurementMaui", writable: true);
            key?.SetValue("LastUnexpectedExit", 1, RegistryValueKind.DWord);
        }
        catch
        {
            // Best-effort startup resilience only; never block fatal shutdown path.
        }
    }

    private static string GetDisplayVersion()
    {
        var info = AppInfo.Current.VersionString;
        // A null, empty or whitespace version string shows as unknown in the window title.
        return string.IsNullOrWhiteSpace(info) ? "unknown" : info;
    }
}
