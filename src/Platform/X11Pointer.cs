using System;
using System.Runtime.InteropServices;
using ZaldeDor.Behaviour;

namespace ZaldeDor.Platform
{
    /// <summary>
    /// The pointer and window origins in root coordinates, over X11Behaviour's connection.
    /// </summary>
    public static class X11Pointer
    {
        private const string LibX11 = "libX11.so.6";

        [DllImport(LibX11)] private static extern int XInitThreads();

        [DllImport(LibX11)]
        private static extern bool XTranslateCoordinates(
            nint d, nint src, nint dest, int x, int y, out int destX, out int destY, out nint child);

        /// <summary>XInitThreads: several threads open their own connections (the clipboard
        /// and key watchers), and Xlib must know before the first one.</summary>
        public static void InitThreadsEarly()
        {
            try { XInitThreads(); }
            catch (DllNotFoundException) { }   // no libX11: every X class reports it later
        }

        /// <summary>Opens the shared connection ahead of the first pointer read.</summary>
        public static void Initialise() => X11Behaviour.With(_ => true, false);

        public static void Shutdown() => X11Behaviour.Close();

        /// <summary>The pointer in root pixels, or null without an X connection.</summary>
        public static (int x, int y)? GetPosition() => X11Behaviour.PointerPosition();

        /// <summary>Where the window's top-left really is on the root window; the toolkit's
        /// Position can differ under a reparenting window manager.</summary>
        public static (int x, int y)? GetWindowOrigin(nint xid) => X11Behaviour.With<(int, int)?>(d =>
            XTranslateCoordinates(d, xid, X11Behaviour.Root(), 0, 0, out var x, out var y, out _) ? (x, y) : null, null);
    }
}
