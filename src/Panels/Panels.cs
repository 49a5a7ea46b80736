using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ZaldeDor.Platform;
using Path = System.IO.Path;

namespace ZaldeDor.Panels
{
/// <summary>
/// Popup charting a metrics history above its anchor control. The host calls
/// Show()/Close(); while open it redraws itself once per second from the
/// supplied history callbacks, which it only reads.
///
/// `history` returns the samples, oldest → newest. `currentText` is shown in
/// the header. `fixedMax` > 0 pins the scale (values already in percent);
/// 0 means auto-scale to the current peak (e.g. network throughput).
/// </summary>
public sealed class MetricGraphPopup
{
    private readonly Func<double[]> _history;
    private readonly Func<double[]>? _history2;
    private readonly Func<string> _currentText;
    private readonly double _fixedMax;
    private readonly Control _anchor;

    private const double GraphW = 200, GraphH = 56;
    private readonly Polyline _line;
    private readonly Polyline _line2;
    private readonly TextBlock _valueText;
    private readonly TextBlock _maxText;
    private readonly Popup _popup;
    private readonly DispatcherTimer _refresh;

    public MetricGraphPopup(Control anchor, string title, IBrush stroke,
        Func<double[]> history, Func<string> currentText, double fixedMax,
        Func<double[]>? history2 = null, IBrush? stroke2 = null)
    {
        _anchor = anchor;
        _history = history;
        _history2 = history2;
        _currentText = currentText;
        _fixedMax = fixedMax;

        var titleText = new TextBlock
        {
            Text = title,
            FontWeight = FontWeight.Bold,
            FontSize = 12,
            Foreground = Brushes.White
        };
        _valueText = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            Foreground = stroke,
            Margin = new Thickness(10, 0, 0, 0)
        };
        var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        header.Children.Add(titleText);
        header.Children.Add(_valueText);

        // Canvas, not Grid: the polylines are placed by absolute coordinates
        // inside a fixed-size, clipped drawing area.
        var graph = new Canvas
        {
            Width = GraphW,
            Height = GraphH,
            ClipToBounds = true,
            Background = new SolidColorBrush(Color.FromRgb(17, 17, 40))
        };
        // Two faint gridlines at one and two thirds of the height, so the graph
        // reads as a graph even when the line sits near the bottom.
        for (int g = 1; g <= 2; g++)
        {
            double gy = GraphH * g / 3.0;
            graph.Children.Add(new Line
            {
                StartPoint = new Point(0, gy),
                EndPoint = new Point(GraphW, gy),
                Stroke = new SolidColorBrush(Color.FromRgb(42, 42, 69)),
                StrokeThickness = 1
            });
        }
        // Built even when there is no second series so the field is never null, but only added to
        // the canvas when history2 is set.
        _line2 = new Polyline { Stroke = stroke2 ?? Brushes.Transparent, StrokeThickness = 1.5 };
        _line = new Polyline { Stroke = stroke, StrokeThickness = 1.5 };
        // When a second series is supplied, draw it first, so the primary line
        // sits on top.
        if (_history2 != null) graph.Children.Add(_line2);
        graph.Children.Add(_line);

        _maxText = new TextBlock
        {
            FontSize = 9,
            Foreground = new SolidColorBrush(Color.FromRgb(138, 138, 165)),
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 2, 0, 0)
        };

        var stack = new StackPanel();
        stack.Children.Add(header);
        stack.Children.Add(graph);
        stack.Children.Add(_maxText);

