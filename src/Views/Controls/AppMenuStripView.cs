/*
 * Declares a menu strip view that holds a menu model and a revision number as one-way bindable
 * properties, asks for a height of 40 and fills its parent's width, with no drawing logic of its
 * own.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views.Controls;

/// <summary>
/// Menu strip view bound to the application menu model.
/// </summary>
public sealed class AppMenuStripView : View
{
    public AppMenuStripView()
    {
        HeightRequest = 40;
        HorizontalOptions = LayoutOptions.Fill;
    }

    public static readonly BindableProperty MenuProperty = BindableProperty.Create(
        nameof(Menu), typeof(AppMenuViewModel), typeof(AppMenuStripView), default(AppMenuViewModel),
        BindingMode.OneWay);

    public AppMenuViewModel? Menu
    {
        get => (AppMenuViewModel?)GetValue(MenuProperty);
        set => SetValue(MenuProperty, value);
    }

    /// <summary>
    /// A separate integer lets a binding signal that the menu's contents changed by pushing a new
    /// number, even when the Menu reference stays the same.
    /// </summary>
    public static readonly BindableProperty MenuRevisionProperty = BindableProperty.Create(
        nameof(MenuRevision), typeof(int), typeof(AppMenuStripView), 0,
        BindingMode.OneWay);

    public int MenuRevision
    {
        get => (int)GetValue(MenuRevisionProperty);
        set => SetValue(MenuRevisionProperty, value);
    }
}
