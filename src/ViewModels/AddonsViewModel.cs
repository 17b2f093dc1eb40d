/*
 * Holds the server's addon scripts in Items and keeps one of them in the editor fields. Every
 * server call runs inside RunBusyAsync, so a failure shows up in StatusMessage. LoadAsync fills
 * the list and keeps the same script selected by Id. Save and Reset return the server's copy,
 * which ApplySaved puts back in the list. Improve only fills SuggestedScript, and UseSuggestion
 * copies that into ScriptText. The login advice works from AdviceUrl alone, apart from the
 * selection, and fills AdviceSignupUrl for OpenSignupAsync.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ProcurementMaui.Helpers;
using ProcurementMaui.Models;
using ProcurementMaui.Services;

namespace ProcurementMaui.ViewModels;

/// <summary>
/// Portal downloader and email digest scripts kept on the server: read, edit, save, an AI rewrite
/// that is only ever a suggestion, reset to the shipped seed, and the "new password?" advice.
/// </summary>
public partial class AddonsViewModel : BaseViewModel
{
    private readonly ApiClient _api;
    private readonly AppSession _session;

    public ObservableCollection<AddonItemDto> Items { get; } = [];

    /// <summary>
    /// Any change to Selected runs OnSelectedChanged, which overwrites ScriptText, so unsaved edits
    /// in the editor are lost.
    /// </summary>
    [ObservableProperty] private AddonItemDto? _selected;
    [ObservableProperty] private string _scriptText = "";
    [ObservableProperty] private string _selectedInfo = "";
    [ObservableProperty] private string _improveProblem = "";
    [ObservableProperty] private string _improveSummary = "";
    [ObservableProperty] private string _suggestedScript = "";
    [ObservableProperty] private string _adviceUrl = "";
    [ObservableProperty] private string _adviceText = "";
    [ObservableProperty] private string _adviceSignupUrl = "";

    public AddonsViewModel(ApiClient api, AppSession session)
    {
        _api = api;
        _session = session;
        Title = "Addons";
    }

    partial void OnSelectedChanged(AddonItemDto? value)
    {
        // Switching scripts drops the editor text and any suggestion made for the previous one.
        ScriptText = value?.Script ?? "";
        // For a Kind of "digest" that the server marks Modified, this reads "digest · edited".
        SelectedInfo = value is null ? "" : $"{value.Kind} · {(value.Modified ? "edited" : "as shipped")}";
        ImproveSummary = "";
        SuggestedScript = "";
    }

    [RelayCommand]
    private async Task AppearingAsync()
    {
        // Before sign-in the page goes to the connect route instead of asking the server for the
        // list.
        if (_session.AuthNeeded)
        {
            await Shell.Current.GoToAsync("//connect");
            return;
        }
        await LoadAsync();
    }

    [RelayCommand]
    private Task ReloadAsync() => LoadAsync();

    [RelayCommand]
    private async Task SaveAsync()
    {
        // The selection is captured in addon before any await, so the result is applied to the
        // script the request was made for.
        if (Selected is not { } addon)
        {
            StatusMessage = "Pick an addon first";
            return;
        }
        await RunBusyAsync(async () =>
        {
            // The editor text is sent rather than addon.Script, so what is saved is what the user
            // sees.
            var result = await _api.SaveAddonAsync(addon.Id, ScriptText);
            ApplySaved(result, addon);
            // A message from the server is shown first; without one, the text depends on
            // result.Ok.
            StatusMessage = !string.IsNullOrWhiteSpace(result.Message) ? result.Message
                : result.Ok ? $"Saved {addon.Name}" : $"{addon.Name} was not saved";
        }, "Saving…");
    }

    [RelayCommand]
    private async Task ImproveAsync()
    {
        if (Selected is not { } addon)
        {
            StatusMessage = "Pick an addon first";
            return;
        }
        await RunBusyAsync(async () =>
        {
            // A blank problem is sent as null, and a typed one is sent trimmed.
            var result = await _api.ImproveAddonAsync(addon.Id, string.IsNullOrWhiteSpace(ImproveProblem) ? null : ImproveProblem.Trim());
            // Blank parts are dropped, so a Meaning with no FixSuggestion gives a single line with
            // no empty line after it.
            ImproveSummary = string.Join("\n", new[] { result.Meaning, result.FixSuggestion }
                .Where(s => !string.IsNullOrWhiteSpace(s)));
            // The rewrite is shown beside the editor; it reaches the script only through
            // "Use suggestion" and then Save.
            SuggestedScript = result.Script ?? "";
            StatusMessage = string.IsNullOrWhiteSpace(SuggestedScript) ? "No rewrite suggested" : "Suggestion ready";
        }, "Asking AI…");
    }

    [RelayCommand]
    private void UseSuggestion()
    {
        // With no suggestion nothing is copied, so an empty rewrite never wipes the editor.
        if (string.IsNullOrWhiteSpace(SuggestedScript)) return;
        ScriptText = SuggestedScript;
        StatusMessage = "Suggestion copied to the editor — Save to keep it";
    }

    [RelayCommand]
    private async Task ResetAsync()
    {
        if (Selected is not { } addon) return;
        // Cancelling the confirmation leaves the script and the edits untouched, and no request is
        // sent.
        if (!await PageActions.ConfirmAsync("Reset to seed", $"Restore the shipped version of {addon.Name}? Your edits are lost.", "Reset"))
            return;
        await RunBusyAsync(async () =>
        {
            var result = await _api.ResetAddonAsync(addon.Id);
            ApplySaved(result, addon);
            StatusMessage = !string.IsNullOrWhiteSpace(result.Message) ? result.Message : $"{addon.Name} reset to seed";
        }, "Resetting…");
    }

    [RelayCommand]
    private async Task AdviseLoginAsync()
    {
        // From the menu there may be no address typed yet, so it is asked for.
        if (string.IsNullOrWhiteSpace(AdviceUrl))
            AdviceUrl = (await PageActions.PromptAsync("Do I need a new password?", "Portal address (https://…)"))?.Trim() ?? "";
        // A cancelled or blank prompt ends here without calling the server.
        if (string.IsNullOrWhiteSpace(AdviceUrl)) return;

        await RunBusyAsync(async () =>
        {
            var advice = await _api.AdvisePortalCredentialAsync(AdviceUrl.Trim());
            // A needed password decides first; otherwise a ReuseGroupId names the login to reuse;
            // otherwise the answer is a plain no.
            var verdict = advice.NeedsNewPassword
                ? "Yes — this host needs its own account."
                : !string.IsNullOrWhiteSpace(advice.ReuseGroupId)
                    ? $"No — reuse the {advice.ReuseGroupId} login."
                    : "No new password needed.";
            AdviceText = string.Join("\n", new[] { verdict, advice.Meaning, advice.FixSuggestion }
                .Where(s => !string.IsNullOrWhiteSpace(s)));
            // This is cleared when no new account is needed, which turns OpenSignupAsync into a
            // no-op.
            AdviceSignupUrl = advice.NeedsNewPassword ? advice.SignupUrl : "";
            StatusMessage = advice.NeedsNewPassword ? "New account needed" : "Existing login covers it";
        }, "Checking…");
    }

    [RelayCommand]
    private Task OpenSignupAsync() =>
        string.IsNullOrWhiteSpace(AdviceSignupUrl)
            ? Task.CompletedTask
            : PortalBrowser.OpenAsync(AdviceSignupUrl, "Portal signup", "Create the supplier account, then store the login under Buyer accounts.");

    private Task LoadAsync() => RunBusyAsync(async () =>
    {
        // The Id is read before the list is replaced. If that script is gone the first item is
        // selected, and on an empty list Selected becomes null.
        var keep = Selected?.Id;
        var list = await _api.AddonsAsync();
        Items.Clear();
        foreach (var a in list.Items) Items.Add(a);
        Selected = Items.FirstOrDefault(a => a.Id == keep) ?? Items.FirstOrDefault();
        // For example, 1 gives "1 addon" and 3 gives "3 addons".
        StatusMessage = $"{Items.Count} addon{(Items.Count == 1 ? "" : "s")}";
    }, "Loading addons…");

    /// <summary>Puts the server's copy of a saved or reset script back in the list and editor.</summary>
    private void ApplySaved(AddonSaveResultDto result, AddonItemDto addon)
    {
        // A result without an Addon leaves the list and the editor as they were, including unsaved
        // text.
        if (result.Addon is not { } saved) return;
        var index = Items.IndexOf(addon);
        // When addon is no longer found in Items, only Selected is updated.
        if (index >= 0) Items[index] = saved;
        // Reassigning Selected reruns OnSelectedChanged, so the editor shows the server's script
        // and any suggestion is cleared.
        Selected = saved;
    }
}