        var card = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(28, 28, 46)),
            CornerRadius = new CornerRadius(8),
            BorderBrush = new SolidColorBrush(Color.FromRgb(61, 61, 92)),
            BorderThickness = new Thickness(1.5),
            Padding = new Thickness(12, 10, 12, 8),
            Margin = new Thickness(8),
            Child = stack,
            // Soft drop shadow.
            BoxShadow = BoxShadows.Parse("0 2 16 0 #99000000"),
            IsHitTestVisible = false
        };

        _popup = new Popup
        {
            Child = card,
            PlacementTarget = anchor,
            Placement = PlacementMode.Top,
            PlacementConstraintAdjustment =
                PopupPositionerConstraintAdjustment.FlipY
                | PopupPositionerConstraintAdjustment.SlideX,
            IsLightDismissEnabled = false,
            Topmost = true,
            IsHitTestVisible = false
        };

        _refresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _refresh.Tick += (_, _) =>
        {
            // The anchor can leave the tree while the popup is open (panel rebuilt or removed);
            // stopping here keeps the timer from drawing against a detached control.
            if (!_anchor.IsAttachedToVisualTree()) { Close(); return; }
            Redraw();
        };
    }

    public void Show()
    {
        if (!_anchor.IsAttachedToVisualTree()) return;
        // Opening a Popup needs a top-level to host it; without one the popup has nowhere to open.
        if (TopLevel.GetTopLevel(_anchor) == null) return;
        Redraw();
        _popup.IsOpen = true;
        _refresh.Start();
    }

    public void Close()
    {
        _refresh.Stop();
        // Guarded: closing the popup must never crash the panel.
        try { _popup.IsOpen = false; } catch { }
    }

    private void Redraw()
    {
        // Host callbacks are lambdas over live samplers — a 1 Hz repaint must
        // never be able to take the taskbar process down.
        try
        {
            var data = _history();
            var data2 = _history2?.Invoke();
            // Auto-scale takes the peak across both series so the two lines share one vertical
            // scale; the 1e-9 floor keeps an all-zero or empty history from dividing by zero, and
            // every point then lands on the bottom edge.
            double max = _fixedMax > 0
                ? _fixedMax
                : Math.Max(1e-9, Math.Max(data.DefaultIfEmpty(0).Max(), data2?.DefaultIfEmpty(0).Max() ?? 0));
            _line.Points = ToPoints(data, max);
            if (data2 != null) _line2.Points = ToPoints(data2, max);
            _valueText.Text = _currentText();
            _maxText.Text = _fixedMax > 0
                ? $"last {PanelDeps.HistoryLength}s · scale 0-{_fixedMax:0}%"
                : $"last {PanelDeps.HistoryLength}s · peak {LinuxMetrics.FormatBytesShort(max)}";
        }
        catch { }
    }

    private static List<Point> ToPoints(double[] data, double max)
    {
        var points = new List<Point>(data.Length);
        if (data.Length == 0) return points;
        // Right-aligned: newest sample at the right edge, so a fresh spike is
        // immediately visible rather than waiting for the history to fill.
        double step = GraphW / Math.Max(1, PanelDeps.HistoryLength - 1);
        double x0 = GraphW - (data.Length - 1) * step;
        for (int i = 0; i < data.Length; i++)
        {
            // Clamp the fraction into [0, 1] so an out-of-range sample stays
            // inside the graph. Leave a 1 px margin so a full-height stroke
            // doesn't clip.
            double frac = Math.Clamp(data[i] / max, 0.0, 1.0);
            // Maps frac 0 to y = GraphH − 1 = 55 and frac 1 to y = 1, since y grows downward on a
            // Canvas.
            double y = GraphH - frac * (GraphH - 2) - 1;
            points.Add(new Point(x0 + i * step, y));
        }
        return points;
    }
}

