/*
 * Holds the folder names used inside a proposal pack and the name-based rules that classify its
 * files and folders. The rules only inspect names, extensions and optional kind or notes text;
 * none of them touch the file system. ClassifyProposalDocument assigns a role that
 * ProposalDocumentSort turns into a display order. The Is... checks decide which files are listed,
 * editable or treated as markdown.
 */
using System;
using System.IO;
using System.Linq;

namespace ProcurementMaui.Services;

/// <summary>Shared names and rules for the repo-style proposal pack under konio/&lt;opp&gt;/.</summary>
public static class ProposalPackLayout
{
    public const string AppAreaFolder = "konio";
    public const string SharedProponentFolder = "_proponent";

    public const string RfpFolder = "rfp";
    public const string AddendaFolder = "addenda";
    public const string RequirementsFolder = "requirements";
    public const string ResponsesFolder = "responses";
    public const string FitFolder = "fit";
    public const string ProponentFolder = "proponent";
    public const string ProposalFolder = "proposal";
    public const string ProposalMediaFolder = "media";
    public const string WorkingFolder = "working";
    public const string ToolsFolder = "tools";
    public const string ExtractsFolder = "extracts";

    public const string LegacyOpportunityFolder = "Opportunity";
    public const string LegacyWorkingFolder = "Working";
    public const string LegacyToolsFolder = "Tools";

    /// <summary>
    /// A name is reserved if it starts with an underscore, as SharedProponentFolder does, or equals
    /// AppAreaFolder in any case; null or blank names are never reserved.
    /// </summary>
    public static bool IsReservedFolderName(string name) =>
        !string.IsNullOrWhiteSpace(name)
        && (name.StartsWith('_') || string.Equals(name, AppAreaFolder, StringComparison.OrdinalIgnoreCase));

    public static bool LooksLikeAddendum(string filename, string kind = null, string notes = null)
    {
        // An explicit kind of "addendum" or "addenda" wins outright; otherwise the filename or
        // notes decide, so "RFP Addendum 2.pdf" matches whatever the kind.
        if (string.Equals(kind, "addendum", StringComparison.OrdinalIgnoreCase)
            || string.Equals(kind, AddendaFolder, StringComparison.OrdinalIgnoreCase))
            return true;

        return ContainsAddendumToken(filename) || ContainsAddendumToken(notes);
    }

    public static string ClassifyProposalDocument(string filename)
    {
        // Only the file name is tested, so a folder named "internal" in the path does not affect
        // the role; empty input becomes a draft.
        var name = Path.GetFileName(filename ?? "");
        if (string.IsNullOrWhiteSpace(name))
            return "draft";

        // Checks run in order and the first match wins: "internal-response.md" is internal, not
        // submit, and "00-response.md" is a transmittal.
        if (string.Equals(name, "README.md", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("BEFORE-", StringComparison.OrdinalIgnoreCase)
            || name.Contains("internal", StringComparison.OrdinalIgnoreCase))
            return "internal";

        if (name.Contains("transmittal", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("00-", StringComparison.OrdinalIgnoreCase))
            return "transmittal";

        if (name.Contains("appendix", StringComparison.OrdinalIgnoreCase))
            return "appendix";

        if (name.Contains("response", StringComparison.OrdinalIgnoreCase)
            || name.Contains("submission", StringComparison.OrdinalIgnoreCase))
            return "submit";

        return "draft";
    }

    /// <summary>
    /// Lower values sort first, so submittable documents lead and unknown roles follow drafts.
    /// </summary>
    public static int ProposalDocumentSort(string role) =>
        role switch
        {
            "submit" => 0,
            "transmittal" => 1,
            "appendix" => 2,
            "draft" => 3,
            _ => 4
        };

    public static bool IsEditableProposalDocument(string filename)
    {
        var ext = Path.GetExtension(filename ?? "").ToLowerInvariant();
        // Lowercasing makes ".MD" count as editable too.
        return ext is ".md" or ".txt" or ".csv";
    }

    public static bool IsMarkdownProposalDocument(string filename) =>
        string.Equals(Path.GetExtension(filename ?? ""), ".md", StringComparison.OrdinalIgnoreCase);

    public static bool IsListedProposalDocument(string filename)
    {
        var name = Path.GetFileName(filename ?? "");
        // Names starting with "~$" and all Word formats are hidden, so the .docx written beside a
        // markdown file is never listed next to it.
        if (string.IsNullOrWhiteSpace(name) || name.StartsWith("~$"))
            return false;
        var ext = Path.GetExtension(name).ToLowerInvariant();
        return ext is not (".docx" or ".doc" or ".docm");
    }

    static bool ContainsAddendumToken(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;
        // AddendaFolder is lowercase, so lowercasing the value makes both substring checks
        // case-insensitive.
        var lower = value.ToLowerInvariant();
        return lower.Contains("addendum", StringComparison.Ordinal)
               || lower.Contains(AddendaFolder, StringComparison.Ordinal);
    }
}
