namespace ProcurementMaui.Models;

// Rows of the bid workspace lists. Id is the merge key when a reload replaces a list in place.

public sealed class BidNoteDto
{
    public int Id { get; set; }
    public string Body { get; set; } = "";
}

public sealed class BidChatMessageDto
{
    public int Id { get; set; }
    public string Speaker { get; set; } = "";
    public string Content { get; set; } = "";
}

public sealed class BidComplianceDto
{
    public string OpportunityId { get; set; } = "";
    public int Id { get; set; }
    public string? Requirement { get; set; }
    public string? Status { get; set; }
}

/// <summary>
/// Shared answer snippets. Id 0 marks a snippet not yet saved on the server.
/// </summary>
public sealed class BoilerplateDto
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public string Category { get; set; } = "";
    public string Body { get; set; } = "";
}

/// <summary>
/// A notice document the server downloaded. SourceUrl starts with "zipmember:" for a file that was
/// unpacked from a downloaded zip.
/// </summary>
public sealed class BidAttachmentDto
{
    public long Id { get; set; }
    public string? Title { get; set; }
    public string? Status { get; set; }
    public string? MediaType { get; set; }
    public string? LocalPath { get; set; }
    public string? SourceUrl { get; set; }
    public long? SizeBytes { get; set; }
}

/// <summary>
/// A file uploaded to the bid. Side tells issuer documents from the bidder's own; Kind "proposal"
/// also counts as the bidder's.
/// </summary>
public sealed class BidFileDto
{
    public long Id { get; set; }
    public string? Kind { get; set; }
    public string? Side { get; set; }
    public string? Title { get; set; }
    public string? Filename { get; set; }
    public long? SizeBytes { get; set; }
}

/// <summary>
/// Id is a process-step key, so a checklist item can open its step; Section is the fallback.
/// </summary>
public sealed class PursuitChecklistItemDto
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public bool Done { get; set; }
    public string? Section { get; set; }
}