/// <summary>
/// Plain-text note storage. One .txt per note, named either note-&lt;timestamp&gt;.txt
/// (untitled) or &lt;slug of the first non-empty line&gt;.txt once titled. Root
/// defaults to $XDG_DATA_HOME/cymerex/notes.
///
/// No Avalonia dependency: it only works against a plain directory.
/// </summary>
public sealed class NoteStore
{
    public const string Extension = ".txt";
    private const int MaxSlug = 48;
    private static readonly System.Text.UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);
    private readonly Func<DateTime> _clock;

    public string Root { get; }

    public NoteStore(string root, Func<DateTime> clock)
    {
        Root = root;
        _clock = clock;
    }

    /// <summary>$XDG_DATA_HOME/cymerex/notes, falling back to ~/.local/share/cymerex/notes. Never returns null/empty.</summary>
    public static string DefaultRoot()
    {
        string? dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // A relative XDG_DATA_HOME is ignored, as the XDG base directory spec requires absolute
        // paths.
        if (string.IsNullOrWhiteSpace(dataHome) || !Path.IsPathRooted(dataHome))
            dataHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".local", "share");
        return Path.Combine(dataHome, "cymerex", "notes");
    }

    public void EnsureRoot() => Directory.CreateDirectory(Root);

    /// <summary>Notes in Root, title-sorted (case-insensitive), title = first non-empty line (trimmed, truncated to 60 + "...").</summary>
    public IReadOnlyList<NoteFile> List()
    {
        EnsureRoot();
        var list = new List<NoteFile>();
        foreach (string path in Directory.EnumerateFiles(Root, "*" + Extension))
        {
            // Dotfile-prefixed .txt files (e.g. temporary siblings) aren't notes.
            if (Path.GetFileName(path).StartsWith('.')) continue;
            string? title = null;
            try
            {
                title = FirstNonEmptyLine(path);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            // MinValue marks a file whose timestamp could not be read.
            DateTime lastWrite = DateTime.MinValue;
            try
            {
                lastWrite = File.GetLastWriteTime(path);
            }
            catch (IOException) { }
            list.Add(new NoteFile(path, title ?? DisplayName(path), lastWrite));
        }
        // Current-culture comparison gives the order a user expects; ties keep no guaranteed order
        // because List.Sort is unstable.
        list.Sort((a, b) => string.Compare(a.Title, b.Title, StringComparison.CurrentCultureIgnoreCase));
        return list;
    }

    /// <summary>Full file text; "" if the file doesn't exist (a brand-new, never-saved session).</summary>
    public string Read(string path) => File.Exists(path) ? File.ReadAllText(path) : "";

    /// <summary>Writes a fresh timestamp-named empty note and returns its path.</summary>
    public string CreateNew()
    {
        EnsureRoot();
        // allow is null: a new note must never reuse an existing file.
        string path = UniquePath(TimestampName(_clock()), allow: null);
        WriteAtomic(path, "");
        return path;
    }

    /// <summary>
    /// Writes <paramref name="text"/>, renaming the note to
    /// &lt;slug-of-first-non-empty-line&gt;.txt when its name doesn't already
    /// match the slug, so the file's name tracks its current title. Returns the
    /// actual path the content ended up at.
    ///
    /// A note whose first line slugs to nothing (empty, whitespace-only, or
    /// punctuation-only) keeps its old name until it does (e.g. a brand-new
    /// note-&lt;timestamp&gt;.txt).
    /// </summary>
    public string Save(string path, string text)
    {
        EnsureRoot();
        string target = path;
        string? firstLine = TitleFromText(text);
        // A missing title and a punctuation-only title both yield "", which skips renaming.
        string slug = firstLine == null ? "" : Slug(firstLine);
        if (slug.Length > 0)
        {
            string wantedName = slug + Extension;
            if (!NameAlreadyMatches(path, wantedName))
                target = UniquePath(wantedName, allow: path);
        }
        WriteAtomic(target, text);
        // Ordinal comparison: on a case-sensitive filesystem a case-only rename is a different
        // file, and the old one must go.
        if (!string.Equals(target, path, StringComparison.Ordinal))
        {
            // Only best-effort cleanup of the superseded name; the new file is
            // already fully written by WriteAtomic above.
            try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        return target;
    }

    public void Delete(string path) => File.Delete(path);

    // --- pure helpers ---------------------------------------------------------

    /// <summary>First non-empty (after Trim) line, truncated to 60 chars + "...". Null for empty/whitespace-only text.</summary>
    public static string? TitleFromText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Splitting on '\n' only; a trailing '\r' from CRLF text is removed by the Trim below.
        foreach (string raw in text!.Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0) continue;
            // Same 60-char rule as FirstNonEmptyLine, so titles from text and from files agree.
            // E.g. a 75-char line becomes its first 60 chars, trailing spaces removed, plus "...".
            return line.Length <= 60 ? line : line[..60].TrimEnd() + "...";
        }
        return null;
    }

    /// <summary>
    /// Friendlier label for an untitled note-&lt;yyyy-MM-dd-HHmmss&gt;.txt name
    /// ("yyyy-MM-dd HH:mm", the time as written in the name, not converted);
    /// any other filename is returned as-is (minus extension).
    /// </summary>
    public static string DisplayName(string path)
    {
        string stem = Path.GetFileNameWithoutExtension(path);
        const string prefix = "note-";
        // Only names that parse exactly as the timestamp format are relabelled; a titled note that
        // happens to start with "note-" keeps its stem.
        if (stem.StartsWith(prefix, StringComparison.Ordinal)
            && DateTime.TryParseExact(stem[prefix.Length..], "yyyy-MM-dd-HHmmss",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var when))
        {
            return when.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        }
        return stem;
    }

    public static string TimestampName(DateTime when) =>
        "note-" + when.ToString("yyyy-MM-dd-HHmmss", System.Globalization.CultureInfo.InvariantCulture) + Extension;

    /// <summary>
    /// Lowercases, collapses every non-alphanumeric run to a single '-', strips
    /// leading/trailing '-', truncates to 48 chars (then re-strips any '-' the
    /// truncation exposed). "" when <paramref name="title"/> has no
    /// alphanumerics at all (empty, whitespace-only, or punctuation-only).
    /// </summary>
    public static string Slug(string title)
    {
        var sb = new System.Text.StringBuilder(title.Length);
        foreach (char c in title)
        {
            // Invariant lowercasing keeps the slug from varying with the user's culture.
            if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            else if (sb.Length > 0 && sb[^1] != '-') sb.Append('-');
        }
        string slug = sb.ToString().Trim('-');
        // Truncating can end on a '-', e.g. a cut at "…-", so the result is trimmed again.
        if (slug.Length > MaxSlug) slug = slug[..MaxSlug].Trim('-');
        return slug;
    }

    /// <summary>
    /// True when <paramref name="path"/>'s filename is already
    /// <paramref name="wanted"/> — or already a collision-suffixed variant of
    /// it ("&lt;slug&gt;-&lt;n&gt;.txt", what UniquePath() writes when the bare
    /// name is taken by a DIFFERENT note). Without this second case, every
    /// subsequent save of such a note would re-run UniquePath() against
    /// the now-existing bare `wanted` file and mint a fresh "-3.txt", then
    /// "-4.txt", ... instead of keeping "-2.txt".
    /// </summary>
    private static bool NameAlreadyMatches(string path, string wanted)
    {
        string fileName = Path.GetFileName(path);
        if (string.Equals(fileName, wanted, StringComparison.Ordinal)) return true;
        string stem = Path.GetFileNameWithoutExtension(fileName);
        // The dash must sit after at least one character; a stem like "-2" never counts as a
        // suffixed variant.
        int dash = stem.LastIndexOf('-');
        if (dash <= 0) return false;
        var suffix = stem[(dash + 1)..];
        // Requires digits only, so a slug that really ends in a word, e.g. "plan-b" compared
        // against "plan.txt", is not treated as a collision variant.
        return suffix.Length > 0
            && suffix.All(char.IsAsciiDigit)
            && string.Equals(stem[..dash] + Extension, wanted, StringComparison.Ordinal);
    }

    /// <summary>
    /// First path in Root with this filename that doesn't already exist or,
    /// when rewriting an existing file (Save), is <paramref name="allow"/>
    /// itself. Falls back to a guid-suffixed name if 98 collision attempts all
    /// fail.
    /// </summary>
    private string UniquePath(string fileName, string? allow)
    {
        string first = Path.Combine(Root, fileName);
        // Matching allow lets a save keep writing to the file it already owns instead of being
        // pushed to a "-n" name by its own existence.
        if (!File.Exists(first) || string.Equals(first, allow, StringComparison.Ordinal))
            return first;
        string stem = Path.GetFileNameWithoutExtension(fileName);
        // Tries "-2" through "-99", the 98 attempts the summary mentions.
        for (int n = 2; n < 100; n++)
        {
            string candidate = Path.Combine(Root, $"{stem}-{n}{Extension}");
            if (!File.Exists(candidate) || string.Equals(candidate, allow, StringComparison.Ordinal))
                return candidate;
        }
        return Path.Combine(Root, $"{stem}-{Guid.NewGuid():N}{Extension}");
    }

    /// <summary>
    /// Sibling .tmp write + File.Move(overwrite: true), so a reader never sees
    /// a half-written file. Never truncate-in-place.
    /// </summary>
    private static void WriteAtomic(string path, string text)
    {
        string? dir = Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(dir))
            throw new IOException($"no directory in path '{path}'");
        // Leading dot keeps List() from showing the temp file; the process id keeps two running
        // instances from sharing a temp name for the same target.
        string tmp = Path.Combine(dir, $".{Path.GetFileName(path)}.{Environment.ProcessId}.tmp");
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            using var writer = new StreamWriter(fs, Utf8NoBom);
            writer.Write(text);
            writer.Flush();
            // Forces the bytes to disk before the rename, so the moved file cannot be left empty
            // after a crash.
            fs.Flush(flushToDisk: true);
        }
        // The rename replaces the target in one step; readers see either the old content or the
        // new, never a partial file.
        File.Move(tmp, path, overwrite: true);
    }

    private static string? FirstNonEmptyLine(string path)
    {
        // Written files carry no BOM, but a BOM in hand-edited files is still detected and skipped
        // so it never ends up in the title.
        using var reader = new StreamReader(path, Utf8NoBom, detectEncodingFromByteOrderMarks: true);
        // A note's title almost always appears within the first lines; the cap
        // bounds how far a file of blank lines is scanned.
        const int linesToScan = 200;
        for (int i = 0; i < linesToScan; i++)
        {
            string? raw = reader.ReadLine();
            // End of file before any text: the caller falls back to DisplayName.
            if (raw == null) return null;
            string line = raw.Trim();
            if (line.Length == 0) continue;
            return line.Length <= 60 ? line : line[..60].TrimEnd() + "...";
        }
        return null;
    }
}

/// <summary>
/// notepad.json in the app's config directory — font size only. Self-healing
/// on corrupt input: Load() falls back to defaults on any exception and Save()
/// never throws.
/// </summary>
internal sealed class NotepadPrefs
{
    public double FontSize { get; set; } = 12;

    private static string PathFor() => Path.Combine(Settings.AppSettings.ConfigDirectory(), "notepad.json");

    public static NotepadPrefs Load()
    {
        try
        {
            string path = PathFor();
            if (File.Exists(path))
                return System.Text.Json.JsonSerializer.Deserialize<NotepadPrefs>(File.ReadAllText(path)) ?? new NotepadPrefs();
        }
        catch (Exception) { }
        return new NotepadPrefs();
    }

    public void Save()
    {
        try
        {
            string path = PathFor();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Written in place rather than atomically; a torn write is recovered by Load's
            // fallback to defaults.
            File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(this));
        }
        catch (Exception ex) { Console.WriteLine("[notepad] could not save prefs: " + ex.Message); }
    }
}

}
