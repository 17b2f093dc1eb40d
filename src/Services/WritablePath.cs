/*
 * Tests whether a folder is writable by creating it, then writing and deleting a uniquely named
 * probe file; PickWritableRoot falls back to a second root when the test fails.
 */
using System;
using System.IO;

namespace ProcurementMaui.Services;

public static class WritablePath
{
    public static bool CanWriteDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        try
        {
            Directory.CreateDirectory(path);
            var probe = Path.Combine(path, $".keryx-write-{Guid.NewGuid():N}");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static string PickWritableRoot(string preferred, string fallback)
    {
        if (CanWriteDirectory(preferred))
            return preferred;
        // The fallback is created but not probed, and any error while creating it reaches the
        // caller.
        Directory.CreateDirectory(fallback);
        return fallback;
    }
}
