/*
 * Plain data holder pairing an importer recipe's Id with its Name.
 */
namespace ProcurementMaui.Models;

public sealed class ImporterRecipeDto
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}
