using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ZaldeDor.Behaviour;
using ZaldeDor.Capture;

namespace ZaldeDor.Tools;

/// <summary>
/// The Screen Ruler: a topmost overlay on the monitor under the pointer with a crosshair, the
/// cursor's X/Y and the colour under it, tick marks along the edges, and drag-to-measure in pixels,
/// centimetres or inches. U cycles the units, C copies the colour, releasing a drag copies its
/// length, Esc or right-click closes. Its look comes from ToolsSettings' Ruler* values.
/// </summary>
internal sealed class ScreenRulerOverlay : Window
{
    private static ScreenRulerOverlay? _open;

    private static readonly string[] Units = { "Pixels", "Metric", "Imperial" };

    [DllImport("libX11.so.6")] private static extern int XDefaultScreen(nint d);
    [DllImport("libX11.so.6")] private static extern int XDisplayWidth(nint d, int screen);
    [DllImport("libX11.so.6")] private static extern int XDisplayWidthMM(nint d, int screen);

    private readonly ToolsSettings _s = ToolsSettings.Current;
    // The screen as it was when the ruler opened: shown underneath, and where colours are read,
    // so the ruler never samples itself.
    private readonly RawFrame _frame;
    private readonly Bitmap _shot;
    private readonly PixelPoint _origin;
    private readonly double _scale;
    private readonly double _ppi;
    private string _units;
    private Point? _pointer, _dragStart;

    public static void Toggle()
    {
        if (_open != null) { _open.Close(); return; }
        ScreenRulerOverlay ruler;
        try { ruler = new ScreenRulerOverlay(); }
        catch (Exception ex)
        {
            Console.WriteLine("[ruler] could not read the screen: " + ex.Message);
            return;
        }
        _open = ruler;
        ruler.Closed += (_, _) => { if (ReferenceEquals(_open, ruler)) _open = null; };
        ruler.Show();
        ruler.Activate();
    }

