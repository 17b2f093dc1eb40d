using System.IO.Compression;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using ProcurementMaui.Helpers;
using ProcurementMaui.Models;
using ProcurementMaui.Services;

namespace ProcurementMaui.ViewModels;

// Document, fit and pack actions that the actions sheet, the Bid menu and the page call. The
// same names in BidWorkspaceViewModel.OtherBidDesk.cs belong to another program and are not compiled.
public partial class BidWorkspaceViewModel
{
    /// <summary>
    /// The AI steps need Azure AI on the server; without it the user is told why nothing
    /// happens instead of getting a server error.
    /// </summary>
    private async Task<bool> CanUseAiAsync()
    {
        if (AzureAiConfigured)
            return true;
        await PageActions.AlertAsync("Azure AI", "Configure Azure AI in Settings on the server first.");
        return false;
    }

    // ---------------- Documents ----------------

    /// <summary>
    /// Downloads the notice's documents from the buyer portal, unpacks zips and reads the files to
    /// text, as the Interested list does for one row.
    /// </summary>
    [RelayCommand]
    private async Task CollectDocsAsync()
    {
        if (string.IsNullOrWhiteSpace(OpportunityId))
            return;
        await RunBusyAsync(async () =>
        {
            var collect = await _api.CollectDocumentsAsync(OpportunityId, false);
            // Zip extraction can fail without blocking processing, because the files that were
            // downloaded directly can still be read.
            try { await _api.ExtractDocumentZipsAsync(OpportunityId); }
            catch { /* process still allowed on downloaded files */ }
            var process = await _api.ProcessDocumentsAsync(OpportunityId);
            await ReloadAsync();
            StatusMessage = string.IsNullOrWhiteSpace(collect.Message)
                ? $"Collected {collect.Downloaded ?? 0} file(s) · {process.Ok} read to text"
                : $"{collect.Message} · {process.Ok} read to text";
        }, "Collecting documents from the buyer site…");
    }

    [RelayCommand]
    private async Task ExtractZipsAsync()
    {
        if (string.IsNullOrWhiteSpace(OpportunityId))
            return;
        await RunBusyAsync(async () =>
        {
            var result = await _api.ExtractDocumentZipsAsync(OpportunityId);
            await ReloadAsync();
            StatusMessage = string.IsNullOrWhiteSpace(result.Message)
                ? $"Unpacked {result.Zips ?? 0} zip(s): {result.New ?? 0} new, {result.Updated ?? 0} updated file(s)"
                : result.Message;
        }, "Extracting zip members…");
    }

    /// <summary>"Read files to text": turns the downloaded files into text; no AI, no requirement rows.</summary>
    [RelayCommand]
    private async Task ProcessDocsAsync()
    {
        if (string.IsNullOrWhiteSpace(OpportunityId))
            return;
        await RunBusyAsync(ProcessDocsCoreAsync, "Reading files to text…");
    }

    private async Task ProcessDocsCoreAsync()
    {
        var result = await _api.ProcessDocumentsAsync(OpportunityId);
        await ReloadExtractsAndRowsAsync();
        RefreshOverview();
        StatusMessage = string.IsNullOrWhiteSpace(result.Message)
            ? $"Read {result.Ok} of {result.Candidates} file(s) to text"
            : result.Message;
    }

    /// <summary>
    /// Reads the files to text and then reruns the AI fit on that text, so the Fit card reflects
    /// the documents and not only the notice.
    /// </summary>
    [RelayCommand]
    private async Task ProcessAndAssessDocsAsync()
    {
        if (!await CanUseAiAsync())
            return;
        await RunBusyAsync(async () =>
        {
            await ProcessDocsCoreAsync();
            var read = StatusMessage;
            var fit = await _api.AiFitAsync(OpportunityId, true, false);
            await ReloadAsync();
            StatusMessage = $"{read} · AI fit {fit.FitScore}/100 {fit.Recommendation}".Trim();
        }, "Reading files and reassessing fit…");
    }

