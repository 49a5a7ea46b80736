using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using ZaldeDor.Capture;
using ZaldeDor.Platform;
using ZaldeDor.Settings;
using WinRect = ZaldeDor.Platform.X11WindowArrange.Rect;

namespace ZaldeDor.Behaviour;

/// <summary>
/// The floater's idle show. Once mouse and keyboard have been left alone for the settings'
/// timeout (the X server's idle counter, through X11Behaviour), the floater is flown in the chosen
/// IdleAnimMode over one drawing layer on the surface's canvas, just under the floater. Any input,
/// a reveal or dormancy ends it: the layer goes, moved windows go back, and so does the floater.
/// </summary>
public sealed class IdleAnimator : IDisposable
{
    private static readonly TimeSpan Wait = TimeSpan.FromMilliseconds(500), Frame = TimeSpan.FromMilliseconds(33);

    private readonly Window _surface;
    private readonly Canvas _canvas;
    private readonly Control _floater;
    private readonly Func<bool> _isRevealed, _isDormant;
    private readonly Func<double, double, (double, double)>? _clamp;
    private readonly DispatcherTimer _timer = new() { Interval = Wait };
    private readonly Stopwatch _clock = new();
    private readonly Random _rnd = new();
    private readonly Layer _layer = new() { IsHitTestVisible = false, ZIndex = 49 };

    private bool _running, _test;
    private long _lastIdle;
    private double _t, _hue, _styleStart, _passEnd, _nextMarquee, _marqueeEnd, _fade;
    private int _chase;
    private (double L, double T, bool Visible) _home;
    private Point _pos;                               // the floater's centre
    private IdleAnimMode _mode, _style;               // chosen; running (they differ under Mixed)
    private Action<double> _step = _ => { };
    private Action<DrawingContext>? _backdrop;        // what the style paints under its trail
    private readonly List<(Point A, Point B, Color C, double Width, double Born)> _trail = new();
    private readonly List<(Point P, Vector V, Color C, double Born)> _sparks = new();
    private readonly List<(nint Id, WinRect Home)> _moved = new();

    public IdleAnimator(Window surface, Canvas canvas, Control floater, Func<bool> isRevealed,
        Func<bool> isDormant, Func<double, double, (double, double)>? clampFloater)
    {
        _surface = surface;
        _canvas = canvas;
        _floater = floater;
        _isRevealed = isRevealed;
        _isDormant = isDormant;
        _clamp = clampFloater;
        _layer.Paint = Paint;
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
    }

    /// <summary>Settings' "Test This Animation": starts the chosen style for about 10 seconds
    /// whatever the idle time, or stops a run; true when one now runs.</summary>
    public bool StartIdleAnimationTest()
    {
        if (_running) { Stop(); return false; }
        Start(test: true);
        return true;
    }

    public void Dispose()
    {
        _timer.Stop();
        Stop();
    }

    private void Tick()
    {
        var s = AppSettings.Current;
        if (!_running)
        {
            if (s.IdleFloaterAnimationEnabled && !_isRevealed() && !_isDormant()
                && X11Behaviour.IdleMilliseconds() >= (s.IdleFloaterAnimationMinutes * 60L + s.IdleFloaterAnimationSeconds) * 1000)
                Start(test: false);
            return;
        }
        // The idle counter only grows while nobody touches mouse or keyboard, so any drop is
        // input. A test run ignores input: the user has just clicked to watch it.
        long idle = _test ? 0 : X11Behaviour.IdleMilliseconds();
        if (_isRevealed() || _isDormant() || idle < _lastIdle || (_test && _t > 10)) { Stop(); return; }
        _lastIdle = idle;
        if (!_test && IdleTime.EffectsShouldPause()) return;

        var now = _clock.Elapsed.TotalSeconds;
        var dt = Math.Min(0.1, now - _t);
        _t = now;
        _hue = (_hue + 90 * dt) % 360;
        if (_mode == IdleAnimMode.Mixed && _t - _styleStart >= (_style == IdleAnimMode.Broken ? 15 : s.IdleMixedStyleSwitchSeconds))
            Begin((IdleAnimMode)(((int)_style + _rnd.Next(1, 13)) % 13));   // any other style
        _step(dt);
        if (s.MarqueeEnabled && _trail.Count > 0 && _t >= _nextMarquee)
        {
            // The drawing's burst lasts until its pass is done; the others' are random up to the maximum.
            _chase = _rnd.Next(4);
            _marqueeEnd = _style == IdleAnimMode.Draw ? _passEnd : _t + R(0.25, s.MarqueeMaxDurationSeconds);
            _nextMarquee = _marqueeEnd + R(0.5, 1.5) * s.MarqueeTriggerSeconds;
        }
        for (int i = _sparks.Count - 1; i >= 0; i--)
        {
            var (p, v, c, born) = _sparks[i];
            if (_t - born > 1.2) _sparks.RemoveAt(i);
            else _sparks[i] = (p + v * dt, v + new Vector(0, 300 * dt), c, born);
        }
        if (_fade > 0) _trail.RemoveAll(x => _t - x.Born > _fade);
        _layer.InvalidateVisual();
    }

