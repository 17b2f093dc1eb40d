/*
 * Bindable commands for the bid workspace. Many are thin wrappers that forward to Core methods.
 * Others do the work in place: they build Copilot prompts as files or clipboard text, import
 * Copilot JSON from the clipboard, extract a picked ZIP with 7-Zip, open folders, check addenda,
 * compile the pack, run the AI assessment, save the scorecard, and upload or delete files. They
 * share the view model's state: _repo, _bidTitle, _selectedStateAbbr and _workingFolderPath as
 * inputs, and WorkStatus, BidWorkspaceStatus and IsBusy as outputs. Most commands catch their own
 * exceptions. They either show the message in a status string or hand it, unawaited, to
 * AppErrorMonitorService.
 */
#nullable enable

using System.Diagnostics;
using System.Text.Json;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ProcurementMaui.Models;
using ProcurementMaui.Services;

namespace ProcurementMaui.ViewModels;

public partial class BidWorkspaceViewModel
{
    /// <summary>
    /// The RelayCommand attribute makes the toolkit generate a ProcessAndAssessDocsCommand property
    /// for binding, dropping the Async suffix. The other attributed methods below get their
    /// commands the same way.
    /// </summary>
    [RelayCommand]
    private async Task ProcessAndAssessDocsAsync()
    {
        // CanUseAiAsync is called with true, and the core processing runs only when it returns
        // true. Otherwise the command returns without touching WorkStatus here.
        if (!await CanUseAiAsync(true))
            return;

        await ProcessAndAssessDocsCoreAsync();
    }

