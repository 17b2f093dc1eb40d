/*
 * Proposal file row with display strings derived from its role and size.
 */
namespace ProcurementMaui.Models;

public sealed class ProposalDocumentRow
{
    public required string FileName { get; init; }
    public required string FullPath { get; init; }
    public required string Role { get; init; }
    public required bool Editable { get; init; }
    public long SizeBytes { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }

    /// <summary>
    /// Unlisted roles, including "draft" or an empty string, fall back to "Draft".
    /// </summary>
    public string RoleLabel => Role switch
    {
        "submit" => "Submit",
        "transmittal" => "Transmittal",
        "appendix" => "Appendix",
        "internal" => "Internal",
        _ => "Draft",
    };

    public string Label => FileName;

    public string MetaLine
    {
        get
        {
            // Below 1024 bytes shows whole bytes, e.g. 512 → "512 B"; otherwise kilobytes to at
            // most one decimal, e.g. 1536 → "1.5 KB", 2048 → "2 KB".
            var size = SizeBytes < 1024 ? $"{SizeBytes} B" : $"{SizeBytes / 1024.0:0.#} KB";
            return $"{RoleLabel} · {size}";
        }
    }
}
