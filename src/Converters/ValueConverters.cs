/*
 * Three XAML binding converters produce booleans: one compares the value's text with the
 * parameter, one negates a bool, and one tests for non-blank text. The first two also convert
 * back; the third throws.
 */
using System.Globalization;

namespace ProcurementMaui.Converters;

// True when the bound value's text equals the converter parameter (case-insensitive).
public sealed class EqualsConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => string.Equals(value?.ToString(), parameter?.ToString(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only a true value writes the parameter back. False or null returns Binding.DoNothing, so the
    /// source keeps its value.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? parameter : Binding.DoNothing;
}

public sealed class InvertedBoolConverter : IValueConverter
{
    /// <summary>
    /// Anything other than exactly true gives true, including null and non-bool values.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => value is not true;
}

public sealed class StringNotEmptyConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => !string.IsNullOrWhiteSpace(value?.ToString());

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
