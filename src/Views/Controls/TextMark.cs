namespace ProcurementMaui.Views.Controls;

/// <summary>
/// Small lockup: mark image + wordmark + module subtitle.
/// </summary>
public partial class TextMark : HorizontalStackLayout
{
    /// <summary>
    /// Layout and content come from TextMark.xaml.
    /// </summary>
    public TextMark()
    {
        InitializeComponent();
    }
}