    private void Start(bool test)
    {
        var s = AppSettings.Current;
        _running = true;
        _test = test;
        _lastIdle = test ? 0 : X11Behaviour.IdleMilliseconds();
        _home = (Canvas.GetLeft(_floater), Canvas.GetTop(_floater), _floater.IsVisible);
        _pos = new Point((double.IsNaN(_home.L) ? 0 : _home.L) + _floater.Width / 2, (double.IsNaN(_home.T) ? 0 : _home.T) + _floater.Height / 2);
        _floater.IsVisible = true;
        _layer.Width = _canvas.Bounds.Width;
        _layer.Height = _canvas.Bounds.Height;
        _canvas.Children.Add(_layer);
        _clock.Restart();
        _t = 0;
        _nextMarquee = R(0.5, 1.5) * s.MarqueeTriggerSeconds;
        _mode = (IdleAnimMode)s.IdleFloaterAnimationMode;
        Begin(_mode == IdleAnimMode.Mixed ? (IdleAnimMode)_rnd.Next(13) : _mode);
        _timer.Interval = Frame;
        Console.WriteLine($"[idle] {(test ? "test of" : "idle")} animation {_mode}, {_style} first");
    }

    private void Stop()
    {
        if (!_running) return;
        _running = false;
        _timer.Interval = Wait;
        Clear();
        _canvas.Children.Remove(_layer);
        var (l, t) = _clamp?.Invoke(_home.L, _home.T) ?? (_home.L, _home.T);
        Canvas.SetLeft(_floater, l);
        Canvas.SetTop(_floater, t);
        _floater.IsVisible = _home.Visible;
        Console.WriteLine("[idle] animation stopped");
    }

    /// <summary>Ends the running style's effects, putting back any windows it moved.</summary>
    private void Clear()
    {
        _trail.Clear();
        _sparks.Clear();
        _backdrop = null;
        _fade = 1.5;
        _marqueeEnd = 0;
        foreach (var (id, home) in _moved) X11WindowArrange.Place(id, home, false);
        _moved.Clear();
    }

    private void Begin(IdleAnimMode style)
    {
        Clear();
        _style = style;
        _styleStart = _t;
        _step = style switch
        {
            IdleAnimMode.Bounce => Bouncer(500, 0, true),
            IdleAnimMode.Insane => Bouncer(2600, 0.15, false),
            IdleAnimMode.Geometric => Geometric(),
            IdleAnimMode.Fractal => Passes(FractalPoints, 20, 2, null),
            IdleAnimMode.Draw => Draw(),
            IdleAnimMode.Comet => Comet(),
            IdleAnimMode.Orbit => Orbit(),
            IdleAnimMode.Melt => Melt(),
            IdleAnimMode.LetterFall => LetterFall(),
            IdleAnimMode.Matrix => Matrix(),
            IdleAnimMode.Pendulum => Pendulum(),
            IdleAnimMode.MinorityReport => MinorityReport(),
            _ => Broken(),
        };
    }

    // ---- shared helpers ----

    private double W => _layer.Width;
    private double H => _layer.Height;
    private double R(double a, double b) => a + _rnd.NextDouble() * (b - a);
    private Vector Heading(double speed) { var a = R(0, 2 * Math.PI); return new Vector(Math.Cos(a), Math.Sin(a)) * speed; }
    private Color Hue(double offset = 0) => HsvColor.ToRgb((_hue + offset) % 360, 1, 1, 1);

