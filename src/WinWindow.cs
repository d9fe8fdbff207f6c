using System;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;
using AOT;

/// <summary>
/// Windows-only: locates this process's Unity window so the app can push itself behind
/// every other window. Enumerates top-level windows, matches this process ID and Unity's
/// window class, and returns the HWND.
/// </summary>
public static class WinWindow
{
    private delegate bool EnumProc(IntPtr h, IntPtr l);

    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc cb, IntPtr l);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr h, StringBuilder sb, int max);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentProcessId();

    /// <summary>
    /// Held in a static field so the delegate handed to EnumWindows is not collected while native
    /// code can still call it.
    /// </summary>
    private static readonly EnumProc cb = Callback;
    private static IntPtr found;
    private static uint myPid;

    /// <summary>
    /// Needed for AOT builds, where native code can only call back into static methods marked this
    /// way.
    /// </summary>
    [MonoPInvokeCallback(typeof(EnumProc))]
    private static bool Callback(IntPtr h, IntPtr l)
    {
        uint p; GetWindowThreadProcessId(h, out p);
        if (p != myPid) return true;
        var sb = new StringBuilder(64);
        GetClassName(h, sb, 64);
        // Returning false stops EnumWindows at the first match; true moves on to the next window.
        if (sb.ToString() == "UnityWndClass") { found = h; return false; }
        return true;
    }

    public static IntPtr Handle()
    {
        if (Application.platform != RuntimePlatform.WindowsPlayer) return IntPtr.Zero;
        // found is cleared first so an empty or failed search returns IntPtr.Zero, not a handle
        // from an earlier call.
        try { myPid = GetCurrentProcessId(); found = IntPtr.Zero; EnumWindows(cb, IntPtr.Zero); } catch (Exception) { }
        return found;
    }

    // Flags: SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE. Z-order demote only.
    public static void SendToBack()
    {
        var h = Handle();
        if (h == IntPtr.Zero) return;
        // An insert-after value of 1 is HWND_BOTTOM.
        try { SetWindowPos(h, new IntPtr(1), 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010); } catch (Exception) { }
    }
}
