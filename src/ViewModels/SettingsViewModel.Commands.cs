/*
 * Command handlers for the settings page: moving between its sections and opening help, applying
 * text size and theme, storing the API address and proposals folder, and editing settings kept on
 * the server (Key Vault, Azure AI, email sender, mailbox and portal logins) with a connection test
 * for each. A server-side save builds a string dictionary of only the fields to change, sends it
 * through _api.UpdateSettingsAsync, and passes the reply to Apply. A secret is cleared through
 * _api.ClearSecretAsync, whose reply also goes to Apply. A test calls TestAsync with a service key
 * and writes the returned flag and message into that section's status properties.
 * RefreshFitOverviewAsync fills the read-only FIT and prompt fields from one server call.
 */
using System.Diagnostics;
using CommunityToolkit.Maui.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ProcurementMaui.Helpers;
using ProcurementMaui.Services;
using ProcurementMaui.Views;

namespace ProcurementMaui.ViewModels;

public partial class SettingsViewModel : BaseViewModel
{
    // FIT application heuristics (read-only display).
    [ObservableProperty] private string fitHeuristicsSummary = "";
    /// <summary>
    /// Filled only by RefreshFitOverviewAsync, as display text built from the overview reply.
    /// </summary>
    [ObservableProperty] private string fitCapabilityRulesText = "";
    [ObservableProperty] private string fitExclusionRulesText = "";
    [ObservableProperty] private string fitLearnedTermsText = "";
    [ObservableProperty] private string fitAiSummary = "";

    // AI prompts surface (read-only here).
    [ObservableProperty] private string fitSystemPromptText = "";
    /// <summary>
    /// The excerpt texts carry a used/maximum character count before the excerpt itself.
    /// </summary>
    [ObservableProperty] private string fitTriagePromptText = "";
    [ObservableProperty] private string fitCatalogExcerptText = "";
    [ObservableProperty] private string fitTriageExcerptText = "";

    /// <summary>
    /// Name of the section in view. ShowPageMenuAsync and OpenSection set it, and OpenHelpAsync
    /// turns it into a help topic through HelpCatalog.ResolveSettings.
    /// </summary>
    [ObservableProperty] private string helpSection = "";

    [RelayCommand]
    private async Task ShowPageMenuAsync()
    {
        // Each "Go to:" entry names a section the way the page's ScrollToSection knows it. It is
        // passed on through HelpSection, so the page scrolls there and F1 opens that section's help.
        var pick = await PageActions.SheetAsync("Settings",
            SectionLabels.Select(s => "Go to: " + s).Concat(["Help for this page", "Check for updates"]).ToArray());
        // A null pick ends the command with nothing changed.
        if (pick is null) return;
        if (pick.StartsWith("Go to: ", StringComparison.Ordinal))
        {
            // The prefix is sliced off, so "Go to: Fonts" yields "Fonts".
            var section = pick["Go to: ".Length..];
            // Picking the same section again still scrolls back to it.
            if (HelpSection == section) OnPropertyChanged(nameof(HelpSection));
            else HelpSection = section;
        }
        else if (pick == "Help for this page") await AppHelp.ShowContextAsync();
        else if (pick == "Check for updates") await CheckForUpdatesAsync();
    }

    /// <summary>
    /// Generated hook that runs whenever SelectedFontSize changes, so a pick in the list takes
    /// effect at once. The comparison skips SetSize when the parsed size already matches the
    /// current one.
    /// </summary>
    partial void OnSelectedFontSizeChanged(string value)
    {
        var next = FontScale.Parse(value);
        if (next != _fonts.Size) _fonts.SetSize(next);
    }

    /// <summary>
    /// The resolved topic is escaped so spaces or '&amp;' in it cannot break the query string.
    /// </summary>
    [RelayCommand]
    private async Task OpenHelpAsync() =>
        await Shell.Current.GoToAsync($"help?topic={Uri.EscapeDataString(HelpCatalog.ResolveSettings(HelpSection))}");

