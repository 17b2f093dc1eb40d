namespace ProcurementMaui.Models;

/// <summary>Vault-backed guidance: reused account vs new signup for a portal host.</summary>
public sealed class PortalCredentialAdviceDto
{
    public bool NeedsNewPassword { get; set; }
    public string SignupUrl { get; set; } = "";
    public string LoginUrl { get; set; } = "";
    /// <summary>
    /// The only nullable field; the URL and text fields default to empty strings instead.
    /// </summary>
    public string? ReuseGroupId { get; set; }
    public string Meaning { get; set; } = "";
    public string FixSuggestion { get; set; } = "";
    public string Source { get; set; } = "";
}
