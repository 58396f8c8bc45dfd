using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Hoveur.Core;

namespace Hoveur.App
{
    /// <summary>The Windows calls the app makes that neither WPF nor Windows Forms offers.</summary>
    internal static class Win32
    {
        const int ExtendedStyle = -20;
        const int NoActivate = 0x08000000;

        [DllImport("user32.dll")]
        static extern short GetAsyncKeyState(int virtualKey);

        [DllImport("user32.dll")]
        static extern IntPtr WindowFromPoint(Point point);

        [DllImport("user32.dll")]
        static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
        static extern int GetWindowLong(IntPtr window, int index);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
        static extern int SetWindowLong(IntPtr window, int index, int value);

        /// <summary>True while the key is held; key 0 is never down.</summary>
        internal static bool IsKeyDown(int virtualKey)
            // The high bit says the key is down now.
            => virtualKey != 0 && (GetAsyncKeyState(virtualKey) & 0x8000) != 0;

        /// <summary>The pointer, in screen pixels.</summary>
        internal static Point CursorPosition() => System.Windows.Forms.Cursor.Position;

        /// <summary>The process owning the window at a point; 0 where no window is.</summary>
        internal static uint ProcessAt(Point point)
        {
            var window = WindowFromPoint(point);
            if (window == IntPtr.Zero) return 0;
            GetWindowThreadProcessId(window, out var processId);
            return processId;
        }

        /// <summary>Keeps a window from ever taking the focus.</summary>
        internal static void MakeNonActivating(IntPtr window)
            => SetWindowLong(window, ExtendedStyle, GetWindowLong(window, ExtendedStyle) | NoActivate);

        /// <summary>A copy of the screen within a rectangle; null for an empty one or a failed copy.</summary>
        internal static Bitmap? CaptureStrip(Rectangle strip)
        {
            if (strip.Width <= 0 || strip.Height <= 0) return null;
            var capture = new Bitmap(strip.Width, strip.Height);
            try
            {
                using var graphics = Graphics.FromImage(capture);
                graphics.CopyFromScreen(strip.Location, Point.Empty, strip.Size);
                return capture;
            }
            // The desktop cannot be copied while it is locked or on a secure screen.
            catch (System.ComponentModel.Win32Exception ex)
            {
                Diagnostics.Log($"  [ocr] could not capture the screen: {ex.Message}");
                capture.Dispose();
                return null;
            }
        }
    }
}
