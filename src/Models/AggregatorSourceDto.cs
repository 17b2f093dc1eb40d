namespace ProcurementMaui.Models;

/// <summary>
/// A buyer's own e-tendering site found behind aggregator listings. The password itself never
/// comes back, only HasPassword.
/// </summary>
public sealed class AggregatorSourceDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public string? BuyerUrl { get; set; }
    public string? SignupUrl { get; set; }
    public string? LoginUrl { get; set; }
    public bool NeedsAccount { get; set; }
    public string? Username { get; set; }
    public bool HasPassword { get; set; }
    /// <summary>
    /// Set when one login covers a family of hosts, so no second account is made for them.
    /// </summary>
    public string? ReusesGroupName { get; set; }
    public string? Notes { get; set; }
    public int NoticeCount { get; set; }
    public string? SampleTitle { get; set; }
}
