using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ZaldeDor.Tools;

namespace ZaldeDor.Info;

/// <summary>
/// The diagnostic log shown inside CymeRex (Settings › Help › 🔎 View Log): both generations in
/// time order, a filter, Follow for lines as they arrive, Copy of what is shown, and Export of
/// both generations into one file.
/// </summary>
public static class DiagnosticLogWindow
{
    // The two generations can hold 16 MB, far more than a text block lays out smoothly, so only
    // the newest matching lines are shown. Export always writes everything.
    private const int MaxShown = 5000;
    private static Window? _open;

    public static void ShowViewer()
    {
        if (_open != null) { _open.Activate(); return; }

        var lines = new List<string>();
        long offset = 0;   // bytes of the current generation already in lines

        var filter = ToolUi.Input();
        filter.PlaceholderText = "Filter (any case)";
        filter.Width = 260;
        var follow = new CheckBox { Content = "Follow", Foreground = Brushes.White, Margin = new Thickness(10, 0, 0, 0) };
        ToolTip.SetTip(follow, "Read new lines as they are written and keep the newest in view.");
        var copy = ToolUi.Button("Copy", "Copy the lines shown to the clipboard.");
        var export = ToolUi.Button("Export…", "Save both log generations into one file.");
        var status = new TextBlock { Foreground = ToolUi.Muted, FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
                                     Margin = new Thickness(10, 0, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
        var text = new SelectableTextBlock { FontFamily = ToolUi.Mono, FontSize = 12, Foreground = ToolUi.RowText, Margin = new Thickness(6) };
        var scroller = new ScrollViewer { Content = text, Background = ToolUi.InputBgDeep,
                                          HorizontalScrollBarVisibility = ScrollBarVisibility.Auto };

        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 0, 0, 8) };
        bar.Children.Add(filter); bar.Children.Add(follow); bar.Children.Add(copy); bar.Children.Add(export); bar.Children.Add(status);
        var root = new DockPanel { Margin = new Thickness(10) };
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar); root.Children.Add(scroller);

        var win = new Window { Content = root, Height = 560 };
        ToolUi.Dress(win, "CymeRex — Diagnostic Log", 960);
        _open = win;

        void Render()
        {
            var f = filter.Text?.Trim() ?? "";
            var shown = f.Length == 0 ? lines : lines.Where(l => l.Contains(f, StringComparison.OrdinalIgnoreCase)).ToList();
            text.Text = string.Join('\n', shown.Skip(Math.Max(0, shown.Count - MaxShown)));
            status.Text = lines.Count == 0 ? "Nothing logged yet: " + DiagnosticLog.LogPath
                : $"{shown.Count} of {lines.Count} lines" + (shown.Count > MaxShown ? $", the last {MaxShown} shown" : "");
            Dispatcher.UIThread.Post(scroller.ScrollToEnd, DispatcherPriority.Background);
        }

        void Load()
        {
            lines.Clear();
            offset = 0;
            long previous = 0;
            try
            {
                if (File.Exists(DiagnosticLog.PreviousLogPath)) lines.AddRange(ReadFrom(DiagnosticLog.PreviousLogPath, ref previous));
                if (File.Exists(DiagnosticLog.LogPath)) lines.AddRange(ReadFrom(DiagnosticLog.LogPath, ref offset));
            }
            catch (Exception ex) { status.Text = "Could not read the log: " + ex.Message; return; }
            Render();
        }

        void ReadNew()
        {
            try
            {
                long length = File.Exists(DiagnosticLog.LogPath) ? new FileInfo(DiagnosticLog.LogPath).Length : 0;
                // Shorter than what was read: the file was rotated into .1 or cleared, so start over.
                if (length < offset) { Load(); return; }
                if (length == offset) return;
                lines.AddRange(ReadFrom(DiagnosticLog.LogPath, ref offset));
                Render();
            }
            catch (Exception ex) { status.Text = "Could not read the log: " + ex.Message; }
        }

        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => ReadNew();
        follow.IsCheckedChanged += (_, _) =>
        {
            if (follow.IsChecked == true) { ReadNew(); timer.Start(); }
            else timer.Stop();
        };
        filter.TextChanged += (_, _) => Render();

        copy.Click += async (_, _) =>
            status.Text = await ToolUi.CopyAsync(win, text.Text ?? "") ? "Copied the lines shown." : "The clipboard is not available.";

        export.Click += async (_, _) =>
        {
            try
            {
                var file = await win.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = "Export Diagnostic Log",
                    SuggestedFileName = $"cymerex_diag_{DateTime.Now:yyyyMMdd_HHmmss}.log",
                    DefaultExtension = "log",
                });
                if (file == null) return;
                await using var output = await file.OpenWriteAsync();
                // Older generation first, so the export reads in time order.
                foreach (var path in new[] { DiagnosticLog.PreviousLogPath, DiagnosticLog.LogPath })
                {
                    if (!File.Exists(path)) continue;
                    await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    await input.CopyToAsync(output);
                }
                status.Text = "Exported to " + file.Name;
            }
            catch (Exception ex) { status.Text = "Export failed: " + ex.Message; }
        };

        win.Closed += (_, _) => { timer.Stop(); _open = null; };
        Load();
        win.Show();
    }

    /// <summary>The whole lines from offset on, moving offset past them.</summary>
    private static string[] ReadFrom(string path, ref long offset)
    {
        // Shared access: the log's writer thread keeps appending, and may rotate, while this reads.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (fs.Length <= offset) return Array.Empty<string>();
        fs.Seek(offset, SeekOrigin.Begin);
        var bytes = new byte[fs.Length - offset];
        fs.ReadExactly(bytes);
        // A batch still being appended may end mid-line; that part waits for the next read.
        int end = Array.LastIndexOf(bytes, (byte)'\n') + 1;
        offset += end;
        return end == 0 ? Array.Empty<string>() : Encoding.UTF8.GetString(bytes, 0, end - 1).Split('\n');
    }
}
