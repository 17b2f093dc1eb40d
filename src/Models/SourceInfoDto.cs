namespace ProcurementMaui.Models;

public sealed class SourceInfoDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string State { get; set; } = "";
    public string? Reason { get; set; }
    public string? Guidance { get; set; }
    public string? Region { get; set; }
    public bool CanFetch { get; set; }
    /// <summary>
    /// Null when the source needs no login, which keeps the "register" hint off such rows.
    /// </summary>
    public bool? CredentialsConfigured { get; set; }
    public string? LoginUrl { get; set; }
    public string? RegisterUrl { get; set; }
    public string? SubscribeUrl { get; set; }
    public string? OfficialUrl { get; set; }
    /// <summary>
    /// Null for a source that has never run.
    /// </summary>
    public SourceRuntimeDto? Runtime { get; set; }
}

/// <summary>
/// Counts are nullable so "not reported" stays apart from a real zero.
/// </summary>
public sealed class SourceRuntimeDto
{
    public string? LastStartedAt { get; set; }
    public string? LastSuccessAt { get; set; }
    public string? LastErrorAt { get; set; }
    public string? LastError { get; set; }
    public int? RecordsAdded { get; set; }
    public int? RecordsSeen { get; set; }
    public int? RecordCount { get; set; }
}
