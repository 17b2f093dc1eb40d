namespace ProcurementMaui.Helpers;

public static class MenuMnemonic
{
    public const string AccessKeyPrefix = "ak:";

    /// <summary>Parse "_Save" → ("Save", "S"), stripping the source mnemonic marker.</summary>
    public static (string Text, string? AccessKey) Parse(string? marked)
    {
        if (string.IsNullOrEmpty(marked))
        {
            return ("", null);
        }

        // Only the first underscore counts. A trailing "_" or a label without one returns the text
        // unchanged and no access key.
        var i = marked.IndexOf('_');
        if (i < 0 || i + 1 >= marked.Length)
        {
            return (marked, null);
        }

        // The key is uppercased invariantly, so "_save" gives ("save", "S").
        return (marked.Remove(i, 1), char.ToUpperInvariant(marked[i + 1]).ToString());
    }

    /// <summary>"ak:S" → "S". Returns null when the classId is not a menu accelerator.</summary>
    public static string? AccessKeyFromClassId(string? classId)
    {
        // Ordinal prefix match. "ak:" alone returns an empty string, not null.
        return classId is not null && classId.StartsWith(AccessKeyPrefix, StringComparison.Ordinal)
            ? classId[AccessKeyPrefix.Length..]
            : null;
    }
}
