/*
 * Finds the docs repository and its proposals archive on this machine and derives the default root
 * folder for proposal packs. DocsRootCandidates builds an ordered, de-duplicated list of guesses
 * from an environment variable, fixed paths and the folders above the executable. FindDocsRoot
 * returns the first guess that has a proposals subfolder. FindProposalsArchive tries its own
 * environment variable first and then that subfolder. DefaultKonioRoot falls back to a folder
 * under Documents when no archive is found.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ProcurementMaui.Services;

public static class ZallavoRepoLocator
{
    public const string DocsFolderName = "zallavo-docs";
    public const string ProposalsFolderName = "proposals";
    public const string WellKnownDocsRoot =
        @"C:\Users\devuser\source\repos\pelmetia\Zallavo\Version 3\zallavo-docs";

    public static string FindDocsRoot()
    {
        foreach (var candidate in DocsRootCandidates())
        {
            if (IsDocsRoot(candidate))
                return Path.GetFullPath(candidate);
        }

        return null;
    }

    public static string FindProposalsArchive()
    {
        var env = Environment.GetEnvironmentVariable("ZALLAVO_PROPOSALS_ROOT");
        // The variable is used only when it passes IsProposalsArchive; otherwise the search
        // continues without error.
        if (IsProposalsArchive(env))
            return Path.GetFullPath(env);

        var docs = FindDocsRoot();
        if (docs == null)
            return null;

        var archive = Path.Combine(docs, ProposalsFolderName);
        // This route only requires the proposals folder to exist, not the README and subfolder
        // test applied to the variable.
        return Directory.Exists(archive) ? archive : null;
    }

    public static string DefaultKonioRoot()
    {
        var archive = FindProposalsArchive();
        // An archive found at X gives X joined with AppAreaFolder; a null or blank result falls
        // through to the Documents path.
        if (!string.IsNullOrWhiteSpace(archive))
            return Path.Combine(archive, ProposalPackLayout.AppAreaFolder);

        // DoNotVerify: a profile without a Documents folder yet still gets its path, not "".
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify),
            "Proposals",
            ProposalPackLayout.AppAreaFolder);
    }

    /// <summary>
    /// Returns the same path as the no-archive branch of DefaultKonioRoot, without searching for an
    /// archive.
    /// </summary>
    public static string DocumentsFallbackRoot() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify),
            "Proposals",
            ProposalPackLayout.AppAreaFolder);

    public static IReadOnlyList<string> DocsRootCandidates()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<string>();

        void Add(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;
            try
            {
                // Paths are trimmed and made absolute before the case-insensitive duplicate check,
                // so the first occurrence keeps its place in priority order.
                var full = Path.GetFullPath(path.Trim());
                if (seen.Add(full))
                    list.Add(full);
            }
            catch
            {
                // Ignore paths the OS cannot normalize.
            }
        }

        // The order of the Add calls sets priority: the environment variable beats the fixed
        // paths, and both beat folders found above the executable.
        Add(Environment.GetEnvironmentVariable("ZALLAVO_DOCS_ROOT"));
        Add(WellKnownDocsRoot);

        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(userProfile))
        {
            Add(Path.Combine(userProfile, "source", "repos", "pelmetia", "Zallavo", "Version 3", DocsFolderName));
            Add(Path.Combine(userProfile, "Source", "Repos", "pelmetia", "Zallavo", "Version 3", DocsFolderName));
        }

        var exeDir = AppContext.BaseDirectory;
        if (!string.IsNullOrWhiteSpace(exeDir))
        {
            foreach (var parent in WalkParentsForDocsRoot(exeDir))
                Add(parent);
        }

        return list;
    }

    /// <summary>
    /// Walks up at most 12 levels. At each level it yields a zallavo-docs child, plus the folder
    /// itself if it is named zallavo-docs. An executable under ...\zallavo-docs\bin\Debug is found
    /// at depth 2.
    /// </summary>
    static IEnumerable<string> WalkParentsForDocsRoot(string startDirectory)
    {
        DirectoryInfo dir;
        try
        {
            // An invalid start path yields no candidates instead of throwing.
            dir = new DirectoryInfo(startDirectory);
        }
        catch
        {
            yield break;
        }

        for (var depth = 0; dir != null && depth < 12; depth++)
        {
            yield return Path.Combine(dir.FullName, DocsFolderName);
            if (string.Equals(dir.Name, DocsFolderName, StringComparison.OrdinalIgnoreCase))
                yield return dir.FullName;
            dir = dir.Parent;
        }
    }

    public static bool IsDocsRoot(string path) =>
        !string.IsNullOrWhiteSpace(path)
        && Directory.Exists(path)
        && Directory.Exists(Path.Combine(path, ProposalsFolderName));

    /// <summary>
    /// An archive needs a README.md plus either a submitted folder or an AppAreaFolder folder.
    /// </summary>
    public static bool IsProposalsArchive(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            return false;

        return File.Exists(Path.Combine(path, "README.md"))
               && (Directory.Exists(Path.Combine(path, "submitted"))
                   || Directory.Exists(Path.Combine(path, ProposalPackLayout.AppAreaFolder)));
    }
}
