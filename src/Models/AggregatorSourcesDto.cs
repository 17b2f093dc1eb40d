namespace ProcurementMaui.Models;

/// <summary>Configured and candidate tender aggregator sources.</summary>
public sealed class AggregatorSourcesDto
{
    public bool VaultConfigured { get; set; }
    /// <summary>
    /// A count here, not a flag, unlike PortalInspectDto.NeedsAccount.
    /// </summary>
    public int NeedsAccount { get; set; }
    public List<AggregatorSourceDto> Items { get; set; } = new();
}
