/*
 * Loads the bid workspace when the page is attached to a parent. It starts the parser host,
 * initializes the bound view model for OpportunityId, builds the sidebar and opens the section
 * named by the "section" query parameter, or Overview when that is empty. The "id" and "section"
 * query parameters fill OpportunityId and Section. Any failure during loading is logged and shown
 * in an alert.
 */
using CommunityToolkit.Maui.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Dispatching;
using System;
using Microsoft.Maui.Storage;
using ProcurementCore.Parsers;
using ProcurementCore.Parsers.DocumentParser;
using ProcurementMaui.Helpers;
using ProcurementMaui.Models;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using ProcurementMaui.Services;

namespace ProcurementMaui.Views.Bid;

[QueryProperty(nameof(OpportunityId), "id")]
[QueryProperty(nameof(Section), "section")]
public partial class BidWorkspacePage : ContentPage
{
    private readonly BidWorkspacePageViewModal viewmodel;
    private Button? _activeSidebarButton;
    private int _currentStepIndex = 0;
    private Grid? _previousVisibleGrid;
    /// <summary>
    /// Step names in wizard order, starting with Overview, which is also the fallback section
    /// below.
    /// </summary>
    private readonly List<string> _wizardStepsOrder = new List<string>
    {
        "Overview",
        "Strategy",
        "Solution",
        "Cost",
        "Submit"
    };
    private string _currentStrategyType;


    #region Constructor & Init 构造与初始化
    public BidWorkspacePage(BidWorkspacePageViewModal viewmodel)
    {
        InitializeComponent();
        BindingContext = viewmodel;
        this.viewmodel = viewmodel;
       
    }

    protected override async void OnParentChanged()
    {
        base.OnParentChanged();

        // OnParentChanged also runs when the page is detached; with no parent, loading is skipped.
        if (this.Parent == null)
        {
            return;
        }

        try
        {
            // Start Async Initialization

            await HostParserService.EnsureHostStartedAsync();
            // Runs only after the parser host has started.
            await viewmodel.InitializeAsync(OpportunityId);


            // Built after the view model has loaded and before a section is selected.
            BuildSidebarButtons();

            if (!string.IsNullOrEmpty(Section))
            {
                NavigateToSection(Section);
            }
            else
            {
                NavigateToSection("Overview");
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Error parsing  : {ex}");
            await DisplayAlert("Bid workspace", "The workspace could not be loaded: " + ex.Message, "OK");
        }
    }
    #endregion

}