    /// <summary>
    /// Documents whose text came out poor are read again with Azure document intelligence on the
    /// server; the fresh quality report replaces the current one.
    /// </summary>
    [RelayCommand]
    private async Task EnrichAzureAsync()
    {
        if (!await CanUseAiAsync())
            return;
        await RunBusyAsync(async () =>
        {
            var report = await _api.EnrichDocumentsAzureAsync(OpportunityId);
            await ReloadExtractsAndRowsAsync();
            ApplyDocReport(report);
            RebuildRfpDocRows();
            StatusMessage = report.Message ?? DocReportSummary;
        }, "Reading poor documents with Azure…");
    }

    /// <summary>Copies the Copilot prompt that asks for better text of the poorly read documents.</summary>
    [RelayCommand]
    private async Task ShowCopilotEnrichmentAsync()
    {
        if (string.IsNullOrWhiteSpace(OpportunityId))
            return;
        await RunBusyAsync(async () =>
        {
            var dto = await _api.DocumentCopilotEnrichmentPromptAsync(OpportunityId);
            if (dto.Report is not null)
                ApplyDocReport(dto.Report);
            if (string.IsNullOrWhiteSpace(dto.Prompt))
            {
                StatusMessage = dto.Message ?? "No document needs Copilot enrichment";
                return;
            }

            await Clipboard.Default.SetTextAsync(dto.Prompt);
            StatusMessage = dto.Message
                ?? $"Copilot enrichment prompt copied · {dto.NeedsFurtherCount} document(s) — attach them in Copilot";
        }, "Building Copilot enrichment prompt…");
    }

    /// <summary>Pastes Copilot's JSON reply; the server stores it as the documents' text.</summary>
    [RelayCommand]
    private async Task ImportEnrichmentJsonAsync()
    {
        if (string.IsNullOrWhiteSpace(OpportunityId))
            return;
        var raw = await PageActions.PromptAsync("Import enrichment JSON", "Paste the Copilot JSON reply:", "");
        if (string.IsNullOrWhiteSpace(raw))
            return;
        await RunBusyAsync(async () =>
        {
            var result = await _api.ImportDocumentEnrichmentAsync(OpportunityId, raw);
            await ReloadExtractsAndRowsAsync();
            if (result.Report is not null)
            {
                ApplyDocReport(result.Report);
                RebuildRfpDocRows();
            }

            StatusMessage = result.Message ?? $"Imported text for {result.Imported} document(s)";
        }, "Importing enrichment…");
    }

    /// <summary>"Open text" on a document row: shows what reading the file to text produced.</summary>
    [RelayCommand]
    private async Task OpenExtractAsync(DocRowModel? row)
    {
        if (row is null)
            return;
        var extractId = row.ExtractId;
        if (extractId is null or <= 0)
        {
            extractId = Extracts.FirstOrDefault(e =>
                string.Equals(e.SourceKind, row.SourceKind, StringComparison.OrdinalIgnoreCase) && e.SourceId == row.SourceId)?.Id;
        }

        if (extractId is null or <= 0)
        {
            await PageActions.AlertAsync("Open text", $"{row.Label} has no text yet. Use Read files to text first.");
            return;
        }

        await RunBusyAsync(async () =>
        {
            var dto = await _api.DocumentExtractTextAsync(extractId.Value);
            DocViewerTitle = $"{(string.IsNullOrWhiteSpace(dto.Label) ? row.Label : dto.Label)} · {dto.CharCount:n0} chars"
                             + (dto.Truncated ? " (truncated)" : "");
            DocViewerText = dto.Text;
            ShowDocViewer = true;
        }, "Opening text…");
    }

    [RelayCommand]
    private void CloseDocViewer()
    {
        ShowDocViewer = false;
        DocViewerTitle = "";
        DocViewerText = "";
    }

