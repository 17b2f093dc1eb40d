/*
 * Builds dropdown panels for menu bars from a list of entry descriptors. CreatePanel turns each
 * entry into a separator line or a tappable row, stacks the results in a height-capped ScrollView
 * inside a rounded, shadowed Border, and sends taps back through its two callbacks. Colors come
 * from ThemeColor, which reads named application resources and falls back to fixed values.
 * ThemePanel, ThemeText and Hairline bind a light and a dark choice per element so the panel
 * follows the app theme. BoundsIn works on its own, summing element offsets up the parent chain to
 * find where a view sits inside a popover frame.
 */
using ProcurementMaui.Services;
using Microsoft.Maui.Controls.Shapes;

namespace ProcurementMaui.Helpers;

/// <summary>
/// Dropdown panels for the desktop menu bars: a vertical stack of rows built from
/// <see cref="MenuEntrySpec"/> descriptors — commands (with a check mark when checked),
/// submenus with a chevron, and separators.
/// </summary>
public static class MobileMenuFlyout
{
    /// <summary>Absolute rect of <paramref name="view"/> within <paramref name="ancestor"/> (popover frame).</summary>
    public static Rect BoundsIn(VisualElement view, VisualElement ancestor)
    {
        // Adds the X and Y of the view and of each parent below the ancestor. A view at (10, 5)
        // inside a child placed at (100, 40) in the ancestor gives (110, 45). If the ancestor is
        // not in the chain, the sum runs to the root.
        var x = 0.0;
        var y = 0.0;
        for (VisualElement? e = view; e is not null && e != ancestor; e = e.Parent as VisualElement)
        {
            x += e.X;
            y += e.Y;
        }
        return new Rect(x, y, view.Width, view.Height);
    }

    public static View CreatePanel(
        IReadOnlyList<MenuEntrySpec> entries, double fontFactor, double maxHeight,
        Action<MenuCommandSpec> onCommand, Action<MenuSubmenuSpec> onSubmenu)
    {
        var stack = new VerticalStackLayout { Spacing = 0 };
        // Entries of any other type match no case and are skipped without a row.
        foreach (var entry in entries)
        {
            switch (entry)
            {
                case MenuSeparatorSpec:
                    stack.Add(Hairline());
                    break;
                case MenuCommandSpec item:
                    // The enabled state is read once from CanExecute(null) when the row is built,
                    // so later changes to the command are not reflected in this panel.
                    stack.Add(ItemRow(item.IsChecked ? "✓  " + item.Text : item.Text, null,
                        item.Command.CanExecute(null), fontFactor, () => onCommand(item)));
                    break;
                case MenuSubmenuSpec sub:
                    // Submenu rows are always enabled and show a chevron in the trailing column.
                    stack.Add(ItemRow(sub.Text, "›", true, fontFactor, () => onSubmenu(sub)));
                    break;
            }
        }

        // The height cap is never below 160, so a maxHeight of 90 still allows 160; longer lists
        // scroll.
        var scroll = new ScrollView
        {
            Content = stack,
            VerticalScrollBarVisibility = ScrollBarVisibility.Default,
            MaximumHeightRequest = Math.Max(160, maxHeight),
        };

        // The border width is held between 228 and 360, and 228 matches the minimum width of each
        // row.
        var border = new Border
        {
            StrokeThickness = 1,
            Padding = new Thickness(0, 4),
        };
        border.StrokeShape = new RoundRectangle { CornerRadius = 6 };
        border.MinimumWidthRequest = 228;
        border.MaximumWidthRequest = 360;
        border.Content = scroll;
        border.Shadow = new Shadow
        {
            Radius = 14,
            Opacity = 0.28f,
            Offset = new Point(0, 3),
            Brush = new SolidColorBrush(Color.FromArgb("#66000000")),
        };
        ThemePanel(border);
        return border;
    }

