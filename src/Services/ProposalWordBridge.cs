/*
 * Lets a markdown document be edited in Word and brought back. OpenAsync saves the markdown,
 * converts it to a .docx beside it, opens that file with the default app and hands a session to
 * the broker. When the broker reports that Word has released the file, OnReleasedAsync asks the
 * user on the main thread. If the user confirms, it converts the .docx back, overwrites the
 * markdown and raises MarkdownUpdated with the path and the new text.
 */
using ProcurementMaui.Helpers;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

namespace ProcurementMaui.Services;

public sealed class ProposalWordBridge
{
    public event Action<string, string> MarkdownUpdated;

    readonly WordEditBroker _broker = new();

    public ProposalWordBridge()
    {
        _broker.DocumentReleased += OnReleasedAsync;
    }

    /// <summary>
    /// "notes\plan.md" gives "notes\plan.docx"; a path with no folder gives just "plan.docx".
    /// </summary>
    public static string SidecarPath(string markdownPath) =>
        Path.Combine(Path.GetDirectoryName(markdownPath) ?? "", Path.GetFileNameWithoutExtension(markdownPath) + ".docx");

    public async Task OpenAsync(string markdownPath, string markdown)
    {
        if (string.IsNullOrWhiteSpace(markdownPath))
            throw new InvalidOperationException("No markdown file is selected.");

        var directory = Path.GetDirectoryName(markdownPath)
                        ?? throw new InvalidOperationException("Markdown path has no folder.");
        var docx = SidecarPath(markdownPath);
        // The lock check comes before any write, so a document still open in Word is not
        // overwritten.
        if (WordEditSession.IsLocked(docx))
            throw new IOException("Word still has this document open. Close it first.");

        await File.WriteAllTextAsync(markdownPath, markdown ?? "");
        await DocxRoundTrip.WriteDocxFromMarkdownAsync(markdown ?? "", directory, docx);
        await Launcher.Default.OpenAsync(new OpenFileRequest { File = new ReadOnlyFile(docx) });
        _broker.Watch(new WordEditSession(markdownPath, docx));
    }

    async Task OnReleasedAsync(WordEditSession session)
    {
        await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            var mdName = Path.GetFileName(session.MarkdownPath);
            var docxName = Path.GetFileName(session.DocxPath);
            // Declining leaves the markdown file untouched.
            if (!await PageActions.ConfirmAsync("Update markdown from Word?",
                    $"{docxName} was closed. Update {mdName} so tables and images match the Word file?",
                    "Update"))
                return;

            var directory = Path.GetDirectoryName(session.MarkdownPath) ?? "";
            var markdown = DocxRoundTrip.ReadMarkdownFromDocx(session.DocxPath, directory);
            await File.WriteAllTextAsync(session.MarkdownPath, markdown);
            MarkdownUpdated?.Invoke(session.MarkdownPath, markdown);
        });
    }
}
