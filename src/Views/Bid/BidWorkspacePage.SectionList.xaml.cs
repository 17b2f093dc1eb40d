using CommunityToolkit.Maui.Storage;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using ProcurementMaui.Services;
using ProcurementMaui.ViewModels;
using System.IO.Compression;

namespace ProcurementMaui.Views.Bid;

[QueryProperty(nameof(OpportunityId), "id")]
[QueryProperty(nameof(Section), "section")]
public partial class BidWorkspacePage : ContentPage
{
    /// <summary>
    /// Logical section ids in the order the buttons are laid
    /// out, each with a human-readable label. The strip
    /// renders one button per entry; the content host below
    /// swaps the body when the user picks a section. Labels
    /// are deliberately short (one word) so the row reads
    /// at a glance at ~14px font size.
    /// </summary>
    private static readonly (string Id, string Label)[] Sections = new[]
    {
        (BidWorkspaceViewModel.SectionDeal, "Deal"),
        (BidWorkspaceViewModel.SectionQualification, "Qual"),
        (BidWorkspaceViewModel.SectionResearch, "Research"),
        (BidWorkspaceViewModel.SectionOutlines, "Outlines"),
        (BidWorkspaceViewModel.SectionCompliance, "Compliance"),
        (BidWorkspaceViewModel.SectionDocuments, "Documents"),
        (BidWorkspaceViewModel.SectionWorking, "Drafting"),
        (BidWorkspaceViewModel.SectionFinal, "Final"),
    };
}
