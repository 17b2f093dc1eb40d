/*
 * Declares the page's Shell navigation inputs, filled from the "id" and "section" query
 * parameters, plus a static document-list cache keyed by int that every page instance shares.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using ProcurementMaui.Models;
using ProcurementMaui.Services;
using ProcurementMaui.ViewModels.Bid;
using ProcurementMaui.Views.Popups;
using System.Collections.Generic;

namespace ProcurementMaui.Views.Bid;

[QueryProperty(nameof(OpportunityId), "id")]
[QueryProperty(nameof(Section), "section")]
public partial class BidWorkspacePage : ContentPage
{
    // Deep-link hooks (Templates / MyLibrary / ExtendBids)
    public string? OpportunityId { get; set; }
    /// <summary>
    /// Shell sets this from the "section" query key during navigation; it stays null when that key
    /// is absent.
    /// </summary>
    public string? Section { get; set; }

    // Static cache for documents across navigations
    private static readonly Dictionary<int, List<OppDocItem>> _docsCache = new();
}
