/*
 * Runs at most one background watch per .docx path, with paths compared case-insensitively, and
 * raises DocumentReleased when a watched session reports that the file was released. Each watch
 * owns a CancellationTokenSource stored in the dictionary. Watch cancels and replaces any earlier
 * watch for the same path.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ProcurementMaui.Services;

public sealed class WordEditBroker
{
    readonly Dictionary<string, CancellationTokenSource> _watchers = new(StringComparer.OrdinalIgnoreCase);

    public event Func<WordEditSession, Task> DocumentReleased;

    public void Watch(WordEditSession session)
    {
        lock (_watchers)
        {
            Cancel(session.DocxPath);
            var cts = new CancellationTokenSource();
            _watchers[session.DocxPath] = cts;
            Start(session, cts);
        }
    }

    void Start(WordEditSession session, CancellationTokenSource cts)
    {
        Task.Run(async () =>
        {
            try
            {
                // This runs on the thread pool, so DocumentReleased handlers are called off the UI
                // thread.
                var released = await session.WaitUntilReleasedAsync(cts.Token);
                if (!released || DocumentReleased == null)
                    return;
                await DocumentReleased(session);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                lock (_watchers)
                {
                    // Removes the entry only if it still holds this watch's token source, so a
                    // newer watch for the same path is not dropped.
                    if (_watchers.TryGetValue(session.DocxPath, out var current) && ReferenceEquals(current, cts))
                        _watchers.Remove(session.DocxPath);
                }

                cts.Dispose();
            }
        });
    }

    public void Cancel(string docxPath)
    {
        if (_watchers.Remove(docxPath, out var cts))
        {
            cts.Cancel();
            cts.Dispose();
        }
    }
}
