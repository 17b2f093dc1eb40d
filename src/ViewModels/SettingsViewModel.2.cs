using System.Diagnostics;
using CommunityToolkit.Maui.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ProcurementMaui.Core;
using ProcurementMaui.Services;
using ProcurementMaui.Views;

namespace ProcurementMaui.ViewModels;

public partial class SettingsViewModel : BaseViewModel
{
    // FIT application heuristics (read-only display).
    [ObservableProperty] private string fitHeuristicsSummary = "";
    [ObservableProperty] private string fitCapabilityRulesText = "";
    [ObservableProperty] private string fitExclusionRulesText = "";
    [ObservableProperty] private string fitLearnedTermsText = "";
    [ObservableProperty] private string fitAiSummary = "";

    // AI prompts surface (read-only here).
    [ObservableProperty] private string fitSystemPromptText = "";
    [ObservableProperty] private string fitTriagePromptText = "";
    [ObservableProperty] private string fitCatalogExcerptText = "";
    [ObservableProperty] private string fitTriageExcerptText = "";

    [ObservableProperty] private string helpSection = "";

    [RelayCommand]
    private async Task ShowPageMenuAsync() => await FlyoutService.OpenSettingsPageAsync(this);

    partial void OnSelectedFontSizeChanged(string value)
    {
        var next = FontScale.Parse(value);
        // Skips reapplying when the parsed scale equals the current size; SaveFontSize applies it
        // regardless.
        if (next != _fonts.Size) _fonts.SetSize(next);
    }

    [RelayCommand]
    private async Task OpenHelpAsync() =>
        await Shell.Current.GoToAsync($"help?section={Uri.EscapeDataString(HelpSection)}");

    [RelayCommand]
    private async Task OpenHelpContentsAsync() =>
        await Shell.Current.GoToAsync("help");

    [RelayCommand]
    private async Task OpenSourcesAsync() =>
        await Shell.Current.GoToAsync("sources");

    [RelayCommand]
    private async Task OpenAddonsAsync() =>
        await Shell.Current.GoToAsync("addons");

    [RelayCommand]
    private async Task OpenLogAsync() =>
        await Shell.Current.GoToAsync("log");

    [RelayCommand]
    private void OpenSection(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return;
        // The key is trimmed and escaped by OpenHelpAsync, so " fit rules " becomes
        // help?section=fit%20rules. The navigation task is not awaited.
        HelpSection = key.Trim();
        _ = OpenHelpAsync();
    }

    [RelayCommand]
    private async Task AppearingAsync() => await RefreshFitOverviewAsync();

