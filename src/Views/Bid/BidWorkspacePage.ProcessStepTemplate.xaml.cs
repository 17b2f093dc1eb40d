/*
 * Builds the process-step item template, where each row pairs a radio button two-way bound to the
 * step's IsActive with a caption that turns bold while active.
 */
using ProcurementMaui.Models;
using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views.Bid;

[QueryProperty(nameof(OpportunityId), "id")]
[QueryProperty(nameof(Section), "section")]
public partial class BidWorkspacePage : ContentPage
{
    private static DataTemplate CreateProcessStepTemplate()
    {
        // The factory runs for each realized item, so every row gets its own controls and trigger.
        return new DataTemplate(() =>
        {
            var selector = new RadioButton();
            selector.SetBinding(RadioButton.ValueProperty, nameof(BidProcessStep.Key));
            // Two-way mode writes a tap back to the step's IsActive.
            selector.SetBinding(RadioButton.IsCheckedProperty, new Binding(nameof(BidProcessStep.IsActive), BindingMode.TwoWay));

            var caption = new Label { VerticalOptions = LayoutOptions.Center };
            caption.SetBinding(Label.TextProperty, nameof(BidProcessStep.Caption));

            // The trigger reads the same IsActive, so bolding follows changes from the radio
            // button or from code.
            var activeTrigger = new DataTrigger(typeof(Label))
            {
                Binding = new Binding(nameof(BidProcessStep.IsActive)),
                Value = true
            };
            activeTrigger.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold });
            caption.Triggers.Add(activeTrigger);

            return new HorizontalStackLayout
            {
                Children = { selector, caption }
            };
        });
    }
}
