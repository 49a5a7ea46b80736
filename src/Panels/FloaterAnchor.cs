using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Platform;
using Avalonia.Threading;
using ZaldeDor.Behaviour;
using ZaldeDor.Platform;

namespace ZaldeDor.Panels;

/// <summary>
/// Anchors the windows of things opened from the floater.
///
/// An anchored window is repositioned beside the floater, clamped so its whole
/// frame stays inside the floater's monitor. While the floater is hidden it is
/// minimised too. Closing it is the only thing that removes it.
///
/// An open that produced no new window is reported and left alone - it must
/// never anchor a window the user was already using.
/// </summary>
public static class FloaterAnchor
{
    /// <summary>
    /// Anchored windows in the order they were taken in; re-anchoring an id moves it to the end.
    /// Sync walks this list backwards so RemoveAt leaves the unvisited indices valid.
    /// </summary>
    private static readonly List<nint> _anchored = [];
    /// <summary>
    /// The last target and tick sent to each window, used to hold off an identical repeat move.
    /// Cleared whenever positions are recomputed from scratch.
    /// </summary>
    private static readonly Dictionary<nint, (int x, int y, long tick)> _lastMove = [];
    private static IReadOnlyList<PixelRect> _rects = [];
    /// <summary>
    /// Starts true, so a window anchored before the first SetVisible(true) is minimised at once
    /// rather than placed.
    /// </summary>
    private static bool _hidden = true;

    /// <summary>The floater rect - in physical pixels - and whether anchored windows should show.
    /// Returns null when the floater has no window yet.</summary>
    public static Func<(PixelRect rect, bool visible)?>? Floater { get; set; }

    public static event System.Action? CountChanged;

    /// <summary>How many windows are anchored.</summary>
    public static int Count => _anchored.Count;

    /// <summary>Where the anchored windows are - physical pixels.</summary>
    public static IReadOnlyList<PixelRect> FrameRects =>
        _hidden || _anchored.Count == 0 ? [] : _rects;

    public static void OpenFolderAnchored(string folderPath)
    {
        _ = OpenAndAnchorAsync(folderPath, folder: true);
    }

    public static void OpenFileAnchored(string filePath)
    {
        _ = OpenAndAnchorAsync(filePath, folder: false);
    }

    private static async Task OpenAndAnchorAsync(string path, bool folder)
    {
        try
        {
            var before = ClientIds();
            // The window list is taken before launching so that only a window that appears
            // afterwards can be picked; one already open is never a match.
            if (!await Task.Run(() => Start(path, folder))) return;

            // Poll for the new window. xdg-open may need to hand the request to a
            // running file manager first, so allow up to ten seconds.
            nint id = 0;
            var deadline = DateTime.UtcNow.AddSeconds(10);
            var self = Environment.ProcessId;
            while (DateTime.UtcNow < deadline && id == 0)
            {
                await Task.Delay(150);
                // A new window owned by this process is skipped, so the panel never anchors one of
                // its own windows.
                foreach (var (window, pid, _, _) in X11Behaviour.ClientWindows())
                    if (!before.Contains(window) && pid != self)
                    { id = window; break; }
            }

            if (id == 0)
            {
                // An open that landed in an existing window - or did nothing at
                // all - has no window of ours to take over.
                Console.WriteLine($"[anchor] no new window appeared for " +
                    $"{Path.GetFileName(path.TrimEnd('/'))} - nothing to anchor");
                return;
            }

            // Let the window establish before resizing or moving it.
            await Task.Delay(200);

            // Folders take up a third of the screen width (keeping its aspect ratio);
            // a file opens at whatever size the app gives it.
            if (folder) ResizeToThirdScreen(id);
            Anchor(id);
        }
        catch (Exception ex) { Console.WriteLine($"[anchor] open failed: {ex.Message}"); }
    }

    /// <summary>Launch the folder or file. Returns whether a process was started.</summary>
    private static bool Start(string path, bool folder)
    {
        try
        {
            var psi = new ProcessStartInfo { UseShellExecute = false };
            // A folder runs in itself, a file in its parent; with no parent (a root path) the home
            // folder is used.
            psi.WorkingDirectory = Directory.Exists(path)
                ? path
                : Path.GetDirectoryName(path) ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

            var opener = folder ? NewWindowFileManager() : null;
            if (opener is not null)
            {
                psi.FileName = opener;
                psi.ArgumentList.Add("--new-window");
            }
            else
            {
                // The desktop's default handler opens it.
                psi.FileName = "xdg-open";
            }
            psi.ArgumentList.Add(path);

            // Only whether a process started matters here; the window is found later by polling,
            // so the handle is not kept.
            var process = Process.Start(psi);
            process?.Dispose();
            return process is not null;
        }
        catch (Exception ex) { Console.WriteLine($"[anchor] could not open: {ex.Message}"); return false; }
    }

    private static bool _fileManagerProbed;
    private static string? _newWindowFileManager;

