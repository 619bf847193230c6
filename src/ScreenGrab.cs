using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace LanmeTro {
    internal enum CaptureMode { Region, Window, Full }

    internal delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
    /// <summary>
    /// Field order must follow the matching Win32 structures, because they are passed to native
    /// code.
    /// </summary>
    internal struct POINT { public int X, Y; }
    internal struct MINMAXINFO { public POINT ptReserved, ptMaxSize, ptMaxPosition, ptMinTrackSize, ptMaxTrackSize; }
    internal struct RECT { public int Left, Top, Right, Bottom; }

    internal static class ScreenGrab {
        /// <summary>The whole virtual desktop, every monitor, the space Coords maps from.</summary>
        public static Bitmap Full() {
            Rectangle v = SystemInformation.VirtualScreen;
            Bitmap b = new Bitmap(v.Width, v.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(b)) g.CopyFromScreen(v.Location, Point.Empty, v.Size);
            return b;
        }

        /// <summary>A new bitmap holding exactly that rectangle of the source.</summary>
        public static Bitmap Cut(Bitmap src, Rectangle r) {
            return src.Clone(r, PixelFormat.Format32bppArgb);
        }
    }
}
