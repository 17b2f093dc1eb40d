/*
 * Keeps the bid workspace's judgment, assessment, uploaded files and local proposal folder in step
 * with the server. Server calls run inside RunBusyAsync. Each command that changes server data
 * then either reloads the workspace or refreshes the judgment. Local file work first goes through
 * EnsureLocalProposalFolder, which re-resolves the shared _proposalFolder and refreshes its bound
 * path labels. The proposal editor keeps three values consistent: _loadedProposalDocText holds the
 * text last read or written, ProposalDocText holds the editor contents, and ProposalDocDirty
 * records unsaved edits. The file ends with small commands for the requirements menu and the
 * Cursor prompt panels.
 */
using CommunityToolkit.Mvvm.Input;
using ProcurementMaui.Helpers;
using ProcurementMaui.Models;
using ProcurementMaui.Services;
using Microsoft.Maui.Storage;

namespace ProcurementMaui.ViewModels;

public partial class BidWorkspaceViewModel : BaseViewModel
{
    /// <summary>
    /// A null list in the snapshot becomes an empty list, so the bound collection is cleared rather
    /// than left holding stale rows. The rough label uses format 0.#, so 72 shows as "Rough matrix
    /// 72%" and 68.5 as "Rough matrix 68.5%"; a missing percentage gives an empty label.
    /// </summary>
    private void ApplyJudgment(PursuitJudgmentDto snap)
    {
        ReplaceCollection(Checklist, snap.Checklist ?? new List<PursuitChecklistItemDto>());
        ReplaceCollection(GapThemes, snap.GapThemes ?? new List<GapThemeDto>());
        ReplaceCollection(TableScores, snap.TableScores ?? new List<TableScoreDto>());
        WeightClassReason = snap.WeightClassReason ?? "";
        SuggestedDecision = snap.SuggestedDecision ?? "";
        RoughOverallLabel = snap.RoughOverallPct.HasValue
            ? $"Rough matrix {snap.RoughOverallPct.Value:0.#}%"
            : "";
        // NextAction is matched against checklist Ids to show a friendly label. For example,
        // NextAction "pricing" with an item whose Id is "pricing" and Label is "Price sheet" shows
        // "Price sheet". With no matching item, the raw id "pricing" is shown instead.
        var next = snap.Checklist?.FirstOrDefault(c => c.Id == snap.NextAction);
        NextActionLabel = next?.Label ?? snap.NextAction ?? "";
        // The server's assessment only fills an empty local one, so text already in the editor is
        // not overwritten by a judgment refresh.
        if (!string.IsNullOrWhiteSpace(snap.AssessmentMd) && string.IsNullOrWhiteSpace(AssessmentMd))
            AssessmentMd = snap.AssessmentMd;
        // The Has* flags are raised here so that bindings re-read them after the three collections
        // are replaced.
        OnPropertyChanged(nameof(HasGapThemes));
        OnPropertyChanged(nameof(HasTableScores));
        OnPropertyChanged(nameof(HasChecklist));
        RefreshSectionProgress();
        SyncProcessSteps();
    }

    [RelayCommand]
    private async Task GenerateAssessmentAsync()
    {
        await RunBusyAsync(async () =>
        {
            // The generated text is also copied into Workspace.Meta when meta exists, so the
            // cached workspace matches what the editor shows.
            var gen = await _api.BidGenerateAssessmentAsync(OpportunityId);
            AssessmentMd = gen.AssessmentMd ?? "";
            if (Workspace?.Meta is not null)
                Workspace.Meta.AssessmentMd = AssessmentMd;
            StatusMessage = gen.Message ?? "Assessment generated";
            await RefreshJudgmentAsync();
        }, "Generating assessment…");
    }

    [RelayCommand]
    private async Task SaveAssessmentAsync()
    {
        // The null check runs before the busy wrapper, so nothing is shown as busy when there is
        // no workspace.
        if (Workspace is null) return;
        await RunBusyAsync(async () =>
        {
            var ws = Workspace;
            // The request sends Promote = true with the current text, and a null text is sent as
            // an empty string. The meta returned by the server replaces the workspace's meta as a
            // whole.
            var meta = await _api.UpdateBidMetaAsync(new
            {
                OpportunityId = OpportunityId,
                AssessmentMd = AssessmentMd ?? "",
                Promote = true,
            });
            ws.Meta = meta;
            StatusMessage = "Assessment saved";
            await RefreshJudgmentAsync();
        });
    }

