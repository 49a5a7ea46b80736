using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using ZaldeDor.Platform;

namespace ZaldeDor.Panels
{
    /// <summary>
    /// Feeds one X11 window into an <see cref="Avalonia.Controls.Image"/>: a dispatcher timer
    /// that stops after the first frame of a still target, keeps polling a live one, and a
    /// one-off <see cref="Kick"/> for a hover.
    /// </summary>
    public sealed class LiveThumbnailFeed
    {
        const int FastMs = 100;   // ~10 Hz while the content is moving
        const int SlowMs = 500;
        const int MaxMs = 1000;

        readonly Image _image;
        private WriteableBitmap? _bmp;
        /// <summary>
        /// Stop, Start and Apply all run on the UI thread, so these fields are only touched there;
        /// the grab itself runs on the pool.
        /// </summary>
        int _generation;              // bumped by Start/Stop -> in-flight grabs from a previous
                                      //   session are discarded instead of landing on the new one
        private bool _busy;                // one grab in flight at a time; a new Tick() is
                                           //   dropped, never queued.
        private bool _kickPending;         // a Kick arrived mid-grab: coalesce onto ONE forced
                                           //   re-grab after the in-flight one.
        private bool _oneShot;             // still target whose content already arrived: the
                                           //   loop stops until the next forced grab.
        public nint Target { get; private set; }

        /// <summary>Source pixel size of the window. 0 until the first frame lands.</summary>
        public int SourceWidth { get; private set; }
        public int SourceHeight { get; private set; }
        /// <summary>Fired when the source size changes.</summary>
        public event Action? SourceSizeChanged;

        /// <summary>Source subrectangle to grab, in window pixels (all zero = the whole window).</summary>
        public Func<(double x, double y, double w, double h)>? Crop { get; set; }
        /// <summary>Output pixel size of the grabbed frame.</summary>
        public Func<(int w, int h)>? OutputSize { get; set; }

        /// <summary>True once a frame has landed; false while the target yields nothing, so
        /// the caller can show a fallback.</summary>
        public event Action<bool>? ContentAvailable;

        readonly DispatcherTimer _timer = new(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(FastMs)
        };

        // Per-window last-frame memory, most recently used last, capped at CacheMax entries.
        const int CacheMax = 24;
        /// <summary>
        /// Static and shared by every feed; an evicted bitmap is only dropped from the cache, not
        /// disposed.
        /// </summary>
        static readonly Dictionary<nint, (Bitmap bmp, int srcW, int srcH)> _cache = new();
        static readonly List<nint> _cacheOrder = new();

        public LiveThumbnailFeed(Image image)
        {
            _image = image;
            _timer.Tick += (_, _) => Tick();
        }

        /// <summary>Last cached frame of this window, or <c>null</c> if there is none.</summary>
        public static Bitmap? LastFrame(nint id)
            => _cache.TryGetValue(id, out var e) ? e.bmp : null;

        /// <summary>Source pixel size recorded with the cached frame, or <c>null</c>.</summary>
        public static (int w, int h)? LastSourceSize(nint id)
        {
            if (!_cache.TryGetValue(id, out var e) || e.srcW <= 0 || e.srcH <= 0)
                return null;
            return (e.srcW, e.srcH);
        }

        static void Remember(nint id, Bitmap bmp, int srcW, int srcH)
        {
            _cache[id] = (bmp, srcW, srcH);
            // Moving the id to the end makes the list least-recently-stored first, so index 0 is
            // evicted first.
            _cacheOrder.Remove(id);
            _cacheOrder.Add(id);
            while (_cacheOrder.Count > CacheMax)
            {
                // Example: storing a 25th distinct window drops the one stored longest ago,
                // leaving 24.
                _cache.Remove(_cacheOrder[0]);
                _cacheOrder.RemoveAt(0);
            }
        }

        public void Start(nint target)
        {
            // Stop first so the previous target's frame is cached and its in-flight grab is
            // invalidated before Target changes.
            Stop();
            Target = target;
            _generation++;
            _oneShot = false;
            // Only the size is taken from the cache; the image keeps no bitmap until the first
            // grab, because Stop cleared _bmp.
            if (_cache.TryGetValue(target, out var cached))
            {
                // Known window: start from the source size recorded with its last frame.
                SourceWidth = cached.srcW;
                SourceHeight = cached.srcH;
            }
            else
            {
                SourceWidth = 0; SourceHeight = 0;
            }
            _timer.Interval = TimeSpan.FromMilliseconds(FastMs);
            _timer.Start();
            // Immediate first grab instead of waiting one timer interval.
            Tick();
        }