    /// <summary>Moves the floater's centre to p, trailing a line from where it was, or a dot
    /// where it lands when it jumps.</summary>
    private void Fly(Point p, double width, bool line = true, Color? ink = null)
    {
        _trail.Add((line ? _pos : p, p, ink ?? Hue(), width, _t));
        _pos = p;
        Canvas.SetLeft(_floater, p.X - _floater.Width / 2);
        Canvas.SetTop(_floater, p.Y - _floater.Height / 2);
    }

    private void Paint(DrawingContext ctx)
    {
        _backdrop?.Invoke(ctx);
        for (int i = 0; i < _trail.Count; i++)
        {
            var (a, b, c, w, born) = _trail[i];
            // Marquee: the trail's colours chase along it: forward, backward, ping-pong or chaotic.
            if (_t < _marqueeEnd)
                c = HsvColor.ToRgb(((i * 8 + _chase switch { 0 => _t * 400, 1 => -_t * 400, 2 => Math.Sin(_t * 4) * 400, _ => _rnd.Next(360) }) % 360 + 360) % 360, 1, 1, 1);
            var alpha = _fade > 0 ? 1 - (_t - born) / _fade : 1;
            ctx.DrawLine(new Pen(new SolidColorBrush(c, alpha), w, lineCap: PenLineCap.Round), a, b);
        }
        foreach (var (p, _, c, born) in _sparks)
            ctx.DrawEllipse(new SolidColorBrush(c, 1 - (_t - born) / 1.2), null, p, 2, 2);
    }

    /// <summary>Runs passes over point lists (a line to each, or a dot where Line is false),
    /// each taking about <paramref name="seconds"/>, with a 3 second look at the result before
    /// the next.</summary>
    private Action<double> Passes(Func<List<(Point P, bool Line)>> make, double seconds, double width, Color? ink)
    {
        List<(Point P, bool Line)> pts = new();
        double age = double.MaxValue;
        int done = 0;
        _fade = 0;
        return dt =>
        {
            age += dt;
            if (age > seconds + 3)
            {
                _trail.Clear();
                pts = make();
                age = done = 0;
                _passEnd = _t + seconds;
            }
            for (var upto = Math.Min(pts.Count, (int)(pts.Count * age / seconds)); done < upto; done++)
                Fly(pts[done].P, width, pts[done].Line, ink);
        };
    }

    /// <summary>The screen under the surface as raw pixels, or null when it cannot be had.</summary>
    private RawFrame? Grab()
    {
        try
        {
            var k = _surface.RenderScaling;
            return ScreenGrab.Grab(_surface.Position.X, _surface.Position.Y, (int)(W * k), (int)(H * k), false);
        }
        catch (Exception e)
        {
            Console.WriteLine("[idle] no screenshot: " + e.Message);
            return null;
        }
    }

    private static unsafe Bitmap ToBitmap(RawFrame f)
    {
        fixed (byte* p = f.Bgra)
            return new Bitmap(PixelFormat.Bgra8888, AlphaFormat.Opaque, (nint)p, new PixelSize(f.Width, f.Height), new Vector(96, 96), f.Width * 4);
    }

    /// <summary>Draws the part of a screen-sized bitmap under <paramref name="src"/> (layer units) at <paramref name="dest"/>.</summary>
    private void Blit(DrawingContext ctx, Bitmap img, Rect src, Rect dest)
    {
        double kx = img.PixelSize.Width / W, ky = img.PixelSize.Height / H;
        ctx.DrawImage(img, new Rect(src.X * kx, src.Y * ky, src.Width * kx, src.Height * ky), dest);
    }

    // ---- one routine per style; each sets up and returns its frame step ----

    /// <summary>Bounce and Insane: straight flight off every edge, the ceiling too. Insane turns
    /// at random about every <paramref name="turn"/> seconds; Bounce fires off fireworks.</summary>
    private Action<double> Bouncer(double speed, double turn, bool fireworks)
    {
        var v = Heading(speed);
        double nextTurn = turn, nextBurst = 2, m = _floater.Width / 2;
        if (turn > 0) _fade = 0.6;
        return dt =>
        {
            var p = _pos + v * dt;
            if (p.X < m || p.X > W - m) v = new Vector(-v.X, v.Y);
            if (p.Y < m || p.Y > H - m) v = new Vector(v.X, -v.Y);
            Fly(new Point(Math.Clamp(p.X, m, W - m), Math.Clamp(p.Y, m, H - m)), turn > 0 ? 3 : 6);
            if (turn > 0 && _t - _styleStart >= nextTurn) { v = Heading(speed); nextTurn += R(0.3, 1.7) * turn; }
            if (fireworks && _t - _styleStart >= nextBurst)
            {
                var c = Hue(R(0, 360));
                for (int i = 0; i < 40; i++) _sparks.Add((_pos, Heading(R(60, 320)), c, _t));
                nextBurst += R(1.5, 2.5);
            }
        };
    }