    /// <summary>"Remove file" on a document row: deletes the notice document or the uploaded file.</summary>
    [RelayCommand]
    private async Task DeleteDocRowAsync(DocRowModel? row)
    {
        if (row is null)
            return;
        await RunBusyAsync(async () =>
        {
            if (string.Equals(row.SourceKind, "attachment", StringComparison.OrdinalIgnoreCase))
                await _api.DeleteAttachmentAsync(row.SourceId);
            else
                await _api.DeleteBidFileAsync(row.SourceId);
            StatusMessage = "Removed " + row.Label;
            await ReloadAsync();
        });
    }

    /// <summary>
    /// Collects the notice again and reports the documents that were not there before; a new
    /// file after the first collection is usually an addendum.
    /// </summary>
    [RelayCommand]
    private async Task CheckAddendaAsync()
    {
        if (string.IsNullOrWhiteSpace(OpportunityId))
            return;
        await RunBusyAsync(async () =>
        {
            var before = Workspace?.Attachments.Select(a => a.Id).ToHashSet() ?? new HashSet<long>();
            await _api.CollectDocumentsAsync(OpportunityId, false);
            try { await _api.ExtractDocumentZipsAsync(OpportunityId); }
            catch { /* new files are still listed */ }
            await ReloadAsync();
            var added = Workspace!.Attachments.Where(a => !before.Contains(a.Id) && !IsZipAttachment(a)).ToList();
            StatusMessage = added.Count == 0
                ? "No new documents on the buyer site"
                : $"{added.Count} new document(s): " + string.Join(", ", added.Select(a =>
                    (a.Title ?? $"#{a.Id}") + (ProposalPackLayout.LooksLikeAddendum(a.Title ?? "") ? " (addendum)" : "")));
        }, "Checking for addenda…");
    }

    [RelayCommand]
    private async Task OpenWorkingFolderAsync()
    {
        var folder = EnsureLocalProposalFolder();
        await OpenPathAsync(folder.WorkingPath);
    }

    [RelayCommand]
    private async Task OpenToolsFolderAsync()
    {
        var folder = EnsureLocalProposalFolder();
        await OpenPathAsync(folder.ToolsPath);
    }

    private async Task OpenPathAsync(string path)
    {
        try
        {
            await _proposals.OpenPathAsync(path);
            StatusMessage = path;
        }
        catch (Exception ex)
        {
            await PageActions.AlertAsync("Could not open folder", ex.Message);
        }
    }

    // ---------------- Fit ----------------

    [RelayCommand]
    private void GoEvaluate() => SelectSection("evaluate");

    /// <summary>
    /// Explains a Fit line from what the snapshot already knows: the AI's own explanation when
    /// it gave one, otherwise where the line came from.
    /// </summary>
    [RelayCommand]
    private void ExplainFitItem(FitSnapshotRow? row)
    {
        if (row == null)
            return;
        var side = row.Kind == "gap" ? "counts against the bid" : "counts for the bid";
        var origin = row.Source switch
        {
            "Rules" => "the rules score of the notice text",
            "Triage" => "the AI triage of the listing",
            "Req met" or "Req gap" => "a requirement row you settled",
            "Caveat" => "a caveat in the AI fit",
            _ => "the AI fit against the product catalog"
        };
        FitExplainText = string.IsNullOrWhiteSpace(row.Explanation)
            ? $"{row.Text}\n\nFrom {origin}; it {side}."
            : $"{row.Text}\n\n{row.Explanation.Trim()}";
    }

    [RelayCommand]
    private void HideFitExplain()
    {
        FitExplainText = "";
    }

    /// <summary>Reruns the catalog fit on the server and reloads, so the Fit card shows it.</summary>
    [RelayCommand]
    private async Task RefreshAiFitAsync()
    {
        if (!await CanUseAiAsync())
            return;
        await RunBusyAsync(async () =>
        {
            var fit = await _api.AiFitAsync(OpportunityId, true, true);
            await ReloadAsync();
            StatusMessage = $"AI fit {fit.FitScore}/100 {fit.Recommendation}".Trim();
        }, "Refreshing AI fit…");
    }

