/*
 * Builds two panels of the bid workspace page in code: the proposal draft tools and documents
 * editor, and the outline, compliance and question lists. Every binding is a path string into a
 * BidWorkspaceViewModel, resolved against whatever BindingContext the page hands down once it is
 * set. Two helpers create command buttons and lists bound by name. Choosing a document in the list
 * goes through an event handler into a view model command, and the view model's flags then decide
 * which editor, buttons and labels show. BuildProposalDraftView must run before anything reads
 * _proposalEditor, which holds null until then.
 */
using CommunityToolkit.Maui.Behaviors;
using CommunityToolkit.Maui.Converters;
using ProcurementMaui.Models;
using ProcurementMaui.ViewModels;
using ProcurementMaui.Views.Controls;

namespace ProcurementMaui.Views.Bid;

// Navigation arguments:
//   {pageroute}?id={oppId}[&section={tabKey}]

[QueryProperty(nameof(OpportunityId),     "id")]
[QueryProperty(nameof(Section),           "section")]
public partial class BidWorkspacePage : ContentPage {

    /// <summary>
    /// Both bindings are relative paths read from the button's inherited BindingContext; when
    /// enabledPath is null, no IsEnabled binding is set at all.
    /// </summary>
    private static Button CreateCommandButton(string text, string commandPath, string? enabledPath = null) {
        var button = new Button { Text = text };
        button.SetBinding(Button.CommandProperty, commandPath);
        if (enabledPath != null) {
            button.SetBinding(VisualElement.IsEnabledProperty, enabledPath);
        }
        return button;
    }

    /// <summary>
    /// Lists get an items source and the row template given for their items.
    /// </summary>
    private static CollectionView CreateListView(string itemsPath, DataTemplate? itemTemplate = null) {
        // A null itemTemplate is passed straight through, so the list gets no template of its own.
        var list = new CollectionView { ItemTemplate = itemTemplate };
        list.SetBinding(ItemsView.ItemsSourceProperty, itemsPath);
        return list;
    }

    /// <summary>The rendered markdown editor of BuildProposalDraftView; FlushProposalEditor flushes it.</summary>
    private MarkdownWysiwyg _proposalEditor = null!;