    [RelayCommand]
    private async Task RefreshFitOverviewAsync()
    {
        var exePath = Config.LocateScriptsExe();
        var args = new ProcessStartInfo
        {
            FileName = exePath ?? "dotnet",
            ArgumentList = { "fit", "describe", "--json" },
            WorkingDirectory = Path.GetDirectoryName(exePath ?? Environment.CurrentDirectory)!
        };
        // With no scripts executable found, this falls back to "dotnet run --project <path> fit
        // describe --json"; the three inserts must follow the initializer so they land ahead of
        // the subcommand words.
        if (exePath is null) { args.ArgumentList.Insert(0, "run"); args.ArgumentList.Insert(1, "--project"); args.ArgumentList.Insert(2, Path.Combine(Environment.CurrentDirectory, "..", "ProcurementScripts.csproj")); }

        await RunBusyAsync(async () =>
        {
            var ok = await ScriptKernel.Default.RunAsync(args);
            if (ok.Ok && !string.IsNullOrWhiteSpace(ok.StdOut))
            {
                // A parse failure or non-object root throws before the first assignment, so every
                // field keeps the value it had before this run.
                try
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(ok.StdOut);
                    var r = doc.RootElement;
                    // S yields only JSON string values and null otherwise; J yields raw JSON text
                    // of any kind, or "" when absent, so "strictAnswer": true prints as
                    // strict=true.
                    string? S(string name) => r.TryGetProperty(name, out var p) && p.ValueKind == System.Text.Json.JsonValueKind.String ? p.GetString() : null;
                    string J(string name) => r.TryGetProperty(name, out var p) ? p.GetRawText() : "";

                    FitHeuristicsSummary = S("heuristicsSummary") ?? "";
                    FitCapabilityRulesText = S("capabilityRulesText") ?? "";
                    FitExclusionRulesText = S("exclusionRulesText") ?? "";
                    FitLearnedTermsText = S("learnedTermsText") ?? "";
                    FitAiSummary = S("aiSummary") ?? "";

                    // A missing string value interpolates as empty, e.g. "mode= engine=…".
                    FitSystemPromptText = $"mode={S("promptMode")} engine={S("engineVer")} structuredOnly={J("structuredOnly")}";
                    FitTriagePromptText = $"strict={J("strictAnswer")} fallback={J("includeFallback")} shortlist={S("shortlistCount")} maxItems={J("maxItems")}";
                    FitCatalogExcerptText = FitHeuristicsSummary;
                    FitTriageExcerptText = S("answerSummary") ?? "";
                }
                catch { /* leave placeholders */ }
            }
            else
            {
                // Only the summary shows the failure; all other fields keep their previous values.
                FitHeuristicsSummary = "(fit describe failed)";
            }
        }, "Loading FIT heuristics…");
    }

    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        var (ok, msg) = await AppUpdater.CheckAndConsiderAsync(default);
        if (ok) await Shell.Current.DisplayAlert("Updated", msg, "OK");
        else await Shell.Current.DisplayAlert("No update", msg, "OK");
    }

    [RelayCommand]
    private async Task RefreshMailCheckAsync()
    {
        // The current queue is serialized before the script runs and sent on stdin; a good result
        // replaces the whole queue.
        var json = _queue.ToJson();
        var exePath = Config.LocateScriptsExe();
        var psi = new ProcessStartInfo
        {
            FileName = exePath ?? "dotnet",
            WorkingDirectory = Path.GetDirectoryName(exePath ?? Environment.CurrentDirectory)!
        };
        foreach (var arg in new[] { "mail-check", "refresh", "--json" }) psi.ArgumentList.Add(arg);
        // Same fallback as the fit overview: "run --project <path>" must be inserted after the
        // subcommand words are added.
        if (exePath is null) { psi.ArgumentList.Insert(0, "run"); psi.ArgumentList.Insert(1, "--project"); psi.ArgumentList.Insert(2, Path.Combine(Environment.CurrentDirectory, "..", "ProcurementScripts.csproj")); }
        // The start, ok and fail lines share one prefix so they can be found together in the log.
        Log.Info("IP-312:mail-check:start");
        await RunBusyAsync(async () =>
        {
            var r = await ScriptKernel.Default.RunAsync(psi, stdin: json);
            if (r.Ok && !string.IsNullOrWhiteSpace(r.StdOut))
            {
                var updated = MailQueueDto.FromScriptOutput(r.StdOut, MailQueueImportMode.RefreshOnly, "Mail Check");
                _queue.ReplaceWith(updated);
                Log.Info($"IP-312:mail-check:ok items={updated.Items.Count} summary={updated.Summary ?? "-"}");
            }
            else { Log.Info($"IP-312:mail-check:fail code={r.ExitCode} stderr={Trunc(r.StdErr)}"); }
        }, "Checking integrations…");
        // Also pull from the server so the desktop and phone stay in sync.
        if (ProcurementServer.Enabled)
        {
            // Runs after the busy block completes, whether the mail check succeeded or not, and
            // only in server mode.
            var (ok, status) = await _queue.PullFromServerAsync();
            Log.Info($"IP-312:server-pull ok={ok} status='{status}'");
        }
    }

    [RelayCommand]
    private void SaveTheme() { ApplyTheme(SelectedTheme); Preferences.Set(AppThemeKey, $"{SelectedTheme.Mode}:{SelectedTheme.Accent}"); }

    [RelayCommand]
    private void SaveFontSize()
    {
        ScriptKernel.Default.Traffic.IncrementRequests();
        FontScale.Save(SelectedFontSize);
        _fonts.SetSize(FontScale.Parse(SelectedFontSize));
    }

    [RelayCommand]
    private void SaveApiBase()
    {
        var base_ = ApiBase?.Trim().TrimEnd('/');
        if (!string.IsNullOrWhiteSpace(base_))
        {
            ScriptKernel.Default.Traffic.IncrementRequests();
            Preferences.Set("ipm_rest_api_base", base_);
            ApiBase = base_;
        }
    }

    [RelayCommand] private void SaveProposalsRoot() { _proposals.SetRoot(ProposalsRoot); }

    [RelayCommand] private void UseZallavoRepo() { _proposals.UseZallavoRepoPathIfPresent(); ProposalsRoot = _proposals.Root; }

    [RelayCommand] private void UseDocumentsFallback() { _proposals.UseDocumentsIfNoRepo(); ProposalsRoot = _proposals.Root; }

    [RelayCommand]
    private async Task OpenProposalsRootAsync() { try { await Launcher.Default.OpenAsync(new Uri(ProposalsRoot)); } catch { } }

    [RelayCommand]
    private async Task SaveKeyVaultAsync()
    {
        var u = KeyVaultUri?.Trim().TrimEnd('/');
        // A blank entry returns without touching the stored URI.
        if (string.IsNullOrWhiteSpace(u)) return;
        try
        {
            ScriptKernel.Default.Traffic.IncrementRequests();
            Preferences.Set("ipm_keyvault_uri", u);
            KeyVaultUri = u;
            // The URI is stored before the push and reload; if either throws, the preference stays
            // saved and the error goes to ErrorPresenter.
            await AzureSettingsPushService.Default.TryPushAsync();
            await ReloadServerCredentialsAsync();
            Log.Info("Key Vault URI saved.");
        }
        catch (Exception ex)
        {
            await ErrorPresenter.HandleAsync(ex, "Backend configuration save failed.");
        }
    }

    [RelayCommand]
    private async Task TestKeyVaultAsync()
    {
        KeyVaultStatus = "Testing…";
        var r = await new KeyVaultClient().GetSecretAsync("SyncZallavoUsername");
        KeyVaultStatus = r.Ok ? $"OK — sample secret read as '{r.Value}'" : $"Failed ({r.Code}) {r.Error}";
    }

    [RelayCommand]
    private async Task SaveAzureAiAsync()
    {
        // Each field is written only when non-blank, so a blank box keeps the stored value.
        // Endpoint and deployment go to both Preferences and SecureStorage; keys go to
        // SecureStorage only.
        ScriptKernel.Default.Traffic.IncrementRequests();
        if (!string.IsNullOrWhiteSpace(AzureAiEndpoint))
        {
            Preferences.Set("ipm_aoai_endpoint", AzureAiEndpoint.Trim().TrimEnd('/'));
            await SecureStorage.Default.SetAsync("ipm_aoai_endpoint", AzureAiEndpoint.Trim().TrimEnd('/'));
        }
        if (!string.IsNullOrWhiteSpace(AzureAiDeployment))
        {
            Preferences.Set("ipm_aoai_deployment", AzureAiDeployment.Trim());
            await SecureStorage.Default.SetAsync("ipm_aoai_deployment", AzureAiDeployment.Trim());
        }
        if (!string.IsNullOrWhiteSpace(AzureAiApiKey1))
            await SecureStorage.Default.SetAsync("ipm_aoai_api_key", AzureAiApiKey1.Trim());
        if (!string.IsNullOrWhiteSpace(AzureAiApiKey2))
            await SecureStorage.Default.SetAsync("ipm_aoai_api_key_secondary", AzureAiApiKey2.Trim());
        // Key boxes are emptied after saving; the Set flags are reread from storage, so they track
        // stored keys rather than what was typed.
        AzureAiApiKey1 = ""; AzureAiApiKey2 = "";
        AzureAiKey1Set = !string.IsNullOrWhiteSpace(await SecureStorage.Default.GetAsync("ipm_aoai_api_key"));
        AzureAiKey2Set = !string.IsNullOrWhiteSpace(await SecureStorage.Default.GetAsync("ipm_aoai_api_key_secondary"));
        await AzureAiService.Default.EnsureConfiguredAsync();
        AzureAiTestStatus = "Saved. Server-backed Azure AI should now survive app restart and server-mode reconnect.";
        await Shell.Current.DisplayAlert("Azure AI Foundry", AzureAiTestStatus, "OK");
    }

    [RelayCommand]
    private async Task TestAzureAiAsync()
    {
        // Saves first so the test uses the current entries; the user sees the "Saved" alert before
        // the test result.
        await SaveAzureAiAsync();
        AzureAiTestStatus = "Testing…";
        var (stage, code, body) = await AzureAiService.Default.TestAsync();
        // The body is cut to 240 characters; shorter bodies are kept whole.
        AzureAiTestStatus = $"{stage} HTTP {code}: {body[..Math.Min(240, body.Length)]}";
        await Shell.Current.DisplayAlert("Azure AI Foundry", AzureAiTestStatus, "OK");
    }

    /// <summary>
    /// Clearing writes an empty string instead of removing the entry; the whitespace check in
    /// SaveAzureAiAsync treats it as unset.
    /// </summary>
    [RelayCommand] private async Task ClearAzureAiKey1Async() { await SecureStorage.Default.SetAsync("ipm_aoai_api_key", ""); await ReloadServerCredentialsAsync(); AzureAiKey1Set = false; AzureAiTestStatus = "Cleared primary key. Paste a shared primary key and press Save on this node."; }
    [RelayCommand] private async Task ClearAzureAiKey2Async() { await SecureStorage.Default.SetAsync("ipm_aoai_api_key_secondary", ""); await ReloadServerCredentialsAsync(); AzureAiKey2Set = false; AzureAiTestStatus = "Cleared secondary key."; }

    [RelayCommand]
    private async Task SaveEmailSettingsAsync()
    {
        ScriptKernel.Default.Traffic.IncrementRequests();
        await SecureStorage.Default.SetAsync("ipm_graph_tenant_id", GraphTenantId.Trim());
        await SecureStorage.Default.SetAsync("ipm_graph_client_id", GraphClientId.Trim());
        // The secret is written when the flag is already on or a secret was typed; typing one
        // turns the flag on.
        if (EmailEmbedded || !string.IsNullOrWhiteSpace(GraphClientSecret))
        {
            await SecureStorage.Default.SetAsync("ipm_graph_client_secret", GraphClientSecret.Trim());
            EmailEmbedded = true;
        }
        await SecureStorage.Default.SetAsync("ipm_sender_email", SenderEmail.Trim());
        await SecureStorage.Default.SetAsync("ipm_sender_name", SenderName.Trim());
        await SecureStorage.Default.SetAsync("ipm_reply_to_email", ReplyToEmail.Trim());
        await SecureStorage.Default.SetAsync("ipm_reply_to_name", ReplyToName.Trim());

        // Gmail SMTP settings.
        await SecureStorage.Default.SetAsync("ipm_gmail_address", GmailAddress.Trim());
        if (!string.IsNullOrWhiteSpace(GmailSmtpPassword))
            await SecureStorage.Default.SetAsync("ipm_gmail_password", GmailSmtpPassword.Trim());

        // NBON portal credentials.
        await SecureStorage.Default.SetAsync("ipm_nbon_username", NbonUsername.Trim());
        // The flag is stored before the check below, so a password typed for the first time sets
        // NbonEmbedded in memory while the stored flag stays "0" until the next save. The SAP BN,
        // Ontario and Bids blocks follow the same order.
        await SecureStorage.Default.SetAsync("ipm_nbon_embedded", NbonEmbedded ? "1" : "0");
        if (NbonEmbedded || !string.IsNullOrWhiteSpace(NbonPassword))
        {
            await SecureStorage.Default.SetAsync("ipm_nbon_password", NbonPassword.Trim());
            NbonEmbedded = true;
        }

        // SAP BN credentials.
        await SecureStorage.Default.SetAsync("ipm_sap_bn_username", SapBnUsername.Trim());
        await SecureStorage.Default.SetAsync("ipm_sap_bn_embedded", SapBnEmbedded ? "1" : "0");
        if (SapBnEmbedded || !string.IsNullOrWhiteSpace(SapBnPassword))
        {
            await SecureStorage.Default.SetAsync("ipm_sap_bn_password", SapBnPassword.Trim());
            SapBnEmbedded = true;
        }

        // Public-portal credentials (Ontario + Bids.net), each with its embedded flag.
        await SecureStorage.Default.SetAsync("ipm_portal_ontario_username", OntarioUsername.Trim());
        await SecureStorage.Default.SetAsync("ipm_portal_ontario_embedded", OntarioEmbedded ? "1" : "0");
        if (OntarioEmbedded || !string.IsNullOrWhiteSpace(OntarioPassword))
        {
            await SecureStorage.Default.SetAsync("ipm_portal_ontario_password", OntarioPassword.Trim());
            OntarioEmbedded = true;
        }

        await SecureStorage.Default.SetAsync("ipm_portal_bids_username", BidsUsername.Trim());
        await SecureStorage.Default.SetAsync("ipm_portal_bids_embedded", BidsEmbedded ? "1" : "0");
        if (BidsEmbedded || !string.IsNullOrWhiteSpace(BidsPassword))
        {
            await SecureStorage.Default.SetAsync("ipm_portal_bids_password", BidsPassword.Trim());
            BidsEmbedded = true;
        }

        // Re-publish EmailService's Graph identity.
        EmailService.Default.GraphTenantId = GraphTenantId.Trim();
        EmailService.Default.GraphClientId = GraphClientId.Trim();
        if (EmailEmbedded || !string.IsNullOrWhiteSpace(GraphClientSecret))
        {
            EmailService.Default.GraphClientSecret = GraphClientSecret.Trim();
        }

        // Push the settings to the server and restage the scripts bundle in the background.
        _ = Task.Run(async () =>
        {
            // Runs on a background thread; the "Saved" alert does not wait for it. The push
            // finishes before the bundle install starts.
            await AzureSettingsPushService.Default.TryPushAsync();
            await BundledScriptsInstaller.Default.EnsureInstalledAsync();
        });

        await Shell.Current.DisplayAlert("Saved", "Microsoft Graph identity and sender settings saved on this device.", "OK");
    }

    [RelayCommand] private Task ClearSendgridAsync() { SecureStorage.Default.Remove("sendgrid_api_key"); HasSendgrid = false; return Task.CompletedTask; }
    /// <summary>
    /// The stored Gmail address stays until the next email settings save; only the field is cleared
    /// here.
    /// </summary>
    [RelayCommand] private Task ClearGmailPasswordAsync() { SecureStorage.Default.Remove("ipm_gmail_password"); GmailAddress = ""; GmailSmtpPassword = ""; return Task.CompletedTask; }
    [RelayCommand] private Task ClearPortalPasswordAsync(PortalCredentialRow? row)
    {
        if (row is null) return Task.CompletedTask;
        // Branch order decides the match: Ontario, then anything with "Bids", then NBON, then BN
        // or SAP. A label matching none removes nothing but still raises the row change.
        if (row.Label.Contains("Ontario", StringComparison.OrdinalIgnoreCase))
        {
            SecureStorage.Default.Remove("ipm_portal_ontario_password");
            OntarioUsername = ""; OntarioPassword = ""; OntarioEmbedded = false;
        }
        else if (row.Label.Contains("Bids.net", StringComparison.OrdinalIgnoreCase) ||
                 row.Label.Contains("Bids", StringComparison.OrdinalIgnoreCase))
        {
            SecureStorage.Default.Remove("ipm_portal_bids_password");
            BidsUsername = ""; BidsPassword = ""; BidsEmbedded = false;
        }
        else if (row.Label.Contains("NBON", StringComparison.OrdinalIgnoreCase))
        {
            SecureStorage.Default.Remove("ipm_nbon_password");
            NbonUsername = ""; NbonPassword = ""; NbonEmbedded = false;
        }
        else if (row.Label.Contains("BN", StringComparison.OrdinalIgnoreCase) ||
                 row.Label.Contains("SAP", StringComparison.OrdinalIgnoreCase))
        {
            SecureStorage.Default.Remove("ipm_sap_bn_password");
            SapBnUsername = ""; SapBnPassword = ""; SapBnEmbedded = false;
        }
        // Makes the credential list rebuild from the cleared fields.
        OnPropertyChanged(nameof(PortalCredentialRows));
        return Task.CompletedTask;
    }

    [RelayCommand] private Task ClearNbonPasswordAsync() { SecureStorage.Default.Remove("ipm_nbon_password"); NbonUsername = ""; NbonPassword = ""; NbonEmbedded = false; OnPropertyChanged(nameof(PortalCredentialRows)); return Task.CompletedTask; }
    [RelayCommand] private Task ClearBidsPasswordAsync() { SecureStorage.Default.Remove("ipm_portal_bids_password"); BidsUsername = ""; BidsPassword = ""; BidsEmbedded = false; OnPropertyChanged(nameof(PortalCredentialRows)); return Task.CompletedTask; }

    [RelayCommand]
    private async Task SaveCredentialsAsync()
    {
        if (!string.IsNullOrWhiteSpace(SendgridKey))
            await SecureStorage.Default.SetAsync("sendgrid_api_key", SendgridKey.Trim());
        HasSendgrid = true; SendgridKey = ""; // never redisplay
        Preferences.Set("sendgrid_from_email", FromEmail.Trim());
        // This secret goes under sendgrid_graph_secret, separate from ipm_graph_client_secret
        // written by SaveEmailSettingsAsync.
        if (!string.IsNullOrWhiteSpace(GraphClientSecret))
            await SecureStorage.Default.SetAsync("sendgrid_graph_secret", GraphClientSecret.Trim());
        Preferences.Set("sendgrid_graph_tenant", GraphTenantId.Trim());
        Preferences.Set("sendgrid_graph_client_id", GraphClientId.Trim());
        Preferences.Set("sendgrid_user_email", UserEmail.Trim());
        // The push and reload run before the server login below is written.
        await AzureSettingsPushService.Default.TryPushAsync();
        await ReloadServerCredentialsAsync();
        // Login secret: only overwrite when the user actually typed one (leaving it blank keeps the
        // existing secret so editing other fields doesn't wipe it). Never echo it back to the UI.
        if (!string.IsNullOrWhiteSpace(AzureUsername) && !string.IsNullOrWhiteSpace(AzurePassword))
        {
            await SecureStorage.Default.SetAsync("ipm_server_username", AzureUsername.Trim());
            await SecureStorage.Default.SetAsync("ipm_server_password", AzurePassword.Trim());
        }
        await Shell.Current.DisplayAlert("Saved", "Credentials saved on this device.", "OK");
    }

    [RelayCommand] private async Task TestGmailAsync()
    {
        // Both address and password are required; otherwise the status stays unchanged.
        if (string.IsNullOrWhiteSpace(GmailAddress) || string.IsNullOrWhiteSpace(GmailSmtpPassword)) return;
        GmailTestStatus = "Testing…";
        var (status, detail) = await GmailSmtpService.TestConnectionAsync(GmailAddress, GmailSmtpPassword);
        GmailTestStatus = detail;
        await Shell.Current.DisplayAlert("Gmail SMTP test", detail, "OK");
    }
    [RelayCommand] private async Task TestNbonAsync()
    {
        NbonTestStatus = "Testing…";
        // The connector reports progress through the callback, and each report overwrites the
        // status.
        await NbonConnector.TestConnectionAsync(NbonUsername, NbonPassword,
            status => NbonTestStatus = status);
    }
    [RelayCommand] private async Task TestBidsAsync()
    {
        BidsTestStatus = "Testing…";
        await BidsNetConnector.TestConnectionAsync(BidsUsername, BidsPassword,
            status => BidsTestStatus = status);
    }
    [RelayCommand]
    private async Task TestOntarioAsync()
    {
        OntarioTestStatus = "Testing…";
        await OntarioConnector.TestConnectionAsync(OntarioUsername, OntarioPassword,
            status => OntarioTestStatus = status);
    }

    [RelayCommand]
    private async Task TestSapBnAsync()
    {
        SapBnTestStatus = "Testing…";
        await SapBnConnector.TestConnectionAsync(SapBnUsername, SapBnPassword,
            status => SapBnTestStatus = status);
    }

}