    /// <summary>Spirals, vortexes, circles, Lissajous curves and curve-stitched mandalas, a new
    /// one with a fresh centre and size every IdleGeometricPatternSwitchSeconds.</summary>
    private Action<double> Geometric()
    {
        Func<double, Point>? curve = null;
        double since = 0;
        _fade = 0;
        return dt =>
        {
            if (curve == null || _t - since >= AppSettings.Current.IdleGeometricPatternSwitchSeconds)
            {
                var c = new Point(R(W * .3, W * .7), R(H * .3, H * .7));
                double r = R(.15, .35) * Math.Min(W, H);
                int a = _rnd.Next(1, 6), b = _rnd.Next(1, 6), n = _rnd.Next(24, 72), k = _rnd.Next(2, 9);
                Point At(double angle, double radius) => c + new Vector(Math.Cos(angle), Math.Sin(angle)) * radius;
                // String art: chords from point i to point i*k of n round the circle.
                Point Pin(int j) => At(2 * Math.PI * (j % 2 == 0 ? j / 2 : j / 2 * k % n) / n, r);
                curve = _rnd.Next(5) switch
                {
                    0 => t => At(t * 4, r * (t * .1 % 1)),
                    1 => t => At(t * t * .8, r * (1 - t * .1 % 1)),
                    2 => t => At(t * 2.5, r),
                    3 => t => c + new Vector(Math.Sin(a * t * .7 + b), Math.Sin(b * t * .7)) * r,
                    _ => t => { int j = (int)(t * 4); return Pin(j) + (Pin(j + 1) - Pin(j)) * (t * 4 - j); },
                };
                since = _t;
                _trail.Clear();
            }
            Fly(curve(_t - since), 3);
        };
    }

    private static readonly (string Axiom, string Rules, double Angle, int Depth, string Draw)[] Fractals =
    {
        ("A", "A=+BF-AFA-FB+;B=-AF+BFB+FA-", 90, 5, "F"),              // Hilbert
        ("F", "F=F+G;G=F-G", 90, 11, "FG"),                            // Dragon
        ("A", "A=B-A-B;B=A+B+A", 60, 6, "AB"),                         // Sierpinski
        ("F--F--F", "F=F+F--F+F", 60, 4, "F"),                         // Koch
        ("A", "A=A-B--B+A++AA+B-;B=+A-BB--B-A++A+B", 60, 4, "AB"),     // Gosper
        ("F", "F=+F--F+", 45, 10, "F"),                                // Levy
        ("F", "F=FF+[+F-F-F]-[-F+F+F]", 22.5, 4, "F"),                 // Tree
        ("X", "X=F+[[X]-X]-F[-X]+X;F=FF", 25, 5, "F"),                 // Plant
    };

    /// <summary>A random fractal from its L-system, walked by a turtle and scaled to 90% of the screen.</summary>
    private List<(Point P, bool Line)> FractalPoints()
    {
        var (axiom, rules, angle, depth, draw) = Fractals[_rnd.Next(Fractals.Length)];
        var rule = rules.Split(';').ToDictionary(x => x[0], x => x[2..]);
        var text = axiom;
        for (int i = 0; i < depth; i++) text = string.Concat(text.Select(ch => rule.GetValueOrDefault(ch, ch.ToString())));
        var pts = new List<(Point P, bool Line)> { (new Point(), false) };
        var stack = new Stack<(Point, double)>();
        Point at = new();
        double head = -90;
        foreach (var ch in text)
        {
            if (draw.Contains(ch)) { at += new Vector(Math.Cos(head * Math.PI / 180), Math.Sin(head * Math.PI / 180)); pts.Add((at, true)); }
            else if (ch == '+') head += angle;
            else if (ch == '-') head -= angle;
            else if (ch == '[') stack.Push((at, head));
            else if (ch == ']') { (at, head) = stack.Pop(); pts.Add((at, false)); }
        }
        double x0 = pts.Min(p => p.P.X), x1 = pts.Max(p => p.P.X), y0 = pts.Min(p => p.P.Y), y1 = pts.Max(p => p.P.Y);
        double k = Math.Min(W * .9 / Math.Max(1, x1 - x0), H * .9 / Math.Max(1, y1 - y0));
        return pts.Select(p => (new Point(W / 2 + (p.P.X - (x0 + x1) / 2) * k, H / 2 + (p.P.Y - (y0 + y1) / 2) * k), p.Line)).ToList();
    }

