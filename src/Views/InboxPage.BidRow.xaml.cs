/*
 * Builds in code the card shown for each bid in the inbox list. The card is a bordered grid with
 * four rows. The first row is a header, with the title and buyer lines on the left and the score
 * lines on the right; the others hold the description, the fit insight and a row of action
 * buttons. Texts, visibility and trigger states come from bindings to properties of the row's
 * item. Styles, converters and colours are looked up in the page's resources first and then the
 * application's. The buttons send commands to the page's view model with the row item as the
 * parameter. The field `root` has to be set before `LoadDataTemplate` runs, because the name
 * lookup and the resource lookups go through it.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace ProcurementMaui.Views;

public partial class InboxPage
{
    private sealed partial class BidItemTemplate
    {
        /// <summary>The page whose name scope holds "InboxRoot" and whose resources win lookups.</summary>
        internal InboxPage root = null!;

        internal object LoadDataTemplate()
        {
            // Looks up the page element named "InboxRoot" once, and every action button shares it
            // as its binding source. If `root` is null, this is null too.
            object inboxRoot = root?.FindByName("InboxRoot");

            var titleLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                FontSize = 14,
                LineBreakMode = LineBreakMode.WordWrap
            };
            titleLabel.SetBinding(Label.TextProperty, "Title");

            var buyerCloseLabel = new Label
            {
                Style = LookupResource("MutedLabel") as Style,
                FontSize = 12,
                LineBreakMode = LineBreakMode.TailTruncation,
                MaxLines = 1
            };
            buyerCloseLabel.SetBinding(Label.TextProperty, "BuyerCloseLine");

            var buyerSiteLabel = new Label
            {
                FontSize = 12,
                LineBreakMode = LineBreakMode.TailTruncation,
                MaxLines = 1
            };
            buyerSiteLabel.SetBinding(Label.TextProperty, "BuyerSiteLine");
            // The site line appears only while the item's HasBuyerStatus is true.
            buyerSiteLabel.SetBinding(VisualElement.IsVisibleProperty, "HasBuyerStatus");

            // Both triggers watch BuyerUnknown and each sets a theme-aware colour, so the site
            // line is coloured in either state. The unknown case also turns the text bold, in the
            // danger colour.
            var unknownBuyerTrigger = new DataTrigger(typeof(Label))
            {
                Binding = new Binding("BuyerUnknown"),
                Value = "True"
            };
            unknownBuyerTrigger.Setters.Add(new Setter
            {
                Property = Label.TextColorProperty,
                Value = CreateThemeBinding("AppDanger", "AppDangerDark")
            });
            unknownBuyerTrigger.Setters.Add(new Setter
            {
                Property = Label.FontAttributesProperty,
                Value = FontAttributes.Bold
            });
            buyerSiteLabel.Triggers.Add(unknownBuyerTrigger);

            var knownBuyerTrigger = new DataTrigger(typeof(Label))
            {
                Binding = new Binding("BuyerUnknown"),
                Value = "False"
            };
            knownBuyerTrigger.Setters.Add(new Setter
            {
                Property = Label.TextColorProperty,
                Value = CreateThemeBinding("AppMuted", "AppMutedDark")
            });
            buyerSiteLabel.Triggers.Add(knownBuyerTrigger);

            // The info stack sits in the header grid's first column, which is star-sized. It takes
            // whatever width the score column leaves, so that is the width the title wraps within.
            var infoStack = new VerticalStackLayout { Spacing = 2 };
            infoStack.Children.Add(titleLabel);
            infoStack.Children.Add(buyerCloseLabel);
            infoStack.Children.Add(buyerSiteLabel);

            var heuristicLabel = new Label
            {
                FontSize = 12,
                HorizontalTextAlignment = TextAlignment.End
            };
            heuristicLabel.SetBinding(Label.TextProperty, "HeuristicLine");

            var aiLabel = new Label
            {
                FontSize = 12,
                HorizontalTextAlignment = TextAlignment.End
            };
            aiLabel.SetBinding(Label.TextProperty, "AiLine");

            var recommendationLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                FontSize = 11,
                HorizontalTextAlignment = TextAlignment.End
            };
            recommendationLabel.SetBinding(Label.TextProperty, "RecommendationLabel");
            // The recommendation line collapses when HasRecommendation is false, so the score
            // stack shrinks to two lines.
            recommendationLabel.SetBinding(VisualElement.IsVisibleProperty, "HasRecommendation");

            var scoreStack = new VerticalStackLayout
            {
                Spacing = 2,
                HorizontalOptions = LayoutOptions.End
            };
            // Column 1 is Auto-sized, so the score stack is only as wide as its longest line, and
            // it stays pinned to the card's right edge.
            Grid.SetColumn(scoreStack, 1);
            scoreStack.Children.Add(heuristicLabel);
            scoreStack.Children.Add(aiLabel);
            scoreStack.Children.Add(recommendationLabel);

            var headerGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 12
            };
            headerGrid.Children.Add(infoStack);
            headerGrid.Children.Add(scoreStack);

            var descriptionLabel = new Label
            {
                Style = LookupResource("MutedLabel") as Style,
                FontSize = 12,
                LineBreakMode = LineBreakMode.WordWrap,
                MaxLines = 2
            };
            // The content grid's rows are 0 for the header, 1 for the description, 2 for the fit
            // insight and 3 for the actions. The header grid stays in row 0 by default.
            Grid.SetRow(descriptionLabel, 1);
            descriptionLabel.SetBinding(Label.TextProperty, "Description");
            // Visibility is the Description passed through the StringNotEmptyConverter resource,
            // while the text binds to Description directly.
            descriptionLabel.SetBinding(VisualElement.IsVisibleProperty,
                new Binding("Description", converter: LookupResource("StringNotEmptyConverter") as IValueConverter));

            var fitInsightLabel = new Label
            {
                FontSize = 12,
                LineBreakMode = LineBreakMode.WordWrap,
                MaxLines = 3
            };
            Grid.SetRow(fitInsightLabel, 2);
            fitInsightLabel.SetBinding(Label.TextProperty, "FitInsight");
            fitInsightLabel.SetBinding(VisualElement.IsVisibleProperty, "HasFitInsight");

            // Binds Command to the path "BindingContext.<commandName>" on the InboxRoot element,
            // so the command comes from the page's view model and not from the row item.
            // CommandParameter binds to ".", which is the row's own item. For example, "Skip"
            // calls BindingContext.MarkNotInterestedCommand with the bid in that row.
            Button CreateActionButton(string text, string styleKey, string commandName)
            {
                var button = new Button
                {
                    Text = text,
                    Style = LookupResource(styleKey) as Style
                };
                button.SetBinding(Button.CommandProperty, new Binding("BindingContext." + commandName, source: inboxRoot));
                button.SetBinding(Button.CommandParameterProperty, new Binding("."));
                return button;
            }

            var catalogFitButton = CreateActionButton("Catalog fit", "CompactActionButton", "CatalogFitCommand");
            // Catalog fit is disabled while the item's IsFitting is true, through
            // InvertedBoolConverter. During that time the activity indicator added at the end of
            // the row is visible and running.
            catalogFitButton.SetBinding(VisualElement.IsEnabledProperty,
                new Binding("IsFitting", converter: LookupResource("InvertedBoolConverter") as IValueConverter));

            var fittingIndicator = new ActivityIndicator
            {
                HeightRequest = 16,
                WidthRequest = 16,
                VerticalOptions = LayoutOptions.Center
            };
            fittingIndicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsFitting");
            fittingIndicator.SetBinding(VisualElement.IsVisibleProperty, "IsFitting");

            var actionStack = new HorizontalStackLayout { Spacing = 6 };
            Grid.SetRow(actionStack, 3);
            actionStack.Children.Add(catalogFitButton);
            actionStack.Children.Add(CreateActionButton("Interested", "CompactActionButton", "MarkInterestedCommand"));
            actionStack.Children.Add(CreateActionButton("Skip", "SecondaryButton", "MarkNotInterestedCommand"));
            actionStack.Children.Add(CreateActionButton("N/A", "SecondaryButton", "MarkNotApplicableCommand"));
            // Only "Catalog fit" has its enabled state bound. The other four buttons stay enabled
            // while a fit is running.
            actionStack.Children.Add(CreateActionButton("Open", "SecondaryButton", "OpenBidCommand"));
            actionStack.Children.Add(fittingIndicator);

            var contentGrid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto)
                },
                RowSpacing = 6
            };
            contentGrid.Children.Add(headerGrid);
            contentGrid.Children.Add(descriptionLabel);
            contentGrid.Children.Add(fitInsightLabel);
            contentGrid.Children.Add(actionStack);

            // The 8-unit bottom margin spaces consecutive cards in the list. The RowCard style
            // supplies the rest of the card's look.
            var card = new Border
            {
                Style = LookupResource("RowCard") as Style,
                Padding = new Thickness(12, 10),
                Margin = new Thickness(0, 0, 0, 8),
                Content = contentGrid
            };
            return card;
        }

        /// <summary>
        /// Page resources win over application resources with the same key. An unknown key returns
        /// null, and callers cast with `as`, so a missing or wrongly typed resource leaves that
        /// style, converter or colour unset instead of throwing.
        /// </summary>
        private object LookupResource(string key)
        {
            if (root is VisualElement page && page.Resources.TryGetValue(key, out var pageValue))
                return pageValue;
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out var appValue))
                return appValue;
            return null;
        }

        /// <summary>
        /// Resolves both colour resources now and returns a binding that follows the app's light or
        /// dark theme. AppThemeBindingExtension needs a value target to learn the property type (a
        /// null provider throws), so it is told the colours are for Label.TextColor, the only
        /// property the triggers above set with it.
        /// </summary>
        private BindingBase CreateThemeBinding(string lightKey, string darkKey)
        {
            var themeBinding = new AppThemeBindingExtension
            {
                Light = LookupResource(lightKey),
                Dark = LookupResource(darkKey)
            };
            // The cast to the generic IMarkupExtension<BindingBase> gives a typed BindingBase,
            // which a Setter can take as its Value.
            return ((IMarkupExtension<BindingBase>)themeBinding).ProvideValue(new TextColorTarget());
        }

        /// <summary>
        /// This is a minimal service provider. It answers only IProvideValueTarget, with itself,
        /// and returns null for every other service type. It reports no target object and only
        /// Label.TextColorProperty as the target property.
        /// </summary>
        private sealed class TextColorTarget : IServiceProvider, IProvideValueTarget
        {
            public object TargetObject => null!;

            public object TargetProperty => Label.TextColorProperty;

            public object? GetService(Type serviceType) => serviceType == typeof(IProvideValueTarget) ? this : null;
        }
    }
}
