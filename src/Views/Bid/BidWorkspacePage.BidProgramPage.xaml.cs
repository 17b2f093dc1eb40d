/*
 * Loads one bid program for the opportunity id passed in navigation and shows it two ways: as a
 * flat list of items and as groups keyed by a stage taken from each item name. Setting
 * OpportunityId starts LoadAsync without awaiting it, and LoadAsync fetches the program from
 * BidProgramService and clears and refills both collections. The page is its own BindingContext,
 * so the XAML binds to these properties directly. Section is set from the query and only raises a
 * change notification.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using ProcurementMaui.Models;
using ProcurementMaui.Services;

namespace ProcurementMaui.Views.Bid;

/// <summary>
/// 入札ワークスペースページ。
///
/// 「概要」「工程表」の2タブを BidProgramService から取得した
/// 1セット分のデータで表示する。
/// </summary>
[QueryProperty(nameof(OpportunityId), "id")]
[QueryProperty(nameof(Section), "section")]
public partial class BidWorkspacePage : ContentPage
{
    // Cancellation token source for cancelling pending operations when page is destroyed
    private readonly CancellationTokenSource _destructionCts = new();
    private bool _disposed = false;

    private string? _opportunityId;
    public string? OpportunityId
    {
        // Every assignment, including the same id again, starts a new load that is not awaited, so
        // overlapping loads can interleave their Clear and Add calls on the shared collections.
        get => _opportunityId; set { _opportunityId = value; _ = LoadAsync(); }
    }

    public enum WorkspaceSection { Overview, Detail }

    private WorkspaceSection _section = WorkspaceSection.Overview;
    public WorkspaceSection Section
    {
        get => _section; set { _section = value; OnPropertyChanged(); }
    }

    private ObservableCollection<Models.BidProgram.BidProgramItem> _gantt = new();
    public ObservableCollection<Models.BidProgram.BidProgramItem> GanttItems => _gantt;

    // 工数表 (DataEntryTableItem) のステージ別サブグループ
    private ObservableCollection<(string Stage, ObservableCollection<Models.BidProgram.BidProgramItem> Items)> _overviewStages = new();
    /// <summary>
    /// Each tuple pairs a stage key with its items, in the order the items appear in program.Items.
    /// </summary>
    public ObservableCollection<(string Stage, ObservableCollection<Models.BidProgram.BidProgramItem> Items)> OverviewStages => _overviewStages;

    private ObservableCollection<RenderPage> _pages = new();
    public ObservableCollection<RenderPage> Pages => _pages;

    public BidWorkspacePage()
    {
        InitializeComponent();
        BindingContext = this;
    }

    public new void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        // Once _disposed is set, notifications are dropped instead of reaching bindings.
        if (_disposed) return;
        base.OnPropertyChanged(propertyName);
    }

    /// <summary>
    /// Keeps the text before the last underscore, so "Design_01" gives "Design", "A_B_C" gives
    /// "A_B", "Review" gives "Review" and "_x" gives an empty key.
    /// </summary>
    private static string ExtractStage(string name)
    {
        var idx = name.LastIndexOf('_');
        return idx < 0 ? name : name[..idx];
    }

    private async Task LoadAsync()
    {
        // With a null or empty id nothing is fetched and the current items stay.
        if (string.IsNullOrEmpty(_opportunityId)) return;

        try
        {
            var app = App.Services!.GetRequiredService<BidProgramService>();
            var program = await app.LoadProgramAsync(_opportunityId);
            // A null program also leaves the earlier items in place.
            if (program is null) return;

            // 概要（DataEntryTableItem）はステージ別グループ化、工程表は1本リスト
            var stageMap = new Dictionary<string, ObservableCollection<Models.BidProgram.BidProgramItem>>();
            // Cleared only after a successful fetch, so a failed fetch keeps the old list.
            GanttItems.Clear();
            foreach (var it in program.Items)
            {
                GanttItems.Add(it);

                // --- Overview用ステージグループ ---
                var stage = ExtractStage(it.Name) ?? string.Empty;
                // Items whose names share a prefix land in one collection, whatever their suffix.
                if (!stageMap.TryGetValue(stage, out var stageCol))
                {
                    stageCol = new ObservableCollection<Models.BidProgram.BidProgramItem>();
                    stageMap[stage] = stageCol;
                }
                stageCol.Add(it);
            }
            // ステージグループを ObservableCollection<…> で構造化し、
            // CollectionView の Overview 用グループとして公開する。
            OverviewStages.Clear();
            // OverviewStages is rebuilt only after every item is grouped, so bindings see complete
            // groups.
            foreach (var kv in stageMap)
                OverviewStages.Add((kv.Key, kv.Value));
        }
        catch (Exception ex)
        {
            // Failures are written to debug output and shown, since the page still holds the
            // previous opportunity's items.
            Debug.WriteLine($"[BidWorkspace] LoadAsync failed: {ex.Message}");
            await DisplayAlert("Bid workspace", "This opportunity could not be loaded: " + ex.Message, "OK");
        }
    }

    private sealed class LoadScope
    {
        public LoadScope()
        {
        }
    }
}
