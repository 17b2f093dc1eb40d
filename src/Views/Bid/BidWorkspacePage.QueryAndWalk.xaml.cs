/*
 * Builds, in code, the bid workspace page's boilerplate, walk, steering and copilot-prompt
 * sections; every control binds by property name to the page's BidWorkspaceViewModel, which the
 * built views take up as their BindingContext once placed on the page. Two static helpers make the
 * repeated pieces: a label that shows only while its bound string has text, and a button bound to
 * a view-model command. Which panels show is set by view-model flags such as WalkMode, ShowWalkWhy
 * and ShowCopilotPrompt, so the view model, not this code, decides what the user sees.
 */
using CommunityToolkit.Maui.Converters;
using Microsoft.Maui.Controls;
using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views.Bid;

[QueryProperty(nameof(OpportunityId), "id")]
[QueryProperty(nameof(Section),      "section")]
public partial class BidWorkspacePage : ContentPage
{
    /// <summary>
    /// The setter writes into the view model through a null-forgiving cast; the constructor sets
    /// the view model before Shell applies the "id" query value. Setting OpportunityId starts the
    /// load. The getter returns an empty string while no such view model is set.
    /// </summary>
    public string OpportunityId { get => (BindingContext as BidWorkspaceViewModel)?.OpportunityId ?? ""; set => (BindingContext as BidWorkspaceViewModel)!.OpportunityId = value; }
    /// <summary>
    /// The "section" query value (a section or process-step key) selects that section and step
    /// through ApplyIncomingSection; the getter gives the section shown, or an empty string.
    /// </summary>
    public string Section       { get => (BindingContext as BidWorkspaceViewModel)?.Section ?? ""; set => (BindingContext as BidWorkspaceViewModel)!.ApplyIncomingSection(value); }

    /// <summary>
    /// One converter instance serves every hint label; it turns the bound string into true only
    /// when it is neither null nor empty.
    /// </summary>
    private static readonly IsStringNotNullOrEmptyConverter NotEmpty = new();

    /// <summary>
    /// Binds both Text and IsVisible to the same path, so the label takes no space until the view
    /// model puts text there: an empty WalkStatus hides it, and any non-empty status shows it.
    /// </summary>
    private static Label HintLabel(string path)
    {
        var label = new Label();
        label.SetBinding(Label.TextProperty, path);
        label.SetBinding(VisualElement.IsVisibleProperty, new Binding(path, converter: NotEmpty));
        return label;
    }

    /// <summary>
    /// The binding path names the command property, so renaming it on the view model breaks the
    /// button without a compile error; nameof at the call sites guards against that.
    /// </summary>
    private static Button CommandButton(string text, string commandPath, string? parameter = null)
    {
        var button = new Button { Text = text };
        button.SetBinding(Button.CommandProperty, commandPath);
        // CommandParameter is left unset when none is given, so only the settle buttons pass a
        // value to their shared command.
        if (parameter != null)
            button.CommandParameter = parameter;
        return button;
    }

    /// <summary>
    /// Entry.Text and Editor.Text bind two-way by default, so typing writes straight into BpTitle,
    /// BpCategory and BpBody; the Save button runs its command on whatever those properties hold at
    /// that moment.
    /// </summary>
    private View BuildBoilerplateSection()
    {
        var title = new Entry { Placeholder = "Title" };
        title.SetBinding(Entry.TextProperty, nameof(BidWorkspaceViewModel.BpTitle));

        var category = new Entry { Placeholder = "Category" };
        category.SetBinding(Entry.TextProperty, nameof(BidWorkspaceViewModel.BpCategory));

        var body = new Editor { Placeholder = "Text", AutoSize = EditorAutoSizeOption.TextChanges };
        body.SetBinding(Editor.TextProperty, nameof(BidWorkspaceViewModel.BpBody));

        var list = new CollectionView();
        list.SetBinding(ItemsView.ItemsSourceProperty, nameof(BidWorkspaceViewModel.Boilerplate));
        // Items in the Boilerplate collection are drawn by the template that
        // CreateBoilerplateTemplate returns.
        list.ItemTemplate = CreateBoilerplateTemplate();

        return new VerticalStackLayout
        {
            Spacing = 6,
            Children =
            {
                title,
                category,
                body,
                CommandButton("Save", nameof(BidWorkspaceViewModel.SaveBoilerplateCommand)),
                list
            }
        };
    }