        public void Stop()
        {
            _timer.Stop();
            _generation++;     // invalidates whatever grab is in flight right now
            // Clearing _busy lets a new grab start while the old one still runs; its result is
            // then discarded by the generation check.
            _busy = false;     // and lets the next target grab immediately
            _kickPending = false;
            // Remember the last frame against its window before dropping it.
            if (Target != 0 && _bmp is not null)
                Remember(Target, _bmp, SourceWidth, SourceHeight);
            _bmp = null;
            Target = 0;
        }

        /// <summary>One frame on demand (hover). Doesn't disturb a running feed's cadence.</summary>
        public void Kick()
        {
            if (Target == 0) return;
            // A Kick during a grab is remembered, not dropped, and replayed once from Apply.
            if (_busy) { _kickPending = true; return; }
            Tick(force: true);
        }

        void Tick(bool force = false)
        {
            // One grab at a time.
            if (Target == 0 || _busy) return;
            if (_oneShot && !force) return;

            var target = Target;
            // With no Crop the rectangle is all zeros and it is up to Grab how to treat that.
            var (cx, cy, cw, ch) = Crop?.Invoke() ?? (0, 0, 0, 0);
            var (ow, oh) = OutputSize?.Invoke() ?? (320, 200);
            // A zero or negative output size skips the grab without setting _busy, so the next
            // tick tries again.
            if (ow <= 0 || oh <= 0) return;
            // Taken before the task starts so Apply can tell whether Start/Stop happened
            // meanwhile.
            int gen = _generation;
            _busy = true;

            _ = Task.Run(() =>
            {
                var sw = Stopwatch.StartNew();
                ThumbnailFrame? frame = null;
                try
                {
                    frame = X11WindowThumbnail.Grab(target, cx, cy, cw, ch, ow, oh);
                }
                catch { }
                long readMs = sw.ElapsedMilliseconds;
                Dispatcher.UIThread.Post(() => Apply(gen, frame, readMs), DispatcherPriority.Background);
            });
        }

        void Apply(int gen, ThumbnailFrame? frame, long readMs)
        {
            // A stale result returns before clearing _busy, since Stop already reset it for the
            // current session.
            if (gen != _generation) return; // target switched mid-grab
            _busy = false;
            if (frame is null)
            {
                // Nothing readable: back off, keep the last bitmap, and tell the caller.
                _timer.Interval = TimeSpan.FromMilliseconds(SlowMs);
                ContentAvailable?.Invoke(false);
            }
            else
            {
                bool sizeChanged = frame.SourceWidth != SourceWidth || frame.SourceHeight != SourceHeight;
                SourceWidth = frame.SourceWidth;
                SourceHeight = frame.SourceHeight;
                Show(frame);
                ContentAvailable?.Invoke(true);
                // Listeners see the new size only after the frame is displayed and availability
                // reported.
                if (sizeChanged) SourceSizeChanged?.Invoke();

                if (!frame.Live)
                {
                    _oneShot = true;      // a still target needs no loop at all
                    _timer.Stop();
                }
                else
                {
                    // Next grab waits four times the read time, clamped to FastMs..MaxMs.
                    _timer.Interval = TimeSpan.FromMilliseconds(Math.Clamp(readMs * 4, FastMs, MaxMs));
                    if (_oneShot) { _oneShot = false; _timer.Start(); }
                }
            }

            if (_kickPending)
            {
                _kickPending = false;
                // Runs even after a still frame stopped the loop, because force bypasses _oneShot.
                Tick(force: true); // one coalesced catch-up grab
            }
        }

        void Show(ThumbnailFrame f)
        {
            try
            {
                // A new bitmap only when the output size changes; otherwise the same one is
                // rewritten in place.
                if (_bmp is null || _bmp.PixelSize.Width != f.Width || _bmp.PixelSize.Height != f.Height)
                    _bmp = new WriteableBitmap(new PixelSize(f.Width, f.Height), new Vector(96, 96),
                        PixelFormat.Bgra8888, AlphaFormat.Opaque);

                using (var fb = _bmp.Lock())
                {
                    // Row-by-row: the framebuffer stride may exceed Width*4.
                    for (int y = 0; y < f.Height; y++)
                        Marshal.Copy(f.Bgra, y * f.Width * 4, fb.Address + y * fb.RowBytes, f.Width * 4);
                }
                // Reassign only when the bitmap object changed; an in-place write just needs the
                // redraw.
                if (_image.Source != _bmp) _image.Source = _bmp;
                _image.InvalidateVisual();
            }
            catch (Exception ex) { Console.WriteLine($"[preview] frame not shown: {ex.Message}"); }
        }
    }
}