    // Proposal draft tools and the proposal documents editor.
    private View BuildProposalDraftView() {
        // Both AI actions are enabled only while AzureAiConfigured is true.
        var draftTools = new HorizontalStackLayout {
            Spacing = 8,
            Children = {
                CreateCommandButton("Generate draft",
                    nameof(BidWorkspaceViewModel.GenerateProposalDraftCommand),
                    nameof(BidWorkspaceViewModel.AzureAiConfigured)),
                CreateCommandButton("Polish draft",
                    nameof(BidWorkspaceViewModel.PolishProposalDraftCommand),
                    nameof(BidWorkspaceViewModel.AzureAiConfigured)),
            }
        };

        // This row is shown only while ShowIterateTools is true, and "Polish again" runs the same
        // PolishProposalDraftCommand as the first row.
        var iterateTools = new HorizontalStackLayout {
            Spacing = 8,
            Children = {
                // Iterate is the last step: "happy" stamps the proposal as finished.
                CommandButton("Stamp flag", nameof(BidWorkspaceViewModel.StampProposalFlagCommand), "happy"),
                CreateCommandButton("Polish again",
                    nameof(BidWorkspaceViewModel.PolishProposalDraftCommand),
                    nameof(BidWorkspaceViewModel.AzureAiConfigured)),
            }
        };
        iterateTools.SetBinding(IsVisibleProperty, nameof(BidWorkspaceViewModel.ShowIterateTools));

        var draftStatus = new Label();
        draftStatus.SetBinding(Label.TextProperty, nameof(BidWorkspaceViewModel.ProposalDraftStatus));
        // The converter turns the status into a visibility flag, so the label is hidden while
        // ProposalDraftStatus is null or empty instead of leaving a blank line.
        draftStatus.SetBinding(IsVisibleProperty, new Binding(nameof(BidWorkspaceViewModel.ProposalDraftStatus),
            converter: new IsStringNotNullOrEmptyConverter()));

        var docsSummary = new Label();
        docsSummary.SetBinding(Label.TextProperty, nameof(BidWorkspaceViewModel.ProposalDocsSummary));

        // Save and Open in Word appear only while a document is selected; each is enabled by its
        // own separate flag, ProposalDocCanSave or CanOpenInWord.
        var saveButton = CreateCommandButton("Save",
            nameof(BidWorkspaceViewModel.SaveProposalDocCommand),
            nameof(BidWorkspaceViewModel.ProposalDocCanSave));
        saveButton.SetBinding(IsVisibleProperty, nameof(BidWorkspaceViewModel.HasSelectedProposalDoc));

        var wordButton = CreateCommandButton("Open in Word",
            nameof(BidWorkspaceViewModel.OpenProposalInWordCommand),
            nameof(BidWorkspaceViewModel.CanOpenInWord));
        wordButton.SetBinding(IsVisibleProperty, nameof(BidWorkspaceViewModel.HasSelectedProposalDoc));

        var dirtyLabel = new Label { Text = "Unsaved changes" };
        // Visible exactly while ProposalDocDirty is true.
        dirtyLabel.SetBinding(IsVisibleProperty, nameof(BidWorkspaceViewModel.ProposalDocDirty));

        var docsToolbar = new HorizontalStackLayout {
            Spacing = 8,
            Children = {
                CreateCommandButton("Reload", nameof(BidWorkspaceViewModel.ReloadProposalDocsCommand)),
                CreateCommandButton("Open folder", nameof(BidWorkspaceViewModel.OpenProposalDraftsFolderCommand)),
                saveButton,
                wordButton,
                dirtyLabel,
            }
        };

        var documentList = CreateListView(nameof(BidWorkspaceViewModel.ProposalDocuments), CreateProposalDocTemplate());
        documentList.SelectionMode = SelectionMode.Single;
        // Selecting goes through SelectProposalDocCommand, which asks about unsaved edits, loads
        // the file and only then sets SelectedProposalDoc.
        documentList.SelectionChanged += (_, e) => {
            // The pattern checks skip a cleared selection, where FirstOrDefault gives null, and
            // any BindingContext that is not the view model.
            if (e.CurrentSelection.FirstOrDefault() is ProposalDocumentRow row && BindingContext is BidWorkspaceViewModel vm)
                vm.SelectProposalDocCommand.Execute(row);
        };

        var fileName = new Label { FontAttributes = FontAttributes.Bold };
        // The path SelectedProposalDoc.FileName gives no text while nothing is selected.
        fileName.SetBinding(Label.TextProperty,
            nameof(BidWorkspaceViewModel.SelectedProposalDoc) + "." + nameof(ProcurementMaui.Models.ProposalDocumentRow.FileName));

        var markdownEditor = new Editor { AutoSize = EditorAutoSizeOption.TextChanges, Placeholder = "Markdown" };
        markdownEditor.SetBinding(Editor.TextProperty, nameof(BidWorkspaceViewModel.ProposalDocText));
        markdownEditor.SetBinding(IsVisibleProperty, nameof(BidWorkspaceViewModel.ProposalDocIsMarkdown));
        // Every TextChanged of the markdown source editor, whether typed or set through the
        // binding, runs MarkProposalDocDirtyCommand.
        var markDirty = new EventToCommandBehavior { EventName = nameof(Editor.TextChanged) };
        // The binding takes the editor as its source and walks BindingContext, so the behavior
        // reaches the command through the editor's own context.
        markDirty.SetBinding(EventToCommandBehavior.CommandProperty,
            new Binding("BindingContext." + nameof(BidWorkspaceViewModel.MarkProposalDocDirtyCommand), source: markdownEditor));
        markdownEditor.Behaviors.Add(markDirty);

        // The rendered editor of a markdown draft; the editor below keeps its markdown source.
        _proposalEditor = new MarkdownWysiwyg();
        // The rendered editor and the markdown source editor share ProposalDocText and both show
        // only while ProposalDocIsMarkdown is true; the rendered one reports edits through
        // EditedCommand, bound to the same dirty command.
        _proposalEditor.SetBinding(MarkdownWysiwyg.MarkdownProperty, nameof(BidWorkspaceViewModel.ProposalDocText));
        _proposalEditor.SetBinding(MarkdownWysiwyg.DocumentDirectoryProperty, nameof(BidWorkspaceViewModel.ProposalDocDirectory));
        _proposalEditor.SetBinding(MarkdownWysiwyg.EditedCommandProperty, nameof(BidWorkspaceViewModel.MarkProposalDocDirtyCommand));
        _proposalEditor.SetBinding(IsVisibleProperty, nameof(BidWorkspaceViewModel.ProposalDocIsMarkdown));

        var docDirectory = new Label { FontSize = 12 };
        docDirectory.SetBinding(Label.TextProperty, nameof(BidWorkspaceViewModel.ProposalDocDirectory));

        // Plain text documents are edited here instead; it shares ProposalDocText but shows only
        // while ProposalDocIsPlain is true, and it has no TextChanged behavior attached.
        var plainEditor = new Editor { AutoSize = EditorAutoSizeOption.TextChanges, Placeholder = "Text" };
        plainEditor.SetBinding(Editor.TextProperty, nameof(BidWorkspaceViewModel.ProposalDocText));
        plainEditor.SetBinding(IsVisibleProperty, nameof(BidWorkspaceViewModel.ProposalDocIsPlain));

        // Children stack top to bottom in this order: the file name, the rendered editor, the
        // markdown source, the document directory and the plain editor.
        var selectedDocPanel = new VerticalStackLayout {
            Spacing = 6,
            Children = { fileName, _proposalEditor, markdownEditor, docDirectory, plainEditor }
        };
        // The whole panel is hidden until HasSelectedProposalDoc is true.
        selectedDocPanel.SetBinding(IsVisibleProperty, nameof(BidWorkspaceViewModel.HasSelectedProposalDoc));

        // Stacks the sections top to bottom: the AI tools, the iterate tools, the status, the
        // summary, the toolbar, the document list and the selected document.
        return new VerticalStackLayout {
            Spacing = 10,
            Children = {
                draftTools,
                iterateTools,
                draftStatus,
                docsSummary,
                docsToolbar,
                documentList,
                selectedDocPanel,
            }
        };
    }

