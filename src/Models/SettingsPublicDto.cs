/*
 * Settings as exposed for display: relevance threshold, theme, mail and portal credentials, secret
 * backend and vault status, AI endpoint details, and learned relevance terms. Passwords and keys
 * appear only as Has… flags beside usernames and addresses, never as values among these
 * properties.
 */
namespace ProcurementMaui.Models;

public class SettingsPublicDto
{
    /// <summary>
    /// Defaults when nothing is assigned: threshold 35, theme "auto", and secret backend
    /// "env-only".
    /// </summary>
    public double RelevanceThreshold { get; set; } = 35.0;
    public string? Theme { get; set; } = "auto";
    public string? FromAddress { get; set; }
    public bool HasSendgridKey { get; set; }
    public ScoringProfileDto? RelevanceProfile { get; set; }
    public List<string> ProcurementSenders { get; set; } = new();
    public string? GmailAddress { get; set; }
    public bool HasGmailAppPassword { get; set; }
    public string? NbonUsername { get; set; }
    public bool HasNbonPassword { get; set; }
    public string? BidsandtendersUsername { get; set; }
    public bool HasBidsandtendersPassword { get; set; }
    public string? OntarioTendersUsername { get; set; }
    public bool HasOntarioTendersPassword { get; set; }
    public string? SapBnUsername { get; set; }
    public bool HasSapBnPassword { get; set; }
    public List<PortalAccountDto> PortalAccounts { get; set; } = new();
    public string SecretBackend { get; set; } = "env-only";
    public string? AzureKeyVaultUrl { get; set; }
    /// <summary>
    /// Three states: null when unset, otherwise true or false.
    /// </summary>
    public bool? KeyVaultOk { get; set; }
    public string? KeyVaultError { get; set; }
    public string? AzureAiEndpoint { get; set; }
    public string? AzureAiDeployment { get; set; }
    public bool HasAzureAiKey1 { get; set; }
    public bool HasAzureAiKey2 { get; set; }
    public List<string> RelevanceLearnedTerms { get; set; } = new();
    public string? RelevanceLearnedAt { get; set; }
    public int RelevanceLearnedTermCount { get; set; }
}
