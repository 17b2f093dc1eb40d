using System.ComponentModel;
using System.Runtime.CompilerServices;
using ProcurementMaui.Data;
using ProcurementMaui.Models;
using ProcurementMaui.Services;
using ProcurementMaui.Views;

namespace ProcurementMaui.Views.Bid;

/// <summary>
/// Bid Workspace unified host page.
///
/// Pricing + Pricing Review are now chapter
/// documents (BidPricingDocumentEnvelope types 8 + 9) with the same
/// dense-list visual language as forms and production logs. Both sections
/// always use the document list — no more 3-state UI for Pricing Review.
/// </summary>
public partial class BidWorkspacePage : ContentPage
{
    private void DisposeProposalRowsVm()
    {
        if (_proposalRowsVm == null) return;
        // The rows reference is cleared before Dispose, so nothing keeps binding to a collection
        // from a disposed view model.
        _proposalRows = null;
        _proposalRowsVm.Dispose();
        _proposalRowsVm = null;
    }

    /// <summary>
    /// Fallback title when <see cref="LoadWorkspaceHeaderTitleAsync"/> returns null (opportunity
    /// missing or unexpected DB error). Opportunity name is shown in <see cref="_headerTitle"/>.
    /// </summary>
    private const string WorkspaceHeaderTitleDefault = "Procurement Desk";
    private const string OpportunityHeaderMetaSeparator = "   •    ";

    /// <summary>
    /// Largest share of <see cref="HeaderRegionRoot"/> width for the right-hand column (title VSL +
    /// logo) when the AutoGrid width is small — keeps DEADLINE / docs / stats visible on narrow hosts.
    /// </summary>
    private const double MetaPaneMaxFractionOfGrid = 0.55;

    /// <summary>Horizontal inset for <see cref="SharedBidWorkspaceNavHost"/> (left+right = ×2).</summary>
    private const double NavAreaHorizontalMargin = 8;

    /// <summary>Must be ≥ the largest <c>FontSize</c> on child header labels / chips.</summary>
    private const double WorkspaceHeaderRegionMinHeight = 60;
    private const string TenantImageRelativePath = "App_Data/tenant_image.png";
    private const string ProposalGuideSeededKey = "proposal_guide_default_section_seeded";
    private string? _lastAppliedLogoPath;

    private void ClearProposalPageInteractionState()
    {
        _selectedGuideSectionId = null;
        _showingOutline = false;
        DisposeProposalRowsVm();
        _currentPageRowModelsForActiveProposalDoc = null;
        _lastSeededProposalDocRowsVmId = null;
    }

    private void DisposeCustomDocumentVm()
    {
        if (_customDocVm == null) return;
        _customDocRows = null;
        _customDocVm.Dispose();
        _customDocVm = null;
    }

    /// <summary>User-created Word-like document in the workspace nav — list layout (not rich-text review form).</summary>
    private void BindCustomDocumentPane(string title, string? subtitle)
    {
        // Both the custom document and proposal row view models are disposed before a new one is
        // created, so only one list view model stays live.
        DisposeCustomDocumentVm();
        ClearProposalPageInteractionState();
        _showingOutline = false;
        _customDocSubtitle = subtitle;
        _customDocTitle = title;
        _sheetType = "CustomDocRow";
        PopulateStructuredActions();
        _customDocVm = new DynamicReviewDocumentViewModel();
        _customDocRows = _customDocVm.Rows;
        ShowPane(SheetPane);
        SheetNavigatedTo(CustomDocumentSheetKey);
        // The scroll and reload are started without awaiting. The pane shows right away, and the
        // list fills in when the reload completes.
        _ = CustomDocList.ScrollToAsync(0, 0, false);
        _ = ReloadCustomDocumentListAsync();
    }

    /// <summary>
    /// Maps a grid row to a launch command string plus whether to open it for editing. Rows
    /// matching no branch return an empty body and false.
    /// </summary>
    private static (string Body, bool OpenInEdit) ResolveGridDocsLaunch(string scope, OpportunityGridDocRow row)
    {
        string segment = OppGridDocActions.GridDocSegmentNameForScope(scope);
        // System keys and launch modes compare case-insensitively. The RFP and scratchpad rows
        // both carry the scope segment in the link query.
        if (row.IsSystemDoc && string.Equals(row.SystemDocKey, OppGridDocActions.SystemKeyRfpDocx, StringComparison.OrdinalIgnoreCase))
            return ("[DOC:Folder=RFP Docs;Section=Main][LINK:RFP Document|q|/me?folder=RFP Docs&scope=" + segment + "]", false);
        if (row.IsSystemDoc && string.Equals(row.SystemDocKey, OppGridDocActions.SystemKeyScratchpad, StringComparison.OrdinalIgnoreCase))
            return ("[DOC:Folder=Scratchpad;Section=Main][LINK:" + Uri.EscapeDataString(OppGridDocActions.SystemLabelScratchpad) + "|q|/me?folder=Scratchpad&scope=" + segment + "]", false);
        // Browser links escape both the label and the trimmed URL, so a separator inside either
        // cannot split the command. A missing label falls back to "Link", and a missing URL
        // becomes empty.
        if (row.IsCustomDoc && string.Equals(row.LaunchMode, OppGridDocActions.LaunchBrowser, StringComparison.OrdinalIgnoreCase))
            return ("[LINK:" + Uri.EscapeDataString(row.LinkLabel ?? "Link") + "|q|" + Uri.EscapeDataString((row.BrowserUrl ?? string.Empty).Trim()) + "]", false);
        // Only the edit launch mode returns true for OpenInEdit. View-as-rows builds a Proposal
        // command from the same display name and stays read-only.
        if (row.IsCustomDoc && string.Equals(row.LaunchMode, OppGridDocActions.LaunchEdit, StringComparison.OrdinalIgnoreCase))
            return ("[DOC:Section=Main;DocRow=" + Uri.EscapeDataString(row.DisplayName) + "]", true);
        if (row.IsCustomDoc && string.Equals(row.LaunchMode, OppGridDocActions.LaunchViewAsRows, StringComparison.OrdinalIgnoreCase))
            return ("[DOC:Section=Main;Proposal=" + Uri.EscapeDataString(row.DisplayName) + "]", false);
        return (string.Empty, false);
    }
}
