/*
 * Wraps a list of addon items; Items starts empty, never null.
 */
namespace ProcurementMaui.Models;

public sealed class AddonListDto
{
    public List<AddonItemDto> Items { get; set; } = new();
}