    /// <summary>Draw a Photo: a random photo of IdleImageTracePaths stippled dot by dot on a
    /// paper sheet, darker parts more densely; Bounce when there is no photo to draw.</summary>
    private Action<double> Draw()
    {
        if (Stipple() is not { Count: > 0 }) return Bouncer(500, 0, true);
        _backdrop = ctx => ctx.FillRectangle(new SolidColorBrush(Colors.White, .85), new Rect(W * .08, H * .08, W * .84, H * .84));
        return Passes(() => Stipple() ?? new(), 25, 4, Colors.Black);
    }

    private List<(Point P, bool Line)>? Stipple()
    {
        var paths = AppSettings.Current.IdleImageTracePaths;
        if (paths.Count == 0) return null;
        const double step = 9;
        WriteableBitmap photo;
        try
        {
            // Decoded straight to one pixel per stipple cell, fitted to 80% of the screen.
            var path = paths[_rnd.Next(paths.Count)];
            int width;
            using (var probe = new Bitmap(path))
                width = (int)(probe.PixelSize.Width * Math.Min(W * .8 / probe.PixelSize.Width, H * .8 / probe.PixelSize.Height) / step);
            using var file = File.OpenRead(path);
            photo = WriteableBitmap.DecodeToWidth(file, Math.Max(1, width));
        }
        catch (Exception e) { Console.WriteLine("[idle] photo not read: " + e.Message); return null; }
        using (photo)
        using (var fb = photo.Lock())
        {
            int cols = fb.Size.Width, rows = fb.Size.Height;
            var pts = new List<(Point P, bool Line)>();
            var px = new byte[fb.RowBytes];
            for (int y = 0; y < rows; y++)
            {
                Marshal.Copy(fb.Address + y * fb.RowBytes, px, 0, px.Length);
                for (int i = 0; i < cols; i++)
                {
                    int x = y % 2 == 0 ? i : cols - 1 - i;   // rows alternate direction, as a pen would
                    if (_rnd.NextDouble() * 765 > px[x * 4] + px[x * 4 + 1] + px[x * 4 + 2])
                        pts.Add((new Point((W - cols * step) / 2 + x * step, (H - rows * step) / 2 + y * step), false));
                }
            }
            return pts;
        }
    }

    /// <summary>Comet: Insane's top speed in long dashes from one corner of the screen to another.</summary>
    private Action<double> Comet()
    {
        var target = _pos;
        _fade = 0.8;
        return dt =>
        {
            while (Point.Distance(target, _pos) < 40)
                target = new Point(_rnd.Next(2) == 0 ? R(0, W * .15) : R(W * .85, W), _rnd.Next(2) == 0 ? R(0, H * .15) : R(H * .85, H));
            Vector d = target - _pos;
            Fly(_pos + d / d.Length * Math.Min(d.Length, 2600 * dt), 5);
        };
    }

    /// <summary>Orbit: circling a centre that drifts about the screen, on a breathing radius.</summary>
    private Action<double> Orbit()
    {
        double angle = 0;
        return dt =>
        {
            double t = _t - _styleStart, r = Math.Min(W, H) * (.12 + .06 * Math.Sin(t * .7));
            angle += 2.4 * dt;
            var c = new Point(W / 2 + W * .3 * Math.Sin(t * .13), H / 2 + H * .3 * Math.Sin(t * .17 + 1));
            Fly(c + new Vector(Math.Cos(angle), Math.Sin(angle)) * r, 5);
        };
    }

