/*
 * Importer apply outcome: success flag, resulting recipe if any, and message.
 */
namespace ProcurementMaui.Models;

public sealed class ImporterApplyResultDto
{
    public bool Ok { get; set; }
    public ImporterRecipeDto? Recipe { get; set; }
    public string Message { get; set; } = "";
}
