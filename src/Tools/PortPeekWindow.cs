using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ZaldeDor.Panels;

namespace ZaldeDor.Tools;

/// <summary>
/// "Port / Process Peek": a searchable list of TCP ports that something is
/// **listening** on, each with the owning process and a one-click Kill. The headline
/// use case is "port 3000 is already in use" — find it, see what's holding
/// it, decide to kill it, all without leaving the app.
/// </summary>
internal sealed class PortPeekWindow : Window
{
    private readonly TextBox _filter;
    private readonly StackPanel _rows;
    private List<(int Port, int Pid, string Proc)> _all = new();

    public PortPeekWindow()
    {
        ToolUi.Dress(this, "Port / Process Peek", 460);
        Height = 520;

        var root = new Grid
        {
            Margin = new Thickness(12),
            RowDefinitions = new RowDefinitions("Auto,*"),
        };

        // Header: a Refresh button (so a port that just freed up can be re-checked
        // without closing the window) beside the filter box.
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var refresh = ToolUi.Button("↻", "Refresh", 12);
        refresh.Width = 32;
        refresh.Margin = new Thickness(6, 0, 0, 0);
        refresh.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        refresh.Click += (_, _) => ReloadAsync();
        DockPanel.SetDock(refresh, Dock.Right);
        head.Children.Add(refresh);
        _filter = ToolUi.Input(12, multiline: false);
        _filter.TextChanged += (_, _) => Render();
        head.Children.Add(_filter);
        root.Children.Add(head);

        _rows = new StackPanel();
        var scroll = new ScrollViewer { Content = _rows, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);

        Content = root;
        Opened += (_, _) =>
        {
            _filter.Focus();
            _ = ReloadAsync();
        };
    }

    /// <summary>
    /// Loads on a worker thread, then replaces the whole list and redraws. Distinct() merges
    /// identical (port, pid, name) rows, which arise when one process listens on the same port
    /// through separate IPv4 and IPv6 sockets. Rows are sorted by port number.
    /// </summary>
    private async Task ReloadAsync()
    {
        // Reading /proc is quick, but keep it off the UI thread all the same. The list is replaced
        // in one assignment rather than edited in place, so Render never sees a half-built list.
        _all = await Task.Run(() => ProcNet.Listeners()
            .Select(l => (l.Port, l.Pid, Name: ProcNet.ProcName(l.Pid)))
            .Distinct()
            .OrderBy(l => l.Port)
            .ToList());
        Render();
    }

    private void Render()
    {
        var q = (_filter.Text ?? "").Trim();
        _rows.Children.Clear();

        // The port is matched as a plain substring, so "30" matches both 3000 and 8030. Process
        // names are matched without regard to case. An empty filter shows every row.
        var rows = _all.Where(r => q.Length == 0
            || r.Port.ToString(System.Globalization.CultureInfo.InvariantCulture).Contains(q) || r.Proc.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
        if (rows.Count == 0)
        {
            _rows.Children.Add(new TextBlock
            {
                Text = "No listening ports match.", Foreground = ToolUi.Muted, FontSize = 11,
                Margin = new Thickness(4, 6, 0, 6),
            });
            return;
        }

        foreach (var row in rows)
        {
            var line = new DockPanel { Margin = new Thickness(4, 3, 4, 3) };
            var kill = ToolUi.Button("Kill", null, 12);
            kill.Padding = new Thickness(8, 2, 8, 2);
            kill.Margin = new Thickness(8, 0, 0, 0);
            kill.Background = new SolidColorBrush(Color.FromRgb(90, 30, 30));
            // Pid 0 marks a socket whose owner couldn't be resolved; there is nothing to kill, so
            // the button stays hidden.
            kill.IsVisible = row.Pid > 0;
            kill.Click += async (_, _) =>
            {
                if (!await PanelLoaderUi.ConfirmAsync(this, "Port / Process Peek",
                        $"Kill {row.Proc} (PID {row.Pid}) holding port {row.Port}?")) return;
                try
                {
                    using var p = Process.GetProcessById(row.Pid);
                    p.Kill();
                }
                catch (Exception ex) { await PanelLoaderUi.ShowMessageAsync(this, "Port / Process Peek", "Couldn't kill it: " + ex.Message); }
                // The list is reloaded even when the kill failed, so the rows show what is
                // actually listening now.
                await ReloadAsync();
            };
            DockPanel.SetDock(kill, Dock.Right);
            line.Children.Add(kill);

            line.Children.Add(new TextBlock
            {
                Text = row.Pid > 0 ? $":{row.Port,-6}  {row.Proc}  (PID {row.Pid})" : $":{row.Port,-6}  {row.Proc}",
                FontFamily = ToolUi.Mono,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = Brushes.White,
            });
            _rows.Children.Add(line);
        }
    }
}

/// <summary>
/// Linux has no "who owns port X" one-liner without root, but the kernel exposes
/// both halves in /proc: /proc/net/tcp{,6} maps local port → inode, and each
/// process's /proc/&lt;pid&gt;/fd/* links those inodes back to a pid. Best-effort:
/// another user's own sockets won't resolve (we can't read their fd dirs), but this
/// covers everything you own without elevation.
/// </summary>
internal static class ProcNet
{
    private const string ListenState = "0A"; // TCP_LISTEN in the hex socket state column.

