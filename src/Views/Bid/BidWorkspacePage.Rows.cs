using ProcurementMaui.Models;
using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views.Bid;

// Row templates for the lists the section builders make without one. A row's BindingContext is its
// item, so the row's commands reach the workspace through ViewModelBinding.
public partial class BidWorkspacePage
{
    /// <summary>
    /// A binding to a member of the workspace view model from inside a list row: it resolves
    /// against the first ancestor whose BindingContext is the BidWorkspaceViewModel.
    /// </summary>
    private static Binding ViewModelBinding(string path) =>
        new(path, source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(BidWorkspaceViewModel)));

    private static Button RowButton(string text, string commandPath)
    {
        var button = new Button { Text = text };
        button.SetBinding(Button.CommandProperty, ViewModelBinding(commandPath));
        button.SetBinding(Button.CommandParameterProperty, new Binding("."));
        return button;
    }

    private static Label BoundLabel(string path, bool bold = false)
    {
        var label = new Label { FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None, VerticalOptions = LayoutOptions.Center };
        label.SetBinding(Label.TextProperty, path);
        return label;
    }

    /// <summary>A scorecard dimension: its label and the picked score, written back to Value.</summary>
    private static DataTemplate CreateScoreRowTemplate() => new(() =>
    {
        var score = new Picker();
        score.SetBinding(Picker.TitleProperty, nameof(FitScoreRow.Label));
        // ItemsSource first, so Value finds its entry among the choices.
        score.SetBinding(Picker.ItemsSourceProperty, nameof(FitScoreRow.Choices));
        score.SetBinding(Picker.SelectedItemProperty, nameof(FitScoreRow.Value), BindingMode.TwoWay);
        return new HorizontalStackLayout { Spacing = 6, Children = { BoundLabel(nameof(FitScoreRow.Label)), score } };
    });

    private static DataTemplate CreateGapThemeTemplate() => new(() =>
    {
        var count = new Label { VerticalOptions = LayoutOptions.Center };
        count.SetBinding(Label.TextProperty, new Binding(nameof(GapThemeDto.Count), stringFormat: "{0} requirement(s)"));
        return new HorizontalStackLayout { Spacing = 6, Children = { BoundLabel(nameof(GapThemeDto.Theme), bold: true), count } };
    });

    private static DataTemplate CreateTableScoreTemplate() => new(() =>
    {
        var pct = new Label { VerticalOptions = LayoutOptions.Center };
        pct.SetBinding(Label.TextProperty, new Binding(nameof(TableScoreDto.Pct), stringFormat: "{0:0}%"));
        return new HorizontalStackLayout
        {
            Spacing = 6,
            Children = { BoundLabel(nameof(TableScoreDto.Table), bold: true), BoundLabel(nameof(TableScoreDto.Module)), pct }
        };
    });

    /// <summary>A notice document: its name and state, its text, and the row's actions sheet.</summary>
    private static DataTemplate CreateDocRowTemplate() => new(() => new VerticalStackLayout
    {
        Children =
        {
            BoundLabel(nameof(DocRowModel.Label), bold: true),
            BoundLabel(nameof(DocRowModel.MetaLine)),
            new HorizontalStackLayout
            {
                Spacing = 6,
                Children =
                {
                    RowButton("Open text", nameof(BidWorkspaceViewModel.OpenExtractCommand)),
                    RowButton("Document actions…", nameof(BidWorkspaceViewModel.ShowDocRowMenuCommand)),
                }
            }
        }
    });

    /// <summary>A working file uploaded to the bid.</summary>
    private static DataTemplate CreateWorkingFileTemplate() => new(() =>
    {
        var name = new Label { FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center };
        name.SetBinding(Label.TextProperty, nameof(BidFileDto.Filename));
        return new HorizontalStackLayout
        {
            Spacing = 6,
            Children =
            {
                name,
                BoundLabel(nameof(BidFileDto.Kind)),
                RowButton("Open file", nameof(BidWorkspaceViewModel.OpenBidFileCommand)),
                RowButton("Delete file", nameof(BidWorkspaceViewModel.DeleteBidFileCommand)),
            }
        };
    });

    /// <summary>A file in proposal/: its name and role; a tap selects it (see BuildProposalDraftView).</summary>
    private static DataTemplate CreateProposalDocTemplate() => new(() => new HorizontalStackLayout
    {
        Spacing = 8,
        Children = { BoundLabel(nameof(ProposalDocumentRow.Label), bold: true), BoundLabel(nameof(ProposalDocumentRow.MetaLine)) }
    });

    private static DataTemplate CreateOutlineRowTemplate() => new(() => new HorizontalStackLayout
    {
        Spacing = 8,
        Children =
        {
            BoundLabel(nameof(BidOutlineSectionDto.Title), bold: true),
            BoundLabel(nameof(BidOutlineSectionDto.EvalCriterion)),
            BoundLabel(nameof(BidOutlineSectionDto.Status)),
        }
    });

    private static DataTemplate CreateComplianceRowTemplate() => new(() => new VerticalStackLayout
    {
        Children = { BoundLabel(nameof(BidComplianceDto.Requirement)), BoundLabel(nameof(BidComplianceDto.Status)) }
    });

    private static DataTemplate CreateQuestionRowTemplate() => new(() => new VerticalStackLayout
    {
        Children =
        {
            new HorizontalStackLayout
            {
                Spacing = 8,
                Children = { BoundLabel(nameof(BidQuestionDto.Question)), BoundLabel(nameof(BidQuestionDto.Status)) }
            },
            BoundLabel(nameof(BidQuestionDto.Answer)),
        }
    });

    /// <summary>A chat line: who spoke, then what was said.</summary>
    private static DataTemplate CreateChatRowTemplate() => new(() => new VerticalStackLayout
    {
        Children = { BoundLabel(nameof(BidChatMessageDto.Speaker), bold: true), BoundLabel(nameof(BidChatMessageDto.Content)) }
    });
}