    /// <summary>Reruns the AI fit and the written assessment together.</summary>
    [RelayCommand]
    private async Task ReassessOpportunityAsync()
    {
        if (!await CanUseAiAsync())
            return;
        await RunBusyAsync(async () =>
        {
            var fit = await _api.AiFitAsync(OpportunityId, true, true);
            var gen = await _api.BidGenerateAssessmentAsync(OpportunityId);
            await ReloadAsync();
            if (!string.IsNullOrWhiteSpace(gen.AssessmentMd))
                AssessmentMd = gen.AssessmentMd;
            StatusMessage = $"Reassessed · AI fit {fit.FitScore}/100 {fit.Recommendation}".Trim();
        }, "AI go/no-go assessment…");
    }

    /// <summary>
    /// Writes the scores, decision, rationale and weight class into meta.scorecard. Other keys
    /// already there (such as the explorer's disposition) are kept.
    /// </summary>
    [RelayCommand]
    private async Task SaveScorecardAsync()
    {
        if (Workspace is null)
            return;
        await RunBusyAsync(async () =>
        {
            var ws = Workspace!;
            var card = new Dictionary<string, object?>(ws.Meta.Scorecard ?? new Dictionary<string, object?>());
            foreach (var row in ScoreRows)
            {
                card[row.Key] = StoredScore(row.Value);
                ScoreDraft[row.Key] = row.Value;
            }

            card["decision"] = StoredChoice(Decision ?? "");
            card["rationale"] = string.IsNullOrWhiteSpace(Rationale) ? null : Rationale.Trim();
            card["weight_class"] = StoredWeight(WeightClass);
            ws.Meta = await _api.UpdateBidMetaAsync(new { opportunity_id = OpportunityId, scorecard = card });
            RefreshSectionProgress();
            RefreshOverview();
            StatusMessage = "Scorecard saved";
            await RefreshJudgmentAsync();
        });
    }

    // ---------------- Outline / review (AI) ----------------

    [RelayCommand]
    private async Task GenerateOutlineAsync()
    {
        if (!await CanUseAiAsync())
            return;
        await RunBusyAsync(async () =>
        {
            var result = await _api.BidGenerateOutlineAsync(OpportunityId);
            await ReloadAsync();
            StatusMessage = result.Message ?? $"Outline: {Outline.Count} section(s)";
        }, "Generating outline…");
    }

    /// <summary>
    /// The AI reads the bid as an evaluator would; its review is kept in working/ beside the
    /// other tool output, not in the proposal drafts.
    /// </summary>
    [RelayCommand]
    private async Task RedTeamAsync()
    {
        if (!await CanUseAiAsync())
            return;
        await RunBusyAsync(async () =>
        {
            var review = await _api.BidRedTeamAsync(OpportunityId);
            if (string.IsNullOrWhiteSpace(review.Markdown))
            {
                StatusMessage = review.Message ?? "No review came back";
                return;
            }

            var folder = EnsureLocalProposalFolder();
            var name = string.IsNullOrWhiteSpace(review.Filename) ? "red-team-review.md" : review.Filename;
            var path = await _proposals.SaveWorkingFileAsync(folder, name, Encoding.UTF8.GetBytes(review.Markdown));
            EnsureLocalProposalFolder();
            StatusMessage = $@"Red-team review → working\{Path.GetFileName(path)}";
        }, "Red-team review…");
    }

    // ---------------- Pack ----------------

    /// <summary>
    /// Writes the pack, then zips this bid's pack folder for handing on, through the save dialog
    /// (or the cache folder when there is none).
    /// </summary>
    [RelayCommand]
    private async Task ExportPackAsync()
    {
        if (Workspace is null)
            return;
        await RunBusyAsync(async () =>
        {
            await PersistLocalPackAsync();
            var folder = EnsureLocalProposalFolder();
            using var ms = new MemoryStream();
            ZipFile.CreateFromDirectory(folder.ProposalPath, ms, CompressionLevel.Optimal, includeBaseDirectory: true);
            var filename = folder.FolderName + ".zip";
            await SaveBytesAsync(ms.ToArray(), filename, "application/zip");
            StatusMessage = "Exported " + filename;
        }, "Exporting bid pack…");
    }