    /// <summary>
    /// Plain "help" with no topic, so help opens at its contents rather than at a section.
    /// </summary>
    [RelayCommand]
    private async Task OpenHelpContentsAsync() =>
        await Shell.Current.GoToAsync("help");

    /// <summary>
    /// The leading "//" makes these absolute Shell routes, which switch to that page rather than
    /// pushing onto the current stack.
    /// </summary>
    [RelayCommand]
    private async Task OpenSourcesAsync() =>
        await Shell.Current.GoToAsync("//sources");

    [RelayCommand]
    private async Task OpenAddonsAsync() =>
        await Shell.Current.GoToAsync("//addons");

    [RelayCommand]
    private async Task OpenLogAsync() =>
        await Shell.Current.GoToAsync("//log");

    [RelayCommand]
    private void OpenSection(string? key)
    {
        // A null or blank key does nothing, and HelpSection keeps its value.
        if (string.IsNullOrWhiteSpace(key)) return;
        // The key is trimmed here and resolved to a help topic by OpenHelpAsync, so " fit rules "
        // opens help?topic=settings-fit. The navigation task is not awaited.
        HelpSection = key.Trim();
        // The task is discarded, so an exception from navigation is not seen by this command.
        _ = OpenHelpAsync();
    }

    /// <summary>
    /// Loading runs each time the page appears, not once.
    /// </summary>
    [RelayCommand]
    private async Task AppearingAsync() => await LoadAsync();

