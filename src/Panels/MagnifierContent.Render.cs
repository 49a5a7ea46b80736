using System;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using ZaldeDor.Capture;

namespace ZaldeDor.Panels;

public sealed partial class MagnifierContent
{
    /// <summary>
    /// Grabs the screen around the magnifier's centre - the panel's size in screen pixels divided
    /// by the zoom - and shows it stretched over the panel.
    /// </summary>
    private void CaptureAndRender()
    {
        if (Bounds.Width <= 0 || Bounds.Height <= 0) return;
        var dpi = GetDpiScale();
        var zoom = _config.MagnifierZoomLevel;
        int w = Math.Max(1, (int)Math.Round(Bounds.Width * dpi / zoom));
        int h = Math.Max(1, (int)Math.Round(Bounds.Height * dpi / zoom));
        int x = (int)Math.Round(_config.MagnifierCenterX - w / 2.0);
        int y = (int)Math.Round(_config.MagnifierCenterY - h / 2.0);
        // Near an edge the area slides back onto the screen rather than shrinking, so the
        // picture is never stretched out of shape.
        var (_, _, sw, sh) = ScreenGrab.GetVirtualScreenRect();
        x = Math.Max(0, Math.Min(x, sw - w));
        y = Math.Max(0, Math.Min(y, sh - h));
        RawFrame frame;
        try { frame = ScreenGrab.Grab(x, y, w, h); }
        catch { return; }   // no display, or the area is off every screen: keep the last picture
        _pixels = frame.Bgra;
        _pixW = frame.Width;
        _pixH = frame.Height;

        // Two bitmaps take turns, so the one being filled is never the one on screen.
        var bmp = _useA ? _bmpA : _bmpB;
        if (bmp == null || bmp.PixelSize.Width != _pixW || bmp.PixelSize.Height != _pixH)
        {
            bmp?.Dispose();
            bmp = new WriteableBitmap(new PixelSize(_pixW, _pixH), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
            if (_useA) _bmpA = bmp; else _bmpB = bmp;
        }
        using (var fb = bmp.Lock())
            for (int row = 0; row < _pixH; row++)
                Marshal.Copy(_pixels, row * _pixW * 4, fb.Address + row * fb.RowBytes, _pixW * 4);
        _image.Source = bmp;
        _useA = !_useA;
    }
}
