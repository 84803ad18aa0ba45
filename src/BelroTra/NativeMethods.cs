/*
 * Imports from user32 used to raise another process's main window: BringProcessToFront restores
 * the window if it is minimized, then asks Windows to make it the foreground window.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;


namespace BelroTra;


internal static class NativeMethods
{

    [DllImport("user32.dll")]
    internal static extern IntPtr GetForegroundWindow();


    [DllImport("User32.dll")]
    internal static extern bool SetForegroundWindow(IntPtr handle);


    private const int SW_RESTORE = 9;

    [DllImport("User32.dll")]
    internal static extern bool ShowWindow(IntPtr handle, int nCmdShow);


    [DllImport("User32.dll")]
    internal static extern bool IsIconic(IntPtr handle);



    internal static void BringProcessToFront(Process process)
    {
        var handle = process.MainWindowHandle;

        // Restore comes first because a minimized window would otherwise stay iconic after
        // receiving focus.
        if (IsIconic(handle)) ShowWindow(handle, SW_RESTORE);

        SetForegroundWindow(handle);
    }

}
