/*
 * Holds shared state for a partial page: two service clients, five nullable folder slots, and an
 * opportunity id and section that navigation fills from query parameters.
 */
using ProcurementMaui.Models;
using ProcurementMaui.Services;

namespace ProcurementMaui.Views.Bid;

[QueryProperty(nameof(OpportunityId), "id")]
[QueryProperty(nameof(Section), "section")]
public partial class BidWorkspacePage : ContentPage
{
    private readonly BidWorkspaceApi _api = new();
    private readonly KpaTrackerApi _oppApi = new();
    private KpaFolder? _bidWorkspace;
    private KpaFolder? _costSheet;
    private KpaFolder? _calculator;
    private KpaFolder? _initialProbes;
    private KpaFolder? _binder;

    public int OpportunityId { get; set; }
    public string BrandCode { get; set; } = "HF";
    /// <summary>
    /// Navigation sets this from the section query parameter; without one, it keeps the default
    /// overview.
    /// </summary>
    public string Section { get; set; } = "overview";
}
