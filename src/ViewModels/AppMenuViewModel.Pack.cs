using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ProcurementMaui.ViewModels;

public partial class AppMenuViewModel : ObservableObject
{
    /// <summary>
    /// File > Open > Bid pack folder and the Bid menus' pack-folder entries: the open bid's local
    /// folder, or the proposals folder when no bid workspace is on screen.
    /// </summary>
    [RelayCommand]
    private Task OpenBidPackAsync() => WorkspaceOpenLocalFolderAsync();
}
