using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ZaldeDor.Behaviour;

namespace ZaldeDor.Platform
{
    /// <summary>
    /// A window's input region through the SHAPE extension (1.1 and later): clicks outside the
    /// given rectangles fall through to whatever is below, while the window still draws there.
    /// </summary>
    public static class X11InputShape
    {
        private const string LibXext = "libXext.so.6";
        private const int ShapeSet = 0, ShapeInput = 2, Unsorted = 0;

        [StructLayout(LayoutKind.Sequential)]
        private struct XRectangle { public short x, y; public ushort width, height; }

        [DllImport(LibXext)] private static extern bool XShapeQueryExtension(nint d, out int ev, out int err);
        [DllImport(LibXext)] private static extern int XShapeQueryVersion(nint d, out int major, out int minor);

        [DllImport(LibXext)]
        private static extern void XShapeCombineRectangles(nint d, nint w, int kind, int x, int y,
            XRectangle[] rects, int n, int op, int ordering);

        [DllImport("libX11.so.6")] private static extern int XFlush(nint d);

        private static int _shape = -1;   // -1 not asked yet, 0 absent, 1 present
        private static string _status = "not probed";

        /// <summary>Whether input regions can be set, with the reason in Status.</summary>
        public static bool IsAvailable => Probe();

        public static string Status { get { Probe(); return _status; } }

        /// <summary>
        /// Replaces the window's input region with the rectangles (window-relative); an empty list
        /// makes the whole window click-through. False when SHAPE is missing, so the caller falls
        /// back to hit testing.
        /// </summary>
        public static bool SetRegions(nint xid, IEnumerable<(int x, int y, int w, int h)> regions)
        {
            if (xid == nint.Zero || !IsAvailable) return false;
            var rects = regions.Where(r => r.w > 0 && r.h > 0)
                .Select(r => new XRectangle { x = (short)r.x, y = (short)r.y, width = (ushort)r.w, height = (ushort)r.h })
                .ToArray();
            return X11Behaviour.With(d =>
            {
                XShapeCombineRectangles(d, xid, ShapeInput, 0, 0, rects, rects.Length, ShapeSet, Unsorted);
                XFlush(d);
                return true;
            }, false);
        }

        public static void Shutdown() => X11Behaviour.Close();

        /// <summary>Asked once; asked again only while there is no connection to ask.</summary>
        private static bool Probe()
        {
            if (_shape >= 0) return _shape == 1;
            bool connected = X11Behaviour.With(d =>
            {
                try
                {
                    if (!XShapeQueryExtension(d, out _, out _))
                        (_shape, _status) = (0, "the X server has no SHAPE extension");
                    else if (XShapeQueryVersion(d, out var major, out var minor) != 0 && (major > 1 || minor >= 1))
                        (_shape, _status) = (1, $"SHAPE {major}.{minor} input regions");
                    else (_shape, _status) = (0, $"SHAPE {major}.{minor} has no input regions (1.1 needed)");
                }
                catch (DllNotFoundException) { (_shape, _status) = (0, "libXext.so.6 is not installed"); }
                return true;
            }, false);
            if (!connected) _status = "no X11 connection - " + X11Windows.Status;
            return _shape == 1;
        }
    }
}
