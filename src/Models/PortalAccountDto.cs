/*
 * Portal account entry: identity, username, password and credential flags without the password
 * itself, official, login and register links, shared-login grouping and notes.
 */
namespace ProcurementMaui.Models;

public sealed class PortalAccountDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Username { get; set; }
    public bool HasPassword { get; set; }
    public bool CredentialsConfigured { get; set; }
    public string? OfficialUrl { get; set; }
    public string? LoginUrl { get; set; }
    public string? RegisterUrl { get; set; }
    /// <summary>Reuse one portal login across sources (e.g. SAP BidNet).</summary>
    public string? SharedGroup { get; set; }
    /// <summary>
    /// Id and name of the group whose login is reused, kept alongside SharedGroup.
    /// </summary>
    public string? ReusesGroupId { get; set; }
    public string? ReusesGroupName { get; set; }
    public string? Notes { get; set; }
}
