/*
 * Sets up the library page with the view model it is given and builds an item template for hits.
 * Each hit becomes a tappable card with a bold title and a one-line truncated excerpt. Styles are
 * looked up on the page first, then in the application.
 */
using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views;

public partial class LibraryPage : ContentPage
{
    public LibraryPage(LibraryViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;
    }

    private DataTemplate CreateHitTemplate() => new DataTemplate(() =>
    {
        var card = new Border
        {
            Style = FindStyle("RowCard")
        };

        var tap = new TapGestureRecognizer();
        // The card's own BindingContext is the hit, so the command is found on the nearest
        // ancestor LibraryViewModel. The "." parameter passes the hit itself.
        tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("OpenHitCommand",
            source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(LibraryViewModel))));
        tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
        card.GestureRecognizers.Add(tap);

        var stack = new VerticalStackLayout { Spacing = 2 };

        var title = new Label { FontAttributes = FontAttributes.Bold };
        title.SetBinding(Label.TextProperty, new Binding("Title"));
        stack.Children.Add(title);

        var excerpt = new Label();
        excerpt.SetBinding(Label.TextProperty, new Binding("Excerpt"));
        excerpt.Style = FindStyle("MutedLabel");
        excerpt.LineBreakMode = LineBreakMode.TailTruncation;
        stack.Children.Add(excerpt);

        card.Content = stack;
        return card;
    });

    private Style? FindStyle(string key)
    {
        // A key found on the page but not holding a Style returns null without checking the
        // application.
        if (Resources.TryGetValue(key, out var local))
            return local as Style;
        if (Application.Current?.Resources.TryGetValue(key, out var shared) == true)
            return shared as Style;
        return null;
    }
}
