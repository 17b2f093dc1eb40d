using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using WinRT.Interop;

namespace ProcurementMaui.Platforms.Windows;

/// <summary>
/// Makes a tool window owned by the main window, so it stays above it, minimises with it and
/// has no taskbar button of its own.
/// </summary>
public static class HelpWindowNative
{
    const int GwlpHwndParent = -8;

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    static extern IntPtr SetWindowLongPtr(IntPtr hwnd, int index, IntPtr value);

    public static void AttachOwned(Microsoft.Maui.Controls.Window child, Microsoft.Maui.Controls.Window? owner, bool bringToFront)
    {
        // Either handler may not exist yet; the services call again when HandlerChanged fires.
        if (child.Handler?.PlatformView is not Microsoft.UI.Xaml.Window childNative)
            return;
        var childHwnd = WindowNative.GetWindowHandle(childNative);
        if (owner?.Handler?.PlatformView is Microsoft.UI.Xaml.Window ownerNative)
            SetWindowLongPtr(childHwnd, GwlpHwndParent, WindowNative.GetWindowHandle(ownerNative));
        if (bringToFront)
            AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(childHwnd)).MoveInZOrderAtTop();
    }

    public static void AttachOwnedAlwaysOnTop(Microsoft.Maui.Controls.Window child, Microsoft.Maui.Controls.Window? owner)
    {
        AttachOwned(child, owner, bringToFront: true);
        if (child.Handler?.PlatformView is not Microsoft.UI.Xaml.Window childNative)
            return;
        var appWindow = AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(WindowNative.GetWindowHandle(childNative)));
        if (appWindow.Presenter is OverlappedPresenter presenter)
            presenter.IsAlwaysOnTop = true;
    }
}
