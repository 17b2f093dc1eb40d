/*
 * Document analysis result: analyzed job items plus a message; Items starts empty.
 */
namespace ProcurementMaui.Models;

public sealed class InboxDocAnalyzeResultDto
{
    public List<DocumentJobItemDto> Items { get; set; } = new();
    public string Message { get; set; } = "";
}
