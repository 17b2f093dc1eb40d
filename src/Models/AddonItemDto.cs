namespace ProcurementMaui.Models;

/// <summary>
/// One downloader or digest script. Modified is true once it differs from the shipped seed, which
/// is what "Reset to seed" undoes.
/// </summary>
public sealed class AddonItemDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Script { get; set; } = "";
    public bool Modified { get; set; }
}