    [RelayCommand]
    private async Task ApplyWeightRecommendationAsync()
    {
        await RunBusyAsync(async () =>
        {
            // A full ReloadAsync follows, rather than only a judgment refresh, so all workspace
            // data is re-read after the weights change.
            var res = await _api.BidApplyWeightRecommendationAsync(OpportunityId, false);
            StatusMessage = res.Message ?? "Weight recommendation applied";
            await ReloadAsync();
        });
    }

    [RelayCommand]
    private void OpenChecklistStep(PursuitChecklistItemDto? step)
    {
        if (step is null) return;
        // A step's Id is preferred. A blank or whitespace Id falls back to its Section.
        SelectSection(!string.IsNullOrWhiteSpace(step.Id) ? step.Id : step.Section);
    }

    /// <summary>
    /// The kind comes from the bound UploadKind. Working uploads below always use "proposal", which
    /// also sends the local copy to the working folder.
    /// </summary>
    [RelayCommand]
    private async Task PickUploadOpportunityAsync()
        => await PickUploadAsync(UploadKind);

    [RelayCommand]
    private async Task PickUploadWorkingAsync()
        => await PickUploadAsync("proposal");

    private async Task PickUploadAsync(string kind)
    {
        if (Workspace is null) return;
        var result = await FilePicker.Default.PickAsync();
        // A cancelled picker returns null, and the method returns before any busy state or upload.
        if (result is null) return;
        await RunBusyAsync(async () =>
        {
            // The picked stream is buffered fully into memory, because the same bytes feed both
            // the upload and the local save. The desktop picker hands back a real path, which is
            // read directly (FileResult's own stream is not available on every host).
            await using var stream = File.OpenRead(result.FullPath);
            using var ms = new MemoryStream();
            await stream.CopyToAsync(ms);
            var bytes = ms.ToArray();
            // The last argument is the file name without its extension, so "Scope.pdf" gives
            // "Scope". The upload comes before the local save, so if the upload throws, no local
            // copy is written.
            await _api.UploadBidFileAsync(OpportunityId, kind, result.FileName, bytes, result.ContentType, Path.GetFileNameWithoutExtension(result.FileName));
            var folder = EnsureLocalProposalFolder();
            // This comparison is exact and ordinal. Every kind other than "proposal" is saved as
            // an opportunity file.
            if (kind == "proposal")
                await _proposals.SaveWorkingFileAsync(folder, result.FileName, bytes);
            else
                await _proposals.SaveOpportunityFileAsync(folder, result.FileName, bytes);
            StatusMessage = "Uploaded " + result.FileName;
            await ReloadAsync();
        }, "Uploading…");
    }

    [RelayCommand]
    private async Task OpenAttachmentAsync(BidAttachmentDto? attachment)
    {
        if (attachment is null) return;
        await RunBusyAsync(async () =>
        {
            // The file is fetched through the authenticated download and stored in the opportunity
            // area of the local pack. It is then opened with the content type the server returned.
            var (bytes, fileName, contentType) =
                await _api.DownloadAuthenticatedAsync($"/api/opportunity/attachments/{attachment.Id}/download");
            var folder = EnsureLocalProposalFolder();
            var path = await _proposals.SaveOpportunityFileAsync(folder, fileName, bytes);
            await Launcher.Default.OpenAsync(new OpenFileRequest
            {
                File = new ReadOnlyFile(path, contentType),
            });
        });
    }

    [RelayCommand]
    private async Task OpenBidFileAsync(BidFileDto? file)
    {
        if (file is null) return;
        await RunBusyAsync(async () =>
        {
            var (bytes, fileName, contentType) =
                await _api.DownloadAuthenticatedAsync($"/api/bid/files/{file.Id}/download");
            var folder = EnsureLocalProposalFolder();
            // Unlike the upload path, Kind is compared here without regard to case, so "Proposal"
            // also goes to the working folder.
            var path = string.Equals(file.Kind, "proposal", StringComparison.OrdinalIgnoreCase)
                ? await _proposals.SaveWorkingFileAsync(folder, fileName, bytes)
                : await _proposals.SaveOpportunityFileAsync(folder, fileName, bytes);
            await Launcher.Default.OpenAsync(new OpenFileRequest
            {
                File = new ReadOnlyFile(path, contentType),
            });
        });
    }