    /// <summary>Screen Melt: the screenshot runs off in strips, as a straight drip or a gooier
    /// wave-warped one, or is brightness-sorted behind a sweeping line; in a random direction.</summary>
    private Action<double> Melt()
    {
        if (Grab() is not { } f) return Bouncer(500, 0, true);
        int dir = _rnd.Next(4), style = _rnd.Next(3), n = 160;   // dir: down, up, right, left
        bool vertical = dir < 2, back = dir % 2 == 1;
        var img = ToBitmap(f);
        var sorted = style == 2 ? ToBitmap(Sorted(f, vertical, back)) : null;
        var speed = Enumerable.Range(0, n).Select(_ => R(15, 90)).ToArray();
        var off = new double[n];
        double sweep = 0;
        _backdrop = ctx =>
        {
            ctx.FillRectangle(Brushes.Black, new Rect(0, 0, W, H));
            double len = vertical ? H : W, across = (vertical ? W : H) / n;
            if (sorted != null)
            {
                Blit(ctx, img, new Rect(0, 0, W, H), new Rect(0, 0, W, H));
                var s = sweep * len;
                var part = vertical ? new Rect(0, back ? H - s : 0, W, s) : new Rect(back ? W - s : 0, 0, s, H);
                Blit(ctx, sorted, part, part);
                return;
            }
            for (int i = 0; i < n; i++)
            {
                double a = i * across, o = (back ? -off[i] : off[i]) + (style == 1 ? 12 * Math.Sin(i * .3 + _t * 3) * Math.Min(1, off[i] / 40) : 0);
                var src = vertical ? new Rect(a, 0, across + 1, H) : new Rect(0, a, W, across + 1);
                Blit(ctx, img, src, vertical ? src.Translate(new Vector(0, o)) : src.Translate(new Vector(o, 0)));
            }
        };
        return dt =>
        {
            // Drips gather speed as they run.
            for (int i = 0; i < n; i++) off[i] += speed[i] * dt * (1 + off[i] / 100);
            sweep = Math.Min(1, sweep + dt / 10);
        };
    }

    /// <summary>Each column (or row) of pixels sorted by brightness, darkest first along the melt.</summary>
    private static RawFrame Sorted(RawFrame f, bool columns, bool reverse)
    {
        var px = new uint[f.Width * f.Height];
        Buffer.BlockCopy(f.Bgra, 0, px, 0, f.Bgra.Length);
        int lines = columns ? f.Width : f.Height, len = columns ? f.Height : f.Width;
        var line = new uint[len];
        var keys = new int[len];
        for (int l = 0; l < lines; l++)
        {
            for (int i = 0; i < len; i++)
            {
                var p = line[i] = px[columns ? i * f.Width + l : l * f.Width + i];
                keys[i] = (int)((p >> 16 & 255) + (p >> 8 & 255) + (p & 255)) * (reverse ? -1 : 1);
            }
            Array.Sort(keys, line);
            for (int i = 0; i < len; i++) px[columns ? i * f.Width + l : l * f.Width + i] = line[i];
        }
        var bgra = new byte[f.Bgra.Length];
        Buffer.BlockCopy(px, 0, bgra, 0, bgra.Length);
        return new RawFrame(f.Width, f.Height, bgra);
    }

    /// <summary>Letter Fall: the screenshot cut into tiles that come loose one by one, rain
    /// down and pile up at the bottom.</summary>
    private Action<double> LetterFall()
    {
        if (Grab() is not { } f) return Bouncer(500, 0, true);
        var img = ToBitmap(f);
        const double s = 48;
        int cols = (int)Math.Ceiling(W / s), n = cols * (int)Math.Ceiling(H / s);
        var pos = Enumerable.Range(0, n).Select(i => new Point(i % cols * s, i / cols * s)).ToArray();
        var home = pos.ToArray();
        var vel = Enumerable.Range(0, n).Select(_ => new Vector(R(-40, 40), 0)).ToArray();
        var state = new int[n];                 // 0 in place, 1 falling, 2 landed
        var order = Enumerable.Range(0, n).OrderBy(_ => _rnd.Next()).ToArray();
        var pile = new double[cols];
        double loose = 0;
        int next = 0;
        _backdrop = ctx =>
        {
            ctx.FillRectangle(Brushes.Black, new Rect(0, 0, W, H));
            for (int i = 0; i < n; i++) Blit(ctx, img, new Rect(home[i], new Size(s, s)), new Rect(pos[i], new Size(s, s)));
        };
        return dt =>
        {
            for (loose += dt * 25; loose >= 1 && next < n; loose--) state[order[next++]] = 1;
            for (int i = 0; i < n; i++)
            {
                if (state[i] != 1) continue;
                vel[i] += new Vector(0, 900 * dt);
                pos[i] += vel[i] * dt;
                int c = Math.Clamp((int)((pos[i].X + s / 2) / s), 0, cols - 1);
                if (pos[i].Y >= H - pile[c] - s) { pos[i] = new Point(c * s, H - pile[c] - s); pile[c] += s; state[i] = 2; }
            }
        };
    }

