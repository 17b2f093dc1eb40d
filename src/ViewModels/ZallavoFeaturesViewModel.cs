/*
 * View model for a page that shows a capability catalog, operator facts and a Trust & ops
 * questionnaire, and lets the user save facts, save questionnaire answers and ask a free-text
 * question. When the page appears, it either redirects to the connect route or loads all three
 * sections through LoadAsync. Every server call runs inside RunBusyAsync with its own busy
 * message. Each response is pushed into the bindable properties by the Apply helpers, which the
 * save commands reuse so the page shows what the server returned.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ProcurementMaui.Models;
using ProcurementMaui.Services;

namespace ProcurementMaui.ViewModels;

/// <summary>
/// Zallavo capability catalog, operator facts, and Trust &amp; ops questionnaire.
/// </summary>
public partial class ZallavoFeaturesViewModel : BaseViewModel
{
    private readonly ApiClient _api;
    private readonly AppSession _session;

    /// <summary>
    /// Cleared and refilled by ApplyTrust; the items it holds at save time are what
    /// SaveTrustOpsAsync sends back.
    /// </summary>
    public ObservableCollection<ZallavoTrustOpsQuestionDto> TrustQuestions { get; } = new();

    /// <summary>The stances a Trust &amp; ops answer can take.</summary>
    public static readonly string[] StanceOptions = { "yes", "no", "partial", "unknown" };

    [ObservableProperty] private string _catalogSummary = "";
    [ObservableProperty] private string _catalogMarkdown = "";
    [ObservableProperty] private string _operatorFactsText = "";
    [ObservableProperty] private string _operatorFactsStatus = "";
    /// <summary>
    /// Defaults to true and is passed as both of the last two arguments of each save call.
    /// </summary>
    [ObservableProperty] private bool _refreshScoring = true;
    [ObservableProperty] private string _askQuestion = "";
    [ObservableProperty] private string _askAnswer = "";
    [ObservableProperty] private string _trustOpsSummary = "";
    [ObservableProperty] private bool _showTrustOps;

    public ZallavoFeaturesViewModel(ApiClient api, AppSession session)
    {
        _api = api;
        _session = session;
        Title = "Zallavo features";
    }

    [RelayCommand]
    private async Task AppearingAsync()
    {
        // Returns before loading, so nothing is fetched until the page appears again with
        // AuthNeeded false.
        if (_session.AuthNeeded)
        {
            await Shell.Current.GoToAsync("//connect");
            return;
        }

        await LoadAsync();
    }

    [RelayCommand]
    private Task RefreshAsync() => LoadAsync();

    [RelayCommand]
    private void ToggleTrustOps() => ShowTrustOps = !ShowTrustOps;

    [RelayCommand]
    private async Task SaveFactsAsync()
    {
        await RunBusyAsync(async () =>
        {
            var result = await _api.SaveOperatorFactsAsync(OperatorFactsText, RefreshScoring, RefreshScoring);
            ApplyFacts(result.OperatorFacts);
            if (result.Catalog != null)
                ApplyCatalog(result.Catalog);
            // Falls back from the refresh message to the facts message to fixed text; with no
            // refresh result and a facts message, that message is shown.
            OperatorFactsStatus = result.Refresh?.Message ?? result.OperatorFacts?.Message ?? "Facts saved";
            StatusMessage = OperatorFactsStatus;
        }, "Saving facts…");
    }

    [RelayCommand]
    private async Task AskAsync()
    {
        // Whitespace-only questions are rejected without a call; otherwise the question is trimmed
        // before sending.
        if (string.IsNullOrWhiteSpace(AskQuestion))
        {
            StatusMessage = "Ask a question first";
            return;
        }

        await RunBusyAsync(async () =>
        {
            var result = await _api.AskZallavoFeatureAsync(AskQuestion.Trim());
            // Shows the answer if it is non-blank, otherwise the server message, otherwise "No
            // answer".
            AskAnswer = !string.IsNullOrWhiteSpace(result.Answer)
                ? result.Answer!
                : result.Message ?? "No answer";
            StatusMessage = !string.IsNullOrWhiteSpace(result.Model)
                ? $"Asked · {result.Model}"
                : "Asked";
        }, "Asking…");
    }

    [RelayCommand]
    private async Task SaveTrustOpsAsync()
    {
        await RunBusyAsync(async () =>
        {
            var result = await _api.SaveTrustOpsQuestionnaireAsync(TrustQuestions, RefreshScoring, RefreshScoring);
            ApplyTrust(result.Questionnaire);
            if (result.Catalog != null)
                ApplyCatalog(result.Catalog);
            StatusMessage = result.Refresh?.Message ?? result.Questionnaire?.Message ?? "Trust & ops saved";
        }, "Saving Trust & ops…");
    }

    private async Task LoadAsync()
    {
        await RunBusyAsync(async () =>
        {
            var catalog = await _api.GetZallavoFeatureCatalogAsync();
            ApplyCatalog(catalog);

            // The catalog may carry facts and the questionnaire itself; a separate fetch happens
            // only when a part is missing, so a load makes one to three calls.
            var facts = catalog.OperatorFacts ?? await _api.GetOperatorFactsAsync();
            ApplyFacts(facts);

            var trust = catalog.TrustOps ?? await _api.GetTrustOpsQuestionnaireAsync();
            ApplyTrust(trust);

            StatusMessage = "Ready";
        }, "Loading Zallavo…");
    }

    private void ApplyCatalog(ZallavoFeatureCatalogDto catalog)
    {
        CatalogMarkdown = catalog.Markdown ?? "";
        var parts = new List<string>();
        if (catalog.CapabilityCount > 0)
            parts.Add($"{catalog.CapabilityCount} capabilities");
        if (catalog.FactCount > 0)
            parts.Add($"{catalog.FactCount} facts");
        if (!string.IsNullOrWhiteSpace(catalog.Source))
            parts.Add(catalog.Source!);
        if (!string.IsNullOrWhiteSpace(catalog.InventoryWatermark))
            parts.Add(catalog.InventoryWatermark!);
        // For example, CapabilityCount 12, FactCount 0 and Source "api" give "12 capabilities ·
        // api". Zero counts and blank strings are skipped, and if nothing remains, the catalog
        // message or a default is used.
        CatalogSummary = parts.Count > 0
            ? string.Join(" · ", parts)
            : catalog.Message ?? "Catalog loaded";
    }

    private void ApplyFacts(ZallavoOperatorFactsDto? facts)
    {
        // A null result leaves the current text and status untouched, unlike ApplyTrust, which
        // clears on null.
        if (facts == null)
            return;

        OperatorFactsText = facts.Text ?? "";
        // For example, 4 entries with a blank UpdatedAt give "4 entries"; with zero entries, the
        // server message or an empty string is shown.
        OperatorFactsStatus = facts.EntryCount > 0
            ? $"{facts.EntryCount} entries" + (string.IsNullOrWhiteSpace(facts.UpdatedAt) ? "" : $" · {facts.UpdatedAt}")
            : facts.Message ?? "";
    }

    private void ApplyTrust(ZallavoTrustOpsDto? trust)
    {
        // Clears before the null check, so a missing questionnaire empties the list.
        TrustQuestions.Clear();
        if (trust == null)
        {
            TrustOpsSummary = "";
            return;
        }

        foreach (var q in trust.Questions)
            TrustQuestions.Add(q);

        // For example, Answered 3 and Total 10 with no message give "3/10 answered".
        TrustOpsSummary = $"{trust.Answered}/{trust.Total} answered" +
                          (string.IsNullOrWhiteSpace(trust.Message) ? "" : $" · {trust.Message}");
    }
}
