using System.Text;
using CommunityToolkit.Mvvm.Input;
using ProcurementMaui.Helpers;
using ProcurementMaui.Models;

namespace ProcurementMaui.ViewModels;

// The requirement walk, steering, notes and chat, the workspace stubs (outline, compliance,
// questions, boilerplate) and the proposal drafting commands.
public partial class BidWorkspaceViewModel
{
    // ---------------- Requirement walk ----------------

    /// <summary>Walk the rows still to review, one at a time.</summary>
    [RelayCommand]
    private Task StartWalkAsync() => BeginWalkAsync("review", "review");

    /// <summary>The same walk on the gap rows only.</summary>
    [RelayCommand]
    private Task StartGapWalkAsync() => BeginWalkAsync("gap", "gaps");

    private Task BeginWalkAsync(string filter, string step)
    {
        if (Workspace is null)
            return Task.CompletedTask;
        // A changed filter rebuilds FilteredRequirements through its hook; the same filter is
        // rebuilt here, so rows settled since drop out. The walk starts at the first row.
        if (ReqFilter == filter)
            RefreshFilteredRequirements();
        else
            ReqFilter = filter;
        WalkIndex = 0;
        WalkMode = true;
        ShowWalkWhy = false;
        SelectSection(step);
        WalkStatus = FilteredRequirements.Count == 0
            ? "Nothing to walk in this filter."
            : "Settle each row as met, partial or gap; Why? shows the reasoning and the chat.";
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void PrevWalk()
    {
        if (WalkIndex > 0)
            WalkIndex--;
    }

    [RelayCommand]
    private void NextWalk()
    {
        if (WalkIndex < FilteredRequirements.Count - 1)
            WalkIndex++;
    }

    [RelayCommand]
    private void StopWalk()
    {
        WalkMode = false;
        ShowWalkWhy = false;
        WalkStatus = "";
        // Settled rows leave "review" and "gap", so the list is rebuilt once the walk ends.
        RefreshFilteredRequirements();
    }

    [RelayCommand]
    private void ToggleWalkWhy()
    {
        ShowWalkWhy = !ShowWalkWhy;
    }

    /// <summary>
    /// Settles the current row: met → Y, partial → P, gap → N, saved as Final. Agreement records
    /// whether that matches the AI's verdict, so the server learns from the difference. The walk
    /// then moves on; the list itself is rebuilt only when the walk stops, so the index stays put.
    /// </summary>
    [RelayCommand]
    private async Task SettleWalkAsync(string? verdict)
    {
        var row = CurrentWalkReq;
        if (row is null || string.IsNullOrWhiteSpace(verdict))
            return;
        var (status, code) = verdict switch
        {
            "met" => ("met", "Y"),
            "partial" => ("partial", "P"),
            _ => ("unmet", "N")
        };
        await RunBusyAsync(async () =>
        {
            row.Status = status;
            row.FinalCode = code;
            if (string.IsNullOrWhiteSpace(row.FinalComment))
                row.FinalComment = row.DraftComment;
            await UpdateRequirementStatusAsync(row);
            row.Finalized = true;
            _savedFinalCodes[row.Id] = code;
            var ai = (row.AiMatch ?? "").Trim().ToUpperInvariant();
            var agrees = ai.Length == 0 || ai.StartsWith(code, StringComparison.Ordinal)
                         || (code == "Y" && ai.StartsWith('C'));
            await _api.BidRequirementAgreementAsync(
                OpportunityId,
                row.Id,
                agrees ? "agree" : "disagree",
                string.IsNullOrWhiteSpace(WalkInput) ? null : WalkInput.Trim(),
                code,
                row.FinalComment ?? "");
            var label = CurrentWalkRef;
            WalkInput = "";
            if (WalkIndex < FilteredRequirements.Count - 1)
            {
                WalkIndex++;
                WalkStatus = $"Settled {label} as {verdict}.";
            }
            else
            {
                WalkStatus = $"Settled {label} as {verdict}. That was the last row — Stop to leave the walk.";
            }

            NotifyWalk();
            RebuildFitSnapshot();
            RefreshSectionProgress();
        });
    }

    /// <summary>Asks Konio about the current row; the answer lands in the bid chat.</summary>
    [RelayCommand]
    private async Task SendWalkChatAsync()
    {
        var row = CurrentWalkReq;
        if (row is null)
            return;
        if (string.IsNullOrWhiteSpace(WalkInput))
        {
            WalkStatus = "Type a question about this requirement first.";
            return;
        }

        var message = $"About requirement {CurrentWalkRef}: {row.RequirementText}\n\n{WalkInput.Trim()}";
        if (await SendChatCoreAsync(message))
        {
            WalkInput = "";
            ShowWalkWhy = true;
        }
    }

    /// <summary>Catalog search beside the proposal, seeded with the current requirement.</summary>
    [RelayCommand]
    private Task OpenCatalogSearchAsync() =>
        _catalogSearch.ShowAsync(this, CurrentWalkReq?.RequirementText);

    // ---------------- Chat and notes ----------------

    /// <summary>The assistant window's Send: asks about this bid; the reply comes from the server.</summary>
    [RelayCommand]
    private async Task SendChatAsync()
    {
        if (string.IsNullOrWhiteSpace(ChatInput))
        {
            StatusMessage = "Type a question first.";
            return;
        }

        if (await SendChatCoreAsync(ChatInput.Trim()))
            ChatInput = "";
    }

    private async Task<bool> SendChatCoreAsync(string message)
    {
        if (string.IsNullOrWhiteSpace(OpportunityId) || ChatBusy)
            return false;
        ChatBusy = true;
        try
        {
            var result = await _api.BidChatAsync(OpportunityId, message);
            if (result.Chat is { Count: > 0 })
            {
                ReplaceCollection(Chat, result.Chat, c => c.Id);
            }
            else
            {
                if (result.User is not null) Chat.Add(result.User);
                if (result.Assistant is not null) Chat.Add(result.Assistant);
            }

            if (!string.IsNullOrWhiteSpace(result.Error))
            {
                StatusMessage = result.Error;
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            StatusMessage = ex.Message;
            return false;
        }
        finally
        {
            ChatBusy = false;
        }
    }

    [RelayCommand]
    private async Task AddNoteAsync()
    {
        if (string.IsNullOrWhiteSpace(OpportunityId))
            return;
        if (string.IsNullOrWhiteSpace(NewNote))
        {
            StatusMessage = "Write the note first.";
            return;
        }

        await RunBusyAsync(async () =>
        {
            var note = await _api.AddBidNoteAsync(OpportunityId, NewNote.Trim());
            Notes.Add(note);
            NewNote = "";
            OnPropertyChanged(nameof(HasOverviewNotes));
            StatusMessage = "Note added";
        });
    }

    // ---------------- Steering ----------------

    /// <summary>
    /// Upcoming steering is shared by later proposals, so it comes from its own call; this
    /// proposal's text arrives with the workspace (meta.steering_md) and is kept when set.
    /// </summary>
    private async Task LoadSteeringAsync()
    {
        if (string.IsNullOrWhiteSpace(OpportunityId))
            return;
        try
        {
            var dto = await _api.BidSteeringAsync(OpportunityId);
            ApplySteering(dto);
        }
        catch
        {
            UpcomingFactsHint = "";
        }
    }

    private void ApplySteering(BidSteeringDto dto)
    {
        if (string.IsNullOrWhiteSpace(ThisProposalSteering))
            ThisProposalSteering = dto.ThisProposal ?? "";
        UpcomingSteering = dto.Upcoming ?? "";
        UpcomingFactsHint = string.IsNullOrWhiteSpace(dto.UpcomingMessage)
            ? dto.UpcomingCount > 0 ? $"{dto.UpcomingCount} upcoming proposal(s) will read this." : ""
            : dto.UpcomingMessage;
    }

    [RelayCommand]
    private Task SaveThisSteeringAsync() => SaveSteeringAsync("this", ThisProposalSteering ?? "");

    [RelayCommand]
    private Task SaveUpcomingSteeringAsync() => SaveSteeringAsync("upcoming", UpcomingSteering ?? "");

    private async Task SaveSteeringAsync(string scope, string text)
    {
        if (string.IsNullOrWhiteSpace(OpportunityId))
            return;
        await RunBusyAsync(async () =>
        {
            var dto = await _api.SaveBidSteeringAsync(OpportunityId, scope, text);
            if (scope == "this" && Workspace is not null)
                Workspace.Meta.SteeringMd = text;
            // The saved text is what the user typed; only the upcoming side and hints are taken
            // back from the answer.
            UpcomingSteering = scope == "upcoming" ? text : dto.Upcoming ?? UpcomingSteering;
            SteeringStatus = dto.Message ?? (scope == "this" ? "Saved for this proposal" : "Saved for upcoming proposals");
            StatusMessage = SteeringStatus;
        });
    }

    // ---------------- Workspace stubs ----------------

    [RelayCommand]
    private Task AddOutlineAsync() => AddWorkspaceItemAsync("Add outline section", "Section title",
        title => _api.UpsertBidOutlineAsync(new { OpportunityId, Title = title, Status = "todo", SortOrder = Outline.Count + 1 }));

    [RelayCommand]
    private Task AddComplianceAsync() => AddWorkspaceItemAsync("Add requirement", "Submission item (form, certificate, signature…)",
        text => _api.UpsertBidComplianceAsync(new { OpportunityId, Requirement = text, Status = "missing" }));

    [RelayCommand]
    private Task AddQuestionAsync() => AddWorkspaceItemAsync("Add question", "Clarification question for the buyer",
        text => _api.UpsertBidQuestionAsync(new { OpportunityId, Question = text, Status = "draft", SortOrder = Questions.Count + 1 }));

    /// <summary>Asks for the new row's text, saves it with the trimmed text and reloads the workspace.</summary>
    private async Task AddWorkspaceItemAsync(string title, string message, Func<string, Task> save)
    {
        if (Workspace is null)
            return;
        var text = await PageActions.PromptAsync(title, message, "");
        if (string.IsNullOrWhiteSpace(text))
            return;
        await RunBusyAsync(async () =>
        {
            await save(text.Trim());
            await ReloadAsync();
        });
    }

    /// <summary>
    /// With a row (the list's Save) that snippet is updated; without one a new snippet is made
    /// from the form, which needs a title and a text.
    /// </summary>
    [RelayCommand]
    private async Task SaveBoilerplateAsync(BoilerplateDto? item)
    {
        var isNew = item is null;
        if (isNew && (string.IsNullOrWhiteSpace(BpTitle) || string.IsNullOrWhiteSpace(BpBody)))
        {
            StatusMessage = "Boilerplate needs a title and a text.";
            return;
        }

        var dto = item ?? new BoilerplateDto
        {
            Title = BpTitle!.Trim(),
            Category = (BpCategory ?? "").Trim(),
            Body = BpBody!.Trim(),
        };
        await RunBusyAsync(async () =>
        {
            var saved = await _api.SaveBoilerplateAsync(dto);
            var existing = Boilerplate.FirstOrDefault(b => b.Id == saved.Id);
            if (existing is null)
                Boilerplate.Add(saved);
            else
                Boilerplate[Boilerplate.IndexOf(existing)] = saved;
            if (isNew)
            {
                BpTitle = "";
                BpCategory = "";
                BpBody = "";
            }

            StatusMessage = "Saved boilerplate " + saved.Title;
        });
    }

    // ---------------- Proposal drafting ----------------

    /// <summary>
    /// Writes response.md in proposal/ from the walk, outline and past packs. An existing file is
    /// never overwritten: that is the user's draft, and Polish is the way to rework it.
    /// </summary>
    [RelayCommand]
    private async Task GenerateProposalDraftAsync()
    {
        if (Workspace is null || !await CanUseAiAsync())
            return;
        var folder = EnsureLocalProposalFolder();
        SelectSection("draft");
        var existing = _proposals.ListProposalDocuments(folder)
            .FirstOrDefault(d => string.Equals(d.FileName, "response.md", StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            ProposalDraftStatus = "response.md already exists — Generate draft never overwrites it. Open it and use Polish.";
            await SelectProposalDocAsync(existing);
            return;
        }

        await RunBusyAsync(async () =>
        {
            var draft = await _api.BidProposalDraftAsync(OpportunityId, false);
            var name = string.IsNullOrWhiteSpace(draft.Filename) ? "response.md" : Path.GetFileName(draft.Filename);
            if (string.IsNullOrWhiteSpace(draft.Markdown))
            {
                ProposalDraftStatus = draft.Message ?? "The server returned no draft.";
                return;
            }

            await _proposals.WriteProposalDocumentAsync(folder, name, draft.Markdown);
            RefreshProposalDocumentsFromDisk();
            var row = ProposalDocuments.FirstOrDefault(d => string.Equals(d.FileName, name, StringComparison.OrdinalIgnoreCase));
            if (row is not null)
                await SelectProposalDocAsync(row);
            ProposalDraftStatus = draft.Message ?? $"Wrote proposal/{name}";
            StatusMessage = ProposalDraftStatus;
        }, "Drafting the proposal…");
    }

    /// <summary>The menu's "Desktop — drafted by Konio in the app" tier.</summary>
    [RelayCommand]
    private Task DraftProposalAsync() => GenerateProposalDraftAsync();

    /// <summary>Rewrites the open markdown draft in the user's voice and saves it.</summary>
    [RelayCommand]
    private async Task PolishProposalDraftAsync()
    {
        if (Workspace is null || !await CanUseAiAsync())
            return;
        var row = SelectedProposalDoc;
        if (row is not { Editable: true } || !ProposalDocIsMarkdown)
        {
            ProposalDraftStatus = "Open a markdown draft from proposal/ first.";
            StatusMessage = ProposalDraftStatus;
            return;
        }

        if (FlushProposalEditor is not null)
            await FlushProposalEditor();
        await RunBusyAsync(async () =>
        {
            var polished = await _api.BidPolishProposalDraftAsync(OpportunityId, row.FileName, ProposalDocText ?? "");
            if (string.IsNullOrWhiteSpace(polished.Markdown))
            {
                ProposalDraftStatus = polished.Message ?? "The server returned no text.";
                return;
            }

            var folder = EnsureLocalProposalFolder();
            await _proposals.WriteProposalDocumentAsync(folder, row.FileName, polished.Markdown);
            _loadedProposalDocText = polished.Markdown;
            ProposalDocText = polished.Markdown;
            ProposalDocDirty = false;
            RefreshProposalDocumentsFromDisk();
            ProposalDraftStatus = polished.Message ?? "Polished " + row.FileName;
            StatusMessage = ProposalDraftStatus;
        }, "Polishing the draft…");
    }

    /// <summary>"like" keeps a phrasing, "dislike" bans it; the page and the Bid menu pass one of them.</summary>
    [RelayCommand]
    private async Task RecordVoiceAsync(string? kind)
    {
        if (string.IsNullOrWhiteSpace(OpportunityId) || kind is not ("like" or "dislike"))
            return;

        var rule = await PageActions.PromptAsync(
            kind == "like" ? "Keep this voice" : "Never this phrasing",
            kind == "like" ? "Phrase or sentence to keep using:" : "Phrase or sentence never to use:",
            "");
        if (string.IsNullOrWhiteSpace(rule))
            return;
        await RunBusyAsync(async () =>
        {
            var saved = await _api.RecordBidVoiceAsync(OpportunityId, kind, rule.Trim(), SelectedProposalDoc?.FileName);
            ProposalDraftStatus = kind == "like"
                ? $"Keeping this voice ({saved.Count} rule(s))"
                : $"Never using this phrasing ({saved.Count} rule(s))";
            StatusMessage = ProposalDraftStatus;
        });
    }

    /// <summary>"read" and "happy" tick the last bid-process steps (Read, Iterate).</summary>
    [RelayCommand]
    private async Task StampProposalFlagAsync(string? flag)
    {
        if (string.IsNullOrWhiteSpace(OpportunityId) || flag is not ("read" or "happy"))
            return;

        await RunBusyAsync(async () =>
        {
            var result = await _api.BidStampProposalFlagAsync(OpportunityId, flag, SelectedProposalDoc?.FileName);
            ProposalDraftStatus = result.Message ?? (flag == "read" ? "Marked as read" : "Marked as happy");
            StatusMessage = ProposalDraftStatus;
            await RefreshJudgmentAsync();
        });
    }
}
