/*
 * Rebuilds the view model's document groups from the filtered documents, grouped by category, with
 * groups holding submitted documents placed first.
 */
using System.Linq;
using Microsoft.Maui.Controls;
using ProcurementMaui.Models;
using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views.Bid;

/// <summary>
/// 投标工作区主页面
/// </summary>
[QueryProperty(nameof(OpportunityId), "id")]
[QueryProperty(nameof(Section), "section")]
public partial class BidWorkspacePage : ContentPage
{
    private void RebuildDocumentGroups()
    {
        _viewModel.DocumentGroups.Clear();
        // Groups with any document included in the submission sort first, then by the fixed
        // category order, with unlisted categories last; so a 合同 group with an included document
        // precedes a 商务 group without one.
        var groups = _viewModel.FilteredDocuments
            .GroupBy(d => d.Category)
            .OrderByDescending(g => g.Any(x => x.IncludedInSubmission))
            .ThenBy(g => g.Key switch
            {
                "商务" => 0,
                "技术" => 1,
                "资质" => 2,
                "报价" => 3,
                "合同" => 4,
                _      => 5
            })
            .ToList();

        for (var i = 0; i < groups.Count; i++)
            _viewModel.DocumentGroups.Add(groups[i]);
    }
}
