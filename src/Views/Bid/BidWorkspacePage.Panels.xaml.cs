/*
 * Builds the bid workspace body in code: one method creates labels, pickers, buttons, lists and
 * tool groups, binds each to a view-model property by name, and stacks them in a single vertical
 * column. Every binding uses a bare path string, so it resolves against whatever BindingContext
 * the page hands down, and the controls show data only once a context with those property names is
 * present. Bound flags decide which groups are visible or enabled, so the view model alone
 * controls which tools appear. A small helper turns a caption and a command path into a bound
 * button.
 */
using Microsoft.Maui.Controls;
using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views.Bid;

/// <summary>Bid workspace: project basis + per-section drafting tools.</summary>
public partial class BidWorkspacePage : ContentPage
{
    /// <summary>
    /// Each call returns a fresh control tree with its own bindings, so two calls give two
    /// independent sets of controls.
    /// </summary>
    private View BuildWorkspacePanels()
    {
        var reportSummary = new Label();
        // nameof yields only the property name, for example "DocReportSummary", so a rename is
        // caught at compile time. A path missing from the runtime context fails silently and
        // leaves the label empty.
        reportSummary.SetBinding(Label.TextProperty, nameof(BidWorkspaceViewModel.DocReportSummary));

        var status = new Label();
        status.SetBinding(Label.TextProperty, nameof(BidWorkspaceViewModel.StatusMessage));

        var sectionStatus = new Label();
        sectionStatus.SetBinding(Label.TextProperty, nameof(BidWorkspaceViewModel.StatusMessage));

        var clearDerived = CommandButton("Clear derived (keep downloads)", nameof(BidWorkspaceViewModel.ClearDerivedKeepDownloadsCommand));
        var enrichAzure = CommandButton("Enrich with Azure", nameof(BidWorkspaceViewModel.EnrichAzureCommand));

        var suggestAzure = new Label { Text = "Azure enrichment suggested" };
        // The text is fixed, and the label shows only while DocSuggestAzure is true.
        suggestAzure.SetBinding(IsVisibleProperty, nameof(BidWorkspaceViewModel.DocSuggestAzure));

        var copilotEnrichment = CommandButton("Copilot enrichment", nameof(BidWorkspaceViewModel.ShowCopilotEnrichmentCommand));
        var importEnrichment = CommandButton("Import enrichment JSON", nameof(BidWorkspaceViewModel.ImportEnrichmentJsonCommand));

        var uploadKind = new Picker { Title = "Upload kind" };
        uploadKind.SetBinding(Picker.ItemsSourceProperty, nameof(BidWorkspaceViewModel.UploadKinds));
        // ItemsSource supplies the choices, and SelectedItem, which binds two-way by default on a
        // Picker, writes the user's pick back to UploadKind.
        uploadKind.SetBinding(Picker.SelectedItemProperty, nameof(BidWorkspaceViewModel.UploadKind));

        var uploadOpportunity = CommandButton("Upload…", nameof(BidWorkspaceViewModel.PickUploadOpportunityCommand));

        var docViewerTitle = new Label { FontAttributes = FontAttributes.Bold };
        docViewerTitle.SetBinding(Label.TextProperty, nameof(BidWorkspaceViewModel.DocViewerTitle));

        var closeDocViewer = CommandButton("Close", nameof(BidWorkspaceViewModel.CloseDocViewerCommand));

        // Read-only keeps the bound document text from being edited, and TextChanges lets the
        // editor grow as longer text arrives.
        var docViewerText = new Editor { IsReadOnly = true, AutoSize = EditorAutoSizeOption.TextChanges };
        docViewerText.SetBinding(Editor.TextProperty, nameof(BidWorkspaceViewModel.DocViewerText));

        var docViewer = new VerticalStackLayout
        {
            Spacing = 6,
            Children = { docViewerTitle, closeDocViewer, docViewerText }
        };
        // One flag shows or hides the title, the Close button and the text together, because
        // hiding the parent stack hides all of its children.
        docViewer.SetBinding(IsVisibleProperty, nameof(BidWorkspaceViewModel.ShowDocViewer));

        var rfpDocs = new CollectionView();
        rfpDocs.SetBinding(ItemsView.ItemsSourceProperty, nameof(BidWorkspaceViewModel.RfpDocRows));
        // Inside the template, bindings resolve against each row item of RfpDocRows, not against
        // the page's view model.
        rfpDocs.ItemTemplate = CreateDocRowTemplate();

        var sectionHeader = new Label { FontAttributes = FontAttributes.Bold };
        sectionHeader.SetBinding(Label.TextProperty, nameof(BidWorkspaceViewModel.Section));

        var openWorkingFolder = CommandButton("Open working folder", nameof(BidWorkspaceViewModel.OpenWorkingFolderCommand));
        var openToolsFolder = CommandButton("Open tools folder", nameof(BidWorkspaceViewModel.OpenToolsFolderCommand));
        var copyFeatureDbPrompt = CommandButton("Copy feature DB prompt", nameof(BidWorkspaceViewModel.CopyCursorFeatureDbPromptCommand));
        var uploadWorking = CommandButton("Upload working file…", nameof(BidWorkspaceViewModel.PickUploadWorkingCommand));

        var workingFiles = new CollectionView();
        workingFiles.SetBinding(ItemsView.ItemsSourceProperty, nameof(BidWorkspaceViewModel.WorkingFiles));
        workingFiles.ItemTemplate = CreateWorkingFileTemplate();

        var sectionName = new Label();
        sectionName.SetBinding(Label.TextProperty, nameof(BidWorkspaceViewModel.Section));

        // A pursued bid goes on to the proposal section (its draft step).
        var selectSection = CommandButton("Select section", nameof(BidWorkspaceViewModel.SelectSectionCommand), "proposal");
        var sectionPicker = new HorizontalStackLayout { Spacing = 6, Children = { selectSection } };
        // The section row appears only while IsPursueDisposition is true.
        sectionPicker.SetBinding(IsVisibleProperty, nameof(BidWorkspaceViewModel.IsPursueDisposition));

        var generateDraft = CommandButton("Generate draft", nameof(BidWorkspaceViewModel.GenerateProposalDraftCommand));
        // The button needs two conditions to be usable: ShowDraftTools must show its group, and
        // AzureAiConfigured must enable the button itself.
        generateDraft.SetBinding(IsEnabledProperty, nameof(BidWorkspaceViewModel.AzureAiConfigured));
        var draftTools = new VerticalStackLayout
        {
            Spacing = 6,
            Children =
            {
                generateDraft,
                CommandButton("Keep this voice", nameof(BidWorkspaceViewModel.RecordVoiceCommand), "like"),
                CommandButton("Never this phrasing", nameof(BidWorkspaceViewModel.RecordVoiceCommand), "dislike"),
            }
        };
        // The draft and polish groups each build their own pair of voice buttons bound to
        // RecordVoiceCommand, because a view can have only one parent and so cannot be shared
        // between stacks.
        draftTools.SetBinding(IsVisibleProperty, nameof(BidWorkspaceViewModel.ShowDraftTools));

        var polishDraft = CommandButton("Polish draft", nameof(BidWorkspaceViewModel.PolishProposalDraftCommand));
        polishDraft.SetBinding(IsEnabledProperty, nameof(BidWorkspaceViewModel.AzureAiConfigured));
        var polishTools = new VerticalStackLayout
        {
            Spacing = 6,
            Children =
            {
                polishDraft,
                CommandButton("Keep this voice", nameof(BidWorkspaceViewModel.RecordVoiceCommand), "like"),
                CommandButton("Never this phrasing", nameof(BidWorkspaceViewModel.RecordVoiceCommand), "dislike"),
            }
        };
        // ShowPolishTools is independent of ShowDraftTools, so both groups may be visible at once,
        // or neither.
        polishTools.SetBinding(IsVisibleProperty, nameof(BidWorkspaceViewModel.ShowPolishTools));

        var readTools = new VerticalStackLayout
        {
            Spacing = 6,
            Children = { CommandButton("Flag proposal", nameof(BidWorkspaceViewModel.StampProposalFlagCommand), "read") }
        };
        // This group holds only the flag button, shown while ShowReadTools is true.
        readTools.SetBinding(IsVisibleProperty, nameof(BidWorkspaceViewModel.ShowReadTools));

        // Children are laid out top to bottom in this order, and hidden elements take no space, so
        // the column closes up around whichever groups are off.
        return new VerticalStackLayout
        {
            Padding = 12,
            Spacing = 8,
            Children =
            {
                reportSummary,
                status,
                sectionStatus,
                clearDerived,
                enrichAzure,
                suggestAzure,
                copilotEnrichment,
                importEnrichment,
                uploadKind,
                uploadOpportunity,
                docViewer,
                rfpDocs,
                sectionHeader,
                openWorkingFolder,
                openToolsFolder,
                copyFeatureDbPrompt,
                uploadWorking,
                workingFiles,
                sectionName,
                sectionPicker,
                draftTools,
                polishTools,
                readTools,
            }
        };
    }

    /// <summary>
    /// Only Command is bound here, so the button's enabled state follows the bound command's
    /// CanExecute.
    /// </summary>
    private static Button CommandButton(string text, string commandPath)
    {
        var button = new Button { Text = text };
        button.SetBinding(Button.CommandProperty, commandPath);
        return button;
    }
}