    // Outline, compliance checklist and clarification questions.
    private View BuildBidItemsView() {
        // Each of the three item kinds gets an add button above its list; only outline generation
        // has an enabled binding, which follows AzureAiConfigured, and the other buttons bind just
        // a command.
        return new VerticalStackLayout {
            Spacing = 10,
            Children = {
                new HorizontalStackLayout {
                    Spacing = 8,
                    Children = {
                        CreateCommandButton("Generate outline",
                            nameof(BidWorkspaceViewModel.GenerateOutlineCommand),
                            nameof(BidWorkspaceViewModel.AzureAiConfigured)),
                        CreateCommandButton("Add section", nameof(BidWorkspaceViewModel.AddOutlineCommand)),
                    }
                },
                CreateListView(nameof(BidWorkspaceViewModel.Outline), CreateOutlineRowTemplate()),
                CreateCommandButton("Add requirement", nameof(BidWorkspaceViewModel.AddComplianceCommand)),
                CreateListView(nameof(BidWorkspaceViewModel.Compliance), CreateComplianceRowTemplate()),
                CreateCommandButton("Add question", nameof(BidWorkspaceViewModel.AddQuestionCommand)),
                CreateListView(nameof(BidWorkspaceViewModel.Questions), CreateQuestionRowTemplate()),
            }
        };
    }
}