    /// <summary>(localPort, pid) pairs for listening sockets. pid is 0 when the
    /// owning process couldn't be resolved (not owned by this user).</summary>
    public static List<(int Port, int Pid)> Listeners()
    {
        var inodeToPort = new Dictionary<long, int>();
        foreach (var file in new[] { "/proc/net/tcp", "/proc/net/tcp6" })
        {
            string[] lines;
            try { lines = File.ReadAllLines(file); }
            catch { continue; }
            foreach (var line in lines.Skip(1)) // first line is the header
            {
                var cols = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // The inode sits in column 9, so shorter lines are skipped. Column 3 is the socket
                // state; only listening sockets are kept.
                if (cols.Length < 10 || cols[3] != ListenState) continue;
                var local = cols[1];           // "0100007F:0050" — hex ip : hex port
                var colon = local.LastIndexOf(':');
                if (colon < 0) continue;
                // The port is the hex text after the last colon, e.g. "0100007F:0050" gives 0x50 =
                // 80.
                if (!int.TryParse(local[(colon + 1)..], System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture, out var port)) continue;
                // Inode 0 can't be matched to any fd link, so such lines are dropped.
                if (!long.TryParse(cols[9], out var inode) || inode == 0) continue;
                inodeToPort[inode] = port;
            }
        }

        var result = new List<(int Port, int Pid)>();
        var seen = new HashSet<long>();
        // If nothing is listening, the scan of every process's fd directory is skipped.
        if (inodeToPort.Count > 0)
        {
            foreach (var dir in SafeDirs("/proc"))
            {
                // Only numeric entries under /proc are processes; names such as "self" fail the
                // parse and are skipped.
                if (!int.TryParse(Path.GetFileName(dir), out var pid)) continue;
                foreach (var fd in SafeFiles(Path.Combine(dir, "fd")))
                {
                    string? target;
                    try { target = new FileInfo(fd).LinkTarget; }
                    catch { continue; }
                    if (target is null || !target.StartsWith("socket:[", StringComparison.Ordinal)) continue;
                    // Strips the 8-character "socket:[" prefix and the trailing ']', e.g.
                    // "socket:[12345]" gives 12345.
                    if (!long.TryParse(target.AsSpan(8, target.Length - 9), out var inode)) continue;
                    if (!inodeToPort.TryGetValue(inode, out var port)) continue;
                    // Distinct (port,pid) pairs — one process can hold dup'd fds for the
                    // same socket, and IPv4-mapped IPv6 sockets show up in both tcp and tcp6.
                    if (seen.Add(inode * 1000003L + pid)) result.Add((port, pid));
                }
            }
        }

        // Anything whose owner we couldn't resolve still gets shown, just without a kill button.
        var resolved = result.Select(r => r.Port).ToHashSet();
        // A port reached by at least one resolved pid gets no extra row. Any other port gets
        // exactly one row with pid 0, even when several unresolved inodes share that port.
        foreach (var (inode, port) in inodeToPort)
        {
            if (resolved.Contains(port)) continue;
            result.Add((port, 0));
            resolved.Add(port);
        }
        return result;
    }

    public static string ProcName(int pid)
    {
        // Pid 0 and below are the unresolved placeholder from Listeners, so no lookup is
        // attempted.
        if (pid <= 0) return "(another user)";
        // comm ends with a newline, hence the Trim. If the file can't be read, this falls back to
        // Process, and then to a "(pid N)" label.
        try { return File.ReadAllText($"/proc/{pid}/comm").Trim(); }
        catch
        {
            try { using var p = Process.GetProcessById(pid); return p.ProcessName; }
            catch { return "(pid " + pid + ")"; }
        }
    }

    /// <summary>
    /// An unreadable directory yields an empty list instead of throwing, so one inaccessible path
    /// doesn't abort the whole scan.
    /// </summary>
    private static IEnumerable<string> SafeDirs(string path)
    {
        try { return Directory.GetDirectories(path); }
        catch { return Array.Empty<string>(); }
    }

    private static IEnumerable<string> SafeFiles(string path)
    {
        try { return Directory.GetFiles(path); }
        catch { return Array.Empty<string>(); }
    }
}