    /// <summary>Matrix: full-screen green code rain that fades in, holds a few seconds and fades
    /// out, over and over.</summary>
    private Action<double> Matrix()
    {
        const double size = 16;
        const string glyphs = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ@#$%&*+=<>";
        int cols = (int)(W / size) + 1;
        FormattedText Column() => new(string.Join('\n', Enumerable.Range(0, 24).Select(_ => glyphs[_rnd.Next(glyphs.Length)])),
            CultureInfo.InvariantCulture, FlowDirection.LeftToRight, new Typeface(FontFamily.Default), size, Brushes.LimeGreen);
        var text = Enumerable.Range(0, cols).Select(_ => Column()).ToArray();
        var head = Enumerable.Range(0, cols).Select(_ => R(-H, 0)).ToArray();
        var speed = Enumerable.Range(0, cols).Select(_ => R(150, 450)).ToArray();
        _backdrop = ctx =>
        {
            double t = (_t - _styleStart) % 10;     // 2 s in, 6 s held, 2 s out
            using (ctx.PushOpacity(Math.Min(1, Math.Min(t, 10 - t) / 2)))
            {
                ctx.FillRectangle(new SolidColorBrush(Colors.Black, .85), new Rect(0, 0, W, H));
                for (int c = 0; c < cols; c++) ctx.DrawText(text[c], new Point(c * size, head[c] - text[c].Height));
            }
        };
        return dt =>
        {
            for (int c = 0; c < cols; c++)
                if ((head[c] += speed[c] * dt) - text[c].Height > H) { head[c] = R(-H / 2, 0); text[c] = Column(); }
        };
    }

    /// <summary>Pendulum: a chaotic double pendulum whose plane of swing turns, seen in perspective.</summary>
    private Action<double> Pendulum()
    {
        double a1 = R(2, 3), a2 = R(-3, 3), w1 = 0, w2 = 0, g = 30;
        return dt =>
        {
            for (int i = 0; i < 10; i++)    // small steps keep the integration stable
            {
                double h = dt / 10, d = a1 - a2, den = 3 - Math.Cos(2 * d);
                double e1 = (-3 * g * Math.Sin(a1) - g * Math.Sin(a1 - 2 * a2) - 2 * Math.Sin(d) * (w2 * w2 + w1 * w1 * Math.Cos(d))) / den;
                double e2 = 2 * Math.Sin(d) * (2 * w1 * w1 + 2 * g * Math.Cos(a1) + w2 * w2 * Math.Cos(d)) / den;
                w1 += e1 * h; w2 += e2 * h; a1 += w1 * h; a2 += w2 * h;
            }
            double x = Math.Sin(a1) + Math.Sin(a2), y = Math.Cos(a1) + Math.Cos(a2), turn = (_t - _styleStart) * .6;
            double k = 5 / (5 + x * Math.Sin(turn)), len = H * .15;
            Fly(new Point(W / 2 + x * Math.Cos(turn) * k * len, H / 2 + y * k * len), 2 + 2 * k);
        };
    }