    /// <summary>
    /// Disabled rows are dimmed to 0.45 opacity and get no tap recognizer. The pointer recognizer
    /// is still added so that leaving the row always resets its background.
    /// </summary>
    private static View ItemRow(string text, string? trailing, bool enabled, double fontFactor, Action onTap)
    {
        var label = new Label
        {
            Text = text,
            FontSize = 14 * fontFactor,
            VerticalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.TailTruncation,
            Opacity = enabled ? 1 : 0.45,
        };
        ThemeText(label);

        // The label fills the star column, and the Auto column takes only what the optional
        // trailing glyph needs.
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            Padding = new Thickness(14, 11),
            MinimumWidthRequest = 228,
            BackgroundColor = Colors.Transparent,
        };
        grid.Add(label);
        if (!string.IsNullOrEmpty(trailing))
        {
            var arrow = new Label
            {
                Text = trailing,
                FontSize = 16 * fontFactor,
                VerticalTextAlignment = TextAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0),
                Opacity = 0.7,
            };
            ThemeText(arrow);
            grid.Add(arrow, 1, 0);
        }

        // The hover color is resolved once when the row is built, so it does not follow a later
        // theme switch the way the bound colors do.
        var hover = ThemeColor("Gray200", Color.FromArgb("#DFE5ED"), Color.FromArgb("#2A3648"));
        var pointer = new PointerGestureRecognizer();
        pointer.PointerEntered += (_, _) => { if (enabled) { grid.BackgroundColor = hover; } };
        pointer.PointerExited += (_, _) => { grid.BackgroundColor = Colors.Transparent; };
        grid.GestureRecognizers.Add(pointer);
        if (enabled)
        {
            var tap = new TapGestureRecognizer();
            tap.Tapped += (_, _) => onTap();
            grid.GestureRecognizers.Add(tap);
        }
        return grid;
    }

    private static View Hairline()
    {
        var box = new BoxView { HeightRequest = 1, Margin = new Thickness(10, 5), HorizontalOptions = LayoutOptions.Fill };
        // Both the light and dark values go through ThemeColor, so application resources override
        // the fallbacks for either theme.
        box.SetAppThemeColor(BoxView.ColorProperty,
            ThemeColor("AppHairline", Color.FromArgb("#2410161F"), Color.FromArgb("#1FF3F6FB")),
            ThemeColor("AppHairlineDark", Color.FromArgb("#1FF3F6FB"), Color.FromArgb("#1FF3F6FB")));
        return box;
    }

    private static void ThemePanel(Border border)
    {
        border.SetAppThemeColor(VisualElement.BackgroundColorProperty,
            ThemeColor("AppPanelRaised", Colors.White, Color.FromArgb("#222B3A")),
            ThemeColor("AppPanelRaisedDark", Color.FromArgb("#222B3A"), Color.FromArgb("#222B3A")));
        border.SetAppTheme(Border.StrokeProperty,
            new SolidColorBrush(ThemeColor("AppHairline", Color.FromArgb("#2410161F"), Color.FromArgb("#1FF3F6FB"))),
            new SolidColorBrush(ThemeColor("AppHairlineDark", Color.FromArgb("#1FF3F6FB"), Color.FromArgb("#1FF3F6FB"))));
    }

    private static void ThemeText(Label label)
        => label.SetAppThemeColor(Label.TextColorProperty,
            ThemeColor("AppText", Color.FromArgb("#10161F"), Color.FromArgb("#F3F6FB")),
            ThemeColor("AppTextDark", Color.FromArgb("#F3F6FB"), Color.FromArgb("#F3F6FB")));

    /// <summary>
    /// A resource wins only when it exists under the key and holds a Color. Otherwise the fallback
    /// is picked from the theme requested at call time. With no current application, the light
    /// fallback is used.
    /// </summary>
    private static Color ThemeColor(string key, Color lightFallback, Color darkFallback)
    {
        if (Application.Current?.Resources.TryGetValue(key, out var value) == true && value is Color color)
        {
            return color;
        }
        return Application.Current?.RequestedTheme == AppTheme.Dark ? darkFallback : lightFallback;
    }
}
