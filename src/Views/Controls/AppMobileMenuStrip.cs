/*
 * Shows a menu model's top-level entries as a horizontally scrolling row of transparent buttons
 * and reports each tap through an event carrying the tapped button and its spec. The row is
 * rebuilt from scratch at construction and on every MenuRevision change, and callers mark the open
 * menu with SetOpenTitle, which bolds the matching button.
 */
using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using ProcurementMaui.Helpers;
using ProcurementMaui.ViewModels;

namespace ProcurementMaui.Views.Controls;

/// <summary>
/// Mobile menu bar strip: a horizontally scrollable row of top-level menu buttons.
/// Tapping a button raises <see cref="MenuRequested"/>; the open menu is shown in bold.
/// </summary>
public sealed class AppMobileMenuStrip : ContentView
{
    private readonly AppMenuViewModel _menu;
    private readonly HorizontalStackLayout _row;

    private string? _openTitle;

    public event EventHandler<(View item, MenuSpec spec)>? MenuRequested;

    public AppMobileMenuStrip(AppMenuViewModel menu)
    {
        _menu = menu;
        _row = new HorizontalStackLayout
        {
            Spacing = 0,
            Padding = new Thickness(2, 0),
            VerticalOptions = LayoutOptions.Center
        };
        Content = new ScrollView
        {
            Orientation = ScrollOrientation.Horizontal,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Never,
            Content = _row
        };
        Rebuild();
        menu.PropertyChanged += (_, e) =>
        {
            // A null property name, meaning any property may have changed, also triggers a
            // rebuild.
            if (e.PropertyName is nameof(AppMenuViewModel.MenuRevision) or null)
                Rebuild();
        };
    }

    public void SetOpenTitle(string? title)
    {
        _openTitle = title;
        ApplyOpenStyle();
    }

    public void Rebuild()
    {
        _row.Children.Clear();
        foreach (var spec in AppMenuBar.Build(_menu))
        {
            var btn = new Button
            {
                Text = spec.Text,
                BackgroundColor = Colors.Transparent,
                BorderWidth = 0,
                Padding = new Thickness(12, 6),
                FontSize = 13 * _menu.FontFactor,
                MinimumHeightRequest = 32
            };
            btn.Clicked += (_, _) => MenuRequested?.Invoke(this, (btn, spec));
            _row.Add(btn);
        }
        // New buttons start unbolded, so the open-menu bold is reapplied after each rebuild.
        ApplyOpenStyle();
    }

    private void ApplyOpenStyle()
    {
        foreach (var child in _row.Children)
        {
            if (child is Button b)
            {
                // A null or empty title bolds nothing; otherwise matching is exact and
                // case-sensitive, so every button with that text turns bold.
                var open = !string.IsNullOrEmpty(_openTitle)
                           && string.Equals(b.Text, _openTitle, StringComparison.Ordinal);
                b.FontAttributes = open ? FontAttributes.Bold : FontAttributes.None;
            }
        }
    }
}