    /// <summary>Minority Report: the real windows slide and resize through random sorting-board
    /// layouts over a HUD grid and dial, back home every fourth board; Clear restores them.
    /// Bounce with fewer than two windows.</summary>
    private Action<double> MinorityReport()
    {
        int desk = X11WindowArrange.CurrentDesktop();
        var wins = X11Windows.ListWindows().Windows
            .Where(w => !w.Hidden && !w.Maximised && w.Pid != Environment.ProcessId && (w.Desktop < 0 || desk < 0 || w.Desktop == desk))
            .Select(w => (w.Id, Home: X11WindowArrange.FrameRect(w.Id))).Where(w => w.Home != null)
            .Select(w => (w.Id, Home: w.Home!.Value)).ToList();
        if (wins.Count < 2) return Bouncer(500, 0, true);
        _moved.AddRange(wins);
        var home = wins.Select(w => w.Home).ToArray();
        WinRect[] from = home, to = home, now = home.ToArray();
        double k = _surface.RenderScaling, since = -10;
        int ax = _surface.Position.X, ay = _surface.Position.Y, aw = (int)(W * k), ah = (int)(H * k), boards = 0;
        var hud = new Pen(new SolidColorBrush(Colors.Cyan, .3), 1);
        _backdrop = ctx =>
        {
            for (double x = 0; x < W; x += 60) ctx.DrawLine(hud, new Point(x, 0), new Point(x, H));
            for (double y = 0; y < H; y += 60) ctx.DrawLine(hud, new Point(0, y), new Point(W, y));
            var c = new Point(W / 2, H / 2);
            ctx.DrawEllipse(null, hud, c, 140, 140);
            ctx.DrawLine(hud, c, c + new Vector(Math.Cos(_t * 2), Math.Sin(_t * 2)) * 140);
        };
        return dt =>
        {
            double t = _t - _styleStart;
            if (t - since >= 4)
            {
                since = t;
                from = now.ToArray();
                int n = home.Length, cols = (int)Math.Ceiling(Math.Sqrt(n)), rows = (n + cols - 1) / cols, kind = _rnd.Next(4);
                var shuffle = Enumerable.Range(0, n).OrderBy(_ => _rnd.Next()).ToArray();
                to = ++boards % 4 == 0 ? home : Enumerable.Range(0, n).Select(i => kind switch
                {
                    0 => new WinRect(ax + i % cols * aw / cols, ay + i / cols * ah / rows, aw / cols, ah / rows),   // grid
                    1 => new WinRect(ax + i * aw / n, ay + ah / 3, aw / n, ah / 3),                                // one row
                    2 => new WinRect(ax + 40 + i * 50, ay + 40 + i * 50, aw / 2, ah / 2),                          // cascade
                    _ => home[shuffle[i]],                                                                         // swapped places
                }).ToArray();
            }
            if (t - since > 1.3) return;    // the slide is over; the board holds
            var u = 1 - Math.Pow(1 - Math.Min(1, (t - since) / 1.2), 3);    // ease-out slide
            for (int i = 0; i < now.Length; i++)
            {
                int L(int a, int b) => (int)(a + (b - a) * u);
                now[i] = new WinRect(L(from[i].X, to[i].X), L(from[i].Y, to[i].Y), L(from[i].Width, to[i].Width), L(from[i].Height, to[i].Height));
                X11WindowArrange.Place(wins[i].Id, now[i], false);
            }
            Fly(new Point((now[0].X + now[0].Width / 2 - ax) / k, (now[0].Y + now[0].Height / 2 - ay) / k), 3);
        };
    }

    /// <summary>Broken Monitor: the screenshot with tracking tears, scanlines, a slow vertical
    /// roll and bursts of flicker, for a fixed 15 seconds.</summary>
    private Action<double> Broken()
    {
        if (Grab() is not { } f) return Bouncer(500, 0, true);
        var img = ToBitmap(f);
        var scan = new Pen(new SolidColorBrush(Colors.Black, .3), 1);
        _backdrop = ctx =>
        {
            double t = _t - _styleStart, roll = t * 25 % H;
            if (t > 15) return;
            using (ctx.PushOpacity(t % 3 < .4 ? R(.2, 1) : 1))
            {
                Blit(ctx, img, new Rect(0, 0, W, H - roll), new Rect(0, roll, W, H - roll));
                Blit(ctx, img, new Rect(0, H - roll, W, roll), new Rect(0, 0, W, roll));
                for (int i = 0; i < 5; i++)
                {
                    double y = R(0, H), h = R(4, 40);
                    Blit(ctx, img, new Rect(0, y, W, h), new Rect(R(-60, 60), y, W, h));
                }
            }
            for (double y = 0; y < H; y += 3) ctx.DrawLine(scan, new Point(0, y), new Point(W, y));
        };
        return _ => { };
    }

    /// <summary>The drawing surface: paints whatever the animator gives it.</summary>
    private sealed class Layer : Control
    {
        public Action<DrawingContext>? Paint;
        public override void Render(DrawingContext context) => Paint?.Invoke(context);
    }
}