    private ScreenRulerOverlay()
    {
        var at = X11Behaviour.PointerPosition() ?? (0, 0);
        var screen = Screens.ScreenFromPoint(new PixelPoint(at.X, at.Y)) ?? Screens.Primary;
        var bounds = screen?.Bounds ?? new PixelRect(0, 0, 1920, 1080);
        _scale = screen?.Scaling ?? 1;
        _origin = bounds.Position;
        _frame = ScreenGrab.Grab(bounds.X, bounds.Y, bounds.Width, bounds.Height, false);
        using (var ms = new MemoryStream(PngWriter.Encode(_frame)))
            _shot = new Bitmap(ms);
        _units = Array.IndexOf(Units, _s.RulerUnitSystem) >= 0 ? _s.RulerUnitSystem : "Pixels";
        _ppi = _s.RulerPpiOverride > 0 ? _s.RulerPpiOverride : AutoPpi();

        Title = "Screen Ruler";
        WindowDecorations = WindowDecorations.None;
        Topmost = true;
        ShowInTaskbar = false;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Position = _origin;
        Width = _frame.Width / _scale;
        Height = _frame.Height / _scale;
        Cursor = new Cursor(StandardCursorType.Cross);
        Content = new RulerSurface(this);

        PointerMoved += (_, e) => { _pointer = e.GetPosition(this); InvalidateRuler(); };
        PointerPressed += (_, e) =>
        {
            var p = e.GetCurrentPoint(this);
            if (p.Properties.IsLeftButtonPressed) _dragStart = p.Position;
            else if (p.Properties.IsRightButtonPressed) Close();
        };
        PointerReleased += async (_, e) =>
        {
            if (e.InitialPressMouseButton != MouseButton.Left || _dragStart is not { } start) return;
            _dragStart = null;
            var end = e.GetPosition(this);
            // A plain click measures nothing.
            if (Math.Abs(end.X - start.X) * _scale < 2 && Math.Abs(end.Y - start.Y) * _scale < 2) { InvalidateRuler(); return; }
            await ToolUi.CopyAsync(this, Length(Distance(start, end)));
            InvalidateRuler();
        };
        KeyDown += async (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Escape: Close(); break;
                case Key.U:
                    _units = Units[(Array.IndexOf(Units, _units) + 1) % Units.Length];
                    InvalidateRuler();
                    break;
                case Key.C:
                    if (_pointer is { } p && ColourAt(p) is { } c) await ToolUi.CopyAsync(this, Hex(c));
                    break;
            }
        };
    }

    private void InvalidateRuler() => (Content as Control)?.InvalidateVisual();

    /// <summary>Pixels per inch from the size the X server reports; 96 when it reports none.</summary>
    private static double AutoPpi() => X11Behaviour.With(d =>
    {
        int s = XDefaultScreen(d), mm = XDisplayWidthMM(d, s);
        return mm > 0 ? XDisplayWidth(d, s) / (mm / 25.4) : 96;
    }, 96.0);

    /// <summary>Physical pixels between two logical points.</summary>
    private double Distance(Point a, Point b) => Math.Sqrt(Math.Pow((b.X - a.X) * _scale, 2) + Math.Pow((b.Y - a.Y) * _scale, 2));

    private string Length(double px) => _units switch
    {
        "Metric" => (px / _ppi * 2.54).ToString("0.00", CultureInfo.InvariantCulture) + " cm",
        "Imperial" => (px / _ppi).ToString("0.00", CultureInfo.InvariantCulture) + " in",
        _ => Math.Round(px).ToString(CultureInfo.InvariantCulture) + " px",
    };

    private Color? ColourAt(Point p)
    {
        int x = (int)(p.X * _scale), y = (int)(p.Y * _scale);
        if (x < 0 || y < 0 || x >= _frame.Width || y >= _frame.Height) return null;
        int o = (y * _frame.Width + x) * 4;
        return Color.FromRgb(_frame.Bgra[o + 2], _frame.Bgra[o + 1], _frame.Bgra[o]);
    }

    private static string Hex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    private static IBrush Brush(string hex, Color fallback) =>
        new SolidColorBrush(Color.TryParse(hex, out var c) ? c : fallback);

    /// <summary>Draws the frozen screen and the ruler on top of it.</summary>
    private sealed class RulerSurface : Control
    {
        private readonly ScreenRulerOverlay _ruler;

        public RulerSurface(ScreenRulerOverlay ruler) => _ruler = ruler;

        public override void Render(DrawingContext ctx)
        {
            var s = _ruler._s;
            ctx.DrawImage(_ruler._shot, new Rect(Bounds.Size));
            double ui = Math.Clamp(s.RulerUiScale, 0.5, 3);
            var cross = new Pen(Brush(s.RulerCrosshairColor, Colors.Red), 1);
            var tickBrush = Brush(s.RulerTickColor, Colors.Gold);
            var ticks = new Pen(tickBrush, 1);
            var label = Brush(s.RulerLabelColor, Colors.White);
            var face = new Typeface(string.IsNullOrWhiteSpace(s.RulerFontFamily) ? FontFamily.Default : new FontFamily(s.RulerFontFamily));
            double font = Math.Max(6, s.RulerFontSize) * ui;
            FormattedText Text(string t, double size) =>
                new(t, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face, size, label);

            using (ctx.PushOpacity(Math.Clamp(s.RulerOpacity, 0.2, 1)))
            {
                if (s.RulerShowGraduations) Graduations(ctx, ticks, ui, font, Text);

                if (_ruler._pointer is { } p)
                {
                    ctx.DrawLine(cross, new Point(0, p.Y), new Point(Bounds.Width, p.Y));
                    ctx.DrawLine(cross, new Point(p.X, 0), new Point(p.X, Bounds.Height));

                    var lines = $"X {_ruler._origin.X + (int)(p.X * _ruler._scale)}   Y {_ruler._origin.Y + (int)(p.Y * _ruler._scale)}";
                    var colour = _ruler.ColourAt(p);
                    if (colour is { } c) lines += "\n" + Hex(c);
                    if (_ruler._dragStart is { } start)
                    {
                        ctx.DrawLine(new Pen(tickBrush, 2), start, p);
                        ctx.DrawEllipse(tickBrush, null, start, 3, 3);
                        double dx = Math.Abs(p.X - start.X) * _ruler._scale, dy = Math.Abs(p.Y - start.Y) * _ruler._scale;
                        lines += $"\n{_ruler.Length(_ruler.Distance(start, p))}   (Δx {_ruler.Length(dx)}, Δy {_ruler.Length(dy)})";
                    }
                    lines += $"\n[{_ruler._units}]  U units · C copy colour · Esc";

                    var ft = Text(lines, font);
                    // Beside the pointer, flipped inwards near the right and bottom edges.
                    double bx = p.X + 16, by = p.Y + 16, bw = ft.Width + 16 + 22 * ui, bh = ft.Height + 12;
                    if (bx + bw > Bounds.Width) bx = p.X - 16 - bw;
                    if (by + bh > Bounds.Height) by = p.Y - 16 - bh;
                    ctx.DrawRectangle(new SolidColorBrush(Color.FromArgb(0xD8, 0x14, 0x14, 0x22)), null, new Rect(bx, by, bw, bh), 4, 4);
                    if (colour is { } sw)
                        ctx.DrawRectangle(new SolidColorBrush(sw), new Pen(label, 1), new Rect(bx + 8, by + 8, 16 * ui, 16 * ui));
                    ctx.DrawText(ft, new Point(bx + 14 + 22 * ui - 6, by + 6));
                }
            }
        }

        /// <summary>Tick marks along the top and left edges every RulerTickSpacing physical
        /// pixels, with a minor tick every fifth of that when there is room.</summary>
        private void Graduations(DrawingContext ctx, Pen pen, double ui, double font, Func<string, double, FormattedText> text)
        {
            var s = _ruler._s;
            double step = Math.Max(2, s.RulerTickSpacing), scale = _ruler._scale;
            double minor = step / 5 >= 4 ? step / 5 : step;
            for (int axis = 0; axis < 2; axis++)
            {
                double extent = (axis == 0 ? Bounds.Width : Bounds.Height) * scale;
                for (double px = 0; px <= extent; px += minor)
                {
                    bool major = Math.Abs(px / step - Math.Round(px / step)) < 1e-6;
                    double len = (major ? 14 : 6) * ui, at = px / scale;
                    if (axis == 0) ctx.DrawLine(pen, new Point(at, 0), new Point(at, len));
                    else ctx.DrawLine(pen, new Point(0, at), new Point(len, at));
                    if (!major || !s.RulerShowTickLabels || px == 0) continue;
                    var label = _ruler._units == "Pixels" ? px.ToString(CultureInfo.InvariantCulture)
                        : _ruler.Length(px).Split(' ')[0];
                    var ft = text(label, font * 0.75);
                    ctx.DrawText(ft, axis == 0 ? new Point(at + 2, len) : new Point(len + 2, at - ft.Height / 2));
                }
            }
        }
    }
}