    /// <summary>The default file manager, but only when it is Dolphin or Nautilus and on
    /// the PATH, so it can be asked for a new window. Probed once. Null otherwise, in
    /// which case xdg-open is used instead.</summary>
    private static string? NewWindowFileManager()
    {
        if (_fileManagerProbed) return _newWindowFileManager;
        // Set before probing, so a failure or timeout is cached as null and xdg-mime is never run
        // twice.
        _fileManagerProbed = true;

        try
        {
            using var p = Process.Start(new ProcessStartInfo
            {
                FileName = "xdg-mime",
                ArgumentList = { "query", "default", "inode/directory" },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            });
            if (p is null) return null;
            // Output is read only after exit; a query still running after two seconds is killed
            // and treated as no match.
            if (!p.WaitForExit(2000))
            {
                try { p.Kill(); } catch { }
                return null;
            }

            var desktopId = p.StandardOutput.ReadToEnd().Trim().ToLowerInvariant();
            foreach (var candidate in new[] { "dolphin", "nautilus" })
            {
                // Matched by substring on the lower-cased desktop id, so "org.kde.dolphin.desktop"
                // matches "dolphin". The first candidate that is also on PATH wins.
                if (!desktopId.Contains(candidate) || !OnPath(candidate)) continue;
                _newWindowFileManager = candidate;
                break;
            }
        }
        catch { }
        return _newWindowFileManager;
    }

    private static bool OnPath(string cmd)
    {
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        return path.Split(':', StringSplitOptions.RemoveEmptyEntries)
            .Any(dir => File.Exists(Path.Combine(dir, cmd)));
    }

    private static HashSet<nint> ClientIds()
    {
        // A failed listing gives an empty set. In OpenAndAnchorAsync that makes every existing
        // window look new.
        try { return X11Behaviour.ClientWindows().Select(c => c.Item1).ToHashSet(); }
        catch { return []; }
    }

    private static void ResizeToThirdScreen(nint id)
    {
        try
        {
            if (Floater?.Invoke() is not { } floater) return;
            if (X11WindowArrange.FrameRect(id) is not { } current) return;

            // The screen the window is on - a third of its width, keeping its
            // aspect ratio, but never more than half its height.
            var monitor = X11Behaviour.MonitorAt(
                current.X + current.Width / 2, current.Y + current.Height / 2).WorkArea;
            if (monitor.Width <= 0 || monitor.Height <= 0) return;

            var ratio = (double)monitor.Width / monitor.Height;
            var width = monitor.Width / 3;
            // For 1920×1080 the ratio is 1.78 and the width 640, giving a height of 360, well
            // under the 540 cap. A tall monitor hits the cap and the width is cut back to keep the
            // ratio.
            var height = (int)(width / ratio);
            if (height > monitor.Height / 2)
            {
                height = monitor.Height / 2;
                width = (int)(height * ratio);
            }

            var (x, y) = Target(floater.rect, width, height);
            // Placed unanchored; Anchor follows straight after and keeps it beside the floater
            // from then on.
            X11WindowArrange.Place(id, new X11WindowArrange.Rect(x, y, width, height),
                placed: false);
        }
        catch { }
    }

    /// <summary>Take a window into the anchored set and keep it beside the floater
    /// until it is closed.</summary>
    public static void Anchor(nint id)
    {
        if (id == 0) return;
        // Remove then Add keeps each id once, with a re-anchored id last, and its move history is
        // reset.
        _anchored.Remove(id);
        _anchored.Add(id);
        _lastMove.Remove(id);
        Console.WriteLine($"[anchor] window 0x{id:x} anchored to the floater " +
            $"({_anchored.Count} anchored)");
        // A single timer, created lazily on first anchor and reused. OnRemoved and ReleaseAll only
        // stop it; they never discard it.
        if (_timer is null)
        {
            _timer = new DispatcherTimer(DispatcherPriority.Background)
                { Interval = TimeSpan.FromMilliseconds(100) };
            _timer.Tick += (_, _) => Sync();
        }
        if (!_timer.IsEnabled) _timer.Start();
        // A window that appears while the floater is hidden goes straight
        // out of sight with the rest.
        if (_hidden)
            try { X11Windows.Minimise(id); } catch { }
        else Sync();
        CountChanged?.Invoke();
    }

    /// <summary>Position for a window of the given size at the floater's lower right
    /// corner, clamped so the whole window sits inside the floater's monitor.</summary>
    private static (int x, int y) Target(PixelRect floater, int width, int height)
    {
        // Starts at the floater's lower-right corner. The right and bottom edges are clamped
        // first, then the left and top, so a window larger than the monitor is pinned to its
        // top-left.
        int x = floater.Right, y = floater.Bottom;

        // The floater's monitor is found from its top-left point, not from where the window itself
        // is.
        var mon = X11Behaviour.MonitorAt(floater.X, floater.Y).WorkArea;
        if (x + width > mon.Right) x = mon.Right - width;
        if (x < mon.X) x = mon.X;
        if (y + height > mon.Bottom) y = mon.Bottom - height;
        if (y < mon.Y) y = mon.Y;
        return (x, y);
    }

