/*
 * P/Invoke declarations for Win32 device contexts, device capabilities, cursor position and
 * screen-to-client conversion.
 */
using System.Runtime.InteropServices;

namespace WpfFramework.Utilities;

internal static class NativeMethods
{
    [DllImport("User32.dll")]
    public static extern nint GetDC(nint hwnd);

    /// <summary>
    /// A device context obtained from GetDC is released through this call.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "ReleaseDC")]
    public static extern bool ReleaseDC(nint hWnd, nint hDC);

    [DllImport("gdi32.dll")]
    public static extern int GetDeviceCaps(nint hdc, int nIndex);

    public struct DeviceCap
    {
        /// <summary>
        /// GetDeviceCaps indices for logical pixels per inch, horizontally and vertically.
        /// </summary>
        public const int LOGPIXELSX = 88;
        public const int LOGPIXELSY = 90;
    }

    /// <summary>
    /// Layout matches the Win32 POINT: two 32-bit integers.
    /// </summary>
    public struct WindowsPoint
    {
        public int X;
        public int Y;
    }

    #region ChildWindowFromPointEx

    [DllImport("user32.dll")]
    public static extern bool GetCursorPos(ref WindowsPoint lpPoint);

    [DllImport("user32.dll")]
    public static extern bool ScreenToClient(nint hWnd, ref WindowsPoint lpPoint);
    #endregion
}
