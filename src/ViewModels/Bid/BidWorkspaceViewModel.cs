/*
 * Loads the saved bid detail for the current opportunity into this view model and saves the user's
 * edits back through the bid service. Loading returns early without an opportunity id. Otherwise
 * it sets button states from document visibility and the selected sub-project's status, sets the
 * AI page context, applies any saved detail, and starts a document check without waiting for it.
 * Saving first writes the grid and view-model values into the selected sub-project. It then
 * normalizes field locations, rebuilds the worksheet for each of the three workspace tabs and
 * persists the sub-project. Both paths catch exceptions and report them through StatusMessage.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ProcurementMaui.Views.Common;
using Microsoft.Maui.Controls;
using ProcurementMaui.Models;
using ProcurementMaui.Models.Bid;
using ProcurementMaui.Services;
using ProcurementMaui.Services.Auth;
using ProcurementMaui.Services.Bid;
using ProcurementMaui.Services.Bid.DataSources;
using ProcurementMaui.Services.Company;
using ProcurementMaui.Services.Storage;

namespace ProcurementMaui.ViewModels.Bid
{
    public partial class BidWorkspaceViewModel : ObservableObject
    {
        /// <summary>
        /// Fixed tab keys whose worksheets are rebuilt on save; a new array is returned on each
        /// call, and tabs missing from this list are saved without a rebuild.
        /// </summary>
        private static string[] GetWorkspaceEdiTabs() => ["입찰정보", "제안서", "견적장"];

        private void LoadBidWorkspaceDataHandler()
        {
            try
            {
                Debug.WriteLine("[BVM][로드 1/13] LoadBidWorkspaceDataHandler 진입");
                // Without an id nothing is loaded, the buttons keep their previous states and no
                // status message is set.
                if (string.IsNullOrEmpty(OpportunityId)) return;

                // 파일 열기 버튼 활성화 - 입찰공고 문서가 있을 때만
                IsBidDocButtonEnabled = DocVisibility?.HasAnyDoc == true;

                // With no selected sub-project, both status buttons keep whatever enabled values
                // they had before.
                if (SelectedSubProject != null)
                {
                    // Each button is disabled only while the status matches one of its own two
                    // strings: for BidStatus "실주" the in-progress button is enabled and the lost
                    // button is disabled, and a null status enables both.
                    IsInProgressButtonEnabled = SelectedSubProject.BidStatus != "진행중" && SelectedSubProject.BidStatus != "입찰중";
                    IsLostButtonEnabled = SelectedSubProject.BidStatus != "실주" && SelectedSubProject.BidStatus != "입찰종료";
                    System.Diagnostics.Debug.WriteLine($"[BVM][진행/실주 버튼] BidStatus={SelectedSubProject.BidStatus} → InProgress={IsInProgressButtonEnabled}, Lost={IsLostButtonEnabled}");
                }

                Debug.WriteLine("[BVM][로드 2/13] SetCurrentPageContext 호출 준비");
                App.AiCoordinator?.SetCurrentPageContext(PageContexts.Bid);
                var detail = _bidService.GetSavedDetail(OpportunityId!);
                if (detail != null)
                {
                    Debug.WriteLine($"[BVM][로드 3/13] GetSavedDetail 성공 — Contract={detail.Depset?.ContractNo}, Supply={detail.Depset?.Supply}, Claim={detail.Depset?.Claim}, DocGroups={detail.Depset?.DocGroups?.Count ?? 0}");
                    ApplyBidDetail(detail);
                }
                else
                {
                    Debug.WriteLine("[BVM][로드 3/13] GetSavedDetail 결과 없음 (null)");
                }

                Debug.WriteLine("[BVM][로드 4/13] 문서 체크 시작");
                // The check is not awaited, so this method returns before it finishes.
                _ = CheckBidDocumentsAsync();
                Debug.WriteLine("[BVM][로드 5/13] 문서 체크 호출 완료");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Failed to load Bid Workspace data: {ex.Message}");
                StatusMessage = "입찰 정보를 불러오는 데 실패했습니다.";
            }
        }


        /// <summary>
        /// The toolkit generates a SaveCommand from this method.
        /// </summary>
        [RelayCommand]
        public async Task SaveAsync()
        {
            if (SelectedSubProject == null) return;
            try
            {
                // These two calls run first so that the sub-project saved below carries the
                // current grid and field edits.
                SaveEdiGrid();
                PushViewModelToBidDetail();

                System.Diagnostics.Debug.WriteLine($"[BidVM] SaveAsync: BidStatus={SelectedSubProject.BidStatus}, TotalEstimate={SelectedSubProject.TotalEstimate}");
                // An empty seal path leaves the previously stored path on the sub-project instead
                // of clearing it.
                if (!string.IsNullOrEmpty(BidSealImagePath))
                    SelectedSubProject.SealImagePath = BidSealImagePath;

                // 탭 시트 저장 — 워크시트 좌표 모델로 변환
                var edi = SelectedSubProject.EdiGrid;
                if (edi != null)
                {
                    // The grid as a whole is normalized before each tab's own fields are
                    // normalized and turned into a worksheet.
                    edi.NormalizeFieldLocations();
                    foreach (var tabKey in GetWorkspaceEdiTabs())
                    {
                        if (edi.Tabs.TryGetValue(tabKey, out var tabData))
                        {
                            tabData.NormalizeFieldLocations();
                            tabData.Worksheet = ToPublicSheetDefinition(tabData);
                        }
                    }
                    System.Diagnostics.Debug.WriteLine($"[BidVM] SaveAsync: Tabs 직렬화 — key={string.Join(",", edi.Tabs.Keys)}");
                }

                await _bidService.SaveManualBidDetailAsync(SelectedSubProject);
                // The success message is set only after the save completes, and any exception
                // above replaces it with the failure message.
                StatusMessage = "성공적으로 저장되었습니다.";
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Failed to save bid workspace: {ex.Message}");
                StatusMessage = "저장에 실패했습니다.";
            }
        }
    }
}