    public static void Sync()
    {
        // Nothing to keep in place while the floater is hidden.
        if (_anchored.Count == 0 || _hidden) return;
        try
        {
            // Does nothing while the floater has no window or reports itself not visible.
            if (Floater?.Invoke() is not (var floater, true)) return;

            // Every tenth sync checks the full client list for closed windows.
            var live = ++_tick % 10 == 0 ? ClientIds() : null;

            var rects = new List<PixelRect>(_anchored.Count);
            var removed = false;
            var now = Environment.TickCount64;
            for (int i = _anchored.Count - 1; i >= 0; i--)
            {
                var id = _anchored[i];

                // A window without a frame, or any window on a full check, is
                // looked up in the client list; one no longer there is dropped.
                var rect = X11WindowArrange.FrameRect(id);
                // A missing frame alone does not drop a window. It is dropped only if it has left
                // the client list; otherwise it is skipped this tick and its rect is left out.
                if (rect is null || live is not null)
                {
                    live ??= ClientIds();
                    if (!live.Contains(id))
                    { _anchored.RemoveAt(i); _lastMove.Remove(id); removed = true; continue; }
                }
                if (rect is null) continue;

                // The same move to the same spot is not repeated within
                // MoveResponseMs of the last one.
                var (x, y) = Target(floater, rect.Value.Width, rect.Value.Height);
                if (rect.Value.X != x || rect.Value.Y != y)
                {
                    if (!_lastMove.TryGetValue(id, out var last)
                        || last.x != x || last.y != y || now - last.tick >= MoveResponseMs)
                    {
                        X11WindowArrange.MoveTo(id, x, y, anchored: false);
                        _lastMove[id] = (x, y, now);
                    }
                }
                // The target rect is recorded, not the current frame, so FrameRects reports where
                // windows are heading.
                rects.Add(new PixelRect(x, y, rect.Value.Width, rect.Value.Height));
            }
            // Readers of FrameRects never see a half-built list.
            _rects = rects;   // only ever swapped whole
            if (removed) OnRemoved();
        }
        catch (Exception ex) { Console.WriteLine($"[anchor] sync failed: {ex.Message}"); }
    }

    /// <summary>How long a repeated move to the same spot is held off after a window's
    /// last move.</summary>
    private const int MoveResponseMs = 400;
    private static DispatcherTimer? _timer;
    private static int _tick;

    /// <summary>Called when windows have left the set; stops the timer once none remain.</summary>
    private static void OnRemoved()
    {
        if (_anchored.Count == 0)
        {
            _timer?.Stop();
            _rects = [];
        }
        CountChanged?.Invoke();
    }

    /// <summary>
    /// Show or hide all anchored windows together. Hiding minimises each; showing
    /// moves each back beside the floater - or restores it when the floater or its
    /// frame cannot be found - and raises it.
    /// </summary>
    public static void SetVisible(bool show)
    {
        var was = !_hidden;
        // _hidden is updated even with nothing anchored, so windows anchored later follow the
        // current state.
        _hidden = !show;
        if (_anchored.Count == 0) return;
        if (show == was)
        {
            // Already showing - just put the windows where they belong.
            if (show) Sync();
            return;
        }

        try
        {
            var live = ClientIds();
            // Closed windows are dropped before acting, so no minimise or restore is sent to an id
            // that is gone.
            bool removed = _anchored.RemoveAll(id => !live.Contains(id)) > 0;

            // The position is recomputed, not taken from the last move.
            _lastMove.Clear();
            var floater = Floater?.Invoke();
            foreach (var id in _anchored)
            {
                // On hide, a window is only minimised; it is not moved.
                if (!show) { X11Windows.Minimise(id); continue; }

                if (floater is (var fr, _) && X11WindowArrange.FrameRect(id) is { } r)
                {
                    var (x, y) = Target(fr, r.Width, r.Height);
                    // The show move is recorded in _lastMove, so the Sync that follows does not
                    // repeat it for 400 ms.
                    X11WindowArrange.MoveTo(id, x, y, anchored: true);
                    _lastMove[id] = (x, y, Environment.TickCount64);
                }
                else X11Windows.Restore(id);
                X11WindowArrange.Raise(id);
            }
            if (removed) OnRemoved();
        }
        catch (Exception ex) { Console.WriteLine($"[anchor] show/hide failed: {ex.Message}"); }
        // Runs even after a failure above, so positions and closed-window pruning still happen on
        // show.
        if (show) Sync();
    }

    /// <summary>Forget every anchored window, restoring the ones still open if they are
    /// hidden. Called as the panel exits, so no window is left minimised with nothing
    /// to bring it back.</summary>
    public static void ReleaseAll()
    {
        if (_anchored.Count == 0) return;
        try
        {
            // Restore only windows still there - a restore would otherwise
            // resurrect a window the user had already closed.
            if (_hidden)
            {
                // Restore runs only when hidden. Visible windows are simply let go where they are.
                var live = ClientIds();
                foreach (var id in _anchored)
                    if (live.Contains(id)) X11Windows.Restore(id);
            }
        }
        catch { }
        // The set is cleared even if restoring threw.
        _anchored.Clear();
        _lastMove.Clear();
        _rects = [];
        _timer?.Stop();
        Console.WriteLine($"[anchor] every anchored window released");
        CountChanged?.Invoke();
    }
}
