using CommunityToolkit.Mvvm.Input;
using ProcurementMaui.Models;

namespace ProcurementMaui.ViewModels;

/// <summary>
/// Inbox commands that only the app menu calls: Tools > Fetch active sources and the
/// Tools > Check for addenda choices (AppMenuViewModel.FetchActiveSourcesAsync and
/// CheckAddendaAsync).
/// </summary>
public partial class InboxViewModel
{
    /// <summary>
    /// Fetches every active source, not only the one chosen in the source picker as Fetch new
    /// does, so the inbox sees notices from all of them.
    /// </summary>
    [RelayCommand]
    private async Task FetchSourcesAsync()
    {
        await RunBusyAsync(async () =>
        {
            await _api.FetchSourcesAsync(false);
            StatusMessage = "Fetched every active source";
            Offset = 0;
            await LoadAsync();
        }, "Fetching active sources…");
    }

    /// <summary>"Select all synced only": selects every notice in the triage panel, runs nothing.</summary>
    [RelayCommand]
    private Task SelectAllSyncedAsync()
    {
        if (TriageItems.Count == 0)
        {
            StatusMessage = "The triage panel is empty; run AI triage first";
            return Task.CompletedTask;
        }
        foreach (var item in TriageItems)
            item.Selected = true;
        StatusMessage = $"Selected {TriageItems.Count} notice(s)";
        return Task.CompletedTask;
    }

    /// <summary>
    /// "Check selected synced only": asks AI triage again about the notices selected in the
    /// triage panel, in chunks of at most 100 as the full triage does, and shows the new answers.
    /// </summary>
    [RelayCommand]
    private async Task TriageCheckAsync()
    {
        var ids = TriageItems.Where(r => r.Selected).Select(r => r.OpportunityId).ToList();
        if (ids.Count == 0)
        {
            StatusMessage = "Select at least one notice in the triage panel to check";
            return;
        }

        TriageBusy = true;
        TriageVisible = true;
        TriageStatus = $"Asking Azure AI to check {ids.Count} selected notices against the catalog…";
        TriageItems.Clear();
        try
        {
            AiTriageResponseDto? last = null;
            foreach (var chunk in ids.Chunk(100))
            {
                last = await _api.AiTriageAsync(chunk.ToList(), chunk.Length);
                foreach (var item in last.Items)
                    TriageItems.Add(AiTriageRow.From(item, item.DismissSuggested));
            }
            TriageStatus = last?.Message ?? $"Checked {TriageItems.Count} notices";
            StatusMessage = TriageStatus;
        }
        catch (Exception ex)
        {
            TriageStatus = ex.Message;
            StatusMessage = ex.Message;
        }
        finally
        {
            TriageBusy = false;
        }
    }
}
