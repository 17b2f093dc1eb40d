/*
 * Part of the bid workspace page class that brings in the model and service namespaces and nests
 * ClosureScope, a private sealed partial helper class.
 */
using ProcurementMaui.Models;
using ProcurementMaui.Services;
using ProcurementMaui.Services.Word;
using ProcurementMaui.Services.Bid;
using ProcurementMaui.Services.Www;
using ProcurementMaui.Services.Ai;

namespace ProcurementMaui.Views.Bid;

/// <summary>Navigation query parameters: ?id=... &amp; section=...</summary>
[QueryProperty(nameof(OpportunityId), "id")]
[QueryProperty(nameof(Section), "section")]
public partial class BidWorkspacePage : ContentPage
{
	private sealed partial class ClosureScope
	{
		/// <summary>
		/// Although this constructor is public, ClosureScope is private, so only code inside
		/// BidWorkspacePage can create one.
		/// </summary>
		public ClosureScope()
		{
		}
	}
}
