/*
 * Puts the app's diagnostic text where the user can pass it on: a short version report, a longer
 * debug report, and a bug-report email. Each handler reads SettingsViewModel from BindingContext,
 * returns silently when there is none, and shows any escaping exception's message in an alert. The
 * debug report is built on the thread pool from several sources, then copied to the clipboard in
 * pieces, one confirmation alert per piece. The email handler opens a mailto link, or copies the
 * same text when no mail handler is available.
 */
namespace ProcurementMaui.Views;

using System.Text;
using CommunityToolkit.Maui.Converters;
using Microsoft.Maui.ApplicationModel;
using ProcurementMaui.Services;
using ProcurementMaui.ViewModels;

public partial class SettingsPage : ContentPage
{
    async void OnCopyVersionReport(object? sender, EventArgs e)
    {
        var vm = BindingContext as SettingsViewModel;
        if (vm == null) return;

        try
        {
            // Five view model values, one per line, under a title line; nothing here is read from
            // disk.
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"Procurement Assistant — Version Report");
            sb.AppendLine($"Version: {vm.AppVersion}");
            sb.AppendLine($"Platform: {vm.AppPlatform}");
            sb.AppendLine($"Host fingerprint: {vm.HostFingerprint}");
            sb.AppendLine($"Schema: {vm.SchemaVersion}");
            await Clipboard.Default.SetTextAsync(sb.ToString());
            await DisplayAlertAsync("Copied", "Version report copied to clipboard.", "OK");
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Error", ex.Message, "OK");
        }
    }

    async void OnCopyDebugReport(object? sender, EventArgs e)
    {
        var vm = BindingContext as SettingsViewModel;
        if (vm == null) return;

        try
        {
            // DisplayAlertAsync completes when the alert is dismissed, so building the report
            // starts only after the user taps OK.
            await DisplayAlertAsync("Copying...", "Please wait for the debug report to be copied.", "OK");
            await Task.Delay(100);

            // Built off the UI thread because it reads several files; each section has its own
            // try/catch and writes a failure line instead, so one broken source does not stop the
            // others.
            var reportSb = await Task.Run(() =>
            {
                var result = new StringBuilder();
                // Writes a blank line, then the title in square brackets, e.g. "[Captured
                // exceptions]".
                void Section(string title) { result.AppendLine($"{Environment.NewLine}[{title}]"); }
                result.AppendLine(vm.SupportInfo);
                Section("Data location");
                result.AppendLine("Tip: back up 'latest_snapshot.json' so a reinstall can auto-restore workspace data when 'Auto-restore workspace on startup' is enabled.");
                Section("Diagnostics report");
                try
                {
                    var diag = AppDiagnosticsService.Current.BuildDiagnosticsReport(includePendingFollowUps: true, maxEvents: 100);
                    result.AppendLine(diag);
                }
                catch (Exception ex) { result.AppendLine("[diagnostics] failed: " + ex); }
                Section("Captured exceptions");
                try
                {
                    var errPath = CrashGuardService.ErrlogPath;
                    if (File.Exists(errPath))
                    {
                        var content = File.ReadAllText(errPath);
                        var lines = content.Split('\n');
                        var tail = lines.Length > 150 ? string.Join("\n", lines.Skip(lines.Length - 150)) : content;
                        result.AppendLine($"(last {Math.Min(150, lines.Length)} of {lines.Length} lines)");
                        result.AppendLine(tail);
                    }
                    else result.AppendLine("(no errors logged)");
                }
                catch (Exception ex) { result.AppendLine("[errlog] failed: " + ex); }
                Section("Persisted sync queue");
                try
                {
                    var persistedPath = Path.Combine(AppStatePaths.AppFolder, "sync-queue.json");
                    if (File.Exists(persistedPath))
                    {
                        var json = File.ReadAllText(persistedPath);
                        var entries = System.Text.Json.JsonSerializer.Deserialize<List<ProcurementMaui.Services.AppOperationSyncService.PersistedEntry>>(json)
                                      ?? new List<ProcurementMaui.Services.AppOperationSyncService.PersistedEntry>();
                        // A null deserialization becomes an empty list; the listing shows at most
                        // 20 unhandled entries, newest AdvisedAt first, while the count line
                        // counts every unhandled one.
                        var pending = entries.Where(e => !e.Handled).OrderByDescending(e => e.AdvisedAt).Take(20).ToList();
                        result.AppendLine($"Total persisted: {entries.Count}  Pending: {entries.Count(e => !e.Handled)}");
                        foreach (var e in pending)
                            result.AppendLine($"  [{e.AdvisedAtUtc}] {e.EventType} — {e.Title}");
                    }
                    else result.AppendLine("(queue file not found)");
                }
                catch (Exception ex) { result.AppendLine("[sync-queue] failed: " + ex); }
                Section("Connector health");
                try
                {
                    // When no ConnectorManager is registered, Get yields null and the section
                    // stays empty under its heading.
                    foreach (var conn in DependencyService.Get<ProcurementMaui.Services.ConnectorManager>()?.Overview() ?? Array.Empty<ConnectorInfo>())
                        result.AppendLine($"  [{conn.Status}] {conn.Id}: {conn.Message}");
                }
                catch (Exception ex) { result.AppendLine("[connectors] failed: " + ex); }
                Section("Alert act log");
                try
                {
                    var actPath = Path.Combine(AppStatePaths.AppFolder, "alert-acts.json");
                    if (File.Exists(actPath))
                    {
                        // Each line of the file counts as one act; only the last 20 are listed.
                        var lines = File.ReadAllLines(actPath);
                        result.AppendLine($"Total acts: {lines.Length}");
                        foreach (var line in lines.TakeLast(20))
                            result.AppendLine("  " + line);
                    }
                    else result.AppendLine("(no acts logged)");
                }
                catch (Exception ex) { result.AppendLine("[alert-acts] failed: " + ex); }
                // Appended without a section heading; if it throws, the report is returned without
                // it and no failure line is written.
                try { result.Append(vm.BuildDataStatusReport()); } catch { }
                return result.ToString();
            });

            var report = reportSb;
            const int chunkSize = 4000;
            // Ceiling division: a 9000-character report gives 3 chunks of 4000, 4000 and 1000; an
            // empty report gives 0, so nothing is copied and no alert appears.
            int chunks = (report.Length + chunkSize - 1) / chunkSize;
            for (int i = 0; i < chunks; i++)
            {
                // The last chunk takes whatever remains, so Substring never reads past the end.
                var chunk = report.Substring(i * chunkSize, Math.Min(chunkSize, report.Length - i * chunkSize));
                string part = chunks > 1 ? $" ({i + 1}/{chunks})" : "";
                // Each chunk replaces the previous one on the clipboard, and the awaited alert
                // holds the loop until the user has pasted and tapped OK.
                await Clipboard.Default.SetTextAsync(chunk);
                await DisplayAlertAsync("Copied" + part, chunks > 1 ? $"Paste chunk {i + 1} of {chunks}, then tap OK for the next." : "Debug report copied to clipboard.", "OK");
            }
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Error", ex.Message, "OK");
        }
    }

    async void OnOpenEmailAlert(object? sender, EventArgs e)
    {
        var vm = BindingContext as SettingsViewModel;
        if (vm == null) return;

        try
        {
            var to = "bugreports@support.example";
            // Subject and body are escaped so spaces, newlines and '&' survive inside the mailto
            // query.
            var subject = Uri.EscapeDataString("Procurement Alert — Bug Report");
            var body = Uri.EscapeDataString(vm.SupportInfo);
            var uri = new Uri($"mailto:{to}?subject={subject}&body={body}");

            // Try to launch the mail client
            var launched = await Launcher.Default.CanOpenAsync(uri);
            // CanOpenAsync reports whether something can handle the mailto link; if not, the
            // fallback copies the unescaped text with plain headers instead.
            if (launched)
                await Launcher.Default.OpenAsync(uri);
            else
            {
                // Fallback: just copy to clipboard
                await Clipboard.Default.SetTextAsync($"TO: {to}\nSUBJECT: Procurement Alert — Bug Report\n\nBODY:\n{vm.SupportInfo}");
                await DisplayAlertAsync("Copied to clipboard",
                    $"Could not open email client. This has been copied to your clipboard.\n\nEmail to: {to}\nSubject: Procurement Alert — Bug Report\n\nPaste the clipboard content as the email body.",
                    "OK");
            }
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Error", ex.Message, "OK");
        }
    }
}
