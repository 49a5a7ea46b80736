namespace ZaldeDor.Platform
{
    /// <summary>
    /// One grabbed window picture of Width x Height, from a window of SourceWidth x SourceHeight.
    /// Live is false when the window is not on screen (minimised, or on another desktop): the
    /// picture is the last one it showed and will not change, so there is nothing to poll.
    /// </summary>
    public sealed record ThumbnailFrame(int Width, int Height, byte[] Bgra, int SourceWidth, int SourceHeight, bool Live);

    public static class X11WindowThumbnail
    {
        /// <summary>
        /// The window's picture, cropped to (cx, cy, cw, ch) in window pixels (all zero = the whole
        /// window) and scaled to exactly ow x oh; null when the window gives nothing. Safe to call
        /// from a pool thread.
        /// </summary>
        public static ThumbnailFrame? Grab(nint win, double cx, double cy, double cw, double ch, int ow, int oh)
            => X11PixelGrab.Window(win, cx, cy, cw, ch, ow, oh, fit: false);
    }
}