    [RelayCommand]
    private async Task EnrichAzureAsync()
    {
        try
        {
            WorkStatus = "Building Copilot Azure enrichment handoff…";
            // With no EdInspector an empty OpportunityCandidate is used, so a prompt is still
            // built. A null _edParser throws here, and the catch shows that as an "Enrich:"
            // status.
            var prompt = _edParser!.BuildCandidateEnrichmentPrompt(EdInspector?.BuildCandidate() ?? new Models.OpportunityCandidate());
            // A null title becomes "bid". Spaces and characters invalid in file names become
            // underscores, e.g. "Roof Repair" becomes "Roof_Repair".
            var safeName = string.Join("_", (_bidTitle ?? "bid").Replace(" ", "_").Split(Path.GetInvalidFileNameChars()));
            // Each bid gets its own subfolder under 10_Temp in the repository root.
            // CreateDirectory does nothing when the folder already exists.
            var dir = Path.Combine(_repo.RootPath, "10_Temp", safeName);
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "Copilot_Enrichment_Handoff.md");
            // Writing replaces any earlier handoff for the same bid, so the file always holds the
            // latest prompt.
            await File.WriteAllTextAsync(path, prompt);
            // The file is opened with the system's default app for markdown.
            await Launcher.Default.OpenAsync(new OpenFileRequest { File = new ReadOnlyFile(path, "text/markdown") });
            WorkStatus = "Enrichment handoff opened.";
        }
        catch (Exception ex)
        {
            // Failures in building, writing or launching appear only in the status text.
            WorkStatus = "Enrich: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task ShowCopilotEnrichmentAsync()
    {
        try
        {
            // The prompt is built the same way as in EnrichAzureAsync but goes to the clipboard
            // instead of a file.
            var prompt = _edParser!.BuildCandidateEnrichmentPrompt(EdInspector?.BuildCandidate() ?? new Models.OpportunityCandidate());
            // The status is set before the copy. If SetTextAsync throws, the catch replaces it
            // with the "Copy prompt:" message.
            WorkStatus = "Copied enrichment prompt…";
            await Clipboard.Default.SetTextAsync(prompt);
        }
        catch (Exception ex)
        {
            WorkStatus = "Copy prompt: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task ImportEnrichmentJsonAsync()
    {
        try
        {
            WorkStatus = "Importing Copilot JSON…";
            // The clipboard is the only input: the JSON the user copied from Copilot.
            var text = await Clipboard.Default.GetTextAsync();
            // Empty or whitespace-only text stops here with a hint. Nothing is parsed or logged.
            if (string.IsNullOrWhiteSpace(text))
            {
                WorkStatus = "Paste Copilot JSON into the clipboard first.";
                return;
            }

            // Counts the line items applied. It stays 0 when the parser is missing, the text
            // doesn't parse, or the candidate has no line items, and it picks the final status.
            var structured = 0;
            // With _edParser null the text is never parsed, yet the log entry below is still
            // written.
            if (_edParser != null && OpportunityCandidate.TryFromJson(text, out var candidate))
            {
                if (candidate.LineItems.Count > 0)
                {
                    // Each candidate line item becomes an EDParsedLineDto with its line number and
                    // description. The remaining fields are packed into a small JSON string.
                    var dto = new EDParseResultDto
                    {
                        Items = candidate.LineItems.Select(li =>
                        {
                            // The combined manufacturer/vendor field is split into two values,
                            // which are written under the "mfr" and "vendor" keys.
                            var (mfr, vendor) = CopilotEnrichmentParser.SplitManufacturerVendor(li.ManufacturerVendor!);
                            // The model part number goes under both the "model" and "mpn" keys,
                            // and the quantity and source quote go alongside.
                            return new EDParsedLineDto
                            {
                                Line = li.LineNumber,
                                Description = li.Description,
                                Json = JsonSerializer.Serialize(new
                                {
                                    mfr,
                                    vendor,
                                    model = li.ModelPartNumber,
                                    mpn = li.ModelPartNumber,
                                    qty = li.Quantity,
                                    source = li.SourceQuote
                                })
                            };
                        }).ToList()
                    };
                    // The DTO is applied through the buyer enrichment service before DocSans is
                    // set.
                    var json = await _buyerEnrichment.ApplyAsync(dto);
                    DocSans = "Enrichment applied";
                    // Counts every line item in the candidate, e.g. 3 items give "Imported 3 line
                    // item(s)."
                    structured = candidate.LineItems.Count;
                }
                // Set-asides are merged independently of line items, starting from an empty list
                // when VehicleInfoItems is null.
                if (candidate.SetAsides.Count > 0)
                    VehicleInfoItems = _edParser.MergeWithCandidate(VehicleInfoItems ?? new List<string>(), candidate);
            }
            // The log gets the applied count and the text as normalized by Normalizedway. It is
            // written for any non-empty clipboard, even when parsing failed.
            AppendCandidateEnrichmentLog(structured, CopilotEnrichmentParser.Normalizedway(text));
            // The importing message above is replaced, so the user sees whether anything applied.
            WorkStatus = structured > 0 ? $"Imported {structured} line item(s)." : "Imported; no line items to apply.";
        }
        catch (Exception ex)
        {
            WorkStatus = "Import: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task CopilotFilePromptAsync(object? param)
    {
        try
        {
            WorkStatus = "Building Copilot Files instructions…";
            // Uses the same empty-candidate fallback as the enrichment prompt but builds the Files
            // instructions.
            var prompt = _edParser!.BuildCandidateFilesPrompt(EdInspector?.BuildCandidate() ?? new Models.OpportunityCandidate());
            await Clipboard.Default.SetTextAsync(prompt);
            // The success status is set only after the clipboard write returns.
            WorkStatus = "Copied Copilot prompt.";
        }
        catch (Exception ex)
        {
            WorkStatus = "Copilot prompt: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task OpenExtractAsync(object? param)
    {
        try
        {
            WorkStatus = "Extracting package with 7-Zip…";
            // Spaces and every character not allowed in a file name become underscores, e.g.
            // "RFP 12/3: IT" becomes "RFP_12_3__IT".
            var safeName = string.Join("_", (_bidTitle ?? "bid").Replace(" ", "_").Split(Path.GetInvalidFileNameChars()));
            // Extraction goes to a separate 10_Temp_extract tree, one folder per bid. That folder
            // is created before the ZIP is picked.
            var dir = Path.Combine(_repo.RootPath, "10_Temp_extract", safeName);
            Directory.CreateDirectory(dir);
            // The whole ZIP comes back in memory. Null means the user picked nothing.
            var halBytes = await PickZipBytesAsync();
            if (halBytes == null)
            {
                WorkStatus = "No ZIP selected.";
                return;
            }

            // Only the two standard install locations are tried; a 7-Zip installed anywhere else
            // is reported as not found. This is checked before the temp ZIP is written, so none is
            // left behind.
            var exe = @"C:\Program Files\7-Zip\7z.exe";
            if (!File.Exists(exe))
                exe = @"C:\Program Files (x86)\7-Zip\7z.exe";
            if (!File.Exists(exe))
            {
                WorkStatus = "7-Zip not found.";
                return;
            }

            // The "N" format gives 32 hex digits with no hyphens, so each run writes its own temp
            // file and runs can't overwrite each other's.
            var tmp = Path.Combine(Path.GetTempPath(), $"hal_package_{Guid.NewGuid():N}.zip");
            await File.WriteAllBytesAsync(tmp, halBytes);

            // The process starts directly rather than through the shell, and no console window is
            // shown.
            var startInfo = new ProcessStartInfo
            {
                FileName = exe,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // ArgumentList passes each argument separately, so paths with spaces need no manual
            // quoting. "x" extracts with full paths, "-o" is joined to the folder with no space as
            // 7-Zip expects, and "-y" answers yes to prompts such as overwriting.
            startInfo.ArgumentList.Add("x");
            startInfo.ArgumentList.Add(tmp);
            startInfo.ArgumentList.Add("-o" + dir);
            startInfo.ArgumentList.Add("-y");
            // Process.Start may return null. Then nothing is waited on, and the pattern check
            // below does not match, so only the folder check applies.
            using var proc = Process.Start(startInfo);
            if (proc != null)
                await proc.WaitForExitAsync();
            // The temp ZIP is removed once 7-Zip exits. A failed delete is ignored so it can't
            // replace the extraction result in the status.
            try { File.Delete(tmp); } catch { }
            // 7-Zip's exit code tells a failed extraction (corrupt, protected or not a ZIP); the
            // folder exists from before, so it alone cannot.
            if (!Directory.Exists(dir) || proc is { ExitCode: not 0 })
            {
                WorkStatus = "Extraction failed.";
                return;
            }

            // The extracted folder opens in the system file manager.
            await Launcher.Default.OpenAsync(new OpenFileRequest { File = new ReadOnlyFile(dir) });
            WorkStatus = "Extracted package to " + dir;
        }
        catch (Exception ex)
        {
            WorkStatus = "Extract: " + ex.Message;
        }
    }

    [RelayCommand]
    private void CloseDocViewer()
    {
        ResetDocViewer();
    }

    [RelayCommand]
    private async Task OpenWorkingFolderAsync()
    {
        // Declared outside the try so the catch message can include it. It is still null if
        // WorkingFolderPath throws.
        string? path = null;
        try
        {
            // "NC" is the default state when none is selected.
            path = _repo.WorkingFolderPath(_selectedStateAbbr ?? "NC", _bidTitle);
            // A missing folder is not thrown. It is reported as a DirectoryNotFoundException
            // through the error monitor, whose task is not awaited.
            if (Directory.Exists(path))
                await Launcher.Default.OpenAsync(new OpenFileRequest { File = new ReadOnlyFile(path) });
            else
                _ = _repo.AppErrorMonitorService.ReportAndContinueAsync(
                    "Open folder",
                    new DirectoryNotFoundException(path + " does not exist."),
                    "Bid folder");
        }
        catch (Exception ex)
        {
            _ = _repo.AppErrorMonitorService.ReportAndContinueAsync("Open: " + path, ex, "Bid folder");
        }
    }

    [RelayCommand]
    private async Task OpenToolsFolderAsync()
    {
        // Without a working folder the command does nothing and shows no message.
        if (string.IsNullOrWhiteSpace(_workingFolderPath))
            return;
        // The tools folder is a fixed subfolder of the working folder. It is checked and reported
        // the same way as in OpenWorkingFolderAsync.
        var path = Path.Combine(_workingFolderPath, "00_CURSOR_HOTEL_TOOLS");
        try
        {
            if (Directory.Exists(path))
                await Launcher.Default.OpenAsync(new OpenFileRequest { File = new ReadOnlyFile(path) });
            else
                _ = _repo.AppErrorMonitorService.ReportAndContinueAsync(
                    "Open folder",
                    new DirectoryNotFoundException(path + " does not exist."),
                    "Bid folder");
        }
        catch (Exception ex)
        {
            _ = _repo.AppErrorMonitorService.ReportAndContinueAsync("Open: " + path, ex, "Bid folder");
        }
    }

    [RelayCommand]
    private async Task CopyCursorFeatureDbPromptAsync()
    {
        try
        {
            // The Cursor FeatureBank prompt is built and copied in one step. Failures show as a
            // "Copy prompt:" status.
            await Clipboard.Default.SetTextAsync(BuildCursorFeatureDbPrompt());
            WorkStatus = "Copied Cursor FeatureBank prompt.";
        }
        catch (Exception ex)
        {
            WorkStatus = "Copy prompt: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task ExplainFitItemAsync(FitSnapshotRow? row)
    {
        // A null row, e.g. a command fired without a bound item, is ignored.
        if (row == null)
            return;
        await ExplainFitItemCoreAsync(row);
    }

    [RelayCommand]
    private void HideFitExplain()
    {
        HideFitExplainCore();
    }

    [RelayCommand]
    private async Task CheckAddendaAsync()
    {
        try
        {
            // The debug entry is written before IsBusy is set.
            _cacheLog.Debug(_repo.RootPath, "CheckAddendaCommand");
            // The finally block clears IsBusy on every path, including the early return when AI is
            // not configured.
            IsBusy = true;
            WorkStatus = "Checking for new addenda & bid files…";
            if (_repo.AiServices == null)
            {
                WorkStatus = "AI not configured (add api_key to hal_config.json).";
                return;
            }

            var changes = await _repo.AiServices.CheckForAddendaAsync(_bidTitle);
            // Each change goes on its own line, e.g. two changes give "New updates:\nA\nB".
            WorkStatus = changes.Count > 0 ? "New updates:\n" + string.Join("\n", changes) : "No new docs.";
            // Build outputs are refreshed whether or not anything changed.
            await RefreshBuildOutputsAsync();
        }
        catch (Exception ex)
        {
            WorkStatus = "Error: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ExportPackAsync()
    {
        try
        {
            _cacheLog.Info(_repo.RootPath, "ExportPackCommand started");
            IsBusy = true;
            BusyMessage = "Compiling ZIP pack…";
            WorkStatus = "Compiling ZIP pack…";
            // A fresh BuildJobService is created for each export, rooted at the repository path.
            BuildJob = new BuildJobService(_repo.RootPath);
            // Requirements are scanned and then matched before packaging, with their own status
            // messages suppressed, so the package's requirement gate reflects the current state.
            await ScanRequirementsAsync(showStatus: false);
            await MatchRequirementsAsync(showStatus: false);
            // The solicitation number falls back to "Bid" when missing. The candidate may be null
            // when there is no EdInspector.
            var b = await _repo.Packages!.PackageFromFolderAsync(_bidTitle, _workingFolderPath, _bidSolicitationNumber ?? "Bid", EdInspector?.BuildCandidate());
            HalPackBytes = b?.ZipFilename;
            await RefreshBuildOutputsAsync();
            // A gate that exists and is not clean shows its label, e.g. "<label> —
            // HAL_Final_Pack.zip compiled.". No gate, or a clean gate, gives the "Requirements
            // clean" message.
            WorkStatus = b!.RequirementGate != null && !b.RequirementGate.IsClean
                ? b.RequirementGate.Label + " — HAL_Final_Pack.zip compiled."
                : "Requirements clean — HAL_Final_Pack.zip compiled.";
            // The shell's document list is refreshed when a shell instance exists.
            ShellViewModel.Instance?.RefreshDocsCommand.Execute(null);
            _cacheLog.Info(_repo.RootPath, $"ExportPackCommand done gate={b.RequirementGate?.State}");
        }
        catch (Exception ex)
        {
            WorkStatus = "Export: " + ex.Message;
            // Failures are both shown in the status and written to the cache log.
            _cacheLog.Error(_repo.RootPath, "ExportPackCommand", ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task RefreshAiFitAsync()
    {
        await LoadFitSnapshotAsync(refreshAi: true, reparseBodyBids: true);
    }

    [RelayCommand]
    private async Task ReassessOpportunityAsync()
    {
        if (!await CanUseAiAsync(true))
            return;

        try
        {
            IsBusy = true;
            WorkStatus = "AI go/no-go assessment…";
            // The shell's services are refreshed before the state and folder check below.
            ShellViewModel.Instance?.RefreshServicesCommand.Execute(null);
            // A state and a working folder are both required. Returning here still clears IsBusy
            // in the finally block.
            if (_selectedStateAbbr == null || string.IsNullOrWhiteSpace(_workingFolderPath))
                return;

            // The two null arguments pass no value for those two inputs.
            var input = _repo.BuildBidAssessmentInput(
                _selectedStateAbbr,
                _bidTitle ?? "",
                _opName,
                _bidDescText,
                _bidDueText,
                _bidSolicitationNumber,
                _bidDateReceivedText,
                _bidDeadlineNotReceiveByText,
                null,
                null,
                _sentForText,
                _surveyType,
                _estimatedDurationDays);

            // The result is applied to the view before it is saved into the working folder. A
            // failed save lands in the catch after the view has already changed.
            var result = await _repo.BidAssessment!.AssessAsync(input);
            ApplyAssessmentResult(result);
            await _repo.BidAssessment.SaveAsync(_workingFolderPath, result);
            // The fit snapshot is reloaded without asking the AI again, but body bids are
            // reparsed.
            await LoadFitSnapshotAsync(refreshAi: false, reparseBodyBids: true);
            // An error left in _aiFitError by that reload takes the place of the success message.
            WorkStatus = _aiFitError != null
                ? _aiFitError
                : "Assessment updated — browse your drive for any documents missing from the solicitation package.";
            ShellViewModel.Instance?.RefreshDocsCommand.Execute(null);
            _repo.OpportunitiesPage.RefreshGrid();
        }
        catch (Exception ex)
        {
            WorkStatus = "AI assessment failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SaveScorecardAsync()
    {
        try
        {
            // Throwing routes missing scorecard services through the catch, so they show as a
            // "Save scorecard:" status.
            if (_repo.Scorecard == null)
                throw new InvalidOperationException("Scorecard services not initialized.");

            // The pursuit folder is resolved from state, title, working folder, root path and
            // active folder name.
            var folder = PursuitReadinessStatus.ResolvePursuitFolder(
                _selectedStateAbbr,
                _bidTitle,
                _workingFolderPath,
                _repo.RootPath,
                _activeBidFolderName);
            // The scorecard is saved first, then the gate log, and then the workstreams are
            // reloaded so they reflect what was just written.
            await _repo.Scorecard.SaveScorecardAsync(folder, _bidTitle ?? "", BuildScorecardInputForSave());
            await _repo.Scorecard.SaveGateLogAsync(folder, PursuitReadinessStatus.ProcessGatesForDisplay(PursuitProcessGates));
            PursuitWorkstreams = await _repo.LoadPursuitWorkstreamsAsync(_selectedStateAbbr, _bidTitle, _workingFolderPath);
            WorkStatus = "Scorecard saved → 00_PURSUIT_DOCS/Scorecard.json";
        }
        catch (Exception ex)
        {
            WorkStatus = "Save scorecard: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task RefreshJudgmentAsync()
    {
        await RefreshJudgmentCoreAsync();
    }

    [RelayCommand]
    private async Task GenerateAssessmentAsync()
    {
        await GenerateAssessmentCoreAsync();
    }

    [RelayCommand]
    private async Task SaveAssessmentAsync()
    {
        await SaveAssessmentCoreAsync();
    }

    [RelayCommand]
    private async Task ApplyWeightRecommendationAsync()
    {
        // Without a data room path the command returns silently.
        if (_repo.DataRoomPath == null)
            return;

        // The recommendation is applied on disk first. Then the weights and active profile are
        // reloaded from that data room, so the view shows what was stored.
        var result = await AssessmentWeightAdvisorService.ApplyRecommendationAsync(_repo.DataRoomPath);
        var weights = await AssessmentProfileService.LoadWeightsAsync(_repo.DataRoomPath);
        ApplyAssessmentProfile(await AssessmentProfileService.LoadActiveProfileAsync(_repo.DataRoomPath), weights);
        AssessmentRecommendation = result.Message;
    }

    [RelayCommand]
    private void OpenChecklistStep(PursuitChecklistItemDto? item)
    {
        OpenChecklistStepCore(item);
    }

    [RelayCommand]
    private async Task PickUploadOpportunityAsync()
    {
        // Nothing happens without a selected state, and a cancelled picker returns null.
        if (_selectedStateAbbr == null) return;
        var r = await FilePicker.Default.PickAsync();
        if (r == null) return;
        var st = _selectedStateAbbr ?? "NC";
        // The picked file is imported into the data room under the Opportunity classification for
        // this state and bid.
        var p = await _repo.DataRoom!.ImportUploadedSourceAsync(r.FullPath, DataRoomClassification.Opportunity, st, _bidTitle, false);
        BidWorkspaceStatus = "Saved to 00_OPPORTUNITY (Upload) — never deleted. " + p;
        // Build outputs and the stage flow are refreshed so the new file appears.
        await RefreshBuildOutputsAsync();
        await RefreshPursuitStageFlow();
    }

    [RelayCommand]
    private async Task PickUploadWorkingAsync()
    {
        if (_selectedStateAbbr == null) return;
        var r = await FilePicker.Default.PickAsync();
        if (r == null) return;
        var st = _selectedStateAbbr ?? "NC";
        // Same flow as the opportunity upload, but classified as working bid package material.
        var p = await _repo.DataRoom!.ImportUploadedSourceAsync(r.FullPath, DataRoomClassification.WorkingBidPackage, st, _bidTitle, false);
        BidWorkspaceStatus = "Saved to 01_SOURCE_DOCUMENTS (Upload) — never deleted. " + p;
        await RefreshBuildOutputsAsync();
        await RefreshPursuitStageFlow();
    }

    [RelayCommand]
    private async Task OpenAttachmentAsync(BidAttachmentDto? a)
    {
        // A null attachment or one without a Uri is ignored.
        if (a?.Uri == null)
            return;

        try
        {
            // The Uri is passed to the launcher, which opens it with whatever app the system
            // assigns.
            await Launcher.Default.OpenAsync(a.Uri);
        }
        catch (Exception ex)
        {
            _ = _repo.AppErrorMonitorService.ReportAndContinueAsync($"Open {a.DisplayName}", ex, PursuitContextLabel);
        }
    }

    [RelayCommand]
    private async Task OpenBidFileAsync(BidFileDto? f)
    {
        if (f?.FullPath == null) return;
        try
        {
            await Launcher.Default.OpenAsync(new OpenFileRequest { File = new ReadOnlyFile(f.FullPath) });
        }
        catch (Exception ex)
        {
            _ = _repo.AppErrorMonitorService.ReportAndContinueAsync("Open: " + f.FullPath, ex, "Bid file");
        }
    }

    [RelayCommand]
    private async Task DeleteAttachmentAsync(BidAttachmentDto? a)
    {
        if (a == null) return;
        // Only the "Delete" button proceeds. Cancel or a dismissed alert stops here.
        if (await Shell.Current.DisplayAlertAsync("Delete", a.DisplayName + " from DataRoom only? (Never from AI import or package copy.)", "Delete", "Cancel") != true)
            return;
        try
        {
            // The delete runs on the thread pool so the UI stays responsive, and its return value
            // is discarded.
            await Task.Run(() => { _ = _repo.DeleteDataRoomFileIfExists(a.FullPath); });
            if (_selectedStateAbbr != null)
            {
                // Both lists are reloaded only when a state is selected. The status is set either
                // way.
                OpportunityAttachments = await _repo.LoadOpportunityAttachmentsAsync(_selectedStateAbbr, _bidTitle);
                WorkingPackageMaterials = await _repo.LoadWorkingPackageMaterialsAsync(_selectedStateAbbr, _bidTitle, _workingFolderPath);
            }
            BidWorkspaceStatus = $"Removed {a.DisplayName} from DataRoom.";
        }
        catch (Exception ex)
        {
            _ = _repo.AppErrorMonitorService.ReportAndContinueAsync($"Delete {a.DisplayName}", ex, PursuitContextLabel);
        }
    }

    [RelayCommand]
    private async Task DeleteBidFileAsync(BidFileDto? f)
    {
        if (f == null || string.IsNullOrWhiteSpace(f.FullPath))
            return;

        // Anything other than a true confirmation cancels the delete.
        if (await _repo.ConfirmLocalDeleteAsync(f.FileName, f.FullPath) != true)
            return;

        try
        {
            // The file is deleted and synced under the "DeleteTrackedBidFile" tag. The bid file
            // list is refreshed before the attachment lists.
            await _repo.DeleteLocalFileAndSyncAsync(f.FullPath, "DeleteTrackedBidFile");
            await RefreshBidFilesAsync();
            if (_selectedStateAbbr != null)
            {
                OpportunityAttachments = await _repo.LoadOpportunityAttachmentsAsync(_selectedStateAbbr, _bidTitle);
                WorkingPackageMaterials = await _repo.LoadWorkingPackageMaterialsAsync(_selectedStateAbbr, _bidTitle, _workingFolderPath);
            }

            BidWorkspaceStatus = $"Deleted {f.FileName}.";
        }
        catch (Exception ex)
        {
            _ = _repo.AppErrorMonitorService.ReportAndContinueAsync($"Delete {f.FileName}", ex, PursuitContextLabel);
        }
    }

    [RelayCommand]
    private async Task DeleteDocRowAsync(DocRowModel? r)
    {
        if (r?.FullPath == null) return;
        if (await _repo.ConfirmLocalDeleteAsync(Path.GetFileName(r.FullPath), r.FullPath) != true)
            return;

        try
        {
            // After the delete, build outputs and the aggregated pursuit list are reloaded so the
            // removed row disappears.
            await _repo.DeleteLocalFileAndSyncAsync(r.FullPath, "DeleteDocRow");
            await RefreshBuildOutputsAsync();
            await ReloadAggregatedPursuitList();
        }
        catch (Exception ex)
        {
            _ = _repo.AppErrorMonitorService.ReportAndContinueAsync("Delete", ex, BidTitle);
        }
    }

    [RelayCommand]
    private async Task DownloadZipAsync()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_workingFolderPath))
                return;
            // Looks for the compiled pack under the fixed name the export command reports, in the
            // working folder.
            var tmps = Path.Combine(_workingFolderPath, "HAL_Final_Pack.zip");
            if (!File.Exists(tmps))
            {
                // A missing pack is reported in BidWorkspaceStatus, not through the error monitor.
                BidWorkspaceStatus = "Compile the pack first.";
                return;
            }

            var f = new ReadOnlyFile(tmps);
            await Launcher.Default.OpenAsync(new OpenFileRequest { File = f });
        }
        catch (Exception ex)
        {
            _ = _repo.AppErrorMonitorService.ReportAndContinueAsync("Open pack", ex, BidTitle);
        }
    }

    [RelayCommand]
    private async Task OpenLocalFolderAsync()
    {
        try
        {
            // The document folder is looked up by title. When none is found, the temp base is
            // created and opened instead.
            var f = HalLocalCopilot.FindDocFolder(_bidTitle ?? "");
            if (f != null)
                await Launcher.Default.OpenAsync(new OpenFileRequest { File = new ReadOnlyFile(f) });
            else
            {
                var t = HalLocalCopilot.GetTempBase();
                // This inner catch lets a failure report the temp path rather than the generic
                // "Open folder" label.
                try
                {
                    Directory.CreateDirectory(t);
                    await Launcher.Default.OpenAsync(new OpenFileRequest { File = new ReadOnlyFile(t) });
                }
                catch (Exception inner)
                {
                    _ = _repo.AppErrorMonitorService.ReportAndContinueAsync("Open folder: " + t, inner, BidTitle);
                }
            }
        }
        catch (Exception ex)
        {
            _ = _repo.AppErrorMonitorService.ReportAndContinueAsync("Open folder", ex, BidTitle);
        }
    }

    [RelayCommand]
    private async Task SyncLocalOpportunityDocsAsync()
    {
        await SyncLocalOpportunityDocsCoreAsync();
    }

    [RelayCommand]
    private async Task WritePackToDiskAsync()
    {
        await WritePackToDiskCoreAsync();
    }

    [RelayCommand]
    private void MarkProposalDocDirty()
    {
        // While a proposal document is loading, changes raised by the load itself are not counted
        // as edits.
        if (_isLoadingProposalDoc)
            return;
        MarkProposalDocDirtyCore();
    }

    [RelayCommand]
    private async Task OpenProposalInWordAsync()
    {
        await OpenProposalInWordCoreAsync();
    }

    [RelayCommand]
    private async Task SelectProposalDocAsync(ProposalDocumentRow? row)
    {
        // The row is passed on as is, including null.
        await SelectProposalDocCoreAsync(row);
    }

    [RelayCommand]
    private async Task SaveProposalDocAsync()
    {
        await SaveProposalDocCoreAsync();
    }

    [RelayCommand]
    private async Task OpenProposalDraftsFolderAsync()
    {
        await OpenProposalDraftsFolderCoreAsync();
    }

    [RelayCommand]
    private void ReloadProposalDocs()
    {
        ReloadProposalDocsCore();
    }

    [RelayCommand]
    private void ToggleReqMenu(string? path)
    {
        // The path string, possibly null, is passed straight to the core toggle.
        ToggleReqMenuCore(path);
    }

    [RelayCommand]
    private void BuildCursorRemainingPrompt()
    {
        BuildCursorRemainingPromptCore();
    }

    [RelayCommand]
    private void HideCursorRemainingPrompt()
    {
        HideCursorRemainingPromptCore();
    }

    [RelayCommand]
    private void ShowCursorApplyPanel()
    {
        ShowCursorApplyPanelCore();
    }

    [RelayCommand]
    private void HideCursorApplyPanel()
    {
        HideCursorApplyPanelCore();
    }

    [RelayCommand]
    private async Task ApplyCursorReplyAsync()
    {
        await ApplyCursorReplyCoreAsync();
    }

    [RelayCommand]
    private async Task CopyCursorRemainingPromptAsync()
    {
        await CopyCursorRemainingPromptCoreAsync();
    }

    [RelayCommand]
    private async Task MatchRequirementsAsync()
    {
        await MatchRequirementsCoreAsync();
    }

    [RelayCommand]
    private async Task ScanRequirementsAsync()
    {
        await ScanRequirementsCoreAsync();
    }

    [RelayCommand]
    private async Task ExtractRequirementsAiAsync()
    {
        await ExtractRequirementsAiCoreAsync();
    }

    [RelayCommand]
    private async Task AcceptHighQualityMatchesAsync()
    {
        await AcceptHighQualityMatchesCoreAsync();
    }
}