    /// <summary>
    /// Menu Write pack: "PACK:CLI" writes the pack plus a handoff for a Codex CLI draft;
    /// "PACK:CLI_PLUS_CODEX" adds CODEX-SOLVER.md for the writer + reviewer workflow. Drafting
    /// itself stays with Codex.
    /// </summary>
    [RelayCommand]
    private async Task WritePackAsync(string? tier)
    {
        if (Workspace is null)
            return;
        await RunBusyAsync(async () =>
        {
            await PersistLocalPackAsync();
            var folder = EnsureLocalProposalFolder();
            Directory.CreateDirectory(folder.ToolsPath);
            var written = new List<string>();
            if (tier is "PACK:CLI" or "PACK:CLI_PLUS_CODEX")
            {
                var handoff = Path.Combine(folder.ToolsPath, "CLI-HANDOFF.md");
                await File.WriteAllTextAsync(handoff, BuildHandoff(folder, codex: false));
                written.Add(handoff);
            }

            if (tier == "PACK:CLI_PLUS_CODEX")
            {
                var solver = Path.Combine(folder.ToolsPath, "CODEX-SOLVER.md");
                await File.WriteAllTextAsync(solver, BuildHandoff(folder, codex: true));
                written.Add(solver);
            }

            StatusMessage = written.Count == 0
                ? "Wrote pack → " + folder.ProposalPath
                : $"Wrote pack → {folder.ProposalPath} · " + string.Join(", ", written.Select(Path.GetFileName));
        }, "Writing local pack…");
    }

    private string BuildHandoff(ProposalFolderInfo folder, bool codex)
    {
        var opp = Workspace!.Opportunity;
        var sb = new StringBuilder();
        sb.AppendLine(codex ? "# Codex solver — writer + reviewer" : "# CLI handoff — reasoned draft");
        sb.AppendLine();
        sb.AppendLine($"Opportunity: {opp.Title}");
        sb.AppendLine($"Buyer: {opp.Organization ?? "—"}");
        sb.AppendLine($"Id: {OpportunityId}");
        sb.AppendLine($"Closes: {opp.ClosingDate ?? "unknown"}");
        sb.AppendLine($"Stage: {FormatStage(Stage)} · Decision: {Decision}");
        sb.AppendLine();
        sb.AppendLine("## Inputs in this pack");
        sb.AppendLine($"- Notice documents: `{folder.RfpPath}` and addenda `{folder.AddendaPath}`");
        sb.AppendLine($"- Requirements: `{folder.RequirementsPath}` ({Requirements.Count} row(s))");
        sb.AppendLine($"- Fit and judgment: `{folder.FitPath}`");
        sb.AppendLine($"- Proponent facts: `{folder.ProponentPath}`");
        sb.AppendLine();
        sb.AppendLine("## Output");
        sb.AppendLine($"- Write the proposal as markdown in `{folder.ProposalDraftsPath}` (response.md). Do not overwrite files already there.");
        sb.AppendLine("- Claim only what the catalog and proponent facts support; mark gaps plainly.");
        if (codex)
        {
            sb.AppendLine();
            sb.AppendLine("## Roles");
            sb.AppendLine("1. Writer: draft each section against the requirement rows.");
            sb.AppendLine("2. Reviewer: read the draft as the buyer's evaluator, list weak claims, then have the writer fix them.");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Prompt for Cursor: the rows that came out as gaps or partial, to be checked against the
    /// feature database and the code before the answer is settled.
    /// </summary>
    [RelayCommand]
    private async Task CopyCursorFeatureDbPromptAsync()
    {
        var prompt = CursorRequirementPrompt.BuildFeatureDb(
            OpportunityId,
            Workspace?.Opportunity.Title,
            Workspace?.Opportunity.Organization,
            Requirements);
        await Clipboard.Default.SetTextAsync(prompt);
        StatusMessage = "Copied Cursor feature DB prompt";
    }

    [RelayCommand]
    private void CloseCopilotPrompt()
    {
        ShowCopilotPrompt = false;
    }
}