    [RelayCommand]
    private async Task DeleteAttachmentAsync(BidAttachmentDto? attachment)
    {
        if (attachment is null) return;
        await RunBusyAsync(async () =>
        {
            // The list is reloaded from the server after the delete rather than removing the row
            // locally.
            await _api.DeleteAttachmentAsync(attachment.Id);
            StatusMessage = "Document removed";
            await ReloadAsync();
        });
    }

    [RelayCommand]
    private async Task DeleteBidFileAsync(BidFileDto? file)
    {
        if (file is null) return;
        await RunBusyAsync(async () =>
        {
            // No status message is set here; the reload alone refreshes the file list.
            await _api.DeleteBidFileAsync(file.Id);
            await ReloadAsync();
        });
    }

    [RelayCommand]
    private async Task DownloadZipAsync()
    {
        // The requirements menu is closed first, because this command is launched from it.
        CloseReqMenu();
        await RunBusyAsync(async () =>
        {
            // When the server sends no message, the status names the folder. For example, 3 synced
            // files give "Synced 3 file(s) → " followed by the OpportunityPath.
            var (bytes, _, message) = await _api.DownloadDocumentsZipAsync(OpportunityId, false);
            var folder = EnsureLocalProposalFolder();
            var synced = await _proposals.SyncOpportunityZipAsync(folder, bytes);
            StatusMessage = string.IsNullOrWhiteSpace(message)
                ? $"Synced {synced} file(s) → {folder.OpportunityPath}"
                : $"{message} · synced {synced} to Opportunity folder";
            // A failure to open the folder is ignored, so the sync result stays in the status.
            try { await _proposals.OpenFolderAsync(folder); }
            catch { /* optional */ }
        }, "Syncing Opportunity folder…");
    }

    [RelayCommand]
    private async Task OpenLocalFolderAsync()
    {
        var folder = EnsureLocalProposalFolder();
        // Only the open call is guarded. On success, the status shows the proposal path so the
        // user can find it.
        try
        {
            await _proposals.OpenFolderAsync(folder);
            StatusMessage = folder.ProposalPath;
        }
        catch (Exception ex)
        {
            await PageActions.AlertAsync("Could not open folder", ex.Message);
        }
    }

    [RelayCommand]
    private async Task SyncLocalOpportunityDocsAsync()
    {
        await RunBusyAsync(async () =>
        {
            await SyncLocalOpportunityDocsCoreAsync();
        }, "Syncing Opportunity folder…");
    }

    /// <summary>
    /// The folder is re-resolved on every call from OpportunityId and the workspace title, and four
    /// bound labels are updated each time. With no local working files the label shows the working
    /// path; with 2 files it reads "working\ · 2 local file(s)".
    /// </summary>
    private ProposalFolderInfo EnsureLocalProposalFolder()
    {
        _proposalFolder = _proposals.EnsureProposalFolder(OpportunityId, Workspace?.Opportunity.Title);
        LocalProposalPath = _proposalFolder.ProposalPath;
        LocalProposalLabel = "Local pack: " + _proposalFolder.FolderName;
        LocalWorkingPath = _proposalFolder.WorkingPath;
        var workingFiles = _proposals.ListLocalWorkingFiles(_proposalFolder);
        LocalWorkingLabel = workingFiles.Count == 0
            ? "working\\ (" + _proposalFolder.WorkingPath + ")"
            : $"working\\ · {workingFiles.Count} local file(s)";
        return _proposalFolder;
    }

    [RelayCommand]
    private async Task WritePackToDiskAsync()
    {
        await RunBusyAsync(async () =>
        {
            await PersistLocalPackAsync();
            // The message depends on whether EnsureLocalProposalFolder managed to set a proposal
            // path.
            StatusMessage = string.IsNullOrWhiteSpace(LocalProposalPath)
                ? "Local pack folder is not ready"
                : "Wrote pack → " + LocalProposalPath;
        }, "Writing local pack…");
    }

