/*
 * Builds the item template for a list of selectable cards, all in code. Each card is a rounded
 * border holding a title, a muted meta line and a buyer line. The border takes a theme-dependent
 * highlight when the bound item's IsSelected is true. Colors are looked up by key, first in this
 * view's resources and then in the application's. Theme-aware setter values come from running an
 * AppThemeBindingExtension against a hand-made value target that points at the setter's Value
 * property.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.Xaml;
using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views.Controls;

public partial class AppChrome : ContentView
{
    /// <summary>
    /// Builds a new element tree on every call, and its bindings resolve against whatever
    /// BindingContext the card receives.
    /// </summary>
    private object LoadDataTemplate()
    {
        var card = new Border
        {
            Padding = new Thickness(8, 8),
            Margin = new Thickness(0, 0, 0, 4),
            StrokeThickness = 0,
            BackgroundColor = Colors.Transparent,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(8) }
        };

        var selectedBackground = new Setter { Property = VisualElement.BackgroundColorProperty };
        // The setter is passed in so the extension sees Setter.Value as its target, and the result
        // is a binding that picks the light or dark color by app theme.
        selectedBackground.Value = ThemeValue(selectedBackground, Color.FromArgb("#D7E3F4"), Color.FromArgb("#2A3648"));
        var selectedTrigger = new DataTrigger(typeof(Border))
        {
            Binding = new Binding("IsSelected"),
            Value = true
        };
        selectedTrigger.Setters.Add(selectedBackground);
        card.Triggers.Add(selectedTrigger);

        var stack = new VerticalStackLayout { Spacing = 2 };

        var titleLabel = new Label
        {
            FontSize = 12,
            FontAttributes = FontAttributes.Bold,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 2
        };
        titleLabel.SetBinding(Label.TextProperty, new Binding("Title"));
        stack.Children.Add(titleLabel);

        var metaLabel = new Label
        {
            Style = FindResource("MutedLabel") as Style,
            FontSize = 11,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1
        };
        metaLabel.SetBinding(Label.TextProperty, new Binding("ListMeta"));
        stack.Children.Add(metaLabel);

        var buyerLabel = new Label
        {
            FontSize = 11,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1
        };
        buyerLabel.SetBinding(Label.TextProperty, new Binding("BuyerSiteLine"));
        // The buyer line stays hidden unless HasBuyerStatus is true.
        buyerLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasBuyerStatus"));

        var unknownColor = new Setter { Property = Label.TextColorProperty };
        unknownColor.Value = ThemeValue(unknownColor, FindResource("AppDanger"), FindResource("AppDangerDark"));
        var unknownTrigger = new DataTrigger(typeof(Label))
        {
            Binding = new Binding("BuyerUnknown"),
            Value = true
        };
        unknownTrigger.Setters.Add(unknownColor);
        unknownTrigger.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold });
        buyerLabel.Triggers.Add(unknownTrigger);

        var knownColor = new Setter { Property = Label.TextColorProperty };
        knownColor.Value = ThemeValue(knownColor, FindResource("AppMuted"), FindResource("AppMutedDark"));
        // Paired with the true trigger above, so a known buyer gets a muted color. If BuyerUnknown
        // matches neither true nor false, neither trigger applies.
        var knownTrigger = new DataTrigger(typeof(Label))
        {
            Binding = new Binding("BuyerUnknown"),
            Value = false
        };
        knownTrigger.Setters.Add(knownColor);
        buyerLabel.Triggers.Add(knownTrigger);

        stack.Children.Add(buyerLabel);
        card.Content = stack;
        return card;
    }

    private object? FindResource(string key)
    {
        // A local entry wins over an application entry with the same key. The method returns null
        // when neither has the key or when there is no current application.
        if (Resources.TryGetValue(key, out var local))
            return local;
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out var shared))
            return shared;
        return null;
    }

    private static BindingBase ThemeValue(Setter setter, object? light, object? dark)
    {
        var extension = new AppThemeBindingExtension { Light = light, Dark = dark };
        // The cast reaches the typed ProvideValue, which returns the binding rather than setting
        // it.
        return ((IMarkupExtension<BindingBase>)extension).ProvideValue(new SetterValueTarget(setter));
    }

    private sealed class SetterValueTarget : IServiceProvider, IProvideValueTarget
    {
        private readonly Setter _setter;

        public SetterValueTarget(Setter setter) => _setter = setter;

        public object TargetObject => _setter;

        /// <summary>
        /// Found by reflection as the PropertyInfo for Setter.Value.
        /// </summary>
        public object TargetProperty => typeof(Setter).GetProperty(nameof(Setter.Value))!;

        /// <summary>
        /// Answers only IProvideValueTarget, with itself, and returns null for any other service
        /// type.
        /// </summary>
        public object? GetService(Type serviceType) => serviceType == typeof(IProvideValueTarget) ? this : null;
    }
}
