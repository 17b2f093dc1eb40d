/*
 * Addon save outcome: success flag, saved addon if any, and message.
 */
namespace ProcurementMaui.Models;

public sealed class AddonSaveResultDto
{
    public bool Ok { get; set; }
    public AddonItemDto? Addon { get; set; }
    public string Message { get; set; } = "";
}
