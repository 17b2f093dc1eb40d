/*
 * Maps four font sizes to multipliers and to storage and display strings, and FontScaleService
 * keeps the current size, stores it in AppSettings and pushes the factor to pages through
 * FontScaleApplier. The size is read from settings in the constructor. Initialize applies it to
 * open windows and re-applies it on theme changes. Watch hooks a window so that pages shown later
 * are also scaled. SetSize updates the property, the stored preference and open pages, then
 * notifies Changed listeners, in that order.
 */
using ProcurementMaui.Helpers;

namespace ProcurementMaui.Services;

/// <summary>
/// Scale factors: small 1 · medium 1.4 · large 2 · xlarge 2.5.
/// </summary>
public static class FontScale
{
    public const double SmallFactor = 1.0;
    public const double MediumFactor = 1.4;
    public const double LargeFactor = 2.0;
    public const double XLargeFactor = 2.5;

    /// <summary>
    /// Any value other than Medium, Large or XLarge, including out-of-range enum casts, gives 1.0.
    /// </summary>
    public static double Factor(FontScaleSize size) => size switch
    {
        FontScaleSize.Medium => MediumFactor,
        FontScaleSize.Large => LargeFactor,
        FontScaleSize.XLarge => XLargeFactor,
        _ => SmallFactor
    };

    public static FontScaleSize Parse(string? value)
    {
        // Null means small; input is trimmed and lowercased, so " XL " gives XLarge, and anything
        // unrecognised gives Small.
        return (value ?? "small").Trim().ToLowerInvariant() switch
        {
            "medium" or "med" or "m" => FontScaleSize.Medium,
            "large" or "l" => FontScaleSize.Large,
            "xlarge" or "x-large" or "x_large" or "xl" => FontScaleSize.XLarge,
            _ => FontScaleSize.Small
        };
    }

    /// <summary>
    /// Each string here parses back to the same size through Parse.
    /// </summary>
    public static string ToStorage(FontScaleSize size) => size switch
    {
        FontScaleSize.Medium => "medium",
        FontScaleSize.Large => "large",
        FontScaleSize.XLarge => "xlarge",
        _ => "small"
    };

    public static string Label(FontScaleSize size) => size switch
    {
        FontScaleSize.Medium => "Medium",
        FontScaleSize.Large => "Large",
        FontScaleSize.XLarge => "X-Large",
        _ => "Small"
    };
}

/// <summary>
/// Applies a user-selected font factor to every page.
/// </summary>
public sealed class FontScaleService
{
    private readonly AppSettings _settings;

    public FontScaleService(AppSettings settings)
    {
        _settings = settings;
        Size = FontScale.Parse(settings.FontSizePreference);
    }

    public FontScaleSize Size { get; private set; }

    public double Factor => FontScale.Factor(Size);

    public event Action? Changed;

    public void Initialize()
    {
        ApplyToApp();

        if (Application.Current is { } application)
        {
            // Each call to Initialize adds another handler.
            application.RequestedThemeChanged += (_, _) => ApplyToApp();
        }
    }

    public void SetSize(FontScaleSize size)
    {
        Size = size;
        _settings.FontSizePreference = FontScale.ToStorage(size);
        ApplyToApp();
        Changed?.Invoke();
    }

    public void ApplyToApp()
    {
        // Does nothing until an Application exists.
        if (Application.Current is not { } application)
        {
            return;
        }

        foreach (var window in application.Windows)
        {
            if (window.Page is { } page)
            {
                FontScaleApplier.Apply(page, Factor);
            }
        }
    }

    public void Apply(Element? root)
    {
        if (root is null)
        {
            return;
        }

        FontScaleApplier.Apply(root, Factor);
    }

    public void Watch(Window window)
    {
        if (window is null)
        {
            return;
        }

        // Created and HandlerChanged apply to whatever page the window holds when they fire;
        // Appearing is hooked only for the page present now.
        window.Created += (_, _) => Apply(window.Page);
        window.HandlerChanged += (_, _) => Apply(window.Page);

        if (window.Page is { } page)
        {
            page.Appearing += (_, _) => Apply(page);
            Apply(page);
        }
    }
}

public enum FontScaleSize
{
    Small,
    Medium,
    Large,
    XLarge
}
