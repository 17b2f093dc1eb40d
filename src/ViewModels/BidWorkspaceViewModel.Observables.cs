/*
 * Reacts to changes in the workspace's observable properties. It re-raises change notifications
 * for the computed properties that depend on each one and runs side effects: saving preferences,
 * reloading the opportunity, re-reading proposal documents and refreshing filtered lists. The
 * toolkit's generated setters call these partial hooks after a value changes. Both section and
 * process-focus changes resync the process steps.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;
using ProcurementMaui.Helpers;
using ProcurementMaui.Models;

namespace ProcurementMaui.ViewModels;

public partial class BidWorkspaceViewModel
{
    partial void OnSelectedProposalDocChanged(ProposalDocumentRow? value)
    {
        OnPropertyChanged(nameof(AssistantContextLabel));
        OnPropertyChanged(nameof(HasSelectedProposalDoc));
        OnPropertyChanged(nameof(ProposalDocCanSave));
        OnPropertyChanged(nameof(ProposalDocIsMarkdown));
        OnPropertyChanged(nameof(ProposalDocIsPlain));
        OnPropertyChanged(nameof(CanOpenInWord));
        OnPropertyChanged(nameof(ProposalDocDirectory));
    }

    partial void OnProposalDocTextChanged(string value)
    {
        var row = SelectedProposalDoc;
        // Dirty tracking applies only to editable rows, so a read-only row keeps its current
        // ProposalDocDirty. The ordinal comparison counts any character difference: adding a
        // trailing space marks the document dirty, and deleting it clears the flag again.
        if (row is { Editable: true })
        {
            ProposalDocDirty = !string.Equals(value, _loadedProposalDocText, StringComparison.Ordinal);
        }

        OnPropertyChanged(nameof(AssistantContextLabel));
    }

    partial void OnOpportunityIdChanged(string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            // Written under both keys whenever the id is non-blank, even when it matches the
            // loaded id.
            Preferences.Default.Set("last_bid_opportunity", value);
            Preferences.Default.Set("last_selected_opportunity", value);
        }

        // Skips reloading the opportunity already loaded. The load is not awaited, so its
        // exceptions are not observed here.
        if (!string.IsNullOrWhiteSpace(value) && value != _loadedId)
        {
            _ = LoadAsync();
        }
    }

    partial void OnSectionChanged(string? value)
    {
        OnPropertyChanged(nameof(SectionLabel));
        foreach (var tab in SectionTabs)
        {
            // Tabs whose key equals the section become active. A null or unknown section leaves
            // every tab inactive.
            tab.IsActive = tab.Key == value;
        }

        if (value == "proposal")
        {
            // Proposal documents are re-read from disk each time the proposal section is entered.
            RefreshProposalDocumentsFromDisk();
        }

        SyncProcessSteps();
        OnPropertyChanged(nameof(ShowScrollingSections));
        OnPropertyChanged(nameof(ShowEvaluateList));
        OnPropertyChanged(nameof(AssistantContextLabel));
        AppAssistant.FollowIfOpen();

        if (!string.IsNullOrWhiteSpace(value))
        {
            Preferences.Default.Set("last_bid_section", value);
        }
    }

    partial void OnProcessFocusChanged(string? value)
    {
        SyncProcessSteps();
        OnPropertyChanged(nameof(ShowExtractTools));
        OnPropertyChanged(nameof(ShowCompareTools));
        OnPropertyChanged(nameof(ShowReviewTools));
        OnPropertyChanged(nameof(ShowGapTools));
        OnPropertyChanged(nameof(ShowDecideTools));
        OnPropertyChanged(nameof(ShowDraftTools));
        OnPropertyChanged(nameof(ShowPolishTools));
        OnPropertyChanged(nameof(ShowReadTools));
        OnPropertyChanged(nameof(ShowIterateTools));
        OnPropertyChanged(nameof(ShowRequirementEditors));
        // The menu refresh is posted through the app dispatcher when one exists. Otherwise it runs
        // inline on the calling thread.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null)
        {
            dispatcher.Dispatch(() =>
            {
                IPlatformApplication.Current?.Services?.GetService<AppMenuViewModel>()?.RefreshContext();
            });
        }
        else
        {
            IPlatformApplication.Current?.Services?.GetService<AppMenuViewModel>()?.RefreshContext();
        }
    }

    partial void OnDecisionChanged(string? value)
    {
        OnPropertyChanged(nameof(IsPursueDisposition));
    }

    partial void OnReqMenuChanged(string? value)
    {
        OnPropertyChanged(nameof(ReqLoadOpen));
        OnPropertyChanged(nameof(ReqEvaluateOpen));
        OnPropertyChanged(nameof(ReqMoreOpen));
    }

    partial void OnCursorRemainingPromptChanged(string? value)
    {
        OnPropertyChanged(nameof(ShowCursorRemainingPrompt));
    }

    partial void OnReqFilterChanged(string? value)
    {
        // Any filter change, including clearing it to null, rebuilds the filtered requirement
        // list.
        RefreshFilteredRequirements();
    }
}
