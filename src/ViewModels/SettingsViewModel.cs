/*
 * Backs the settings page: observable fields hold machine-local preferences, server-stored logins
 * and Azure settings, and an editable copy of the matching profile. The constructor fills local
 * values at once, and LoadAsync then reads the server's settings through ApiClient. Apply takes
 * over credentials, Key Vault, Azure AI and senders from that reply, and ApplyMatching with
 * ApplyProfile takes over the threshold and rule lists. Commands add senders, ask for credential
 * advice, edit the matching lists in memory, and save or reset the profile; each server reply is
 * run back through Apply and ApplyMatching. PortalCredentialRow formats one portal login for the
 * list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using ProcurementMaui.Helpers;
using ProcurementMaui.Models;
using ProcurementMaui.Services;

namespace ProcurementMaui.ViewModels;

public partial class SettingsViewModel : BaseViewModel
{
    /// <summary>
    /// Apply never fills these password and key boxes; the paired Has* flags carry whether the
    /// server holds each secret.
    /// </summary>
    [ObservableProperty] string _sendgridKey = null!;
    [ObservableProperty] bool _hasSendgridKey;
    [ObservableProperty] string _gmailAddress = null!;
    [ObservableProperty] string _gmailAppPassword = null!;
    [ObservableProperty] bool _hasGmailPassword;
    [ObservableProperty] string _nbonUsername = null!;
    [ObservableProperty] string _nbonPassword = null!;
    [ObservableProperty] bool _hasNbonPassword;
    [ObservableProperty] string _bidsUsername = null!;
    [ObservableProperty] string _bidsPassword = null!;
    [ObservableProperty] bool _hasBidsPassword;
    [ObservableProperty] string _ontarioUsername = null!;
    [ObservableProperty] string _ontarioPassword = null!;
    [ObservableProperty] bool _hasOntarioPassword;
    [ObservableProperty] string _credError = null!;
    [ObservableProperty] string _gmailTestStatus = null!;
    /// <summary>
    /// Each *TestOk is a nullable bool, so besides passed and failed it can be unset; TestAsync
    /// yields the kind of pass flag and message these pairs show.
    /// </summary>
    [ObservableProperty] bool? _gmailTestOk;
    [ObservableProperty] string _nbonTestStatus = null!;
    [ObservableProperty] bool? _nbonTestOk;
    [ObservableProperty] string _bidsTestStatus = null!;
    [ObservableProperty] bool? _bidsTestOk;
    [ObservableProperty] string _ontarioTestStatus = null!;
    [ObservableProperty] bool? _ontarioTestOk;
    [ObservableProperty] string _sapBnTestStatus = null!;
    [ObservableProperty] bool? _sapBnTestOk;

    [ObservableProperty] string _newSender = null!;
    /// <summary>
    /// Set from the server by ApplyMatching, and sent by SaveMatchingAsync in its own call before
    /// the profile.
    /// </summary>
    [ObservableProperty] double _relevanceThreshold;
    /// <summary>
    /// Copied from the server's profile, and sent back with a save only when it is not blank.
    /// </summary>
    [ObservableProperty] string _profileVersion = null!;
    [ObservableProperty] string _profileError = null!;
    [ObservableProperty] string _mailCheckSummary = null!;
    [ObservableProperty] string _mailCheckDetail = null!;
    [ObservableProperty] string _mailCheckError = null!;
    [ObservableProperty] string _appVersionText = null!;
    [ObservableProperty] string _updateStatusText = null!;

    [ObservableProperty] string _fitOverviewError = null!;

    [ObservableProperty] string _sapBnUsername = "";
    [ObservableProperty] string _sapBnPassword = "";
    [ObservableProperty] bool _hasSapBnPassword;
    [ObservableProperty] string _fromAddress = "";
    [ObservableProperty] string _newSourceUrl = "";
    [ObservableProperty] string _credentialAdvice = "";
    [ObservableProperty] bool _hasCredentialAdvice;
    /// <summary>
    /// True only when the last advice asked for a new password and gave a signup URL.
    /// </summary>
    [ObservableProperty] bool _hasAdvisedSignup;

    // Appearance, API & folders: kept on this machine.
    [ObservableProperty] string _selectedTheme = "";
    /// <summary>
    /// Holds a FontScale.Label string, one of FontSizeOptions.
    /// </summary>
    [ObservableProperty] string _selectedFontSize = "";
    [ObservableProperty] string _apiBase = "";
    [ObservableProperty] string _proposalsRoot = "";

    // Azure: stored on the server; keys are write-only.
    [ObservableProperty] string _keyVaultUri = "";
    [ObservableProperty] string _keyVaultStatus = "";
    [ObservableProperty] string _azureAiEndpoint = "";
    [ObservableProperty] string _azureAiDeployment = "";
    /// <summary>
    /// Apply never fills these key boxes; AzureAiKey1Set and AzureAiKey2Set report whether the
    /// server holds each key.
    /// </summary>
    [ObservableProperty] string _azureAiApiKey1 = "";
    [ObservableProperty] string _azureAiApiKey2 = "";
    [ObservableProperty] bool _azureAiKey1Set;
    [ObservableProperty] bool _azureAiKey2Set;
    [ObservableProperty] string _azureAiTestStatus = "";

    readonly ApiClient _api;
    readonly AppSettings _settings;
    readonly ThemeService _theme;
    readonly FontScaleService _fonts;
    readonly ProposalFolderService _proposals;
    readonly AppUpdateService _updates;
    /// <summary>
    /// Signup URL from the last advice reply, opened by OpenAdvisedSignupAsync; each successful
    /// advice request overwrites it, even when no signup is advised.
    /// </summary>
    string _advisedSignupUrl = "";

    public SettingsViewModel(
        ApiClient api,
        AppSettings settings,
        ThemeService theme,
        FontScaleService fonts,
        ProposalFolderService proposals,
        AppUpdateService updates)
    {
        _api = api;
        _settings = settings;
        _theme = theme;
        _fonts = fonts;
        _proposals = proposals;
        _updates = updates;
        Title = "Settings";
        // Built once here from AppIdentity, so it does not change while the view model lives.
        AppVersionText = $"{AppIdentity.ProductName} {AppIdentity.Version} · {AppIdentity.ReleaseDate}";
        // Runs here so theme, font, API and folder values show before any server read; LoadAsync
        // runs it again.
        LoadLocal();
    }

    /// <summary>
    /// The section names the page's section list and menu offer; the page's ScrollToSection knows
    /// each, and HelpCatalog.ResolveSettings maps each to its help topic.
    /// </summary>
    public IReadOnlyList<string> SectionLabels { get; } =
        ["Appearance", "API", "Azure Key Vault", "Azure AI", "Email", "Email senders", "Matching", "Fit overview", "Help"];

    public IReadOnlyList<string> ThemeOptions { get; } = ["System", "Light", "Dark"];

    /// <summary>FontScale.Parse reads each label back ("X-Large" included).</summary>
    public IReadOnlyList<string> FontSizeOptions { get; } =
        Enum.GetValues<FontScaleSize>().Select(FontScale.Label).ToList();

    /// <summary>
    /// Replace refills these in place, so the view keeps the same collection instances it bound to.
    /// </summary>
    public ObservableCollection<string> ProcurementSenders { get; } = [];
    public ObservableCollection<WeightedRuleDto> CapabilityRules { get; } = [];
    public ObservableCollection<WeightedRuleDto> ProcurementRules { get; } = [];
    public ObservableCollection<WeightedRuleDto> NegativeRules { get; } = [];
    public ObservableCollection<FieldWeightDto> FieldWeights { get; } = [];
    public ObservableCollection<ScoreBandDto> Bands { get; } = [];

    /// <summary>
    /// The four portal logins, built from the fields on each read; raising a change on this name
    /// rebuilds the list.
    /// </summary>
    public IReadOnlyList<PortalCredentialRow> PortalCredentials =>
    [
        new("NBON", NbonUsername, HasNbonPassword),
        new("Bids&tenders", BidsUsername, HasBidsPassword),
        new("Ontario Tenders", OntarioUsername, HasOntarioPassword),
        new("SAP Business Network", SapBnUsername, HasSapBnPassword),
    ];

    /// <summary>
    /// Machine-local values first, so they show even when the server cannot be reached; a failed
    /// server read stops here with its message in StatusMessage.
    /// </summary>
    async Task LoadAsync()
    {
        LoadLocal();
        // Becomes true only after both Apply and ApplyMatching have returned inside the busy
        // block.
        var loaded = false;
        await RunBusyAsync(async () =>
        {
            var settings = await _api.SettingsAsync();
            Apply(settings);
            ApplyMatching(settings);
            loaded = true;
        }, "Loading settings…");
        // Without a server read, the fit overview and mail check refreshes are skipped and the
        // status is not overwritten.
        if (!loaded)
            return;
        await RefreshFitOverviewAsync();
        await RefreshMailCheckAsync();
        StatusMessage = "Settings loaded from " + _settings.ApiBaseUrl;
    }

    void LoadLocal()
    {
        // The enum value's name becomes the theme picker's value.
        SelectedTheme = _theme.Preference.ToString();
        // Equal to the current size, so the change hook does not apply it again.
        SelectedFontSize = FontScale.Label(_fonts.Size);
        ApiBase = _settings.ApiBaseUrl;
        ProposalsRoot = _proposals.Root;
    }

    /// <summary>
    /// Takes over what the server holds. Secrets come back only as Has* flags, so the password
    /// and key boxes are left as they are. The matching values are left too (ApplyMatching), so
    /// saving another section keeps unsaved rule edits.
    /// </summary>
    void Apply(SettingsPublicDto s)
    {
        // Null strings from the server become "", so bound entries never receive null.
        FromAddress = s.FromAddress ?? "";
        HasSendgridKey = s.HasSendgridKey;
        GmailAddress = s.GmailAddress ?? "";
        HasGmailPassword = s.HasGmailAppPassword;
        NbonUsername = s.NbonUsername ?? "";
        HasNbonPassword = s.HasNbonPassword;
        BidsUsername = s.BidsandtendersUsername ?? "";
        HasBidsPassword = s.HasBidsandtendersPassword;
        OntarioUsername = s.OntarioTendersUsername ?? "";
        HasOntarioPassword = s.HasOntarioTendersPassword;
        SapBnUsername = s.SapBnUsername ?? "";
        HasSapBnPassword = s.HasSapBnPassword;
        // None of the username or Has* fields notifies for PortalCredentials, so one change is
        // raised here once all four portals are set.
        OnPropertyChanged(nameof(PortalCredentials));

        // Example of the rule below: on the first load with KeyVaultOk null, the status reads
        // "Secrets from" plus the backend; on a later load with KeyVaultOk null, an earlier "Key
        // Vault error: …" stays.
        KeyVaultUri = s.AzureKeyVaultUrl ?? "";
        // Without a verdict from the server, the last test result stays on screen.
        if (s.KeyVaultOk is not null || string.IsNullOrEmpty(KeyVaultStatus))
            KeyVaultStatus = s.KeyVaultOk switch
            {
                true => $"Key Vault reachable · secrets from {s.SecretBackend}",
                false => $"Key Vault error: {s.KeyVaultError}",
                null => $"Secrets from {s.SecretBackend}",
            };
        AzureAiEndpoint = s.AzureAiEndpoint ?? "";
        AzureAiDeployment = s.AzureAiDeployment ?? "";
        AzureAiKey1Set = s.HasAzureAiKey1;
        AzureAiKey2Set = s.HasAzureAiKey2;

        // The server's sender list replaces the local one as a whole.
        Replace(ProcurementSenders, s.ProcurementSenders);
    }

    void ApplyMatching(SettingsPublicDto s)
    {
        RelevanceThreshold = s.RelevanceThreshold;
        // With no profile in the reply, the rule lists keep what they hold, unsaved edits
        // included.
        if (s.RelevanceProfile is { } profile)
            ApplyProfile(profile);
    }

    /// <summary>The lists hold copies, so edits stay local until Save matching profile.</summary>
    void ApplyProfile(ScoringProfileDto profile)
    {
        ProfileVersion = profile.Version;
        // Clones keep the rows apart from the reply's objects; FieldWeightRows is added without
        // cloning, so those rows are the reply's own objects.
        Replace(CapabilityRules, profile.Rules.Select(r => r.Clone()));
        Replace(ProcurementRules, profile.ProcurementRules.Select(r => r.Clone()));
        Replace(NegativeRules, profile.NegativeRules.Select(r => r.Clone()));
        Replace(FieldWeights, profile.FieldWeightRows);
        Replace(Bands, profile.Bands.Select(b => b.Clone()));
    }

    /// <summary>
    /// Clears first, then adds one item at a time, so the bound collection gets a reset followed by
    /// one add per item.
    /// </summary>
    static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var item in items)
            target.Add(item);
    }

    /// <summary>
    /// Example: null gives "", and "  gov.ca " gives "gov.ca".
    /// </summary>
    static string Trimmed(string? value) => (value ?? "").Trim();

    /// <summary>
    /// One line per rule, weight with at most two decimals: a rule "IT" with weight 1.5 gives "IT
    /// (1.5): " followed by its TermsText.
    /// </summary>
    static string RulesText(IEnumerable<WeightedRuleDto> rules) =>
        string.Join("\n", rules.Select(r => $"{r.Name} ({r.Weight:0.##}): {r.TermsText}"));

    /// <summary>The server runs the test against what it has stored; a failed call is a failed test.</summary>
    async Task<(bool Ok, string Message)> TestAsync(string target)
    {
        try
        {
            var result = await _api.TestSettingAsync(target);
            // Ok of null counts as failed; a missing message becomes "OK" or "Failed" to match.
            return (result.Ok == true, result.Message ?? (result.Ok == true ? "OK" : "Failed"));
        }
        catch (Exception ex)
        {
            // The exception becomes a failed result, so callers need no try block of their own.
            return (false, ex.Message);
        }
    }

    // ───────────── senders and credential advice ─────────────

    [RelayCommand]
    async Task AddSenderAsync()
    {
        var sender = Trimmed(NewSender);
        // Blank or whitespace-only input stops before any server call.
        if (sender.Length == 0)
        {
            CredError = "Type a sender address or domain first.";
            return;
        }
        // Clears the error from an earlier attempt before the request.
        CredError = "";
        await RunBusyAsync(async () =>
        {
            try
            {
                var result = await _api.AddProcurementSenderAsync(sender);
                if (!result.Ok)
                {
                    // Written to both CredError and StatusMessage, so the refusal shows in the
                    // section and in the status line.
                    CredError = $"{sender} was not added.";
                    StatusMessage = CredError;
                    return;
                }
                // The server's full list replaces the local one, so it shows exactly what the
                // server stored.
                Replace(ProcurementSenders, result.Senders);
                NewSender = "";
                // Example: sender "gov.ca" with Reclassified holding 3 for "notices" gives "Added
                // gov.ca · reclassified 3 notices"; a missing or empty count map adds nothing.
                StatusMessage = $"Added {result.Sender ?? sender}" + (result.Reclassified is { Count: > 0 } counts
                    ? " · reclassified " + string.Join(", ", counts.Select(c => $"{c.Value} {c.Key}"))
                    : "");
            }
            catch (Exception ex)
            {
                CredError = ex.Message;
                StatusMessage = $"{sender} was not added.";
            }
        }, "Adding sender…");
    }

    [RelayCommand]
    async Task AdviseNewSourceAsync()
    {
        var url = Trimmed(NewSourceUrl);
        // Hidden before validation, so a rejected URL never leaves the signup button from earlier
        // advice.
        HasAdvisedSignup = false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
        {
            CredentialAdvice = "Paste a notice or portal URL (https://…) first.";
            HasCredentialAdvice = true;
            return;
        }
        await RunBusyAsync(async () =>
        {
            var advice = await _api.AdvisePortalCredentialAsync(url);
            _advisedSignupUrl = advice.SignupUrl;
            // Example: NeedsNewPassword true, Meaning "Separate account.", Source "portal help"
            // gives "New password needed. Separate account. (portal help)"; a blank FixSuggestion
            // adds nothing.
            CredentialAdvice = (advice.NeedsNewPassword ? "New password needed. " : "Reuse an existing login. ")
                + advice.Meaning
                + (string.IsNullOrWhiteSpace(advice.FixSuggestion) ? "" : " " + advice.FixSuggestion)
                + (string.IsNullOrWhiteSpace(advice.Source) ? "" : $" ({advice.Source})");
            HasCredentialAdvice = true;
            // Needs both a new-password verdict and a non-blank signup URL.
            HasAdvisedSignup = advice.NeedsNewPassword && !string.IsNullOrWhiteSpace(advice.SignupUrl);
            StatusMessage = "Credential advice for " + uri.Host;
        }, "Asking…");
    }

    /// <summary>Register opens in the in-app notice browser, as the other portal links do.</summary>
    [RelayCommand]
    Task OpenAdvisedSignupAsync() => PortalBrowser.OpenAsync(_advisedSignupUrl, "Portal signup", CredentialAdvice);

    // ───────────── matching ─────────────

    [RelayCommand] void AddCapabilityRule() => CapabilityRules.Add(new WeightedRuleDto { Weight = 1 });
    /// <summary>
    /// New rules and field weights start at weight 1; a new band starts with the type's defaults.
    /// </summary>
    [RelayCommand] void AddProcurementRule() => ProcurementRules.Add(new WeightedRuleDto { Weight = 1 });
    [RelayCommand] void AddNegativeRule() => NegativeRules.Add(new WeightedRuleDto { Weight = 1 });
    [RelayCommand] void AddFieldWeight() => FieldWeights.Add(new FieldWeightDto { Weight = 1 });
    [RelayCommand] void AddBand() => Bands.Add(new ScoreBandDto());

    /// <summary>The row button of every matching list passes its own row.</summary>
    [RelayCommand]
    void RemoveMatchingRow(object? row)
    {
        switch (row)
        {
            case WeightedRuleDto rule:
                // A rule is looked for in capability, then procurement, then negative rules; the
                // chain stops at the first list whose Remove returns true.
                if (!CapabilityRules.Remove(rule) && !ProcurementRules.Remove(rule))
                    NegativeRules.Remove(rule);
                break;
            case FieldWeightDto weight:
                FieldWeights.Remove(weight);
                break;
            case ScoreBandDto band:
                Bands.Remove(band);
                break;
        }
    }

    [RelayCommand]
    async Task SaveMatchingAsync()
    {
        ProfileError = "";
        // All three rule lists are checked together, since every rule needs a name and terms.
        var rules = CapabilityRules.Concat(ProcurementRules).Concat(NegativeRules).ToList();
        // The first failed check returns before the threshold or the profile is sent.
        if (rules.Any(r => string.IsNullOrWhiteSpace(r.Name) || r.Terms.Count == 0))
        {
            ProfileError = "Every rule needs a name and at least one term.";
            return;
        }
        if (FieldWeights.Any(w => string.IsNullOrWhiteSpace(w.Name)) || Bands.Any(b => string.IsNullOrWhiteSpace(b.Name)))
        {
            ProfileError = "Every field weight and score band needs a name.";
            return;
        }

        // Fresh lists of the same row objects, in the order shown.
        var profile = new ScoringProfileDto
        {
            Rules = CapabilityRules.ToList(),
            ProcurementRules = ProcurementRules.ToList(),
            NegativeRules = NegativeRules.ToList(),
            FieldWeightRows = FieldWeights.ToList(),
            Bands = Bands.ToList(),
        };
        // A blank version is left out, so the profile keeps whatever default version it has.
        if (!string.IsNullOrWhiteSpace(ProfileVersion))
            profile.Version = ProfileVersion;

        await RunBusyAsync(async () =>
        {
            try
            {
                // Sent in its own call first; if the profile save then throws, a threshold already
                // accepted by the server stays saved.
                await _api.UpdateSettingsAsync(new { relevance_threshold = RelevanceThreshold });
                var saved = await _api.SaveRelevanceProfileAsync(profile);
                // The reply refills the lists with clones of the saved profile and updates
                // ProfileVersion before the status reads it.
                Apply(saved);
                ApplyMatching(saved);
                // Example: version "v3" and threshold 0.45 give "Matching profile saved (v3,
                // threshold 0.5)." since the threshold shows one decimal.
                StatusMessage = $"Matching profile saved ({ProfileVersion}, threshold {RelevanceThreshold:0.#}).";
            }
            catch (Exception ex)
            {
                ProfileError = ex.Message;
                StatusMessage = "Matching profile not saved.";
            }
        }, "Saving matching profile…");
    }

    /// <summary>Back to the built-in seed profile, then every opportunity is scored again.</summary>
    [RelayCommand]
    async Task ResetAndRescoreAsync()
    {
        // Nothing is sent unless the user confirms.
        if (!await PageActions.ConfirmAsync("Reset & rescore",
                "Replace the matching rules with the built-in seed and rescore every opportunity?", "Reset"))
            return;
        await RunBusyAsync(async () =>
        {
            var result = await _api.ResetRelevanceProfileAsync();
            Apply(result);
            ApplyMatching(result);
            // Applied after ApplyMatching, so a Profile in the reply replaces any lists taken from
            // RelevanceProfile.
            if (result.Profile is { } profile)
                ApplyProfile(profile);
            StatusMessage = $"Matching reset to the seed · {result.Rescored} rescored.";
        }, "Resetting and rescoring…");
    }
}

/// <summary>One portal login as the Email & portals section lists it.</summary>
public sealed class PortalCredentialRow(string label, string? username, bool hasPassword)
{
    public string Label { get; } = label;
    /// <summary>
    /// A null username becomes "", which Summary shows as "no login".
    /// </summary>
    public string Username { get; } = username ?? "";
    public bool HasPassword { get; } = hasPassword;

    /// <summary>
    /// Example: NBON with no username and no password gives "NBON: no login · no password";
    /// Bids&amp;tenders with "jdoe" and a password gives "Bids&amp;tenders: jdoe · password
    /// stored".
    /// </summary>
    public string Summary =>
        $"{Label}: " + (Username.Length == 0 ? "no login" : Username) + (HasPassword ? " · password stored" : " · no password");

    /// <summary>
    /// Returns Summary, so a view that shows the row as plain text shows its summary.
    /// </summary>
    public override string ToString() => Summary;
}
