/*
 * Holds menu state in three observable fields, next to six read-only service and view-model
 * references.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ProcurementMaui.Services;

namespace ProcurementMaui.ViewModels;

/// <summary>
/// Backs the app's menus: File / List / Bid / Help / Settings / add-ons.
/// </summary>
public partial class AppMenuViewModel : ObservableObject
{
    private readonly AppUpdateService _updates;
    private readonly ProposalFolderService _proposals;
    private readonly HelpWindowService _help;
    private readonly AssistantWindowService _assistant;
    private readonly OpportunityExplorerViewModel _explorer;
    private readonly FontScaleService _fonts;

    /// <summary>
    /// The toolkit's source generator turns each of these fields into a public property, such as
    /// MenuRevision, that raises PropertyChanged when set to a different value.
    /// </summary>
    [ObservableProperty] private int _menuRevision;
    [ObservableProperty] private bool _isBid;
    [ObservableProperty] private bool _isConnect;
}
