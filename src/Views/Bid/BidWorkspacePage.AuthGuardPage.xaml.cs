/*
 * Shell page for the bid workspace that receives an opportunity id and an optional scroll section
 * from navigation query parameters. It hides the Shell navigation bar. On each navigation it sets
 * the AI page context, then runs the view model's OnNavigatedTo inside the auth guard.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Maui.Controls;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using ProcurementMaui.Models.Bid;
using ProcurementMaui.Services.Bid;
using ProcurementMaui.Services.Bid.DataSources;
using ProcurementMaui.ViewModels.Bid;
using static ProcurementMaui.Services.Auth.AuthGuard;


namespace ProcurementMaui.Views.Bid
{
[QueryProperty(nameof(OpportunityId), "id")]
    [QueryProperty(nameof(Section), "section")] // optional
    public partial class BidWorkspacePage : ContentPage
    {
        /// <summary>
        /// The sub-project ID that initialized this bid from SubProjectPage.
        /// Null when the page is opened from BidPage directly.
        /// </summary>
        private string? _subProjectId;

        /// <summary>
        /// Filled by Shell from the "id" query parameter.
        /// </summary>
        public string? OpportunityId { get; set; }
        public string? Section { get; set; }          // scroll target

        public BidWorkspacePage()
        {
            InitializeComponent();
            Shell.SetNavBarIsVisible(this, false);
        }

        protected override async void OnNavigatedTo(NavigatedToEventArgs args)
        {
            base.OnNavigatedTo(args);

            // The page context is set before the guard runs, whether or not the guarded callback
            // is invoked.
            App.AiCoordinator?.SetCurrentPageContext(PageContexts.Bid);
            await GuardNavigationAsync(nameof(BidWorkspacePage), () =>
            {
                (BindingContext as BidWorkspaceViewModel)?.OnNavigatedTo();
                return System.Threading.Tasks.Task.CompletedTask;
            });
        }

        private sealed partial class PageState
        {
            public PageState()
            {
            }
        }
    }
}