    private async Task PersistLocalPackAsync()
    {
        // Without a workspace or an opportunity id there is nothing to write, so the method
        // returns silently.
        if (Workspace is null || string.IsNullOrWhiteSpace(OpportunityId))
            return;

        try
        {
            var folder = EnsureLocalProposalFolder();
            // Operator facts and the trust questionnaire are cached for one hour. A value cached
            // at 10:00 is reused at 10:30 and fetched again at 11:05.
            var age = DateTimeOffset.UtcNow - _proponentCacheAt;
            if (age > TimeSpan.FromHours(1) || _proponentCacheAt == DateTimeOffset.MinValue)
            {
                // Each fetch fails on its own and keeps its previous cached value. The timestamp
                // still advances, so a failed fetch is not retried for an hour.
                try { _cachedOperatorFacts = (await _api.GetOperatorFactsAsync()).Text; } catch { }
                try { _cachedTrust = await _api.GetTrustOpsQuestionnaireAsync(); } catch { }
                _proponentCacheAt = DateTimeOffset.UtcNow;
            }

            // The pack is written from the current in-memory workspace, judgment and cached facts.
            // The document list is then re-read so new files appear.
            await _proposals.WriteKnownPackAsync(folder, new ProposalPackContext
            {
                Workspace = Workspace,
                Judgment = Judgment,
                InventoryWatermark = InventoryWatermark,
                OperatorFacts = _cachedOperatorFacts,
                Trust = _cachedTrust,
                FitExplain = FitExplainText,
            });
            RefreshProposalDocumentsFromDisk();
        }
        catch (Exception ex)
        {
            // Errors end up in the status and are not rethrown, so callers carry on normally.
            StatusMessage = "Local pack: " + ex.Message;
        }
    }

    private void RefreshProposalDocumentsFromDisk()
    {
        if (string.IsNullOrWhiteSpace(OpportunityId)) return;
        try
        {
            var folder = EnsureLocalProposalFolder();
            var docs = _proposals.ListProposalDocuments(folder);
            // The selected name is remembered before the list is cleared, so the selection can be
            // restored by name afterwards.
            var keepName = SelectedProposalDoc?.FileName;
            ProposalDocuments.Clear();
            foreach (var d in docs)
                ProposalDocuments.Add(d);
            // Only rows whose Role is exactly "submit" are counted. For example, 5 files with 2 to
            // submit give "5 file(s) in proposal/ · 2 to submit".
            var n = docs.Count(d => d.Role == "submit");
            ProposalDocsSummary = docs.Count == 0
                ? "No files in proposal/ yet. Authored drafts stay here; Write pack does not overwrite them."
                : n > 0
                    ? $"{docs.Count} file(s) in proposal/ · {n} to submit"
                    : $"{docs.Count} file(s) in proposal/";
            OnPropertyChanged(nameof(HasProposalDocs));
            RefreshSectionProgress();
            if (!string.IsNullOrWhiteSpace(keepName))
            {
                var match = docs.FirstOrDefault(d =>
                    string.Equals(d.FileName, keepName, StringComparison.OrdinalIgnoreCase));
                // If the remembered file is gone, SelectedProposalDoc keeps its old row object and
                // is not cleared.
                if (match is not null)
                    SelectedProposalDoc = match;
            }
        }
        catch (Exception ex)
        {
            ProposalDocsSummary = "Could not read proposal/: " + ex.Message;
        }
    }

    [RelayCommand]
    private void MarkProposalDocDirty()
    {
        // Only editable documents can be marked dirty.
        if (SelectedProposalDoc is { Editable: true })
            ProposalDocDirty = true;
    }

    [RelayCommand]
    private async Task OpenProposalInWordAsync()
    {
        var row = SelectedProposalDoc;
        if (row is not { Editable: true }) return;
        // Editable documents that are not markdown get an alert instead of opening in Word.
        if (!ProposalDocIsMarkdown)
        {
            await PageActions.AlertAsync("Open in Word", "Word round-trip is for markdown drafts.");
            return;
        }
        try
        {
            // The editor is flushed and the text is written to disk before Word opens, so Word
            // gets the latest text. The baseline text and the dirty flag are reset because disk
            // and editor now agree.
            if (FlushProposalEditor is not null)
                await FlushProposalEditor();
            var folder = EnsureLocalProposalFolder();
            await _proposals.WriteProposalDocumentAsync(folder, SelectedProposalDoc!.FileName, ProposalDocText);
            _loadedProposalDocText = ProposalDocText;
            ProposalDocDirty = false;
            await _word.OpenAsync(SelectedProposalDoc.FullPath, ProposalDocText);
            StatusMessage = "Opened in Word. Keryx will ask to update the markdown when the file is closed.";
        }
        catch (Exception ex)
        {
            await PageActions.AlertAsync("Could not open in Word", ex.Message);
        }
    }

