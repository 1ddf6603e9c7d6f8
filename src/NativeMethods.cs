/*
 * Wraps the Win32 FlashWindowEx call so a window's taskbar button can be flashed and stopped. Both
 * public methods go through Flash, which fills one FLASHWINFO and passes it by reference.
 */
using System;
using System.Runtime.InteropServices;

namespace DorriTo.Desktop;

internal static class NativeMethods
{
    private const uint FLASHW_STOP = 0;
    private const uint FLASHW_ALL = 3;
    private const uint FLASHW_TIMERNOFG = 12;

    [StructLayout(LayoutKind.Sequential)]
    private struct FLASHWINFO
    {
        public uint cbSize;
        public IntPtr hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool FlashWindowEx(ref FLASHWINFO info);

    /// <summary>Flashes the taskbar button until the window comes to the foreground.</summary>
    public static void StartTaskbarFlash(IntPtr handle) => Flash(handle, FLASHW_ALL | FLASHW_TIMERNOFG);

    public static void StopTaskbarFlash(IntPtr handle) => Flash(handle, FLASHW_STOP);

    private static void Flash(IntPtr handle, uint flags)
    {
        // cbSize must hold the struct's marshalled size, or the call is rejected. uCount is left
        // at its maximum so the flashing is ended by the timer flag or a stop call rather than by
        // a count.
        var info = new FLASHWINFO { cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO)), hwnd = handle, dwFlags = flags, uCount = uint.MaxValue };
        FlashWindowEx(ref info);
    }
}
