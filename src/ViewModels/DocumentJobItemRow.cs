using CommunityToolkit.Mvvm.ComponentModel;
using ProcurementMaui.Models;

namespace ProcurementMaui.ViewModels;

/// <summary>
/// One notice in the document-download monitor. Observable so a refresh updates the row in
/// place and the selected row's links stay bound.
/// </summary>
public sealed partial class DocumentJobItemRow : ObservableObject
{
    public DocumentJobItemRow(DocumentJobItemDto dto)
    {
        OpportunityId = dto.OpportunityId;
        Update(dto);
    }

    public string OpportunityId { get; }

    /// <summary>The server's status word (queued, done, needs_account, no_documents, error).</summary>
    public string State { get; private set; } = "";

    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _status = "";
    // Declared as partial properties (not fields) so the page's typed bindings can see them.
    [ObservableProperty] public partial string? Url { get; set; }
    [ObservableProperty] public partial string? SignupUrl { get; set; }
    [ObservableProperty] public partial bool HasBuyer { get; set; }
    [ObservableProperty] public partial string? BuyerUrl { get; set; }

    public void Update(DocumentJobItemDto dto)
    {
        Title = dto.Title;
        State = dto.Status;
        Status = string.IsNullOrWhiteSpace(dto.Message) ? dto.Status : $"{dto.Status} — {dto.Message}";
        Url = dto.Url;
        SignupUrl = dto.SignupUrl;
        HasBuyer = dto.HasBuyer;
        BuyerUrl = dto.BuyerUrl;
    }
}