    /// <summary>
    /// The switch writes WalkMode two-way, and the whole walk panel below follows that same
    /// property, so turning the switch off hides every walk control at once.
    /// </summary>
    private View BuildWalkSection()
    {
        var walkMode = new Switch();
        walkMode.SetBinding(Switch.IsToggledProperty, nameof(BidWorkspaceViewModel.WalkMode));

        var progress = new Label();
        progress.SetBinding(Label.TextProperty, nameof(BidWorkspaceViewModel.WalkProgressLabel));

        var reference = new Label { FontAttributes = FontAttributes.Bold };
        reference.SetBinding(Label.TextProperty, nameof(BidWorkspaceViewModel.CurrentWalkRef));

        var verdict = new Label();
        verdict.SetBinding(Label.TextProperty, nameof(BidWorkspaceViewModel.CurrentWalkVerdict));

        var text = new Label();
        text.SetBinding(Label.TextProperty, nameof(BidWorkspaceViewModel.CurrentWalkText));

        var meta = new Label();
        meta.SetBinding(Label.TextProperty, nameof(BidWorkspaceViewModel.CurrentWalkMeta));

        var chat = new CollectionView();
        chat.SetBinding(ItemsView.ItemsSourceProperty, nameof(BidWorkspaceViewModel.Chat));
        chat.ItemTemplate = CreateChatRowTemplate();

        var input = new Entry { Placeholder = "Ask about this item" };
        input.SetBinding(Entry.TextProperty, nameof(BidWorkspaceViewModel.WalkInput));

        // The chat panel (meta text, message list, input and Send) sits inside the walk panel, so
        // it shows only when both WalkMode and ShowWalkWhy are true.
        var why = new VerticalStackLayout
        {
            Spacing = 6,
            Children =
            {
                meta,
                chat,
                input,
                CommandButton("Send", nameof(BidWorkspaceViewModel.SendWalkChatCommand))
            }
        };
        // Only the view model changes ShowWalkWhy here, through the Why? button's
        // ToggleWalkWhyCommand.
        why.SetBinding(VisualElement.IsVisibleProperty, nameof(BidWorkspaceViewModel.ShowWalkWhy));

        // Top to bottom: progress, Previous/Next/Stop, the current item's reference, verdict and
        // text, its excerpt when non-empty, the Why?/catalog row, the chat panel, the settle row
        // and the status line.
        var panel = new VerticalStackLayout
        {
            Spacing = 6,
            Children =
            {
                progress,
                new HorizontalStackLayout
                {
                    Spacing = 6,
                    Children =
                    {
                        CommandButton("Previous", nameof(BidWorkspaceViewModel.PrevWalkCommand)),
                        CommandButton("Next", nameof(BidWorkspaceViewModel.NextWalkCommand)),
                        CommandButton("Stop", nameof(BidWorkspaceViewModel.StopWalkCommand))
                    }
                },
                reference,
                verdict,
                text,
                HintLabel(nameof(BidWorkspaceViewModel.CurrentWalkExcerpt)),
                new HorizontalStackLayout
                {
                    Spacing = 6,
                    Children =
                    {
                        CommandButton("Why?", nameof(BidWorkspaceViewModel.ToggleWalkWhyCommand)),
                        CommandButton("Catalog search", nameof(BidWorkspaceViewModel.OpenCatalogSearchCommand))
                    }
                },
                why,
                new HorizontalStackLayout
                {
                    Spacing = 6,
                    Children =
                    {
                        CommandButton("Met", nameof(BidWorkspaceViewModel.SettleWalkCommand), "met"),
                        CommandButton("Partial", nameof(BidWorkspaceViewModel.SettleWalkCommand), "partial"),
                        CommandButton("Gap", nameof(BidWorkspaceViewModel.SettleWalkCommand), "gap")
                    }
                },
                HintLabel(nameof(BidWorkspaceViewModel.WalkStatus))
            }
        };
        // Binds to the same WalkMode property as the switch, so the panel follows the toggle.
        panel.SetBinding(VisualElement.IsVisibleProperty, nameof(BidWorkspaceViewModel.WalkMode));

        return new VerticalStackLayout
        {
            Spacing = 6,
            // The label beside the switch names it.
            Children = { new HorizontalStackLayout { Spacing = 6, Children = { walkMode, new Label { Text = "Walk one by one" } } }, panel }
        };
    }

    /// <summary>
    /// Two guidance editors, each followed by its own Save button, so saving one does not depend on
    /// the other's text; UpcomingFactsHint appears between them only when it has text.
    /// </summary>
    private View BuildSteeringSection()
    {
        var thisSteering = new Editor { Placeholder = "Guidance for this proposal", AutoSize = EditorAutoSizeOption.TextChanges };
        thisSteering.SetBinding(Editor.TextProperty, nameof(BidWorkspaceViewModel.ThisProposalSteering));

        var upcoming = new Editor { Placeholder = "Guidance for upcoming proposals", AutoSize = EditorAutoSizeOption.TextChanges };
        upcoming.SetBinding(Editor.TextProperty, nameof(BidWorkspaceViewModel.UpcomingSteering));

        return new VerticalStackLayout
        {
            Spacing = 6,
            Children =
            {
                thisSteering,
                CommandButton("Save", nameof(BidWorkspaceViewModel.SaveThisSteeringCommand)),
                HintLabel(nameof(BidWorkspaceViewModel.UpcomingFactsHint)),
                upcoming,
                CommandButton("Save", nameof(BidWorkspaceViewModel.SaveUpcomingSteeringCommand)),
                HintLabel(nameof(BidWorkspaceViewModel.SteeringStatus))
            }
        };
    }

    /// <summary>
    /// Holds only a Close button; ShowCopilotPrompt decides whether it shows, and the Close command
    /// is how the user dismisses it.
    /// </summary>
    private View BuildCopilotPrompt()
    {
        var prompt = new VerticalStackLayout
        {
            Spacing = 6,
            Children =
            {
                CommandButton("Close", nameof(BidWorkspaceViewModel.CloseCopilotPromptCommand))
            }
        };
        prompt.SetBinding(VisualElement.IsVisibleProperty, nameof(BidWorkspaceViewModel.ShowCopilotPrompt));
        return prompt;
    }
}
