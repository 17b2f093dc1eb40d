#if WINDOWS
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
#endif

namespace ProcurementMaui.Helpers;

public static class PointerCursor
{
    public static void ApplyHand(object? platformView)
    {
#if WINDOWS
        if (platformView is not UIElement element)
        {
            return;
        }

        try
        {
            var cursor = InputSystemCursor.Create(InputSystemCursorShape.Hand);
            typeof(UIElement)
                .GetProperty("ProtectedCursor",
                    System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic)
                ?.SetValue(element, cursor);
        }
        catch
        {
            // cursor is cosmetic only
        }
#endif
    }
}
