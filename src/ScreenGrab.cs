using System;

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
}
