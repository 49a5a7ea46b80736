using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ZaldeDor.Platform;

namespace ZaldeDor.Layouts;

/// <summary>
/// Other applications' windows recorded and put back: the Snapshots menu, the apps sections of a
/// Workspace, Quick Apps and a discrete deskspace's window positions. Everything goes through the
/// window manager (EWMH), which decides in the end where a window lands.
/// </summary>
public static class WindowSnapshots
{
    /// <summary>Why snapshots cannot work on this desktop, or null when they can.</summary>
    public static string? Unavailable()
    {
        var caps = X11Windows.Capabilities(false);
        if (!caps.ServerAvailable) return caps.Problem ?? X11Windows.Status;
        return caps.CanList ? null : "the window manager does not publish its window list (_NET_CLIENT_LIST)";
    }

    public static WindowSnapshot Capture(string name)
    {
        var snap = new WindowSnapshot { Name = name, Saved = DateTime.Now };
        foreach (var w in Windows())
        {
            // A window that closed since the list was read has no frame and is left out.
            if (X11WindowArrange.FrameRect(w.Id) is not { } r) continue;
            snap.Windows.Add(new SnapshotWindow
            {
                Id = w.Id, WmClass = w.WmClass, WmInstance = w.WmInstance, Title = w.Title,
                Command = CommandOf(w.Pid),
                X = r.X, Y = r.Y, Width = r.Width, Height = r.Height,
                Minimised = w.Hidden, Maximised = w.Maximised,
            });
        }
        return snap;
    }

    /// <summary>
    /// Puts a snapshot's windows back. Each saved window is matched to an open one (the same
    /// window, else the same program and title, else the same program); <paramref name="place"/>
    /// moves the matched ones, <paramref name="launchMissing"/> starts the programs of those with
    /// no match (and places their windows as they appear) and <paramref name="closeOthers"/>
    /// closes every open window the snapshot does not hold.
    /// </summary>
    public static async Task<(int Placed, int Launched, int Closed)> RestoreAsync(
        WindowSnapshot snap, bool place, bool launchMissing, bool closeOthers)
    {
        var live = Windows();
        var free = new List<X11Window>(live);
        var matched = new List<(SnapshotWindow Saved, X11Window Live)>();
        var missing = new List<SnapshotWindow>(snap.Windows);
        // Three passes from the closest match to the loosest, so a loose match never takes a
        // window that a later saved entry would have matched exactly.
        foreach (var same in new Func<SnapshotWindow, X11Window, bool>[]
                 {
                     (s, w) => w.Id == (nint)s.Id && w.WmClass == s.WmClass,
                     (s, w) => w.WmClass == s.WmClass && w.Title == s.Title,
                     (s, w) => w.WmClass == s.WmClass && w.WmInstance == s.WmInstance,
                 })
        {
            foreach (var s in missing.ToList())
            {
                var w = free.FirstOrDefault(x => same(s, x));
                if (w == null) continue;
                free.Remove(w);
                missing.Remove(s);
                matched.Add((s, w));
            }
        }

        int closed = 0;
        if (closeOthers)
            foreach (var w in free)
                if (X11Windows.Close(w.Id).Ok) closed++;

        var placed = new List<(SnapshotWindow Saved, nint Id)>();
        if (place)
            foreach (var (s, w) in matched)
            {
                Put(s, w);
                placed.Add((s, w.Id));
            }

        int launched = 0;
        var waiting = new List<SnapshotWindow>();
        if (launchMissing)
            foreach (var s in missing)
                if (Launch(s.Command)) { launched++; waiting.Add(s); }

        // Started programs take a moment to map their windows: each new window of a started
        // program's class is placed as it appears, for up to ten seconds.
        if (place && waiting.Count > 0)
        {
            var known = live.Select(w => w.Id).ToHashSet();
            for (var end = DateTime.UtcNow.AddSeconds(10); waiting.Count > 0 && DateTime.UtcNow < end;)
            {
                await Task.Delay(250);
                foreach (var w in Windows().Where(w => known.Add(w.Id)))
                {
                    var s = waiting.FirstOrDefault(x => x.WmClass == w.WmClass);
                    if (s == null) continue;
                    waiting.Remove(s);
                    Put(s, w);
                    placed.Add((s, w.Id));
                }
            }
        }

        await Settle(placed);
        Console.WriteLine($"[snapshots] \"{snap.Name}\": {placed.Count} placed, {launched} started, {closed} closed, {missing.Count - launched} not found");
        return (placed.Count, launched, closed);
    }

    /// <summary>The windows a snapshot covers: every listed application window but CymeRex's own.</summary>
    private static List<X11Window> Windows() =>
        X11Windows.ListWindows().Windows.Where(w => w.Pid != Environment.ProcessId).ToList();

    private static void Put(SnapshotWindow s, X11Window w)
    {
        // A maximised window ignores a move, so it comes out of maximised first and goes back in
        // after the move when it was saved that way.
        if (w.Maximised && !s.Maximised) X11Windows.SetMaximised(w.Id, false);
        X11WindowArrange.Place(w.Id, Rect(s), w.Hidden && !s.Minimised);
        if (s.Maximised && !w.Maximised) X11Windows.SetMaximised(w.Id, true);
        if (s.Minimised && !w.Hidden) X11Windows.Minimise(w.Id);
    }

    private static X11WindowArrange.Rect Rect(SnapshotWindow s) => new(s.X, s.Y, s.Width, s.Height);

    /// <summary>One corrective pass for windows the window manager moved while placing them, as
    /// the window arranger does.</summary>
    private static async Task Settle(List<(SnapshotWindow Saved, nint Id)> placed)
    {
        if (placed.Count == 0) return;
        await Task.Delay(250);
        foreach (var (s, id) in placed)
        {
            if (s.Maximised || s.Minimised) continue;
            if (X11WindowArrange.FrameRect(id) is { } got && (Math.Abs(got.X - s.X) > 2 || Math.Abs(got.Y - s.Y) > 2
                || Math.Abs(got.Width - s.Width) > 2 || Math.Abs(got.Height - s.Height) > 2))
                X11WindowArrange.Place(id, Rect(s), false);
        }
    }

    /// <summary>The process's command line from /proc, empty when it cannot be read.</summary>
    private static List<string> CommandOf(int pid)
    {
        if (pid <= 0) return new List<string>();
        try
        {
            return File.ReadAllText($"/proc/{pid}/cmdline")
                .Split('\0', StringSplitOptions.RemoveEmptyEntries).ToList();
        }
        catch { return new List<string>(); }
    }

    private static bool Launch(List<string> command)
    {
        if (command.Count == 0) return false;
        try
        {
            var psi = new ProcessStartInfo(command[0]) { UseShellExecute = false };
            foreach (var a in command.Skip(1)) psi.ArgumentList.Add(a);
            Process.Start(psi)?.Dispose();
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[snapshots] could not start {command[0]}: {ex.Message}");
            return false;
        }
    }
}
