using System.IO.Compression;
using System.Text;
using System.Text.Json;
using ProcurementMaui.Models;

namespace ProcurementMaui.Services;

/// <summary>
/// The local proposals folder: where it is (Settings, File → Open proposals folder) and the
/// repo-style pack of each opportunity under it (bid workspace). Folder names and document rules
/// come from ProposalPackLayout; the root comes from AppSettings.
/// </summary>
public sealed class ProposalFolderService
{
    static readonly JsonSerializerOptions PackJson = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    readonly AppSettings _settings;

    public ProposalFolderService(AppSettings settings)
    {
        _settings = settings;
    }

    // ───────────── root ─────────────

    /// <summary>The configured root: the custom path from Settings, else the located default.</summary>
    public string Root => _settings.EffectiveProposalsRootPath;

    /// <summary>
    /// The root packs are written to. A configured root that cannot be written (a missing drive, a
    /// read-only share) gives way to Documents\Proposals\konio so a pack still lands somewhere.
    /// </summary>
    public string GetRootPath() =>
        WritablePath.PickWritableRoot(Root, ZallavoRepoLocator.DocumentsFallbackRoot());

    /// <summary>A blank path clears the custom root, so the located default applies again.</summary>
    public void SetRoot(string? path) => _settings.ProposalsRootPath = path ?? "";

    /// <summary>Points the root at the Zallavo repo's proposals archive; without a checkout nothing changes.</summary>
    public void UseZallavoRepoPathIfPresent()
    {
        var archive = ZallavoRepoLocator.FindProposalsArchive();
        if (!string.IsNullOrWhiteSpace(archive))
            _settings.ProposalsRootPath = Path.Combine(archive, ProposalPackLayout.AppAreaFolder);
    }

    /// <summary>
    /// Drops the custom root. The default is the repo's archive when one is found and
    /// Documents\Proposals\konio when not, which is the fallback this names.
    /// </summary>
    public void UseDocumentsIfNoRepo() => _settings.ProposalsRootPath = "";

    /// <summary>Creates the folder if needed and hands it to the system file browser.</summary>
    public async Task OpenPathAsync(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new InvalidOperationException("No folder is set.");
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(full);
        await Launcher.Default.OpenAsync(new Uri(full));
    }

    public Task OpenFolderAsync(ProposalFolderInfo folder) => OpenPathAsync(folder.ProposalPath);

    public Task OpenProposalDraftsFolderAsync(ProposalFolderInfo folder) => OpenPathAsync(folder.ProposalDraftsPath);

    // ───────────── pack folders ─────────────

    /// <summary>
    /// Finds or creates the pack of one opportunity. An existing folder named after the id (or
    /// ending in "-{id}") is reused, so a retitled notice keeps its pack; a new one is named
    /// "{title}-{id}". Packs written before the lower-case layout keep their Opportunity, Working
    /// and Tools folders.
    /// </summary>
    public ProposalFolderInfo EnsureProposalFolder(string? opportunityId, string? title)
    {
        if (string.IsNullOrWhiteSpace(opportunityId))
            throw new InvalidOperationException("No opportunity is open.");

        var root = GetRootPath();
        var id = SafeName(opportunityId, 60);
        var folderName = FindExistingFolder(root, id) ?? NewFolderName(id, title);
        var pack = Path.Combine(root, folderName);

        string Sub(string name, string? legacy = null)
        {
            var path = Path.Combine(pack, name);
            if (legacy is not null && !Directory.Exists(path) && Directory.Exists(Path.Combine(pack, legacy)))
                path = Path.Combine(pack, legacy);
            Directory.CreateDirectory(path);
            return path;
        }

        var rfp = Sub(ProposalPackLayout.RfpFolder, ProposalPackLayout.LegacyOpportunityFolder);
        return new ProposalFolderInfo
        {
            RootPath = root,
            ProposalPath = pack,
            OpportunityPath = rfp,
            RfpPath = rfp,
            AddendaPath = Sub(ProposalPackLayout.AddendaFolder),
            RequirementsPath = Sub(ProposalPackLayout.RequirementsFolder),
            ResponsesPath = Sub(ProposalPackLayout.ResponsesFolder),
            FitPath = Sub(ProposalPackLayout.FitFolder),
            ProponentPath = Sub(ProposalPackLayout.ProponentFolder),
            ProposalDraftsPath = Sub(ProposalPackLayout.ProposalFolder),
            WorkingPath = Sub(ProposalPackLayout.WorkingFolder, ProposalPackLayout.LegacyWorkingFolder),
            ToolsPath = Sub(ProposalPackLayout.ToolsFolder, ProposalPackLayout.LegacyToolsFolder),
            ExtractsPath = Sub(ProposalPackLayout.ExtractsFolder),
            FolderName = folderName,
            OpportunityId = opportunityId,
            Title = title,
        };
    }

