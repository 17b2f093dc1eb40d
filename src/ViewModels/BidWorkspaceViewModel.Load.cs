/*
 * Loads one bid's workspace from the API into the view model's bound properties and collections,
 * and moves the view between process steps and sections. LoadAsync runs ApplyWorkspaceAsync,
 * either inside the busy wrapper on the first load or directly on later refreshes, then subscribes
 * to the job and Word services and starts watching the opportunity's push stream; ReleaseJobStream
 * undoes both. ApplyWorkspaceAsync copies the workspace DTO into title, stage, review, cost,
 * files, scores and lists, then fetches extracts and document status separately, so their failures
 * only empty those parts. The step and section commands here all go through SelectSection, which
 * sets ProcessFocus and Section together. The save commands post one part of the bid meta and
 * replace Workspace.Meta with the server's reply.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Storage;
using ProcurementMaui.Helpers;
using ProcurementMaui.Models;

namespace ProcurementMaui.ViewModels;

public partial class BidWorkspaceViewModel : BaseViewModel
{
    /// <summary>True when the decision is go or pursue.</summary>
    public bool IsPursueDisposition
    {
        get
        {
            // The match is exact and case-sensitive, so "Go" or "pursue " gives false.
            return Decision is "go" or "pursue";
        }
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        // With no opportunity id there is nothing to fetch, and no handlers are attached and no
        // stream is watched.
        if (string.IsNullOrWhiteSpace(OpportunityId))
        {
            return;
        }

        // Despite the name, this is true only when nothing has been loaded yet. A different id
        // after an earlier load still counts as a refresh.
        var idChanged = string.IsNullOrWhiteSpace(_loadedId);
        // Later loads, and calls arriving while busy, refresh in place without the loading banner.
        // In this branch a failed fetch is caught, so the subscriptions and Watch below still run.
        if (IsBusy || !idChanged)
        {
            // A failed refresh shows in the status line, as the busy wrapper does for the first load.
            try { await ApplyWorkspaceAsync(); }
            catch (Exception ex) { StatusMessage = ex.Message; }
        }
        else
        {
            // Only the very first load shows the loading text.
            await RunBusyAsync(ApplyWorkspaceAsync, "Loading bid workspace…");
        }
        // Watch runs after every load, including a refresh that skipped the busy wrapper, so the
        // push stream follows the current OpportunityId. A workspace shown again after
        // ReleaseJobStream takes its handlers back first (removing before adding keeps one each).
        _jobs.Updated -= OnJobPushed;
        _jobs.Updated += OnJobPushed;
        _word.MarkdownUpdated -= OnWordImported;
        _word.MarkdownUpdated += OnWordImported;
        // Current points at the workspace whose handlers and stream are live. ReleaseJobStream
        // clears it again.
        Current = this;
        // Called with the id as it is now, so the stream follows whichever opportunity was loaded
        // last.
        _jobs.Watch(OpportunityId);
    }

    /// <summary>
    /// Stop the loaded opp's push stream when the workspace closes. The view model is created anew
    /// for each bid, so it also lets go of the singletons it subscribed to and stops being the
    /// Current bid.
    /// </summary>
    public void ReleaseJobStream()
    {
        _jobs.Updated -= OnJobPushed;
        _word.MarkdownUpdated -= OnWordImported;
        _jobs.Stop();
        // Cleared only when this instance is still Current, so a workspace opened later keeps its
        // place.
        if (ReferenceEquals(Current, this))
            Current = null;
    }

    private async Task ApplyWorkspaceAsync()
    {
        // An API failure throws here, before any property changes, so the previous workspace stays
        // on screen.
        var ws = await _api.BidWorkspaceAsync(OpportunityId);
        Workspace = ws;
        // Once set, later LoadAsync calls take the in-place refresh path.
        _loadedId = OpportunityId;

        var raw = Workspace.Opportunity.Title?.Trim() ?? "Bid";
        // Titles over 42 characters keep their first 39 characters plus "…". A 50-character title
        // shows as 40 characters. A null title becomes "Bid", but a whitespace-only title trims to
        // "".
        Title = raw.Length <= 42 ? raw : raw[..39] + "…";
        // A null or empty stage list from the server falls back to DefaultStages.
        CollectionMerge.ByValue<string>(Stages, Workspace.Stages is { Count: > 0 }
            ? Workspace.Stages
            : DefaultStages);

        // A missing stage is shown as "evaluating". Stage is assigned only when it differs by
        // ordinal comparison.
        var dto = Workspace.Meta.Stage ?? "evaluating";
        if (!string.Equals(Stage, dto, StringComparison.Ordinal))
        {
            Stage = dto;
        }

        // The saved label is the baseline SaveReviewAsync compares against and rolls back to. A
        // missing review_status reads as "Interested".
        _savedReviewLabel = ReviewLabelFromStatus(
            Workspace.Opportunity.Details?.GetValueOrDefault("review_status"));
        ReviewLabel = _savedReviewLabel;

        AzureAiConfigured = Workspace.AzureAiConfigured;
        // The source falls back from SourceName to Source, then to "—".
        OrgLine = $"{Workspace.Opportunity.Organization ?? "—"} · {Workspace.Opportunity.SourceName ?? Workspace.Opportunity.Source ?? "—"}";
        DeadlineText = $"{ProcurementMaui.Helpers.RelativeTime.FormatUntilDue(Workspace.Opportunity.ClosingDate) ?? "Closing date unknown"}";
        ClosingDateLine = string.IsNullOrWhiteSpace(Workspace.Opportunity.ClosingDate)
            ? "Confirm the portal deadline before you bid"
            : $"Closes {Workspace.Opportunity.ClosingDate}";
        DeadlineUrgency = ProcurementMaui.Helpers.RelativeTime.DeadlineUrgency(Workspace.Opportunity.ClosingDate);
        ApplyCostState(Workspace.Cost);
        EnsureLocalProposalFolder();

        // Zip attachments are kept out of the list. HasZipAttachment is raised so the "Extract
        // zip" action can appear.
        ReplaceCollection(Attachments, Workspace.Attachments.Where(a => !IsZipAttachment(a)), a => a.Id);
        // IsProponentFile splits the files, so each file lands in exactly one of OpportunityFiles
        // and WorkingFiles.
        ReplaceCollection(OpportunityFiles,
            Workspace.Files.Where(f => !IsProponentFile(f)),
            f => f.Id);
        OnPropertyChanged(nameof(HasZipAttachment));
        ReplaceCollection(WorkingFiles,
            Workspace.Files.Where(IsProponentFile),
            f => f.Id);
        ReplaceCollection(Requirements, Workspace.Requirements, r => r.Id);
        RememberRequirementFinals(Workspace.Requirements);
        RefreshFilteredRequirements();
        ReplaceCollection(Outline, Workspace.Outline, o => o.Id);
        ReplaceCollection(Compliance, Workspace.Compliance, c => c.Id);
        ReplaceCollection(Questions, Workspace.Questions, q => q.Id);
        ReplaceCollection(Pricing, Workspace.Pricing, p => p.Id);
        ReplaceCollection(Notes, Workspace.Notes, n => n.Id);
        ReplaceCollection(Chat, Workspace.Chat, c => c.Id);
        ReplaceCollection(Boilerplate, Workspace.Boilerplate, b => b.Id);

        // Submission and competitor lists may be null in meta; they become empty lists here.
        ReplaceCollection(Submission, Workspace.Meta.Submission ?? new List<BidSubmissionItemDto>());
        // Competitors are copied into new DTOs, so name and notes edits in the UI do not touch
        // Workspace.Meta until SaveCompetitorsAsync posts them.
        ReplaceCollection(Competitors, (Workspace.Meta.Competitors ?? new List<BidCompetitorDto>())
            .Select(c => new BidCompetitorDto { Name = c.Name, Notes = c.Notes, Tags = c.Tags }));

        // Both score collections are rebuilt from scratch on every load. The effort key gets the
        // effort choices, and every other key gets the fit-quality choices.
        ScoreDraft.Clear();
        ScoreRows.Clear();
        foreach (var key in ScoreKeys)
        {
            var disp = DisplayScore(key, NormalizeScore(ScoreValue(key)));
            ScoreDraft[key] = disp;
            ScoreRows.Add(new FitScoreRow
            {
                Key = key,
                Label = FormatScoreKey(key),
                Value = disp,
                Choices = key == "effort" ? EffortScoreChoices : FitQualityChoices
            });
        }

        Decision = DisplayChoice(ScoreValue("decision"));
        Rationale = ScoreValue("rationale");
        WeightClass = DisplayWeight(ScoreValue("weight_class"));
        AssessmentMd = Workspace.Meta.AssessmentMd ?? "";
        // Keep in-progress walk notes; seed from the workspace outside walk mode or when empty.
        if (!WalkMode || string.IsNullOrWhiteSpace(ThisProposalSteering))
        {
            ThisProposalSteering = Workspace.Meta.SteeringMd ?? "";
        }
        // When the stored decision displays as "—", a non-blank "disposition" score is used
        // instead.
        if (Decision == "—")
        {
            var fromExplorer = ScoreValue("disposition");
            if (!string.IsNullOrWhiteSpace(fromExplorer))
            {
                Decision = DisplayChoice(fromExplorer);
            }
        }

        // Extracts load separately; any failure empties the list instead of failing the whole
        // load.
        try
        {
            var page = await _api.ListDocumentExtractsAsync(OpportunityId);
            ReplaceCollection(Extracts, page.Items ?? new List<DocumentExtractItemDto>(), e => e.Id);
        }
        catch
        {
            Extracts.Clear();
        }

        // On failure the report is applied as null, and the document rows below are still rebuilt.
        try
        {
            var report = await _api.GetDocumentProcessingStatusAsync(OpportunityId);
            ApplyDocReport(report);
        }
        catch
        {
            ApplyDocReport(null);
        }
        RebuildRfpDocRows();
        await LoadInventoryWatermarkAsync();

        // Runs after the scores and decision above are set.
        RebuildFitSnapshot();
        await RefreshJudgmentAsync();
        await PersistLocalPackAsync();
        UpdatePricingTotal();
        // Similar bids and the steering notes load in the background without being awaited; each
        // handles its own errors.
        _ = LoadSimilarAsync();
        _ = LoadSteeringAsync();
        OnPropertyChanged(nameof(HasZipAttachment));
        OnPropertyChanged(nameof(HasAiFitJson));
        RefreshSectionProgress();
        RefreshOverview();

        // IsBusy is true here only on the wrapped first load, and the stage text is shown only
        // when no job banner is using the status area.
        if (IsBusy && string.IsNullOrWhiteSpace(JobBanner))
        {
            StatusMessage = $"Stage {Stage}";
        }
    }

    [RelayCommand]
    private void SelectSection(string? section)
    {
        if (string.IsNullOrWhiteSpace(section))
        {
            return;
        }

        // The assistant opens over the page without changing the section, and its task is not
        // awaited.
        if (section.Equals("assistant", StringComparison.OrdinalIgnoreCase))
        {
            AppAssistant.ShowAsync(this);
            return;
        }

        var key = section.Trim().ToLowerInvariant();
        // A process key becomes the focus as given. A section key gets its default step. For
        // example, "gaps" gives focus "gaps" and section "evaluate", while "fit" gives focus
        // "decide" and section "fit".
        if (IsProcessKey(key))
        {
            ProcessFocus = key;
        }
        else
        {
            ProcessFocus = DefaultFocusForSection(key);
        }

        Section = MapProcessOrSection(key);
        // Help follows the new section if it is open; this is not awaited.
        _ = AppHelp.FollowIfOpenAsync();
    }

    /// <summary>Deep link from the page shell.</summary>
    public void ApplyIncomingSection(string? section)
    {
        // A blank deep link leaves the current section as it is.
        if (!string.IsNullOrWhiteSpace(section))
        {
            SelectSection(section);
        }
    }

    private static bool IsProcessKey(string key) => key is
        "overview" or "discover" or "docs" or "gaps" or "read" or "extract" or "compare" or
        "iterate" or "review" or "decide" or "polish" or "draft";

    /// <summary>
    /// Returns null when the step is not in ProcessKeys or the move leaves the array. For example,
    /// the first key with delta -1 gives j = -1 and null.
    /// </summary>
    private static string? NeighborProcessStep(string step, int delta)
    {
        var i = Array.IndexOf(ProcessKeys, step);
        if (i < 0)
        {
            return null;
        }

        var j = i + delta;
        if (j < 0 || j >= ProcessKeys.Length)
        {
            return null;
        }

        return ProcessKeys[j];
    }

    /// <summary>Maps a process step to its section; other keys pass through.</summary>
    private static string MapProcessOrSection(string key) => key switch
    {
        "overview" or "discover" => "dashboard",
        "docs" => "docs",
        "gaps" or "extract" or "compare" or "review" => "evaluate",
        "decide" => "fit",
        "read" or "iterate" or "polish" or "draft" => "proposal",
        _ => key
    };

    /// <summary>
    /// Unknown sections focus "overview". "assess" and "working-docs" are sections no process key
    /// maps to.
    /// </summary>
    private static string DefaultFocusForSection(string section) => section switch
    {
        "dashboard" => "overview",
        "docs" => "docs",
        "evaluate" => "review",
        "fit" => "decide",
        "proposal" => "draft",
        "assess" => "extract",
        "working-docs" => "draft",
        _ => "overview"
    };

    private void SyncProcessSteps()
    {
        foreach (var step in ProcessSteps)
        {
            step.IsActive = step.Key == ProcessFocus;
            // A step counts as complete when a done checklist item has the same id, ignoring case.
            step.IsComplete = Checklist.Any(c =>
                string.Equals(c.Id, step.Key, StringComparison.OrdinalIgnoreCase) && c.Done);
        }

        // Falls back to the first step when no step matches ProcessFocus.
        var active = ProcessSteps.FirstOrDefault(s => s.IsActive) ?? ProcessSteps[0];
        CurrentStepTitle = active.Caption;
        // These flags use the same neighbour lookup as the Previous and Next commands, so an
        // enabled button always has a target.
        CanGoPrevious = NeighborProcessStep(ProcessFocus, -1) is not null;
        CanGoNext = NeighborProcessStep(ProcessFocus, 1) is not null;
    }

    [RelayCommand]
    private void PreviousProcessStep()
    {
        var prev = NeighborProcessStep(ProcessFocus, -1);
        if (prev is not null)
        {
            // Goes through SelectSection so that the section mapping and help follow-up apply.
            SelectSection(prev);
        }
    }

    [RelayCommand]
    private void NextProcessStep()
    {
        var next = NeighborProcessStep(ProcessFocus, 1);
        if (next is not null)
        {
            SelectSection(next);
        }
    }

    [RelayCommand]
    private void OpenNextAction()
    {
        // A label counts as a match when it equals the next-action text or is contained in it.
        // Empty labels are skipped in the containment test, because an empty string is contained
        // in any text.
        var item = Checklist.FirstOrDefault(c =>
            string.Equals(c.Label, NextActionLabel, StringComparison.OrdinalIgnoreCase)
            || (!string.IsNullOrWhiteSpace(c.Label) && NextActionLabel.Contains(c.Label, StringComparison.OrdinalIgnoreCase)));
        if (item is not null)
        {
            OpenChecklistStep(item);
            return;
        }

        // Falls back to the first unfinished item. When every item is done, nothing opens.
        var first = Checklist.FirstOrDefault(c => !c.Done);
        if (first is not null)
        {
            OpenChecklistStep(first);
        }
    }

    [RelayCommand]
    private async Task ShowActionsAsync()
    {
        if (Workspace is null)
        {
            return;
        }

        // The switch below compares the picked text, so each label here must match its case string
        // exactly.
        var actions = new List<string>
        {
            "Ask Konio",
            "Help for this page",
            "Open local proposal folder",
            "Open proposal drafts folder",
            "Write pack to disk",
            "Sync RFP files to pack",
            "Collect from portal"
        };
        if (HasZipAttachment)
        {
            actions.Add("Extract zip");
        }
        actions.Add("Process docs for LLM");
        actions.Add("Check for addenda");
        if (AzureAiConfigured)
        {
            actions.Add("Refresh AI fit");
            actions.Add("Generate outline (AI)");
            actions.Add("Red-team review (AI)");
        }

        actions.Add("Export roadmap hints");
        actions.Add("Export bid pack");
        actions.Add("Company boilerplate…");
        actions.Add("Refresh");

        var pick = await PageActions.SheetAsync("Bid actions", actions.ToArray());
        // Null means the sheet was dismissed.
        if (pick is null)
        {
            return;
        }

        switch (pick)
        {
            case "Ask Konio":
                await AppAssistant.ShowAsync(this);
                break;
            case "Help for this page":
                await AppHelp.ShowContextAsync();
                break;
            case "Open local proposal folder":
                await OpenLocalFolderAsync();
                break;
            case "Open proposal drafts folder":
                await OpenProposalDraftsFolderAsync();
                break;
            case "Write pack to disk":
                await WritePackToDiskAsync();
                break;
            case "Sync RFP files to pack":
                await SyncLocalOpportunityDocsAsync();
                break;
            case "Collect from portal":
                await CollectDocsAsync();
                break;
            case "Extract zip":
                await ExtractZipsAsync();
                break;
            case "Process docs for LLM":
                await ProcessAndAssessDocsAsync();
                break;
            case "Check for addenda":
                await CheckAddendaAsync();
                break;
            case "Refresh AI fit":
                await RefreshAiFitAsync();
                break;
            case "Generate outline (AI)":
                await GenerateOutlineAsync();
                break;
            case "Red-team review (AI)":
                await RedTeamAsync();
                break;
            case "Export roadmap hints":
                await ExportRoadmapAsync();
                break;
            case "Export bid pack":
                await ExportPackAsync();
                break;
            case "Company boilerplate…":
                ShowBoilerplate = true;
                break;
            case "Refresh":
                await ReloadAsync();
                break;
        }
    }

    private void ApplyCostState(BidCostStateDto? state)
    {
        var cost = state?.Cost;
        // The error text is kept even when no cost came back.
        CostError = state?.Error ?? "";
        CostChecked = cost is not null;

        // A null state and a state without a cost both show the not-checked texts.
        if (cost is null)
        {
            CostSummary = "Cost to bid not checked";
            CostBreakdown = "Refresh to read the notice and documents for document and registration fees.";
            CostBasis = "";
            return;
        }

        CostSummary = string.IsNullOrWhiteSpace(cost.Summary) ? "Cost to bid unknown" : cost.Summary;
        CostBreakdown = string.Join("   ·   ", new[]
        {
            $"Documents: {FormatFee(cost.DocumentFee, cost.Currency, cost.DocumentFeeRefundable)}",
            $"Registration: {FormatFee(cost.RegistrationFee, cost.Currency, null)}"
        });

        var basis = cost.Basis switch
        {
            "stated-in-documents" => "Stated in the notice or documents",
            "portal-free" => "Portal default",
            "issuer-dependent" => "Depends on the issuer",
            "commercial-portal" => "Commercial portal",
            _ => "Not established"
        };
        // Only the first note is appended to the basis text.
        var detail = cost.Notes.FirstOrDefault();
        CostBasis = string.IsNullOrWhiteSpace(detail) ? basis : $"{basis} — {detail}";
    }

    private static string FormatFee(double? amount, string currency, bool? refundable)
    {
        // The results are null → "not stated", zero → "free", and otherwise a formatted amount.
        if (amount is null)
        {
            return "not stated";
        }

        if (amount.Value == 0)
        {
            return "free";
        }

        // Whole amounts get no decimals and others get two. For example, 1500 gives "$1,500 CAD",
        // and 12.5 gives "$12.50 CAD". Trim drops the trailing space when the currency is empty.
        var number = amount.Value % 1 == 0
            ? amount.Value.ToString("N0", CultureInfo.InvariantCulture)
            : amount.Value.ToString("N2", CultureInfo.InvariantCulture);
        var text = $"${number} {currency}".Trim();
        // Refundability is shown only when known; registration fees always pass null.
        return refundable is null ? text : text + (refundable.Value ? " (refundable)" : " (non-refundable)");
    }

    [RelayCommand]
    private async Task RefreshCostAsync()
    {
        if (string.IsNullOrWhiteSpace(OpportunityId))
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            var result = await _api.BidRefreshCostAsync(OpportunityId, false);
            ApplyCostState(new BidCostStateDto
            {
                Cost = result.Cost,
                Summary = result.Summary,
                Error = result.Error
            });
            // Mirrors the new cost into the loaded workspace so it matches the screen without a
            // reload.
            if (Workspace is not null)
            {
                Workspace.Cost = new BidCostStateDto
                {
                    Cost = result.Cost,
                    Summary = result.Summary,
                    Error = result.Error
                };
            }
            StatusMessage = string.IsNullOrWhiteSpace(result.Error)
                ? "Cost to bid: " + result.Summary
                : result.Error;
        }, "Checking cost to bid…");
    }

    [RelayCommand]
    private async Task SaveStageAsync()
    {
        if (Workspace is null)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            var ws = Workspace!;
            // The server's returned meta replaces the local copy.
            ws.Meta = await _api.UpdateBidMetaAsync(new { opportunity_id = OpportunityId, stage = Stage });
            StatusMessage = $"Stage → {FormatStage(Stage)}";
        });
    }

    [RelayCommand]
    private async Task SaveReviewAsync()
    {
        // Nothing is sent when the label has not changed since the last load or save.
        if (string.IsNullOrWhiteSpace(OpportunityId) || ReviewLabel == _savedReviewLabel)
        {
            return;
        }

        var status = ReviewStatusFromLabel(ReviewLabel);
        try
        {
            var still = await _explorer.ApplyReviewAndRefreshAsync(OpportunityId, status);
            _savedReviewLabel = ReviewLabel;
            // When the call returns false, the view model lets go of its opportunity and
            // workspace.
            if (!still)
            {
                OpportunityId = "";
                Workspace = null;
            }
        }
        catch (Exception ex)
        {
            // On failure the picker goes back to the last saved label.
            ReviewLabel = _savedReviewLabel;
            StatusMessage = ex.Message;
        }
    }

    /// <summary>
    /// These two maps are inverses for the six known values. For example, "no_fit" → "Didn't fit" →
    /// "no_fit". Anything unknown maps to the "interested" pair.
    /// </summary>
    public static string ReviewLabelFromStatus(string? status) => status switch
    {
        "not_interested" => "Not interested",
        "not_applicable" => "Not applicable",
        "bid" => "Bid on",
        "missed" => "Missed close",
        "no_fit" => "Didn't fit",
        _ => "Interested"
    };

    public static string ReviewStatusFromLabel(string label) => label switch
    {
        "Not interested" => "not_interested",
        "Not applicable" => "not_applicable",
        "Bid on" => "bid",
        "Missed close" => "missed",
        "Didn't fit" => "no_fit",
        _ => "interested"
    };

    [RelayCommand]
    private async Task SaveSubmissionAsync()
    {
        if (Workspace is null)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            var ws = Workspace!;
            // Every item is sent with its id, label and done flag, replacing the stored checklist.
            ws.Meta = await _api.UpdateBidMetaAsync(new
            {
                opportunity_id = OpportunityId,
                submission = Submission.Select(s => new { id = s.Id, label = s.Label, done = s.Done })
            });
            // Progress is recomputed after the save because it depends on the checklist.
            RefreshSectionProgress();
            StatusMessage = "Checklist saved";
        });
    }

    [RelayCommand]
    private void AddCompetitor()
    {
        // Blank rows can be added freely, because the save skips rows with no name.
        Competitors.Add(new BidCompetitorDto());
    }

    [RelayCommand]
    private async Task SaveCompetitorsAsync()
    {
        if (Workspace is null)
        {
            return;
        }

        await RunBusyAsync(async () =>
        {
            var ws = Workspace!;
            ws.Meta = await _api.UpdateBidMetaAsync(new
            {
                opportunity_id = OpportunityId,
                competitors = Competitors
                    .Where(c => !string.IsNullOrWhiteSpace(c.Name))
                    .Select(c => new { name = c.Name, notes = c.Notes, tags = c.Tags })
            });
            StatusMessage = "Competitors saved";
        });
    }

    [RelayCommand]
    private void RemoveCompetitor(BidCompetitorDto? c)
    {
        if (c is not null)
        {
            // Removal is local until SaveCompetitorsAsync posts the list.
            Competitors.Remove(c);
        }
    }

    [RelayCommand]
    private async Task LoadSimilarAsync()
    {
        if (string.IsNullOrWhiteSpace(OpportunityId))
        {
            return;
        }

        // ApplyWorkspaceAsync starts this without awaiting it, so failures are absorbed here by
        // clearing both lists.
        try
        {
            var result = await _api.BidSimilarAsync(OpportunityId);
            ReplaceCollection(Similar, result.Items ?? new List<BidSimilarItemDto>());
            ReplaceCollection(SimilarLibrary, result.PastProposals ?? new List<PastProposalHitDto>());
        }
        catch
        {
            Similar.Clear();
            SimilarLibrary.Clear();
        }
    }

    [RelayCommand]
    private async Task OpenSimilarBidAsync(BidSimilarItemDto? item)
    {
        if (item is null || string.IsNullOrWhiteSpace(item.Id))
        {
            return;
        }

        // The similar bid opens on its overview step.
        await BidNavigation.OpenAsync(item.Id, "overview");
    }

    [RelayCommand]
    private async Task OpenLibraryHitAsync(PastProposalHitDto? item)
    {
        if (item is null || string.IsNullOrWhiteSpace(item.Slug))
        {
            return;
        }

        // Only the presence of a slug is checked; navigation goes to the library route without it.
        await Shell.Current.GoToAsync("//library");
    }
}
