/*
 * Builds the Copilot prompt area as a vertical stack: an editor bound to the prompt text, followed
 * by a button bound to the copy command, both resolved against the inherited binding context.
 */
using Microsoft.Maui.Controls;
using WebView = Microsoft.Maui.Controls.WebView;
using ProcurementMaui.Services;
using ProcurementMaui.ViewModels;
using CommunityToolkit.Mvvm.Messaging;

namespace ProcurementMaui.Views.Bid;

[QueryProperty(nameof(OpportunityId), "id")]
[QueryProperty(nameof(Section), "section")]
public partial class BidWorkspacePage : ContentPage
{
    private View BuildCopilotPromptSection()
    {
        var promptEditor = new Editor();
        // TwoWay lets the user's typing update CopilotPromptText, and lets changes to that
        // property update the editor.
        promptEditor.SetBinding(Editor.TextProperty, nameof(BidWorkspaceViewModel.CopilotPromptText), BindingMode.TwoWay);

        var copyPromptButton = new Button { Text = "Copy prompt" };
        copyPromptButton.SetBinding(Button.CommandProperty, nameof(BidWorkspaceViewModel.CopyCopilotPromptCommand));

        return new VerticalStackLayout
        {
            Children = { promptEditor, copyPromptButton }
        };
    }
}