    static string? FindExistingFolder(string root, string id)
    {
        if (!Directory.Exists(root))
            return null;
        return Directory.EnumerateDirectories(root)
            .Select(Path.GetFileName)
            .Where(name => !string.IsNullOrEmpty(name) && !ProposalPackLayout.IsReservedFolderName(name))
            .FirstOrDefault(name =>
                string.Equals(name, id, StringComparison.OrdinalIgnoreCase)
                || name!.EndsWith("-" + id, StringComparison.OrdinalIgnoreCase));
    }

    static string NewFolderName(string id, string? title)
    {
        var slug = SafeName(title ?? "", 60).Replace(' ', '-').Trim('-', '_', '.');
        var name = string.IsNullOrEmpty(slug) ? id : slug + "-" + id;
        // A leading underscore or the app area name would make the pack a reserved folder.
        return ProposalPackLayout.IsReservedFolderName(name) ? "opp-" + name.TrimStart('_') : name;
    }

    /// <summary>Keeps letters, digits and a few separators, so any title or file name is a safe path part.</summary>
    static string SafeName(string value, int maxLength)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var builder = new StringBuilder();
        foreach (var ch in value.Trim())
        {
            if (invalid.Contains(ch) || ch is '\\' or '/' or ':' or '*' or '?' or '"' or '<' or '>' or '|')
                builder.Append('_');
            else
                builder.Append(ch);
        }