    [RelayCommand]
    private async Task RefreshFitOverviewAsync()
    {
        // RunBusyAsync wraps the read and shows the given label while it runs.
        await RunBusyAsync(async () =>
        {
            // A failed read leaves every field with the value it had before this run; only
            // FitOverviewError tells.
            try
            {
                var overview = await _api.FitOverviewAsync();
                var h = overview.Heuristics;
                var ai = overview.AiFit;

                // The threshold uses "0.#", so 2 shows as "2" and 0.5 as "0.5". The counts come
                // from the list sizes in the reply.
                FitHeuristicsSummary = $"{h.Version} · threshold {h.Threshold:0.#} · {h.CapabilityRules.Count} capability, {h.ProcurementRules.Count} procurement, {h.ExclusionRules.Count} exclusion rules · {h.FieldWeights.Count} field weights · {h.Bands.Count} bands";
                // Capability and procurement rules are shown together in one text; exclusion rules
                // get their own.
                FitCapabilityRulesText = RulesText(h.CapabilityRules.Concat(h.ProcurementRules));
                FitExclusionRulesText = RulesText(h.ExclusionRules);
                // A count of zero shows the placeholder instead of an empty list.
                FitLearnedTermsText = h.LearnedTermCount == 0
                    ? "No learned terms yet."
                    : $"{h.LearnedTermCount} learned terms ({h.LearnedAt}): {string.Join(", ", h.LearnedTerms)}";
                // Segments are appended in order. The watermark part is left out when the
                // watermark is blank, and the refresh note is added only when the flag is set.
                FitAiSummary = (ai.AzureConfigured ? $"Azure AI {ai.AzureDeployment} at {ai.AzureEndpoint}" : "Azure AI not configured")
                    + $" · catalog {ai.CatalogSource} · {ai.CapabilityCount} capabilities · {ai.FactCount} facts ({ai.HighConfidenceFacts} high confidence)"
                    + (string.IsNullOrWhiteSpace(ai.InventoryWatermark) ? "" : $" · watermark {ai.InventoryWatermark}")
                    + (ai.InventoryNeedsRefresh ? " · inventory needs refresh" : "");

                FitSystemPromptText = ai.FitSystemPrompt;
                FitTriagePromptText = ai.TriageSystemPrompt;
                // Reads for example "Fit excerpt 1200/4000 chars: …", the used count followed by
                // the limit.
                FitCatalogExcerptText = $"Fit excerpt {ai.FitExcerptChars}/{ai.FitExcerptMaxChars} chars: {ai.FitCatalogExcerpt}";
                FitTriageExcerptText = $"Triage excerpt {ai.TriageExcerptChars}/{ai.TriageExcerptMaxChars} chars: {ai.TriageCatalogExcerpt}";
                // The error is cleared only after every field has been written.
                FitOverviewError = "";
                StatusMessage = "Fit overview loaded.";
            }
            catch (Exception ex)
            {
                // The same text goes to the page-wide status line.
                FitOverviewError = "Fit overview failed: " + ex.Message;
                StatusMessage = FitOverviewError;
            }
        }, "Loading fit overview…");
    }

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        // AppUpdateService reports the outcome itself (up to date, or the update prompt).
        UpdateStatusText = "Checking for updates…";
        await _updates.CheckFromUiAsync();
        // Set after the check returns, as local time in 24-hour form, for example "Last checked
        // 14:05".
        UpdateStatusText = $"Last checked {DateTime.Now:HH:mm}";
    }

    [RelayCommand]
    private async Task RefreshMailCheckAsync()
    {
        await RunBusyAsync(async () =>
        {
            try
            {
                var mail = await _api.MailCheckStatusAsync();
                // A successful call shows the server's summary and its last error together, so an
                // error from an earlier run can still appear.
                MailCheckSummary = mail.Summary;
                // A null last success shows "never", and the "next" part appears only when
                // NextCheckAt is not null.
                MailCheckDetail = mail.Configured
                    ? $"{mail.Address} · {mail.State} · last success {mail.LastSuccessAt ?? "never"}" + (mail.NextCheckAt is null ? "" : $" · next {mail.NextCheckAt}")
                    : "No mailbox configured.";
                MailCheckError = mail.LastError;
                StatusMessage = "Mail check: " + mail.Summary;
            }
            catch (Exception ex)
            {
                // A failed call leaves the previous summary and detail showing, with only the
                // error text replaced.
                MailCheckError = ex.Message;
                StatusMessage = "Mail check failed.";
            }
        }, "Checking integrations…");
    }

    /// <summary>
    /// The status shows the preference as the service holds it after parsing, not the raw picker
    /// text.
    /// </summary>
    [RelayCommand]
    private void SaveTheme() { _theme.SetPreference(ThemeService.Parse(SelectedTheme)); StatusMessage = "Theme: " + _theme.Preference; }

    [RelayCommand]
    private void SaveFontSize()
    {
        // SetSize also stores the size, so it comes back at the next start.
        _fonts.SetSize(FontScale.Parse(SelectedFontSize));
        StatusMessage = "Text size: " + FontScale.Label(_fonts.Size);
    }

    [RelayCommand]
    private void SaveApiBase()
    {
        // TrimEnd removes every trailing slash, so " x// " is stored as "x". A null ApiBase stays
        // null and gets the prompt message.
        var base_ = ApiBase?.Trim().TrimEnd('/');
        if (!string.IsNullOrWhiteSpace(base_))
        {
            _settings.ApiBaseUrl = base_;
            // The box is rewritten with the normalized value, so it shows exactly what was stored.
            ApiBase = base_;
            StatusMessage = "API URL saved: " + base_;
        }
        else StatusMessage = "Enter the API URL first.";
    }

    /// <summary>
    /// Each of these reads Root back from the service, so the box shows the folder the service
    /// actually kept.
    /// </summary>
    [RelayCommand] private void SaveProposalsRoot() { _proposals.SetRoot(ProposalsRoot); ProposalsRoot = _proposals.Root; }

    [RelayCommand] private void UseZallavoRepo() { _proposals.UseZallavoRepoPathIfPresent(); ProposalsRoot = _proposals.Root; }

    [RelayCommand] private void UseDocumentsFallback() { _proposals.UseDocumentsIfNoRepo(); ProposalsRoot = _proposals.Root; }

    /// <summary>
    /// Any failure to open the folder is reported in the status line and not thrown.
    /// </summary>
    [RelayCommand]
    private async Task OpenProposalsRootAsync() { try { await _proposals.OpenPathAsync(ProposalsRoot); } catch (Exception ex) { StatusMessage = "Could not open folder: " + ex.Message; } }

    [RelayCommand]
    private async Task SaveKeyVaultAsync()
    {
        // Trimmed the same way as the API URL before the blank check.
        var u = KeyVaultUri?.Trim().TrimEnd('/');
        // A blank entry leaves the stored URI as it is.
        if (string.IsNullOrWhiteSpace(u)) { KeyVaultStatus = "Paste the Key Vault URL first."; return; }
        await RunBusyAsync(async () =>
        {
            try
            {
                // Only the Key Vault entry is sent; the reply refreshes every field through Apply.
                Apply(await _api.UpdateSettingsAsync(new Dictionary<string, string> { ["azure_key_vault_url"] = u }));
                StatusMessage = "Key Vault URI saved.";
            }
            catch (Exception ex)
            {
                // The failure goes to KeyVaultStatus, next to the Key Vault box, not to
                // StatusMessage.
                KeyVaultStatus = "Backend configuration save failed: " + ex.Message;
            }
        });
    }

    [RelayCommand]
    private async Task TestKeyVaultAsync()
    {
        KeyVaultStatus = "Testing…";
        // The flag chooses the prefix, so a pass reads "OK — …" and a fail reads "Failed — …".
        var (ok, message) = await TestAsync("key_vault");
        KeyVaultStatus = ok ? $"OK — {message}" : $"Failed — {message}";
    }

    [RelayCommand]
    private async Task SaveAzureAiAsync()
    {
        // Each field is sent only when non-blank, so a blank box keeps the stored value. Keys go
        // to the server and never come back; only their Set flags do.
        var patch = new Dictionary<string, string>();
        if (!string.IsNullOrWhiteSpace(AzureAiEndpoint)) patch["azure_ai_endpoint"] = AzureAiEndpoint.Trim().TrimEnd('/');
        if (!string.IsNullOrWhiteSpace(AzureAiDeployment)) patch["azure_ai_deployment"] = AzureAiDeployment.Trim();
        if (!string.IsNullOrWhiteSpace(AzureAiApiKey1)) patch["azure_ai_key1"] = AzureAiApiKey1.Trim();
        if (!string.IsNullOrWhiteSpace(AzureAiApiKey2)) patch["azure_ai_key2"] = AzureAiApiKey2.Trim();
        try
        {
            // If every box is blank, an empty patch is still sent and the reply still goes through
            // Apply.
            var saved = await _api.UpdateSettingsAsync(patch);
            // Key boxes are emptied after saving; the Set flags come from the server's answer, so
            // they track stored keys rather than what was typed.
            AzureAiApiKey1 = ""; AzureAiApiKey2 = "";
            Apply(saved);
            AzureAiTestStatus = "Saved. Azure AI settings are stored on the server.";
        }
        catch (Exception ex)
        {
            AzureAiTestStatus = "Save failed: " + ex.Message;
        }
        // The alert shows on both success and failure, with whichever status was written.
        await Shell.Current.DisplayAlert("Azure AI Foundry", AzureAiTestStatus, "OK");
    }

    [RelayCommand]
    private async Task TestAzureAiAsync()
    {
        // The test saves first so it runs against what is in the boxes; the save alert therefore
        // appears before the test alert.
        await SaveAzureAiAsync();
        AzureAiTestStatus = "Testing…";
        var (ok, body) = await TestAsync("azure_ai");
        // Only the first 240 characters of the reply are shown; a shorter reply is shown whole.
        AzureAiTestStatus = $"{(ok ? "OK" : "Failed")}: {body[..Math.Min(240, body.Length)]}";
        await Shell.Current.DisplayAlert("Azure AI Foundry", AzureAiTestStatus, "OK");
    }

    /// <summary>
    /// A blank key box means "unchanged" on save, so clearing is its own call.
    /// </summary>
    [RelayCommand] private async Task ClearAzureAiKey1Async() { await RunBusyAsync(async () => Apply(await _api.ClearSecretAsync("azure_ai_key1"))); AzureAiTestStatus = "Cleared primary key. Paste a shared primary key and press Save."; }
    /// <summary>
    /// Apply runs inside RunBusyAsync; the status message is set after it finishes.
    /// </summary>
    [RelayCommand] private async Task ClearAzureAiKey2Async() { await RunBusyAsync(async () => Apply(await _api.ClearSecretAsync("azure_ai_key2"))); AzureAiTestStatus = "Cleared secondary key."; }

    /// <summary>
    /// The sender part of the mail settings: the From address and the SendGrid key, which sit
    /// above this button on the page.
    /// </summary>
    [RelayCommand]
    private async Task SaveEmailSettingsAsync()
    {
        CredError = "";
        // The From address is always sent, even when blank; the SendGrid key only when typed.
        var patch = new Dictionary<string, string> { ["from_address"] = Trimmed(FromAddress) };
        if (!string.IsNullOrWhiteSpace(SendgridKey))
            patch["sendgrid_key"] = SendgridKey.Trim();
        try
        {
            Apply(await _api.UpdateSettingsAsync(patch));
            // The key box is emptied only after a successful save.
            SendgridKey = ""; // never redisplay
        }
        catch (Exception ex)
        {
            CredError = ex.Message;
            // Returning here skips the "Saved" alert, so the error text is the only feedback.
            return;
        }
        await Shell.Current.DisplayAlert("Saved", "Email settings saved on the server.", "OK");
    }

    [RelayCommand] private async Task ClearSendgridAsync() { await RunBusyAsync(async () => Apply(await _api.ClearSecretAsync("sendgrid_key"))); SendgridKey = ""; }
    /// <summary>
    /// Only the app password goes; the Gmail address stays stored.
    /// </summary>
    [RelayCommand] private async Task ClearGmailPasswordAsync() { await RunBusyAsync(async () => Apply(await _api.ClearSecretAsync("gmail_app_password"))); GmailAppPassword = ""; }
    /// <summary>
    /// Finds the secret to clear from substrings of the row label, checked in this order. A label
    /// containing both "Ontario" and "Bids" clears the Ontario password, and any label with "Bids"
    /// matches before the NBON and BN checks.
    /// </summary>
    [RelayCommand] private async Task ClearPortalPasswordAsync(PortalCredentialRow? row)
    {
        if (row is null) return;
        string? key = null;
        if (row.Label.Contains("Ontario", StringComparison.OrdinalIgnoreCase))
            key = "ontario_tenders_password";
        else if (row.Label.Contains("Bids.net", StringComparison.OrdinalIgnoreCase) ||
                 row.Label.Contains("Bids", StringComparison.OrdinalIgnoreCase))
            key = "bidsandtenders_password";
        else if (row.Label.Contains("NBON", StringComparison.OrdinalIgnoreCase))
            key = "nbon_password";
        else if (row.Label.Contains("BN", StringComparison.OrdinalIgnoreCase) ||
                 row.Label.Contains("SAP", StringComparison.OrdinalIgnoreCase))
            key = "sap_bn_password";
        // A label that matches nothing sends no request.
        if (key is not null)
            await RunBusyAsync(async () => Apply(await _api.ClearSecretAsync(key)));
        // Raised in every case, so the credential list binding reloads.
        OnPropertyChanged(nameof(PortalCredentials));
    }

    /// <summary>
    /// These clear a single portal password by fixed key, empty the matching box, and refresh the
    /// credential list.
    /// </summary>
    [RelayCommand] private async Task ClearNbonPasswordAsync() { await RunBusyAsync(async () => Apply(await _api.ClearSecretAsync("nbon_password"))); NbonPassword = ""; OnPropertyChanged(nameof(PortalCredentials)); }
    [RelayCommand] private async Task ClearBidsPasswordAsync() { await RunBusyAsync(async () => Apply(await _api.ClearSecretAsync("bidsandtenders_password"))); BidsPassword = ""; OnPropertyChanged(nameof(PortalCredentials)); }

    /// <summary>
    /// The logins part: the Gmail mailbox and the portal accounts.
    /// </summary>
    [RelayCommand]
    private async Task SaveCredentialsAsync()
    {
        CredError = "";
        // Every username is sent on each save, blank or not, unlike the passwords below.
        var patch = new Dictionary<string, string>
        {
            ["gmail_address"] = Trimmed(GmailAddress),
            ["nbon_username"] = Trimmed(NbonUsername),
            ["bidsandtenders_username"] = Trimmed(BidsUsername),
            ["ontario_tenders_username"] = Trimmed(OntarioUsername),
            ["sap_bn_username"] = Trimmed(SapBnUsername),
        };
        // Login secret: only overwrite when the user actually typed one (leaving it blank keeps the
        // existing secret so editing other fields doesn't wipe it). Never echo it back to the UI.
        void Secret(string key, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value)) patch[key] = value.Trim();
        }
        Secret("gmail_app_password", GmailAppPassword);
        Secret("nbon_password", NbonPassword);
        Secret("bidsandtenders_password", BidsPassword);
        Secret("ontario_tenders_password", OntarioPassword);
        Secret("sap_bn_password", SapBnPassword);
        try
        {
            Apply(await _api.UpdateSettingsAsync(patch));
            // The password boxes are emptied only after success; after a failure they keep what
            // was typed, ready for a retry.
            GmailAppPassword = ""; NbonPassword = ""; BidsPassword = ""; OntarioPassword = ""; SapBnPassword = "";
        }
        catch (Exception ex)
        {
            CredError = ex.Message;
            return;
        }
        await Shell.Current.DisplayAlert("Saved", "Credentials saved on the server.", "OK");
    }

    [RelayCommand] private async Task TestGmailAsync()
    {
        // The server tests the stored mailbox, so the address and app password must be saved.
        if (string.IsNullOrWhiteSpace(GmailAddress) || !HasGmailPassword)
        {
            // The test flag is reset so an earlier pass does not keep showing.
            GmailTestOk = false;
            GmailTestStatus = "Save the Gmail address and app password first.";
            return;
        }
        GmailTestStatus = "Testing…";
        var (ok, detail) = await TestAsync("gmail");
        // The flag and detail come straight from TestAsync, and the detail is shown again in an
        // alert.
        GmailTestOk = ok;
        GmailTestStatus = detail;
        await Shell.Current.DisplayAlert("Gmail IMAP test", detail, "OK");
    }
    [RelayCommand] private async Task TestNbonAsync()
    {
        // Tuple deconstruction writes the flag and the message into the two properties in a single
        // statement.
        NbonTestStatus = "Testing…";
        (NbonTestOk, NbonTestStatus) = await TestAsync("nbon");
    }
    [RelayCommand] private async Task TestBidsAsync()
    {
        BidsTestStatus = "Testing…";
        (BidsTestOk, BidsTestStatus) = await TestAsync("bids");
    }
    [RelayCommand]
    private async Task TestOntarioAsync()
    {
        // Same pattern as the NBON and Bids tests, using the "ontario" key.
        OntarioTestStatus = "Testing…";
        (OntarioTestOk, OntarioTestStatus) = await TestAsync("ontario");
    }

    [RelayCommand]
    private async Task TestSapBnAsync()
    {
        // Same pattern, using the "sap_bn" key.
        SapBnTestStatus = "Testing…";
        (SapBnTestOk, SapBnTestStatus) = await TestAsync("sap_bn");
    }

}
