/*
 * Handles the requirement rows of the bid workspace: it applies verdicts pasted back from an
 * assistant's reply, starts and watches long-running server jobs (scan, AI extract, match, accept
 * high Y), and moves requirement matrices, roadmaps and prompts in and out through the clipboard,
 * files and the Working folder. Most commands follow the same order: close the requirements menu,
 * confirm with the user, call the API inside RunBusyAsync, then ReloadAsync so the lists show the
 * server's state. Server jobs go through StartServerJobAsync and come back as pushes to
 * ApplyJobSnapshotAsync. The _jobWasInProgress flag links the two, so a workspace reload follows
 * only jobs this view saw running. The Final column keeps a snapshot of saved codes so unchanged
 * picks are not saved again.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using ProcurementMaui.Helpers;
using ProcurementMaui.Models;
using ProcurementMaui.Services;

namespace ProcurementMaui.ViewModels;

public partial class BidWorkspaceViewModel : BaseViewModel
{
    [RelayCommand]
    private async Task ApplyCursorReplyAsync()
    {
        // Each parsed entry carries a reference, a code, a reason and a portal comment. An empty
        // result means no line had the expected shape, so nothing is sent to the server.
        var parsed = CursorRequirementPrompt.Parse(CursorApplyText);
        if (parsed.Count == 0)
        {
            StatusMessage = "No ref | Y/C/N/D | comment lines found in the paste";
            return;
        }

        await RunBusyAsync(async () =>
        {
            var applied = 0;
            var skippedFinal = 0;
            var unmatched = new List<string>();
            foreach (var eval in parsed)
            {
                // A miss here is sorted into one of two counts below. If any finalized row scores
                // above zero for the reference, it counts as already finalized. Otherwise the
                // reference is listed as unmatched.
                var row = CursorRequirementPrompt.FindRow(Requirements, eval);
                if (row == null)
                {
                    if (Requirements.Any(r => r.Finalized && CursorRequirementPrompt.MatchScore(r, eval.Ref) > 0))
                    {
                        skippedFinal++;
                    }
                    else
                    {
                        unmatched.Add(eval.Ref);
                    }

                    continue;
                }

                // The draft values are written onto the row before the upsert, because the upsert
                // sends the row's own fields along with Finalized = true.
                CursorRequirementPrompt.ApplyDraft(row, eval);
                await _api.UpsertBidRequirementAsync(new
                {
                    OpportunityId,
                    row.Id,
                    row.RequirementText,
                    row.Category,
                    row.ExternalRef,
                    row.PageRef,
                    row.Status,
                    row.Notes,
                    row.TableCode,
                    row.Module,
                    row.Priority,
                    row.DraftCode,
                    row.FinalCode,
                    row.DraftComment,
                    row.FinalComment,
                    row.CapabilityIds,
                    row.ReviewFlag,
                    row.AiMatch,
                    row.AiMatchReason,
                    Finalized = true
                });
                // An agreement is recorded only after each row's upsert. The calls run one row at
                // a time, so if a call throws, the rows before it have already been sent.
                await _api.BidRequirementAgreementAsync(
                    OpportunityId,
                    row.Id,
                    "agree",
                    string.IsNullOrWhiteSpace(eval.Reason) ? null : eval.Reason,
                    eval.Code,
                    eval.PortalComment);
                applied++;
            }

            // For example, 10 parsed lines with 7 applied, 2 finalized hits and 1 miss give
            // "Applied 7 of 10 … · 2 already finalized · unmatched: ref". The unmatched list shows
            // at most 8 references and adds an ellipsis after that.
            var parts = new List<string> { $"Applied {applied} of {parsed.Count} Cursor row(s) as Final" };
            if (skippedFinal > 0)
            {
                parts.Add($"{skippedFinal} already finalized");
            }

            if (unmatched.Count > 0)
            {
                parts.Add("unmatched: " + string.Join(", ", unmatched.Take(8)) + (unmatched.Count > 8 ? "…" : ""));
            }

            StatusMessage = string.Join(" · ", parts);
            await ReloadAsync();
        }, "Applying Cursor reply…");
    }

    [RelayCommand]
    private async Task CopyCursorRemainingPromptAsync()
    {
        // The prompt is built only when it is blank, and it is checked again afterwards because
        // building it can still leave it empty. In that case nothing is copied.
        if (string.IsNullOrWhiteSpace(CursorRemainingPrompt))
        {
            BuildCursorRemainingPrompt();
        }

        if (string.IsNullOrWhiteSpace(CursorRemainingPrompt))
        {
            return;
        }

        await Clipboard.Default.SetTextAsync(CursorRemainingPrompt);
        StatusMessage = "Cursor prompt copied to clipboard";
    }

    [RelayCommand]
    private async Task MatchRequirementsAsync()
    {
        CloseReqMenu();
        // StartServerJobAsync catches its own errors, so the focus and section below change even
        // when the job could not start. Unlike scan and AI extract, this command does not first
        // check IsBusy or JobInProgress.
        await StartServerJobAsync("match", () => _api.BidMatchRequirementsAsync(OpportunityId));
        ProcessFocus = "compare";
        Section = "evaluate";
    }

    [RelayCommand]
    private async Task ScanRequirementsAsync()
    {
        CloseReqMenu();
        // The rules scan is guarded by IsBusy, and the current status is shown instead of starting
        // a second run.
        if (IsBusy)
        {
            await PageActions.AlertAsync("Find reqs (rules)", string.IsNullOrWhiteSpace(StatusMessage) ? "Still working." : StatusMessage);
            return;
        }

        await StartServerJobAsync("scan", () => _api.BidExtractRequirementsHeuristicAsync(OpportunityId, true, null, null, null));
        ProcessFocus = "extract";
        Section = "evaluate";
    }

    [RelayCommand]
    private async Task ExtractRequirementsAiAsync()
    {
        CloseReqMenu();
        // The AI extract is guarded by JobInProgress, the flag set by server pushes, and not by
        // IsBusy.
        if (JobInProgress)
        {
            await PageActions.AlertAsync("Find reqs (AI)", string.IsNullOrWhiteSpace(JobBanner) ? "A server job is already running." : JobBanner!);
            return;
        }

        await StartServerJobAsync("extract", () => _api.BidExtractRequirementsAsync(OpportunityId, true, null, null, null));
        ProcessFocus = "extract";
        Section = "evaluate";
    }

    // Starts a long-running server job and background-watches it.
    private async Task StartServerJobAsync(string action, Func<Task<BidActionMessageDto>> start)
    {
        try
        {
            // If the start call returns no message, the banner falls back to a line built from the
            // action name.
            var result = await start();
            await SetJobUiAsync(true, true, result.Message ?? $"{action} on the server. Safe to close Keryx — this keeps running.");
            // The flag is set before Watch so that the first done or error push for this job is
            // seen as finishing a tracked job.
            _jobWasInProgress = true;
            _jobs.Watch(OpportunityId);
        }
        catch (Exception ex)
        {
            // An empty banner leaves StatusMessage untouched in SetJobUiAsync, so the exception
            // text is set directly afterwards.
            await SetJobUiAsync(false, false, "");
            StatusMessage = ex.Message;
            await MainThread.InvokeOnMainThreadAsync(() => PageActions.AlertAsync("Could not start job", ex.Message));
        }
    }

    /// <summary>
    /// The returned task is not awaited. This is possible because ApplyJobSnapshotAsync catches its
    /// own exceptions and shows them in the banner.
    /// </summary>
    private void OnJobPushed(BatchJobStatusDto job) => _ = ApplyJobSnapshotAsync(job);

    // Applies a server push for this opportunity's job: shows progress while it runs and reloads
    // the workspace when a tracked job reports it is done or failed.
    public async Task ApplyJobSnapshotAsync(BatchJobStatusDto job)
    {
        try
        {
            // A push with a blank OpportunityId passes this filter. Only a push for a different
            // opportunity, compared without case, is ignored.
            if (!string.IsNullOrWhiteSpace(job.OpportunityId) && !string.Equals(job.OpportunityId, OpportunityId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (job.InProgress)
            {
                _jobWasInProgress = true;
                // The banner says the app can be closed when the server says so, or when the job
                // reports its location as "on the server". A blank message falls back to the
                // default wording.
                await SetJobUiAsync(true, job.SafeToClose || string.Equals(job.Where, "on the server", StringComparison.OrdinalIgnoreCase), string.IsNullOrWhiteSpace(job.Message) ? "Working on the server. Safe to close Keryx — this keeps running." : job.Message);
                return;
            }

            // A done or error phase counts only after this view has seen the job running. The flag
            // is cleared before the reload, so a repeated done push falls through to the branch
            // below and does not reload again.
            var finished = _jobWasInProgress && (job.Phase == "done" || job.Phase == "error");
            if (finished)
            {
                _jobWasInProgress = false;
                await SetJobUiAsync(false, false, job.Message);
                await ApplyWorkspaceAsync();
                if (job.Phase == "error" && !string.IsNullOrWhiteSpace(job.Message))
                {
                    await MainThread.InvokeOnMainThreadAsync(() => PageActions.AlertAsync("Job failed", job.Message!));
                }

                return;
            }

            // This branch handles idle or untracked snapshots. It clears the banner only when the
            // push has no message and otherwise leaves the current job UI as it is.
            if (string.IsNullOrWhiteSpace(job.Message))
            {
                await SetJobUiAsync(false, false, "");
            }
        }
        catch (Exception ex)
        {
            await SetJobUiAsync(false, false, ex.Message);
        }
    }

    private Task SetJobUiAsync(bool inProgress, bool safeToClose, string? banner)
    {
        // Bound properties are set on the main thread because pushes and awaited continuations may
        // arrive on other threads. A blank banner does not overwrite StatusMessage.
        return MainThread.InvokeOnMainThreadAsync(() =>
        {
            JobInProgress = inProgress;
            JobSafeToClose = safeToClose;
            JobBanner = banner;
            if (!string.IsNullOrWhiteSpace(banner))
            {
                StatusMessage = banner;
            }
        });
    }

    [RelayCommand]
    private async Task AcceptHighQualityMatchesAsync()
    {
        CloseReqMenu();
        // Only the non-finalized rows are counted, and that number appears in the confirmation
        // text.
        var open = Requirements.Count(r => !r.Finalized);
        if (!await PageActions.ConfirmAsync("Accept high Y", $"AI will mark only very high-quality product matches as Final Y (with a comment). {open} open row(s) will be considered; already-finalized rows stay as-is.", "Continue"))
        {
            return;
        }

        await StartServerJobAsync("accept", () => _api.BidAcceptHighQualityMatchesAsync(OpportunityId));
        ProcessFocus = "compare";
        Section = "evaluate";
    }

    [RelayCommand]
    private async Task ClearRequirementsAsync()
    {
        CloseReqMenu();
        // An empty list returns before the dialog, so no confirmation is asked for nothing.
        if (Requirements.Count == 0)
        {
            return;
        }

        if (!await PageActions.ConfirmAsync("Clear requirements", $"Remove all {Requirements.Count} requirement(s)?", "Remove"))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            var result = await _api.ClearRequirementsAsync(OpportunityId);
            StatusMessage = result.Message ?? "Cleared";
            await ReloadAsync();
        });
    }

    // Clears processed text and all requirement rows; downloaded documents stay.
    [RelayCommand]
    private async Task ClearDerivedKeepDownloadsAsync()
    {
        CloseReqMenu();
        if (!await PageActions.ConfirmAsync("Reset extract (keep files)",
                "Clear processed text and all requirement rows. Downloaded documents stay so you can extract from one file.",
                "Reset"))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            var result = await _api.ClearDerivedKeepDownloadsAsync(OpportunityId);
            StatusMessage = result.Message ?? "Reset";
            await ReloadAsync();
            // Errors from the extract reload are swallowed so that a failing refresh does not
            // replace the reset's own result in the status.
            try { await ReloadExtractsAndRowsAsync(); } catch { }
        }, "Resetting extract…");

        // Confirm the result with a dialog too (read after RunBusyAsync so it reflects the real outcome).
        await PageActions.AlertAsync("Reset extract", string.IsNullOrWhiteSpace(StatusMessage) ? "Reset finished." : StatusMessage!);
    }

    [RelayCommand]
    private async Task ShowDocRowMenuAsync(DocRowModel? row)
    {
        if (row is null)
        {
            return;
        }

        // Each choice is matched below by exact, case-sensitive text, so these labels and the
        // comparisons must stay identical. Any other result, such as a dismissed sheet, does
        // nothing.
        var action = await PageActions.SheetAsync(
            row.Label,
            "Remove file",
            "Extract all from this document",
            "Open text");

        if (string.Equals(action, "Extract all from this document", StringComparison.Ordinal))
        {
            await ExtractRequirementsFromDocAsync(row);
        }
        else if (string.Equals(action, "Open text", StringComparison.Ordinal))
        {
            await OpenExtractAsync(row);
        }
        else if (string.Equals(action, "Remove file", StringComparison.Ordinal))
        {
            await DeleteDocRowAsync(row);
        }
    }

    [RelayCommand]
    private async Task ExtractRequirementsFromDocAsync(DocRowModel? row)
    {
        if (row is null)
        {
            return;
        }

        if (IsBusy)
        {
            await PageActions.AlertAsync("Extract", string.IsNullOrWhiteSpace(StatusMessage) ? "Still working." : StatusMessage!);
            return;
        }

        if (!await PageActions.ConfirmAsync("Extract all from this document",
                $"Extract every requirement from {row.Label}. Existing rows stay and are merged.",
                "Extract"))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            var extractId = row.ExtractId;
            // To find the extract id, the row's own id is used first. If it is missing or not
            // positive, the code looks for an extract with the same source kind (ignoring case)
            // and source id.
            if (extractId is null or <= 0)
            {
                extractId = Extracts.FirstOrDefault(e => string.Equals(e.SourceKind, row.SourceKind, StringComparison.OrdinalIgnoreCase) && e.SourceId == row.SourceId)?.Id;
            }

            // If there is still no extract, only this source is processed, the lists are reloaded,
            // and the lookup is tried again. The id can still be null when it is passed to the
            // extract call.
            if (extractId is null or <= 0)
            {
                await _api.ProcessDocumentsAsync(OpportunityId, false, row.SourceKind, row.SourceId);
                try { await ReloadExtractsAndRowsAsync(); } catch { }
                extractId = Extracts.FirstOrDefault(e => string.Equals(e.SourceKind, row.SourceKind, StringComparison.OrdinalIgnoreCase) && e.SourceId == row.SourceId)?.Id;
            }

            var result = await _api.BidExtractRequirementsAsync(OpportunityId, false, extractId, row.SourceKind, row.SourceId);
            // The filter is reset to "all" so the merged rows are not hidden by an earlier filter.
            ReqFilter = "all";
            ProcessFocus = "extract";
            Section = "evaluate";
            await ReloadAsync();
            // The status is set after the reload, so the alert shows the extract call's message or
            // "Extracted".
            StatusMessage = result.Message ?? "Extracted";
            await PageActions.AlertAsync("Extract", StatusMessage!);
        }, $"Extracting from {row.Label}…");
    }

    [RelayCommand]
    private async Task AddRequirementAsync()
    {
        CloseReqMenu();
        var text = await PageActions.PromptAsync("Add requirement", "Requirement text", "");
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            // No Id is sent, and every new row starts as mandatory and unmet.
            await _api.UpsertBidRequirementAsync(new { OpportunityId, RequirementText = text, Category = "mandatory", Status = "unmet" });
            await ReloadAsync();
        });
    }

    [RelayCommand]
    private async Task UpdateRequirementStatusAsync(BidRequirementDto? requirement)
    {
        // The row is not saved when there is no workspace loaded. This call is not wrapped in
        // RunBusyAsync, so errors go back to the caller.
        if (requirement is null || Workspace is null)
        {
            return;
        }

        await _api.UpsertBidRequirementAsync(new
        {
            OpportunityId,
            requirement.Id,
            requirement.RequirementText,
            requirement.Category,
            requirement.ExternalRef,
            requirement.PageRef,
            requirement.Status,
            requirement.Notes,
            requirement.TableCode,
            requirement.Module,
            requirement.Priority,
            requirement.DraftCode,
            requirement.FinalCode,
            requirement.DraftComment,
            requirement.FinalComment,
            requirement.CapabilityIds,
            requirement.ReviewFlag,
            Finalized = true
        });
        // Section progress is recalculated locally after the save, with no full reload.
        RefreshSectionProgress();
    }

    /// <summary>Final column change — update Status for client scoring then save.</summary>
    [RelayCommand]
    private async Task UpdateRequirementFinalAsync(BidRequirementDto? requirement)
    {
        if (requirement is null)
        {
            return;
        }

        // Stored and current codes are compared with null treated as empty. An unchanged pick
        // returns early, and so does an empty pick on a row missing from the snapshot.
        if (string.Equals(_savedFinalCodes.GetValueOrDefault(requirement.Id) ?? "", requirement.FinalCode ?? "", StringComparison.Ordinal))
        {
            return;
        }

        // Y, C and Yes map to met, P maps to partial, and N and No map to unmet. Any other code,
        // such as D or empty, keeps the current Status. For example, a saved N changed to Y sets
        // the Status to met.
        requirement.Status = requirement.FinalCode switch
        {
            "Y" or "C" or "Yes" => "met",
            "P" => "partial",
            "N" or "No" => "unmet",
            _ => requirement.Status
        };
        await UpdateRequirementStatusAsync(requirement);
        // The snapshot is updated only after the save returns. If the save throws, the old code
        // stays, and picking the new code again will retry the save.
        _savedFinalCodes[requirement.Id] = requirement.FinalCode ?? "";
    }

    private void RememberRequirementFinals(IEnumerable<BidRequirementDto> rows)
    {
        // The snapshot is replaced as a whole, so rows that are no longer listed do not keep stale
        // codes.
        _savedFinalCodes.Clear();
        foreach (var r in rows)
        {
            _savedFinalCodes[r.Id] = r.FinalCode ?? "";
        }
    }

    [RelayCommand]
    private async Task ExportMatrixCsvAsync()
    {
        CloseReqMenu();
        await RunBusyAsync(async () =>
        {
            var (bytes, filename) = await _api.BidExportMatrixCsvAsync(OpportunityId);
            EnsureLocalProposalFolder();
            if (_proposalFolder is not null)
            {
                // The Working-folder copy is written first, and its path is shown while the user
                // picks where to save. The status is then overwritten once SaveBytesAsync
                // completes.
                var workingPath = await _proposals.SaveWorkingFileAsync(_proposalFolder, filename, bytes);
                StatusMessage = $@"Working\{Path.GetFileName(workingPath)}";
            }

            await SaveBytesAsync(bytes, filename, "text/csv");
            StatusMessage = _proposalFolder is null ? $"Saved {filename}" : $"Saved {filename} (+ Working\\)";
        });
    }

    /// <summary>Import a matrix CSV from Working\ (fallback: paste).</summary>
    [RelayCommand]
    private async Task ImportMatrixCsvAsync()
    {
        CloseReqMenu();
        EnsureLocalProposalFolder();
        string? csv = null;
        if (_proposalFolder is not null)
        {
            // Only .csv names from the Working folder are offered. If the folder is missing, there
            // are no CSV files, no pick is made or the file is blank, the code falls back to a
            // paste prompt.
            var names = _proposals.ListLocalWorkingFiles(_proposalFolder)
                .Where(f => f.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (names.Count > 0)
            {
                var pick = await PageActions.SheetAsync("Import matrix CSV from Working\\", names.ToArray());
                if (!string.IsNullOrWhiteSpace(pick))
                {
                    csv = await _proposals.ReadWorkingFileTextAsync(_proposalFolder, pick);
                }
            }
        }

        if (string.IsNullOrWhiteSpace(csv))
        {
            csv = await PageActions.PromptAsync(
                "Import matrix CSV",
                "Paste CSV (or cancel and put a *-requirements-matrix.csv in Working\\):",
                "");
        }

        // A blank result after both sources ends the import without calling the server.
        if (string.IsNullOrWhiteSpace(csv))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            var result = await _api.BidImportMatrixCsvAsync(OpportunityId, csv, false);
            StatusMessage = result.Message ?? "Imported CSV";
            Section = "evaluate";
            await ReloadAsync();
        }, "Importing matrix CSV…");
    }

    [RelayCommand]
    private async Task ExportRoadmapAsync()
    {
        var pick = await PageActions.SheetAsync(
            "Roadmap export",
            "Markdown (.md)",
            "JSON (.json)");
        // A null pick means the sheet was dismissed. Any pick containing "JSON" selects json, and
        // anything else selects Markdown.
        if (pick is null)
        {
            return;
        }

        var fmt = pick.Contains("JSON", StringComparison.OrdinalIgnoreCase) ? "json" : "md";
        await RunBusyAsync(async () =>
        {
            var (bytes, filename) = await _api.BidExportRoadmapAsync(OpportunityId, fmt);
            EnsureLocalProposalFolder();
            if (_proposalFolder is not null)
            {
                // The Working-folder copy of the roadmap is written without a status line of its
                // own; the final message only adds "(+ Working\)".
                await _proposals.SaveWorkingFileAsync(_proposalFolder, filename, bytes);
            }

            var contentType = fmt == "json" ? "application/json" : "text/markdown";
            await SaveBytesAsync(bytes, filename, contentType);
            StatusMessage = _proposalFolder is null
                ? $"Saved {filename}"
                : $"Saved {filename} (+ Working\\)";
        });
    }

    [RelayCommand]
    private async Task NoBidArchiveAsync()
    {
        // There is no early return here, so whatever the prompt returns, including an empty
        // reason, is passed to the archive call.
        var reason = await PageActions.PromptAsync("No-bid archive", "Reason (optional)", "");

        await RunBusyAsync(async () =>
        {
            var (bytes, filename) = await _api.BidNoBidArchiveAsync(OpportunityId, reason);
            await SaveBytesAsync(bytes, filename, "application/zip");
            StatusMessage = $"No-bid archive saved: {filename}";
            await ReloadAsync();
        });
    }

    [RelayCommand]
    private async Task DeleteRequirementAsync(BidRequirementDto? requirement)
    {
        if (requirement is null)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            await _api.DeleteBidRequirementAsync(requirement.Id);
            await ReloadAsync();
        });
    }

    [RelayCommand]
    private async Task LoadCopilotPromptAsync()
    {
        await RunBusyAsync(async () =>
        {
            var dto = await _api.BidCopilotRequirementsPromptAsync(OpportunityId);
            CopilotPromptText = dto.Prompt ?? "";
            // When the server sends no message, the hint reports how many documents the prompt
            // covers.
            CopilotPromptHint = string.IsNullOrWhiteSpace(dto.Message)
                ? $"Ready for {dto.DocumentCount} document(s). Attach PDFs in Copilot."
                : dto.Message;
            ShowCopilotPrompt = true;
            StatusMessage = "Copilot prompt loaded";
        }, "Building Copilot prompt…");
    }

    [RelayCommand]
    private async Task CopyCopilotPromptAsync()
    {
        CloseReqMenu();
        if (string.IsNullOrWhiteSpace(CopilotPromptText))
        {
            // The prompt is loaded on first copy and checked again afterwards, so a failed or
            // empty load copies nothing.
            await LoadCopilotPromptAsync();
        }

        if (!string.IsNullOrWhiteSpace(CopilotPromptText))
        {
            await Clipboard.Default.SetTextAsync(CopilotPromptText);
            StatusMessage = "Copilot prompt copied to clipboard";
        }
    }

    [RelayCommand]
    private async Task ImportRequirementsJsonAsync()
    {
        CloseReqMenu();
        var raw = await PageActions.PromptAsync("Import JSON", "Paste Copilot JSON (object with a requirements array):", "");
        if (string.IsNullOrWhiteSpace(raw))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            // Unlike the matrix CSV import, this call passes true as its third argument.
            var result = await _api.BidImportRequirementsJsonAsync(OpportunityId, raw, true);
            StatusMessage = result.Message ?? "Imported";
            await ReloadAsync();
        }, "Importing requirements…");
    }

    // --- Row-by-row walk (Filtered → row x of n) ---

    public BidRequirementDto? CurrentWalkReq => FilteredRequirements.Count == 0 ? null : FilteredRequirements[Math.Clamp(WalkIndex, 0, FilteredRequirements.Count - 1)];

    /// <summary>
    /// WalkIndex is clamped to the filtered list in both the current row and this label, so an
    /// index that is out of range never throws. For example, with 5 rows, a WalkIndex of 7 shows "5
    /// of 5" and a negative index shows "1 of 5".
    /// </summary>
    public string WalkProgressLabel => FilteredRequirements.Count == 0 ? "Nothing in this filter." : $"{Math.Clamp(WalkIndex, 0, FilteredRequirements.Count - 1) + 1} of {FilteredRequirements.Count}";

    /// <summary>
    /// The row is labelled by its external ref, or by "#" and its Id when the ref is blank. The
    /// label then adds Priority, falling back to Category, then to "requirement".
    /// </summary>
    public string CurrentWalkRef => CurrentWalkReq is { } r ? $"{(string.IsNullOrWhiteSpace(r.ExternalRef) ? $"#{r.Id}" : r.ExternalRef)} · {r.Priority ?? r.Category ?? "requirement"}" : "";

    public string CurrentWalkText => CurrentWalkReq?.RequirementText ?? "";

    public string CurrentWalkReason => CurrentWalkReq?.AiMatchReason ?? "Konio will propose a verdict.";

    public string CurrentWalkExcerpt => CurrentWalkReq?.SourceExcerpt ?? "";

    /// <summary>
    /// The AI match text is shown only when it is not blank. Otherwise a fixed placeholder is
    /// shown.
    /// </summary>
    public string CurrentWalkVerdict => !string.IsNullOrWhiteSpace(CurrentWalkReq?.AiMatch) ? CurrentWalkReq!.AiMatch!.ToString() : "no verdict yet";

    public string CurrentWalkMeta => FormatWalkMeta(CurrentWalkReq);
}
