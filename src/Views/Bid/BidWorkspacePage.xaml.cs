/*
 * Builds the evaluate section of the bid workspace page in code: buttons, labels, lists, pickers
 * and an editor, each bound by property name to BidWorkspaceViewModel and stacked in display
 * order. No BindingContext is set here, so every binding resolves against the context the returned
 * view inherits once placed in the page. Buttons forward taps to view model commands, while labels
 * and lists read view model state. The two pickers and the editor write choices back through
 * two-way bindings. Optional parts show or hide from boolean flags or from string properties
 * passed through a not-empty converter.
 */
using CommunityToolkit.Maui.Converters;
using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views.Bid;

public partial class BidWorkspacePage
{
    /// <summary>评估切片：适配说明、AI 判断、匹配/缺口、评分与投标决策。</summary>
    private View BuildEvaluateSection()
    {
        // One converter instance is shared by every visibility binding below that tests a string;
        // it yields true for a non-null, non-empty string, so a label bound through it takes no
        // space while its text is null or "".
        var notEmpty = new IsStringNotNullOrEmptyConverter();

        var copyPromptButton = new Button { Text = "复制提示词" };
        // Binding with nameof makes renaming a view model member a compile error here instead of a
        // binding that silently finds nothing at runtime.
        copyPromptButton.SetBinding(Button.CommandProperty, nameof(BidWorkspaceViewModel.CopyCursorFeatureDbPromptCommand));

        var openToolsButton = new Button { Text = "打开工具目录" };
        openToolsButton.SetBinding(Button.CommandProperty, nameof(BidWorkspaceViewModel.OpenToolsFolderCommand));

        var goEvaluateButton = new Button { Text = "去评估" };
        goEvaluateButton.SetBinding(Button.CommandProperty, nameof(BidWorkspaceViewModel.GoEvaluateCommand));

        var fitExplainPanel = new VerticalStackLayout();
        // The panel and the collapse button inside it are shown together only while HasFitExplain
        // is true; hiding them relies on the command changing that flag.
        fitExplainPanel.SetBinding(IsVisibleProperty, nameof(BidWorkspaceViewModel.HasFitExplain));
        var hideFitExplainButton = new Button { Text = "收起" };
        hideFitExplainButton.SetBinding(Button.CommandProperty, nameof(BidWorkspaceViewModel.HideFitExplainCommand));
        var fitExplainLabel = new Label();
        fitExplainLabel.SetBinding(Label.TextProperty, nameof(BidWorkspaceViewModel.FitExplainText));
        fitExplainPanel.Children.Add(hideFitExplainButton);
        fitExplainPanel.Children.Add(fitExplainLabel);

        var aiHonestTakeLabel = new Label();
        // The same property drives both visibility and text, so an empty AiHonestTake hides the
        // label rather than leaving a blank row.
        aiHonestTakeLabel.SetBinding(IsVisibleProperty, nameof(BidWorkspaceViewModel.AiHonestTake), converter: notEmpty);
        aiHonestTakeLabel.SetBinding(Label.TextProperty, nameof(BidWorkspaceViewModel.AiHonestTake));

        var aiCaveatsView = new CollectionView();
        // Unlike the labels, the caveat list uses a separate boolean flag for visibility, so the
        // flag and the AiCaveats collection have to be kept in step by the view model.
        aiCaveatsView.SetBinding(IsVisibleProperty, nameof(BidWorkspaceViewModel.HasAiCaveats));
        aiCaveatsView.SetBinding(ItemsView.ItemsSourceProperty, nameof(BidWorkspaceViewModel.AiCaveats));

        var matchItemsView = new CollectionView();
        matchItemsView.SetBinding(ItemsView.ItemsSourceProperty, nameof(BidWorkspaceViewModel.MatchItems));
        // Matches and gaps each call the same template factory, so both lists render their rows
        // with one layout.
        matchItemsView.ItemTemplate = CreateFitSnapshotRowTemplate();

        var gapItemsView = new CollectionView();
        gapItemsView.SetBinding(ItemsView.ItemsSourceProperty, nameof(BidWorkspaceViewModel.GapItems));
        gapItemsView.ItemTemplate = CreateFitSnapshotRowTemplate();

        var scoreRowsView = new CollectionView();
        // Match, gap and score lists have no visibility binding and stay in the layout even when
        // their collections are empty.
        scoreRowsView.SetBinding(ItemsView.ItemsSourceProperty, nameof(BidWorkspaceViewModel.ScoreRows));
        scoreRowsView.ItemTemplate = CreateScoreRowTemplate();

        var refreshJudgmentButton = new Button { Text = "刷新判断" };
        refreshJudgmentButton.SetBinding(Button.CommandProperty, nameof(BidWorkspaceViewModel.RefreshJudgmentCommand));

        var applyWeightButton = new Button { Text = "采用推荐权重" };
        applyWeightButton.SetBinding(Button.CommandProperty, nameof(BidWorkspaceViewModel.ApplyWeightRecommendationCommand));

        var exportRoadmapButton = new Button { Text = "导出路线图" };
        exportRoadmapButton.SetBinding(Button.CommandProperty, nameof(BidWorkspaceViewModel.ExportRoadmapCommand));

        var suggestedDecisionLabel = new Label();
        suggestedDecisionLabel.SetBinding(IsVisibleProperty, nameof(BidWorkspaceViewModel.SuggestedDecision), converter: notEmpty);
        suggestedDecisionLabel.SetBinding(Label.TextProperty, nameof(BidWorkspaceViewModel.SuggestedDecision));

        var weightClassReasonLabel = new Label();
        // This label has no visibility binding, so it remains visible when WeightClassReason is
        // empty.
        weightClassReasonLabel.SetBinding(Label.TextProperty, nameof(BidWorkspaceViewModel.WeightClassReason));

        var roughOverallLabel = new Label();
        roughOverallLabel.SetBinding(IsVisibleProperty, nameof(BidWorkspaceViewModel.RoughOverallLabel), converter: notEmpty);
        roughOverallLabel.SetBinding(Label.TextProperty, nameof(BidWorkspaceViewModel.RoughOverallLabel));

        var gapThemesView = new CollectionView();
        gapThemesView.SetBinding(ItemsView.ItemsSourceProperty, nameof(BidWorkspaceViewModel.GapThemes));
        gapThemesView.ItemTemplate = CreateGapThemeTemplate();
        gapThemesView.SetBinding(IsVisibleProperty, nameof(BidWorkspaceViewModel.HasGapThemes));

        var tableScoresView = new CollectionView();
        tableScoresView.SetBinding(ItemsView.ItemsSourceProperty, nameof(BidWorkspaceViewModel.TableScores));
        tableScoresView.ItemTemplate = CreateTableScoreTemplate();
        tableScoresView.SetBinding(IsVisibleProperty, nameof(BidWorkspaceViewModel.HasTableScores));

        var decisionPicker = new Picker { Title = "投标决策" };
        decisionPicker.SetBinding(Picker.ItemsSourceProperty, nameof(BidWorkspaceViewModel.DecisionChoices));
        // TwoWay lets a picker selection set Decision on the view model, and a change to Decision
        // from code moves the selection; the selected item must be one of DecisionChoices to show.
        decisionPicker.SetBinding(Picker.SelectedItemProperty, nameof(BidWorkspaceViewModel.Decision), BindingMode.TwoWay);

        var weightPicker = new Picker { Title = "权重档位" };
        weightPicker.SetBinding(Picker.ItemsSourceProperty, nameof(BidWorkspaceViewModel.WeightChoices));
        weightPicker.SetBinding(Picker.SelectedItemProperty, nameof(BidWorkspaceViewModel.WeightClass), BindingMode.TwoWay);

        var rationaleEditor = new Editor { Placeholder = "决策理由" };
        // TwoWay pushes each edit of the rationale text into the view model as the user types.
        rationaleEditor.SetBinding(Editor.TextProperty, nameof(BidWorkspaceViewModel.Rationale), BindingMode.TwoWay);

        var decideTools = new HorizontalStackLayout();
        // The three decision tools share one row whose visibility follows ShowDecideTools as a
        // group.
        decideTools.SetBinding(IsVisibleProperty, nameof(BidWorkspaceViewModel.ShowDecideTools));
        var saveScorecardButton = new Button { Text = "保存评分卡" };
        saveScorecardButton.SetBinding(Button.CommandProperty, nameof(BidWorkspaceViewModel.SaveScorecardCommand));
        var refreshAiFitButton = new Button { Text = "AI 重新评估" };
        refreshAiFitButton.SetBinding(Button.CommandProperty, nameof(BidWorkspaceViewModel.RefreshAiFitCommand));
        // The AI re-evaluation button is disabled while AzureAiConfigured is false.
        refreshAiFitButton.SetBinding(IsEnabledProperty, nameof(BidWorkspaceViewModel.AzureAiConfigured));
        var noBidArchiveButton = new Button { Text = "不投标并归档" };
        noBidArchiveButton.SetBinding(Button.CommandProperty, nameof(BidWorkspaceViewModel.NoBidArchiveCommand));
        decideTools.Children.Add(saveScorecardButton);
        decideTools.Children.Add(refreshAiFitButton);
        decideTools.Children.Add(noBidArchiveButton);

        var docReportLabel = new Label();
        docReportLabel.SetBinding(Label.TextProperty, nameof(BidWorkspaceViewModel.DocReportSummary));

        var root = new VerticalStackLayout();
        // The section hides itself when Section equals "deliverables"; for any other value the
        // trigger is inactive and IsVisible reverts to its default of true.
        root.Triggers.Add(new DataTrigger(typeof(VerticalStackLayout))
        {
            Binding = new Binding(nameof(BidWorkspaceViewModel.Section)),
            Value = "deliverables",
            Setters = { new Setter { Property = IsVisibleProperty, Value = false } }
        });

        // Children are added in the order they appear top to bottom, so reordering these lines
        // reorders the section on screen.
        root.Children.Add(copyPromptButton);
        root.Children.Add(openToolsButton);
        root.Children.Add(goEvaluateButton);
        root.Children.Add(fitExplainPanel);
        root.Children.Add(aiHonestTakeLabel);
        root.Children.Add(aiCaveatsView);
        root.Children.Add(matchItemsView);
        root.Children.Add(gapItemsView);
        root.Children.Add(scoreRowsView);
        root.Children.Add(refreshJudgmentButton);
        root.Children.Add(applyWeightButton);
        root.Children.Add(exportRoadmapButton);
        root.Children.Add(suggestedDecisionLabel);
        root.Children.Add(weightClassReasonLabel);
        root.Children.Add(roughOverallLabel);
        root.Children.Add(gapThemesView);
        root.Children.Add(tableScoresView);
        root.Children.Add(decisionPicker);
        root.Children.Add(weightPicker);
        root.Children.Add(rationaleEditor);
        root.Children.Add(decideTools);
        root.Children.Add(docReportLabel);
        return root;
    }
}
