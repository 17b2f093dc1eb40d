/*
 * Scales font sizes across a MAUI visual tree by one shared factor, and for input controls scales
 * height requests too, including for elements added later. Apply stores the factor, subscribes to
 * the root's DescendantAdded once, and walks the current tree. Each property's first positive,
 * finite value is remembered per object. Every pass multiplies that remembered original, so
 * calling 1.2 and then 1.0 returns to the original sizes rather than compounding. Because the
 * factor is static, every hooked tree follows the most recent Apply.
 */
using System.Runtime.CompilerServices;

namespace ProcurementMaui.Helpers;

public static class FontScaleApplier
{
    private sealed class Orig
    {
        public Dictionary<string, double> Values { get; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Weak tables let the remembered originals and hook markers go away together with their
    /// elements.
    /// </summary>
    private static readonly ConditionalWeakTable<BindableObject, Orig> Originals = new();
    private static readonly ConditionalWeakTable<Element, object> Hooked = new();
    private static readonly object Marker = new();
    private static double _scale = 1.0;

    public static void Apply(Element root, double scale)
    {
        // A zero or negative factor falls back to 1.0, which means original sizes.
        _scale = scale <= 0 ? 1.0 : scale;
        Hook(root);
        Walk(root);
    }

    private static void Hook(Element element)
    {
        // Each element is subscribed at most once, so calling Apply again on the same root does
        // not stack handlers.
        if (Hooked.TryGetValue(element, out _))
        {
            return;
        }

        Hooked.Add(element, Marker);
        // Newly added elements are hooked and scaled with whatever factor is current when they
        // arrive.
        element.DescendantAdded += (_, e) =>
        {
            Hook(e.Element);
            ApplyOne(e.Element);
        };
    }

    private static void Walk(Element element)
    {
        ApplyOne(element);
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren())
        {
            if (child is Element e)
            {
                Walk(e);
            }
        }
    }

    private static void ApplyOne(BindableObject element)
    {
        switch (element)
        {
            // Span sizes are separate properties from the label's own FontSize, so they are scaled
            // one by one.
            case Label label:
                ScaleFont(label, Label.FontSizeProperty);
                ScaleSpans(label.FormattedText);
                break;
            case Button button:
                ScaleFont(button, Button.FontSizeProperty);
                // Only buttons, entries, editors and pickers have their height requests scaled;
                // labels, search bars and radio buttons keep their heights.
                ScaleRequest(button, VisualElement.MinimumHeightRequestProperty);
                ScaleRequest(button, VisualElement.HeightRequestProperty);
                break;
            case Entry entry:
                ScaleFont(entry, Entry.FontSizeProperty);
                ScaleRequest(entry, VisualElement.MinimumHeightRequestProperty);
                break;
            case Editor editor:
                ScaleFont(editor, Editor.FontSizeProperty);
                ScaleRequest(editor, VisualElement.MinimumHeightRequestProperty);
                break;
            case Picker picker:
                ScaleFont(picker, Picker.FontSizeProperty);
                ScaleRequest(picker, VisualElement.MinimumHeightRequestProperty);
                break;
            case SearchBar search:
                ScaleFont(search, SearchBar.FontSizeProperty);
                break;
            case RadioButton radio:
                ScaleFont(radio, RadioButton.FontSizeProperty);
                break;
        }
    }

    private static void ScaleSpans(FormattedString? formatted)
    {
        if (formatted is null)
        {
            return;
        }

        foreach (var span in formatted.Spans)
        {
            ScaleFont(span, Span.FontSizeProperty);
        }
    }

    private static void ScaleFont(BindableObject target, BindableProperty property)
    {
        // Properties whose original was not positive are skipped. For example, a height request
        // left at its default of -1 is never remembered or scaled.
        if (Remember(target, property) is not { } original || original <= 0)
        {
            return;
        }

        var wanted = original * _scale;
        // Writes only when the current value differs from the target by more than 0.01.
        if (Math.Abs((double)target.GetValue(property) - wanted) > 0.01)
        {
            target.SetValue(property, wanted);
        }
    }

    private static void ScaleRequest(BindableObject target, BindableProperty property)
    {
        // Requests of 400 or more are left alone. For example, a 44-high button at scale 1.5
        // becomes 66, while a 500-high editor stays at 500.
        if (Remember(target, property) is not { } original || original <= 0 || original >= 400)
        {
            return;
        }

        var wanted = original * _scale;
        if (Math.Abs((double)target.GetValue(property) - wanted) > 0.01)
        {
            target.SetValue(property, wanted);
        }
    }

    private static double? Remember(BindableObject target, BindableProperty property)
    {
        if (!Originals.TryGetValue(target, out var orig))
        {
            orig = new Orig();
            Originals.Add(target, orig);
        }

        // The original is captured the first time a property is seen and never updated, so a size
        // changed elsewhere later is overwritten with original times scale on the next pass. Zero,
        // negative, NaN or infinite values are not stored and are tried again on the next pass.
        if (!orig.Values.TryGetValue(property.PropertyName, out var value))
        {
            var current = (double)target.GetValue(property);
            if (current <= 0 || double.IsNaN(current) || double.IsInfinity(current))
            {
                return null;
            }

            orig.Values[property.PropertyName] = current;
            value = current;
        }

        return value;
    }
}
