/*
 * Builds a native WinUI menu bar from a menu view model on Windows. AppMenuBar.Build turns the
 * view model into top-level items whose entries are separators, commands or submenus. Fill makes
 * one MenuBarItem per top-level item, and AddEntry recurses through BuildSubmenu for nested
 * flyouts. Commands get an optional keyboard accelerator parsed from text and a click handler that
 * runs the view model's command.
 */
using System;
using System.Collections.Generic;
using Microsoft.Maui.Handlers;
using ProcurementMaui.Helpers;
using ProcurementMaui.ViewModels;
using ProcurementMaui.Views.Controls;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using WinVirtualKey = global::Windows.System.VirtualKey;
using WinModifiers = global::Windows.System.VirtualKeyModifiers;
// MAUI's implicit usings (Microsoft.Maui.Controls, Microsoft.Maui.Graphics) hold these names too;
// the handler builds the WinUI ones.
using MenuBar = Microsoft.UI.Xaml.Controls.MenuBar;
using MenuBarItem = Microsoft.UI.Xaml.Controls.MenuBarItem;
using MenuFlyoutItem = Microsoft.UI.Xaml.Controls.MenuFlyoutItem;
using MenuFlyoutSubItem = Microsoft.UI.Xaml.Controls.MenuFlyoutSubItem;
using MenuFlyoutSeparator = Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator;
using KeyboardAccelerator = Microsoft.UI.Xaml.Input.KeyboardAccelerator;
using HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;
using VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment;

namespace ProcurementMaui.Platforms.Windows;

public sealed class AppMenuStripHandler : ViewHandler<AppMenuStripView, MenuBar>
{
    /// <summary>
    /// A change to either Menu or MenuRevision rebuilds the whole bar through Fill, and the base
    /// view mapper still handles common view properties.
    /// </summary>
    public static Microsoft.Maui.IPropertyMapper<AppMenuStripView, AppMenuStripHandler> Mapper =
        new Microsoft.Maui.PropertyMapper<AppMenuStripView, AppMenuStripHandler>(ViewHandler.ViewMapper)
        {
            ["Menu"] = MapMenu,
            ["MenuRevision"] = MapRevision
        };

    public AppMenuStripHandler()
        : base(Mapper)
    {
    }

    protected override MenuBar CreatePlatformView() =>
        new()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center
        };

    protected override void ConnectHandler(MenuBar platformView)
    {
        base.ConnectHandler(platformView);
        Fill(platformView, VirtualView.Menu);
    }

    public static void MapMenu(AppMenuStripHandler handler, AppMenuStripView view) =>
        Fill(handler.PlatformView, view.Menu);

    public static void MapRevision(AppMenuStripHandler handler, AppMenuStripView view) =>
        Fill(handler.PlatformView, view.Menu);

    static void Fill(MenuBar bar, AppMenuViewModel menu)
    {
        // Clearing first makes each call a full replacement, so repeated calls never duplicate
        // items; a null menu leaves the bar empty.
        bar.Items.Clear();
        if (menu == null)
            return;

        // The factor never shrinks the text: 1.5 gives 19.5, while 0.8 is raised to 1 and gives
        // 13. Only top-level titles use this size.
        var fontSize = 13d * Math.Max(menu.FontFactor, 1d);
        var spec = AppMenuBar.Build(menu);
        foreach (var top in spec)
        {
            var item = new MenuBarItem
            {
                Title = top.Text,
                FontSize = fontSize
            };
            if (!string.IsNullOrEmpty(top.AccessKey))
                item.AccessKey = top.AccessKey;
            foreach (var entry in top.Entries)
                AddEntry(item.Items, entry);
            bar.Items.Add(item);
        }
    }

    static void AddEntry(IList<MenuFlyoutItemBase> items, MenuEntrySpec entry)
    {
        // Spec types that match no case are dropped without error.
        switch (entry)
        {
            case MenuSeparatorSpec:
                items.Add(new MenuFlyoutSeparator());
                break;
            case MenuCommandSpec cmd:
                items.Add(BuildCommand(cmd));
                break;
            case MenuSubmenuSpec sub:
                items.Add(BuildSubmenu(sub));
                break;
        }
    }

    static MenuFlyoutSubItem BuildSubmenu(MenuSubmenuSpec spec)
    {
        var item = new MenuFlyoutSubItem { Text = spec.Text };
        if (!string.IsNullOrEmpty(spec.AccessKey))
            item.AccessKey = spec.AccessKey;
        foreach (var child in spec.Entries)
            AddEntry(item.Items, child);
        return item;
    }

    static MenuFlyoutItem BuildCommand(MenuCommandSpec cmd)
    {
        // Only a checked command becomes a toggle item; an unchecked one is a plain item with no
        // check mark.
        MenuFlyoutItem item = cmd.IsChecked
            ? new ToggleMenuFlyoutItem { Text = cmd.Text, IsChecked = true }
            : new MenuFlyoutItem { Text = cmd.Text };

        if (!string.IsNullOrEmpty(cmd.AccessKey))
            item.AccessKey = cmd.AccessKey;

        // Key text that does not parse leaves the item clickable but without a shortcut.
        if (!string.IsNullOrWhiteSpace(cmd.AcceleratorKey) && TryKey(cmd.AcceleratorKey, out var key))
        {
            item.KeyboardAccelerators.Add(new KeyboardAccelerator
            {
                Key = key,
                Modifiers = ToModifiers(cmd.Modifiers)
            });
        }

        item.Click += (_, _) =>
        {
            // Runs with a null parameter, and only when CanExecute allows it at click time.
            if (cmd.Command.CanExecute(null))
                cmd.Command.Execute(null);
        };
        return item;
    }

    static WinModifiers ToModifiers(Microsoft.Maui.KeyboardAcceleratorModifiers modifiers)
    {
        var result = WinModifiers.None;
        if (modifiers.HasFlag(Microsoft.Maui.KeyboardAcceleratorModifiers.Ctrl))
            result |= WinModifiers.Control;
        if (modifiers.HasFlag(Microsoft.Maui.KeyboardAcceleratorModifiers.Shift))
            result |= WinModifiers.Shift;
        // WinRT calls the Alt key Menu; Ctrl plus Shift, for example, becomes Control | Shift.
        if (modifiers.HasFlag(Microsoft.Maui.KeyboardAcceleratorModifiers.Alt))
            result |= WinModifiers.Menu;
        if (modifiers.HasFlag(Microsoft.Maui.KeyboardAcceleratorModifiers.Windows))
            result |= WinModifiers.Windows;
        return result;
    }

    static bool TryKey(string raw, out WinVirtualKey key)
    {
        key = default;
        if (string.IsNullOrWhiteSpace(raw))
            return false;
        // A bare digit maps to its digit key: "5" gives Number0 + 5, which is Number5, whereas
        // Enum.TryParse would read "5" as the numeric enum value.
        if (raw.Length == 1 && char.IsDigit(raw[0]))
        {
            key = (WinVirtualKey)((int)WinVirtualKey.Number0 + (raw[0] - '0'));
            return true;
        }
        // Other text matches VirtualKey member names in any case, so "f5" gives F5.
        return Enum.TryParse(raw, ignoreCase: true, out key);
    }
}