    /// <summary>
    /// This runs as a callback when Word hands back markdown for a file path.
    /// </summary>
    private void OnWordImported(string path, string markdown)
    {
        // The selection is checked on the main thread, where it changes, just before the text is
        // replaced.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // The path is compared without regard to case. If the user has switched documents
            // since, the import is dropped.
            if (SelectedProposalDoc is null ||
                !string.Equals(SelectedProposalDoc.FullPath, path, StringComparison.OrdinalIgnoreCase))
                return;
            // Both the baseline and the editor text take the imported markdown, and the dirty flag
            // is cleared.
            _loadedProposalDocText = markdown;
            ProposalDocText = markdown;
            ProposalDocDirty = false;
            StatusMessage = "Updated " + Path.GetFileName(path) + " from Word";
        });
    }

    [RelayCommand]
    private async Task SelectProposalDocAsync(ProposalDocumentRow? row)
    {
        if (row is null) return;
        // Choosing the already-selected file is ignored once its text has loaded. An empty
        // baseline lets the same file be read again.
        if (SelectedProposalDoc is not null &&
            string.Equals(SelectedProposalDoc.FileName, row.FileName, StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrEmpty(_loadedProposalDocText))
            return;
        // The editor is flushed before the prompt so the save writes the text the user actually
        // sees. Declining drops the dirty flag, and the unsaved edits are then lost when the new
        // row loads; a save that fails keeps them and the current draft stays open.
        if (ProposalDocDirty && SelectedProposalDoc is not null)
        {
            if (FlushProposalEditor is not null)
                await FlushProposalEditor();
            if (await PageActions.ConfirmAsync(
                    "Unsaved edits",
                    $"Save {SelectedProposalDoc.FileName} first?",
                    "Save"))
            {
                await SaveProposalDocAsync();
                // A save that fails leaves the dirty flag set, so the method returns and the
                // current draft stays open.
                if (ProposalDocDirty) return;
            }
            else
                ProposalDocDirty = false;
        }
        // Rows that are not editable are handed to the system launcher, and the current selection
        // and editor stay as they are.
        if (!row.Editable)
        {
            try
            {
                await Launcher.Default.OpenAsync(new OpenFileRequest
                {
                    File = new ReadOnlyFile(row.FullPath),
                });
            }
            catch (Exception ex)
            {
                await PageActions.AlertAsync("Could not open document", ex.Message);
            }
            return;
        }
        try
        {
            // The selection changes only after a successful read, so a failed read leaves the
            // previous document selected and loaded.
            var folder = EnsureLocalProposalFolder();
            var text = await _proposals.ReadProposalDocumentAsync(folder, row.FileName);
            SelectedProposalDoc = row;
            _loadedProposalDocText = text;
            ProposalDocText = text;
            ProposalDocDirty = false;
        }
        catch (Exception ex)
        {
            await PageActions.AlertAsync("Could not open document", ex.Message);
        }
    }

    [RelayCommand]
    private async Task SaveProposalDocAsync()
    {
        var row = SelectedProposalDoc;
        // Rows that are not editable, or a missing selection, are ignored.
        if (row is not { Editable: true }) return;
        try
        {
            if (FlushProposalEditor is not null)
                await FlushProposalEditor();
            var folder = EnsureLocalProposalFolder();
            await _proposals.WriteProposalDocumentAsync(
                folder,
                SelectedProposalDoc!.FileName,
                ProposalDocText);
            _loadedProposalDocText = ProposalDocText;
            ProposalDocDirty = false;
            StatusMessage = "Saved " + SelectedProposalDoc.FileName;
            // Refreshing the list after a save picks up changes on disk, and the selection is
            // restored by file name.
            RefreshProposalDocumentsFromDisk();
        }
        catch (Exception ex)
        {
            await PageActions.AlertAsync("Could not save", ex.Message);
        }
    }

    [RelayCommand]
    private async Task OpenProposalDraftsFolderAsync()
    {
        var folder = EnsureLocalProposalFolder();
        try
        {
            await _proposals.OpenProposalDraftsFolderAsync(folder);
            // On success, the status shows the drafts path.
            StatusMessage = folder.ProposalDraftsPath;
        }
        catch (Exception ex)
        {
            await PageActions.AlertAsync("Could not open proposal folder", ex.Message);
        }
    }

    [RelayCommand]
    private void ReloadProposalDocs()
    {
        RefreshProposalDocumentsFromDisk();
    }
    /// <summary>
    /// The zip download is tried first. If it fails for any reason, the method falls back to
    /// downloading attachments one at a time.
    /// </summary>
    private async Task SyncLocalOpportunityDocsCoreAsync()
    {
        ProposalFolderInfo folder;
        try
        {
            folder = EnsureLocalProposalFolder();
        }
        catch (Exception ex)
        {
            // Without a folder no sync is possible, so the reason goes to the status and the
            // method stops.
            StatusMessage = "Local pack folder unavailable: " + ex.Message;
            return;
        }

        try
        {
            var (bytes, _, message) = await _api.DownloadDocumentsZipAsync(OpportunityId, false);
            var synced = await _proposals.SyncOpportunityZipAsync(folder, bytes);
            StatusMessage = string.IsNullOrWhiteSpace(message)
                ? $"Synced {synced} file(s) → rfp/addenda"
                : $"{message} · {synced} local file(s)";
        }
        catch (Exception ex)
        {
            var downloaded = 0;
            // The fallback only takes attachments whose status is "downloaded" (in any case) and
            // that are not extracted members. A failed attachment is skipped. For example, 4
            // eligible attachments with 1 failure give "Synced 3 attachment(s) → rfp/addenda".
            foreach (var att in Attachments.Where(a =>
                         string.Equals(a.Status, "downloaded", StringComparison.OrdinalIgnoreCase)
                         && !IsExtractedMember(a)))
            {
                try
                {
                    var (raw, fileName, _) =
                        await _api.DownloadAuthenticatedAsync($"/api/opportunity/attachments/{att.Id}/download");
                    await _proposals.SaveOpportunityFileAsync(folder, fileName, raw);
                    downloaded++;
                }
                catch { /* next */ }
            }

            // If no attachment could be fetched, the status reports the original zip exception.
            StatusMessage = downloaded > 0
                ? $"Synced {downloaded} attachment(s) → rfp/addenda"
                : "Local pack ready (" + folder.FolderName + "). Sync failed: " + ex.Message;
        }
    }

    [RelayCommand]
    private void ToggleReqMenu(string? id)
    {
        // Toggling the open id closes the menu, and any other id opens that menu. A null id always
        // leaves it closed.
        ReqMenu = string.Equals(ReqMenu, id, StringComparison.Ordinal) ? null : id;
    }

    private void CloseReqMenu()
    {
        ReqMenu = null;
    }

    [RelayCommand]
    private void BuildCursorRemainingPrompt()
    {
        CloseReqMenu();
        // The prompt is built from all requirements, but the status counts only open ones: not
        // finalized and with non-blank text. For example, 10 requirements with 6 finalized and 1
        // blank give 3.
        CursorRemainingPrompt = CursorRequirementPrompt.Build(
            OpportunityId,
            Workspace?.Opportunity.Title,
            Workspace?.Opportunity.Organization,
            Requirements);
        var open = Requirements.Count(r => !r.Finalized && !string.IsNullOrWhiteSpace(r.RequirementText));
        StatusMessage = open == 0
            ? "No open requirements to send to Cursor"
            : $"Cursor prompt ready — {open} remaining requirement(s)";
    }

    [RelayCommand]
    private void HideCursorRemainingPrompt()
    {
        // An empty string is used to hide the prompt.
        CursorRemainingPrompt = "";
    }

    [RelayCommand]
    private void ShowCursorApplyPanel()
    {
        CloseReqMenu();
        // The requirements menu is closed before the apply panel is shown.
        ShowCursorApply = true;
        StatusMessage = "Paste the Cursor reply below, then Apply";
    }

    [RelayCommand]
    private void HideCursorApplyPanel()
    {
        ShowCursorApply = false;
    }
}
