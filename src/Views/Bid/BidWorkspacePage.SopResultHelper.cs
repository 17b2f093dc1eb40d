using Microsoft.Maui.Controls;

using Microsoft.Maui.Storage;

using ProcurementMaui.Models;

using ProcurementMaui.Services;

using ProcurementMaui.ViewModels;


using System.ComponentModel;



using System.Text.Json;

namespace ProcurementMaui.Views.Bid;

/// <summary>

/// Bid Workspace — Phase D of the SOP. Container page for everything Solution Manager

/// assembles to win the bid: Executive Summary, Diagram, CWT, Optional, Win Themes,

/// Pricing, References, AI drafting, and the final Submit.

/// </summary>

[QueryProperty(nameof(OpportunityId), "id")]

[QueryProperty(nameof(Section), "section")]

public partial class BidWorkspacePage : ContentPage

{

    /// <summary>
    /// WrapAsValid pairs the given string with a true flag and never inspects the value, so the
    /// flag is always true, even for null or empty input.
    /// </summary>
    private sealed class ResultHelper { static (string, bool) WrapAsValid(string value) { return (value, true); } }

}
