using System.ComponentModel;
using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views.Bid;

// Joins the page to its view model: the section builders fill the hosts of BidWorkspacePage.xaml,
// the section strip and the process steps select through SelectSectionCommand (which also sets the
// step), and leaving the page lets go of the bid's job stream.
public partial class BidWorkspacePage
{
    /// <summary>Set when leaving released the job stream, so showing the page again takes it back.</summary>
    private bool _jobStreamReleased;

    private BidWorkspaceViewModel ViewModel => (BidWorkspaceViewModel)BindingContext;

    /// <summary>Called by the constructor once BindingContext is the view model.</summary>
    private void BuildSections()
    {
        ProcessStepsView.ItemTemplate = CreateProcessStepTemplate();
        OverviewFactsView.ItemTemplate = CreateOverviewFactTemplate();
        PricingView.ItemTemplate = CreatePricingRowTemplate();

        DocumentsHost.Children.Add(BuildWorkspacePanels());
        FitHost.Children.Add(BuildEvaluateSection());
        EvaluateHost.Children.Add(BuildWalkSection());
        ProposalHost.Children.Add(BuildProposalDraftView());
        ProposalHost.Children.Add(BuildBidItemsView());
        SteeringHost.Children.Add(BuildSteeringSection());
        BoilerplateHost.Children.Add(BuildBoilerplateSection());
        CopilotHost.Children.Add(BuildCopilotPromptSection());
        CopilotHost.Children.Add(BuildCopilotPrompt());

        // Save, polish, Word and switching drafts first write the rendered editor back to ProposalDocText.
        ViewModel.FlushProposalEditor = _proposalEditor.FlushToBindingAsync;
        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        // A process-step radio writes IsActive; the step itself changes through the view model.
        foreach (var step in ViewModel.ProcessSteps)
            step.PropertyChanged += OnProcessStepChanged;
    }

    /// <summary>The strip follows Section when the menu, a step or a deep link changes it.</summary>
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(BidWorkspaceViewModel.Section))
            return;
        var index = ViewModel.SectionTabs.ToList().FindIndex(t => t.Key == ViewModel.Section);
        if (index >= 0)
            SectionPicker.SelectedIndex = index;
    }

    private void OnSectionPicked(object? sender, EventArgs e)
    {
        if (BindingContext is not BidWorkspaceViewModel vm || SectionPicker.SelectedItem is not BidSectionTab tab)
            return;
        // The section already shown keeps its step; only a new section takes its default step.
        if (tab.Key != vm.Section)
            vm.SelectSectionCommand.Execute(tab.Key);
    }

    /// <summary>A tap on a step row jumps to that step.</summary>
    private void OnProcessStepPicked(object? sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is not BidProcessStep step)
            return;
        // Cleared so the same row can be tapped again; the active step shows through IsActive.
        ProcessStepsView.SelectedItem = null;
        ViewModel.SelectSectionCommand.Execute(step.Key);
    }

    private void OnProcessStepChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(BidProcessStep.IsActive)
            && sender is BidProcessStep { IsActive: true } step
            && step.Key != ViewModel.ProcessFocus)
            ViewModel.SelectSectionCommand.Execute(step.Key);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        if (!_jobStreamReleased)
            return;
        // Shown again after leaving: a load takes the stream handlers back and refreshes the bid.
        _jobStreamReleased = false;
        if (ViewModel.LoadCommand.CanExecute(null))
            ViewModel.LoadCommand.Execute(null);
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        ViewModel.ReleaseJobStream();
        _jobStreamReleased = true;
    }
}
