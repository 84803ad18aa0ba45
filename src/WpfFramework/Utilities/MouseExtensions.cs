/*
 * Returns the mouse cursor position relative to a visual in WPF device-independent units. It reads
 * the cursor in screen pixels through native calls and rescales it by the desktop DPI captured
 * once in the static constructor.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace WpfFramework.Utilities {
  internal static class MouseExtensions {
    private static readonly Boolean scalingRequired_;
    private static readonly Double winToWpfScaleFactorX_;
    private static readonly Double winToWpfScaleFactorY_;

    static MouseExtensions() {
      IntPtr desktopDC = NativeMethods.GetDC(IntPtr.Zero);
      Int32 dpiX = NativeMethods.GetDeviceCaps(desktopDC, NativeMethods.DeviceCap.LOGPIXELSX);
      Boolean iDpiX = dpiX != 96;
      // 96 DPI is the WPF unit, so at 120 DPI the factor is 0.8 and a client pixel offset of 250
      // becomes 200 units.
      winToWpfScaleFactorX_ = 96.0 / dpiX;
      Int32 dpiY = NativeMethods.GetDeviceCaps(desktopDC, NativeMethods.DeviceCap.LOGPIXELSY);
      scalingRequired_ = iDpiX || dpiY != 96;
      winToWpfScaleFactorY_ = 96.0 / dpiY;
      NativeMethods.ReleaseDC(IntPtr.Zero, desktopDC);
    }

    public static Point GetPosition(this Visual visual) {
      NativeMethods.WindowsPoint position = new();
      NativeMethods.GetCursorPos(ref position);
      PresentationSource presentationSource = PresentationSource.FromVisual(visual)!;
      NativeMethods.ScreenToClient(((HwndSource)presentationSource).Handle, ref position);
      // The visual's offset inside its root window is subtracted after scaling, since the
      // transform already yields WPF units. With the visual at (50, 20), a scaled point (200, 80)
      // gives (150, 60).
      GeneralTransform transform = visual.TransformToAncestor(presentationSource.RootVisual);
      Point windowPosition = transform.Transform(new Point(0.0, 0.0));
      if(!scalingRequired_) {
        return new Point(position.X - windowPosition.X, position.Y - windowPosition.Y);
      }
      Point scaledPosition = new Point(position.X * winToWpfScaleFactorX_, position.Y * winToWpfScaleFactorY_);
      return new Point(scaledPosition.X - windowPosition.X, scaledPosition.Y - windowPosition.Y);
    }
  }
}
