/*
 * Brings a window to the front and then activates the visible window on the calling thread that
 * sits deepest in that window's ownership chain, such as a dialog opened from a dialog.
 * GetModalWindow lists the thread's top-level windows, passing the owner handle through lParam.
 * IsOwned walks GW_OWNER links upward and counts the levels.
 */
using Windows.Win32;
using Windows.Win32.Foundation;

namespace ZenriVel.OS.Windows;

public static class SingleInstanceHelper
{
    public static readonly uint WM_SHOWMAINAPPWINDOW = PInvoke.RegisterWindowMessage("WM_SHOWMAINAPPWINDOW");

    public static void Activate(nint handle)
    {
        HWND hwnd = new(handle);

        _ = PInvoke.SetForegroundWindow(hwnd);
        // Runs after SetForegroundWindow; when no visible owned window exists it returns HWND.Null
        // and the main window stays active.
        HWND activeWindow = GetModalWindow(handle);
        if (!activeWindow.IsNull)
        {
            _ = PInvoke.SetActiveWindow(activeWindow);
        }
    }

    private static HWND GetModalWindow(nint owner)
    {
        int maxOwnershipLevel = 0;
        HWND maxOwnershipHandle = HWND.Null;
        _ = PInvoke.EnumThreadWindows(PInvoke.GetCurrentThreadId(), (childHwnd, lParam) =>
        {
            int currentOwnershipLevel = 1;
            HWND owner = new(lParam);
            // A directly owned window scores 1 and one owned by that window scores 2, so the
            // deepest one wins; a tie keeps the first window enumerated.
            if (PInvoke.IsWindowVisible(childHwnd) && IsOwned(owner, childHwnd, ref currentOwnershipLevel) && currentOwnershipLevel > maxOwnershipLevel)
            {
                maxOwnershipHandle = childHwnd;
                maxOwnershipLevel = currentOwnershipLevel;
            }

            // Returning true keeps the enumeration going through every thread window.
            return true;
        }, owner);
        return maxOwnershipHandle;
    }

    private static bool IsOwned(HWND owner, HWND ownedHwnd, ref int level)
    {
        HWND currentOwner = PInvoke.GetWindow(ownedHwnd, global::Windows.Win32.UI.WindowsAndMessaging.GET_WINDOW_CMD.GW_OWNER);
        if (currentOwner.IsNull)
        {
            return false;
        }

        if (currentOwner == owner)
        {
            return true;
        }

        // Each hop up the chain adds a level; the walk ends false at a window with no owner.
        level++;
        return IsOwned(owner, currentOwner, ref level);
    }
}