        var name = builder.ToString().Trim(' ', '.');
        if (name.Length > maxLength) name = name[..maxLength].Trim(' ', '.');
        return name;
    }

    static string SafeFileName(string fileName)
    {
        var name = SafeName(Path.GetFileName(fileName ?? ""), 150);
        return string.IsNullOrEmpty(name) ? "file" : name;
    }

    // ───────────── opportunity and working files ─────────────

    /// <summary>Buyer files go to rfp/, or to addenda/ when the name says addendum.</summary>
    public async Task<string> SaveOpportunityFileAsync(ProposalFolderInfo folder, string fileName, byte[] bytes)
    {
        var target = ProposalPackLayout.LooksLikeAddendum(fileName) ? folder.AddendaPath : folder.RfpPath;
        var path = Path.Combine(target, SafeFileName(fileName));
        Directory.CreateDirectory(target);
        await File.WriteAllBytesAsync(path, bytes);
        return path;
    }

    public async Task<string> SaveWorkingFileAsync(ProposalFolderInfo folder, string fileName, byte[] bytes)
    {
        var path = Path.Combine(folder.WorkingPath, SafeFileName(fileName));
        Directory.CreateDirectory(folder.WorkingPath);
        await File.WriteAllBytesAsync(path, bytes);
        return path;
    }

    /// <summary>
    /// Unpacks the opportunity's documents zip into rfp/ and addenda/ (flattened, by file name)
    /// and returns how many files were written. A file already there with the same bytes is not
    /// counted again.
    /// </summary>
    public async Task<int> SyncOpportunityZipAsync(ProposalFolderInfo folder, byte[] zipBytes)
    {
        var written = 0;
        using var zip = new ZipArchive(new MemoryStream(zipBytes), ZipArchiveMode.Read);
        foreach (var entry in zip.Entries)
        {
            // Folder entries have an empty name.
            if (string.IsNullOrEmpty(entry.Name))
                continue;
            var target = ProposalPackLayout.LooksLikeAddendum(entry.FullName) ? folder.AddendaPath : folder.RfpPath;
            var path = Path.Combine(target, SafeFileName(entry.Name));
            using var buffer = new MemoryStream();
            await using (var source = entry.Open())
                await source.CopyToAsync(buffer);
            var bytes = buffer.ToArray();
            if (File.Exists(path) && (await File.ReadAllBytesAsync(path)).AsSpan().SequenceEqual(bytes))
                continue;
            Directory.CreateDirectory(target);
            await File.WriteAllBytesAsync(path, bytes);
            written++;
        }

        return written;
    }

    /// <summary>File names in working/, sorted; Word lock files are left out.</summary>
    public IReadOnlyList<string> ListLocalWorkingFiles(ProposalFolderInfo folder)
    {
        if (!Directory.Exists(folder.WorkingPath))
            return [];
        return Directory.EnumerateFiles(folder.WorkingPath)
            .Select(Path.GetFileName)
            .Where(name => !string.IsNullOrEmpty(name) && !name.StartsWith("~$"))
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList()!;
    }

    public Task<string> ReadWorkingFileTextAsync(ProposalFolderInfo folder, string fileName) =>
        File.ReadAllTextAsync(Path.Combine(folder.WorkingPath, SafeFileName(fileName)));

    // ───────────── proposal drafts ─────────────

    /// <summary>The listed files of proposal/, submit documents first (ProposalPackLayout rules).</summary>
    public List<ProposalDocumentRow> ListProposalDocuments(ProposalFolderInfo folder)
    {
        if (!Directory.Exists(folder.ProposalDraftsPath))
            return [];
        return Directory.EnumerateFiles(folder.ProposalDraftsPath)
            .Where(ProposalPackLayout.IsListedProposalDocument)
            .Select(path =>
            {
                var info = new FileInfo(path);
                return new ProposalDocumentRow
                {
                    FileName = info.Name,
                    FullPath = info.FullName,
                    Role = ProposalPackLayout.ClassifyProposalDocument(info.Name),
                    Editable = ProposalPackLayout.IsEditableProposalDocument(info.Name),
                    SizeBytes = info.Length,
                    UpdatedAt = info.LastWriteTimeUtc,
                };
            })
            .OrderBy(row => ProposalPackLayout.ProposalDocumentSort(row.Role))
            .ThenBy(row => row.FileName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public Task<string> ReadProposalDocumentAsync(ProposalFolderInfo folder, string fileName) =>
        File.ReadAllTextAsync(Path.Combine(folder.ProposalDraftsPath, SafeFileName(fileName)));

    public async Task WriteProposalDocumentAsync(ProposalFolderInfo folder, string fileName, string text)
    {
        Directory.CreateDirectory(folder.ProposalDraftsPath);
        await File.WriteAllTextAsync(Path.Combine(folder.ProposalDraftsPath, SafeFileName(fileName)), text ?? "");
    }

    // ───────────── known pack ─────────────

    /// <summary>
    /// Writes what the server knows about the opportunity into the pack: README, requirements,
    /// outline and questions, fit, and the proponent facts. Every file here is generated and
    /// rewritten each time; proposal/ holds the authored drafts and is never touched.
    /// </summary>
    public async Task WriteKnownPackAsync(ProposalFolderInfo folder, ProposalPackContext context)
    {
        var workspace = context.Workspace;
        var opportunity = workspace.Opportunity;

        var readme = new StringBuilder()
            .AppendLine("# " + (string.IsNullOrWhiteSpace(opportunity.Title) ? folder.FolderName : opportunity.Title))
            .AppendLine()
            .AppendLine($"- Opportunity: {folder.OpportunityId}")
            .AppendLine($"- Buyer: {opportunity.Organization}")
            .AppendLine($"- Source: {opportunity.SourceName ?? opportunity.Source}")
            .AppendLine($"- Closes: {opportunity.ClosingDate}")
            .AppendLine($"- Notice: {opportunity.Url}")
            .AppendLine($"- Stage: {workspace.Meta.Stage}")
            .AppendLine($"- Inventory watermark: {context.InventoryWatermark}")
            .AppendLine($"- Written: {DateTimeOffset.Now:yyyy-MM-dd HH:mm}")
            .AppendLine()
            .AppendLine("## Folders")
            .AppendLine("- `rfp/`, `addenda/` — buyer files")
            .AppendLine("- `requirements/`, `responses/`, `fit/`, `proponent/` — written by Keryx (Write pack)")
            .AppendLine("- `proposal/` — your drafts; Write pack never overwrites them")
            .AppendLine("- `working/`, `tools/`, `extracts/` — working copies");
        await WriteTextAsync(Path.Combine(folder.ProposalPath, "README.md"), readme.ToString());
        await WriteJsonAsync(Path.Combine(folder.ProposalPath, "opportunity.json"), opportunity);

        var requirements = new StringBuilder().AppendLine("# Requirements").AppendLine();
        if (workspace.Requirements.Count == 0)
            requirements.AppendLine("No requirements extracted yet.");
        else
        {
            requirements.AppendLine("| # | Ref | Requirement | Category | Code |").AppendLine("|---|---|---|---|---|");
            foreach (var r in workspace.Requirements)
                requirements.AppendLine($"| {r.Id} | {Cell(r.ExternalRef)} | {Cell(r.RequirementText)} | {Cell(r.Category)} | {Cell(r.FinalCode ?? r.DraftCode)} |");
        }
        await WriteTextAsync(Path.Combine(folder.RequirementsPath, "requirements.md"), requirements.ToString());
        await WriteJsonAsync(Path.Combine(folder.RequirementsPath, "requirements.json"), workspace.Requirements);

        var responses = new StringBuilder().AppendLine("# Outline").AppendLine();
        foreach (var s in workspace.Outline)
        {
            responses.AppendLine($"## {s.Title}");
            if (!string.IsNullOrWhiteSpace(s.EvalCriterion)) responses.AppendLine($"Criterion: {s.EvalCriterion} {s.Weight}".TrimEnd());
            if (!string.IsNullOrWhiteSpace(s.StubResponse)) responses.AppendLine().AppendLine(s.StubResponse);
            responses.AppendLine();
        }
        if (workspace.Questions.Count > 0)
        {
            responses.AppendLine("# Questions").AppendLine();
            foreach (var q in workspace.Questions)
                responses.AppendLine($"- {q.Question} ({q.Status}){(string.IsNullOrWhiteSpace(q.Answer) ? "" : " — " + q.Answer)}");
        }
        await WriteTextAsync(Path.Combine(folder.ResponsesPath, "outline.md"), responses.ToString());

        var assessment = context.Judgment?.AssessmentMd ?? workspace.Meta.AssessmentMd;
        if (!string.IsNullOrWhiteSpace(assessment))
            await WriteTextAsync(Path.Combine(folder.FitPath, "assessment.md"), assessment);
        if (!string.IsNullOrWhiteSpace(context.FitExplain))
            await WriteTextAsync(Path.Combine(folder.FitPath, "fit-explain.md"), context.FitExplain);
        if (context.Judgment is not null)
            await WriteJsonAsync(Path.Combine(folder.FitPath, "judgment.json"), context.Judgment);

        if (!string.IsNullOrWhiteSpace(context.OperatorFacts))
            await WriteTextAsync(Path.Combine(folder.ProponentPath, "operator-facts.md"), context.OperatorFacts);
        if (context.Trust is not null)
        {
            var trust = new StringBuilder().AppendLine("# Trust & ops").AppendLine()
                .AppendLine($"{context.Trust.Answered}/{context.Trust.Total} answered").AppendLine();
            foreach (var q in context.Trust.Questions)
                trust.AppendLine($"- **{q.Stance}** — {q.Question}{(string.IsNullOrWhiteSpace(q.Notes) ? "" : " (" + q.Notes + ")")}");
            await WriteTextAsync(Path.Combine(folder.ProponentPath, "trust-ops.md"), trust.ToString());
        }
    }

    static string Cell(string? value) =>
        (value ?? "").Replace("\r", " ").Replace("\n", " ").Replace("|", "\\|").Trim();

    static async Task WriteTextAsync(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllTextAsync(path, text);
    }

    static Task WriteJsonAsync<T>(string path, T value) =>
        WriteTextAsync(path, JsonSerializer.Serialize(value, PackJson));
}
