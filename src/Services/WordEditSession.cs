/*
 * Tracks one markdown file and its .docx copy. It detects when the .docx has been opened and then
 * closed by polling whether the file can be opened exclusively.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace ProcurementMaui.Services;

public sealed class WordEditSession
{
    public WordEditSession(string markdownPath, string docxPath)
    {
        MarkdownPath = markdownPath;
        DocxPath = docxPath;
    }

    public string MarkdownPath { get; }
    public string DocxPath { get; }
    public bool SawLock { get; private set; }

    public static bool IsLocked(string path)
    {
        if (!File.Exists(path))
            return false;
        try
        {
            // Any sharing or access failure counts as locked, and that includes a read-only file;
            // a missing file is never locked.
            using var _ = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (IOException)
        {
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
    }

    public async Task<bool> WaitUntilReleasedAsync(CancellationToken cancellationToken)
    {
        var opened = DateTime.UtcNow;
        while (!cancellationToken.IsCancellationRequested)
        {
            var locked = IsLocked(DocxPath);
            if (locked)
            {
                SawLock = true;
            }
            else
            {
                if (SawLock)
                    return true;
                // Gives up with false after 45 seconds only if the file exists and no lock was
                // ever seen. Once a lock has been seen, the first unlocked poll returns true:
                // locked at 3 s and closed at 600 s returns within about 0.75 s of closing.
                if (DateTime.UtcNow - opened > TimeSpan.FromSeconds(45) && File.Exists(DocxPath))
                    return false;
            }

            await Task.Delay(750, cancellationToken);
        }

        return false;
    }
}
