/*
 * Builds a panel of small tiles (a clock, network bandwidth bars, and fill-bar gauges for CPU,
 * memory, GPU, VRAM and each disk) from the flags in WidgetsSettings, and refreshes them from
 * LinuxMetrics once a second. PopulateWidgetContainer clears and rebuilds the tiles, registering
 * each in a per-kind instance list that the timer tick walks to push fresh values into the
 * retained TextBlocks and Rectangles. Attaching to the visual tree starts the metrics source, the
 * timer and a settings subscription; detaching stops the timer and unsubscribes. Menu actions and
 * settings changes write settings, resample and rebuild. Hovering a tile long enough opens a
 * history graph popup whose closer is kept for rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ZaldeDor.Platform;
using ZaldeDor.Settings;

namespace ZaldeDor.Panels;

/// <summary>
/// The public parameterless constructor gives a standalone panel with a scroll area and a status
/// line; ForOpenApps gives an embedded strip built at a caller-chosen tile size.
/// </summary>
public sealed class WidgetsContent : UserControl, IPanelContent, IPanelContextMenu
{
    /// <summary>
    /// Fixed fill colours for the CPU, memory, GPU, VRAM and disk gauges, then a semi-transparent
    /// tile background and two greys for labels and status text.
    /// </summary>
    private static readonly IBrush CpuBrush = new SolidColorBrush(Color.FromRgb(79, 195, 247));
    private static readonly IBrush MemBrush = new SolidColorBrush(Color.FromRgb(171, 71, 188));
    private static readonly IBrush GpuBrush = new SolidColorBrush(Color.FromRgb(102, 187, 106));
    private static readonly IBrush VramBrush = new SolidColorBrush(Color.FromRgb(255, 167, 38));
    private static readonly IBrush DiskBrush = new SolidColorBrush(Color.FromRgb(239, 83, 80));
    private static readonly IBrush TileBg = new SolidColorBrush(Color.FromArgb(180, 0, 0, 0));
    private static readonly IBrush LabelGrey = new SolidColorBrush(Color.FromRgb(160, 160, 160));
    private static readonly IBrush DimText = new SolidColorBrush(Color.FromRgb(144, 144, 144));
    /// <summary>
    /// Bytes per second that make a full bar in the "Raw" scale mode. It is also the factor between
    /// the MB/s typed in the manual-scale dialog and the stored bytes-per-second value; 1048576 is
    /// 1024 × 1024.
    /// </summary>
    private const double BwRawScale = 1048576.0;

    public event EventHandler? CloseRequested;
    /// <summary>
    /// Raised on every pointer press inside the control, right after it takes keyboard focus.
    /// </summary>
    public event EventHandler? ActionPerformed;

    /// <summary>
    /// The shared settings singleton, the same object that the static AnyEnabled reads.
    /// </summary>
    private readonly WidgetsSettings _settings = WidgetsSettings.Instance;
    private readonly WrapPanel _container;
    private readonly TextBlock _status;
    /// <summary>
    /// One-shot timer that hides the status line four seconds after ShowStatus last restarted it.
    /// </summary>
    private readonly DispatcherTimer _statusClear = new() { Interval = TimeSpan.FromSeconds(4) };
    /// <summary>
    /// Drives WidgetTimerTick every second; it runs only between attach and detach.
    /// </summary>
    private readonly DispatcherTimer _widgetTimer;

    /// <summary>
    /// Handles kept for one bandwidth tile so each tick can resize its bars without searching the
    /// visual tree. BarWidth is the horizontal bar length, VertBarH is the vertical bar height
    /// (left at zero in horizontal layout), and IconSize is the tile height it was built for, which
    /// RebuildBandwidthWidget reuses.
    /// </summary>
    private sealed class BandwidthWidgetInstance
    {
        public Border WidgetBorder = null!;
        public Rectangle UpRect = null!, DownRect = null!;
        public Canvas UpCanvas = null!, DownCanvas = null!;
        public TextBlock Label = null!;
        /// <summary>
        /// Null unless BandwidthShowNumbers was on when the tile was built; the tick checks for
        /// null before writing.
        /// </summary>
        public TextBlock? NumbersText;
        public double BarWidth;
        public double VertBarH;
        public double IconSize;
    }
    /// <summary>
    /// Clock handles; IconSize decides on each tick whether the text gets one line or two.
    /// </summary>
    private sealed class ClockWidgetInstance
    {
        public Border WidgetBorder = null!;
        public TextBlock Text = null!;
        public double IconSize;
    }
    /// <summary>
    /// Key selects the data source in UpdateOneMetricWidget and AttachHoverGraphForKey: "cpu",
    /// "mem", "gpu", "vram", or "disk:" followed by a mount path.
    /// </summary>
    private sealed class MetricWidgetInstance
    {
        public Border WidgetBorder = null!;
        public string Key = "";
        public Rectangle FillRect = null!;
        public TextBlock ValueText = null!;
        public double BarWidth;
        public double IconSize;
    }
    /// <summary>
    /// These lists are cleared and refilled together with _container's children, so ticks only
    /// touch tiles that are currently built.
    /// </summary>
    private readonly System.Collections.Generic.List<BandwidthWidgetInstance> _bandwidthWidgets = new();
    private readonly System.Collections.Generic.List<ClockWidgetInstance> _clockWidgets = new();
    private readonly System.Collections.Generic.List<MetricWidgetInstance> _metricWidgets = new();
    /// <summary>
    /// One close action per hover-graph hookup. PopulateWidgetContainer runs and clears them so no
    /// popup outlives the tile it belongs to.
    /// </summary>
    private readonly System.Collections.Generic.List<Action> _hoverClosers = new();

    /// <summary>
    /// Size 0 is not a real size: PopulateWidgetContainer treats any non-positive size as "use the
    /// WidgetSize setting".
    /// </summary>
    public WidgetsContent() : this(false, 0) { }

    /// <summary>
    /// Embedded tiles use this fixed size, and settings-driven rebuilds keep it. For example,
    /// ForOpenApps(48) builds 48-pixel tiles whatever WidgetSize says.
    /// </summary>
    public static WidgetsContent ForOpenApps(double size) => new(true, size);

    /// <summary>
    /// Besides fixing the size, _embedded skips LinuxMetrics.Stop on detach and suppresses the
    /// empty-state hint.
    /// </summary>
    private readonly bool _embedded;
    private readonly double _embeddedSize;

    private WidgetsContent(bool embedded, double size)
    {
        _embedded = embedded;
        _embeddedSize = size;

        // A transparent brush rather than no background, so presses on empty areas between tiles
        // still hit-test to this control.
        Background = Brushes.Transparent;
        Focusable = true;

        // Row 0 holds the scrollable tile area and row 1 the auto-height status line.
        var root = new Grid { RowDefinitions = new RowDefinitions("*,Auto") };
        _container = new WrapPanel { Margin = new Thickness(embedded ? 0 : 5) };
        // Horizontal scrolling is disabled so the WrapPanel is measured at a finite width and
        // wraps tiles into rows instead of one long line.
        var scroll = new ScrollViewer
        {
            Content = _container,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };
        Grid.SetRow(scroll, 0);
        root.Children.Add(scroll);

        _status = new TextBlock
        {
            FontSize = 9,
            Foreground = DimText,
            Margin = new Thickness(6, 0, 6, 4),
            TextWrapping = TextWrapping.Wrap,
            IsVisible = false
        };
        Grid.SetRow(_status, 1);
        root.Children.Add(_status);
        // The clear timer stops itself on its first tick, so each ShowStatus call hides the text
        // once.
        _statusClear.Tick += (_, _) => { _statusClear.Stop(); _status.IsVisible = false; };

        // Embedded mode throws the grid away and makes the WrapPanel the direct content, leaving
        // no scroller or visible status line. The ScrollViewer's content must be released first
        // because a control can have only one parent.
        if (embedded)
        {
            root.Children.Remove(scroll);
            root.Children.Remove(_status);
            scroll.Content = null;
            Content = _container;
            VerticalAlignment = VerticalAlignment.Stretch;
        }
        else
        {
            Content = root;
        }

        _widgetTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _widgetTimer.Tick += (_, _) => WidgetTimerTick();

        PointerPressed += (_, _) =>
        {
            Focus();
            ActionPerformed?.Invoke(this, EventArgs.Empty);
        };

        // Selects the saved adapter before the first build so bandwidth readings target it; the
        // menu treats null as auto-detect.
        LinuxMetrics.SetAdapter(_settings.BandwidthNetworkAdapter);

        // Start and subscription happen on every attach and are undone on every detach, so
        // re-attaching resumes cleanly without doubling the handler.
        AttachedToVisualTree += (_, _) =>
        {
            ReinitSystemMetrics();
            _widgetTimer.Start();
            AppSettings.Changed += OnSettingsChanged;
        };
        DetachedFromVisualTree += (_, _) =>
        {
            _widgetTimer.Stop();
            // A standalone panel stops the shared metrics source when it leaves the tree; an
            // embedded one leaves it running.
            if (!_embedded) LinuxMetrics.Stop();
            AppSettings.Changed -= OnSettingsChanged;
        };

        // Tiles are built in the constructor, before attachment. Metric tiles fill themselves
        // immediately and the clock formats its text at build time.
        PopulateWidgetContainer(embedded ? size : _settings.WidgetSize);
    }

    /// <summary>
    /// Static check across all seven Show flags, usable before any instance exists.
    /// </summary>
    public static bool AnyEnabled =>
        WidgetsSettings.Instance.ShowClock
     || WidgetsSettings.Instance.ShowBandwidthMonitor
     || WidgetsSettings.Instance.ShowCpuWidget
     || WidgetsSettings.Instance.ShowMemoryWidget
     || WidgetsSettings.Instance.ShowDiskWidgets
     || WidgetsSettings.Instance.ShowGpuWidget
     || WidgetsSettings.Instance.ShowGpuMemoryWidget;

    /// <summary>
    /// Only the gauge flags count here: the clock needs no metrics, and bandwidth is sampled
    /// separately through SampleNetwork on each tick.
    /// </summary>
    private bool AnyMetricWidgetEnabled =>
        _settings.ShowCpuWidget || _settings.ShowMemoryWidget || _settings.ShowDiskWidgets
        || _settings.ShowGpuWidget || _settings.ShowGpuMemoryWidget;

    /// <summary>
    /// "*" means everything changed. Any other name triggers a rebuild only if it is a public
    /// property of WidgetsSettings, so a "ShowClock" change passes and unrelated names are ignored.
    /// The work is posted to the UI thread because it touches controls.
    /// </summary>
    private void OnSettingsChanged(string prop)
    {
        if (prop != "*" && typeof(WidgetsSettings).GetProperty(prop) is null) return;
        Dispatcher.UIThread.Post(() =>
        {
            // Re-selects the adapter, starts or stops metrics and takes fresh samples before
            // rebuilding, so new tiles read current values instead of stale ones.
            LinuxMetrics.SetAdapter(_settings.BandwidthNetworkAdapter);
            ReinitSystemMetrics();
            if (_settings.ShowBandwidthMonitor) LinuxMetrics.SampleNetwork();
            LinuxMetrics.SampleTick();
            PopulateWidgetContainer(_embedded ? _embeddedSize : _settings.WidgetSize);
        });
    }

    /// <summary>
    /// Starts the metrics source only when at least one gauge tile is enabled, and stops it
    /// otherwise.
    /// </summary>
    private void ReinitSystemMetrics()
    {
        if (AnyMetricWidgetEnabled) LinuxMetrics.Start();
        else LinuxMetrics.Stop();
    }

    /// <summary>
    /// Clock text updates first. Network sampling and bar updates happen only when the bandwidth
    /// monitor is on. Gauges are resampled and redrawn on every tick.
    /// </summary>
    private void WidgetTimerTick()
    {
        try
        {
            foreach (var cw in _clockWidgets)
                cw.Text.Text = FormatClockText(cw.IconSize);

            if (_settings.ShowBandwidthMonitor)
            {
                LinuxMetrics.SampleNetwork();
                UpdateBandwidthBars();
            }
            // Restarts the source if gauge tiles exist but it has stopped, for example after
            // another standalone instance detached and called Stop.
            if (_metricWidgets.Count > 0 && !LinuxMetrics.Running) LinuxMetrics.Start();
            LinuxMetrics.SampleTick();
            UpdateMetricWidgets();
        }
        catch (Exception ex)
        {
            // Errors are caught and shown in the status line, so the timer keeps ticking instead
            // of the exception escaping the dispatcher.
            ShowStatus("Widgets error: " + ex.Message);
        }
    }

    private void PopulateWidgetContainer(double iconSize)
    {
        // Tear down any open graph popups before their source widgets are rebuilt.
        foreach (var close in _hoverClosers.ToArray()) close();
        // Each Build method appends to its instance list, so the lists and children must be
        // emptied first. Otherwise ticks would keep updating detached tiles.
        _hoverClosers.Clear();
        _bandwidthWidgets.Clear();
        _clockWidgets.Clear();
        _metricWidgets.Clear();
        _container.Children.Clear();

        // For example, the parameterless constructor passes 0, which resolves here to the saved
        // WidgetSize.
        if (iconSize <= 0) iconSize = _settings.WidgetSize;

        // Tile order is fixed: clock, bandwidth, then CPU, memory, GPU, VRAM and one tile per
        // disk.
        if (_settings.ShowClock)
            _container.Children.Add(BuildClockWidget(iconSize));
        if (_settings.ShowBandwidthMonitor)
            _container.Children.Add(BuildBandwidthWidget(iconSize));
        InsertMetricWidgets(iconSize);

        // Embedded mode: start empty, without the hint text.
        if (_container.Children.Count == 0 && !_embedded)
        {
            _container.Children.Add(new TextBlock
            {
                Text = "No widgets enabled.\nRight-click › Choose Widgets.",
                Foreground = new SolidColorBrush(Color.FromRgb(150, 150, 150)),
                FontSize = 11,
                Margin = new Thickness(6),
                TextAlignment = TextAlignment.Center
            });
        }
    }

    /// <summary>
    /// The order of the checks sets the left-to-right order of the gauge tiles.
    /// </summary>
    private void InsertMetricWidgets(double iconSize)
    {
        if (_settings.ShowCpuWidget)
            _container.Children.Add(BuildMetricWidget("cpu", "CPU", CpuBrush, iconSize));
        if (_settings.ShowMemoryWidget)
            _container.Children.Add(BuildMetricWidget("mem", "Mem", MemBrush, iconSize));
        if (_settings.ShowGpuWidget)
        {
            var gpuWidget = BuildMetricWidget("gpu", "GPU", GpuBrush, iconSize);
            // When the feature gate reports no counters, the tile is still built and registered,
            // only hidden, so ticks keep updating it.
            gpuWidget.IsVisible = FeatureGate.IsAvailable(Feature.GpuCounters);
            _container.Children.Add(gpuWidget);
        }
        if (_settings.ShowGpuMemoryWidget)
        {
            var vramWidget = BuildMetricWidget("vram", "VRAM", VramBrush, iconSize);
            vramWidget.IsVisible = FeatureGate.IsAvailable(Feature.GpuMemoryCounters);
            _container.Children.Add(vramWidget);
        }
        if (_settings.ShowDiskWidgets)
        {
            // Iterates a snapshot copy of Disks. Each key is "disk:" plus the disk's Letter, which
            // DiskLabel treats as a mount path.
            foreach (var disk in LinuxMetrics.Disks.ToList())
                _container.Children.Add(BuildMetricWidget("disk:" + disk.Letter, DiskLabel(disk.Letter), DiskBrush, iconSize));
        }
    }

    // "/" -> "/", "/boot/efi" -> "efi", "/home" -> "home", "/mnt/data" -> "data"
    private static string DiskLabel(string mount)
    {
        if (mount == "/") return "/";
        // Trailing slashes are trimmed first, so "/mnt/data/" yields "data". If the last segment
        // is empty, as with "//" (which trims to ""), the full input string is returned.
        var last = mount.TrimEnd('/').Split('/').LastOrDefault() ?? mount;
        return last.Length > 0 ? last : mount;
    }

    /// <summary>
    /// Uses the same font formula as BuildClockWidget: 16% of the size, clamped to 8–28. The date
    /// line is added when the tile is at least 2.4 font heights tall. For example, size 16 gives
    /// font 8 and 16 &lt; 19.2, so time only; size 48 gives font 8 and 48 ≥ 19.2, so two lines.
    /// </summary>
    private static string FormatClockText(double size)
    {
        var fontSize = Math.Clamp(size * 0.16, 8, 28);
        // Both format strings follow the current culture, for example for the AM/PM designator and
        // the day name.
        if (size < fontSize * 2.4)
            return DateTime.Now.ToString("h:mm tt");
        return DateTime.Now.ToString("h:mm tt") + "\n" + DateTime.Now.ToString("ddd M/d");
    }

    private Border BuildClockWidget(double size)
    {
        var text = new TextBlock
        {
            Text = FormatClockText(size),
            Foreground = Brushes.White,
            FontSize = Math.Clamp(size * 0.16, 8, 28),
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.NoWrap
        };
        // The width never drops below 60 so the time string fits on small tiles; the height
        // matches the size exactly.
        var border = new Border
        {
            Width = Math.Max(60, Math.Round(size)),
            Height = size,
            Background = TileBg,
            CornerRadius = new CornerRadius(3),
            Margin = new Thickness(1),
            Child = text
        };
        ToolTip.SetTip(border, "Current time");
        ToolTip.SetShowDelay(border, 0);
        // Registered so WidgetTimerTick can rewrite this text each second.
        _clockWidgets.Add(new ClockWidgetInstance { WidgetBorder = border, Text = text, IconSize = size });
        return border;
    }

    /// <summary>
    /// Turns current rates into fractions of the scale, clamped at 1, and sizes each registered
    /// tile's bars. For example, with the Raw scale 1048576 and a download of 524288 B/s, downFrac
    /// is 0.5, so a horizontal bar is half of BarWidth.
    /// </summary>
    private void UpdateBandwidthBars()
    {
        var down = LinuxMetrics.DownloadBytesPerSec;
        var up = LinuxMetrics.UploadBytesPerSec;
        var scale = GetBandwidthScale();
        // The scale > 0 guard yields an empty bar rather than dividing by zero, although
        // GetBandwidthScale floors Auto and Manual at 1.
        var downFrac = scale > 0 ? Math.Min(1.0, down / scale) : 0.0;
        var upFrac = scale > 0 ? Math.Min(1.0, up / scale) : 0.0;

        foreach (var w in _bandwidthWidgets)
        {
            if (_settings.BandwidthBarVertical)
            {
                // Vertical bars grow upward: the height is set, then the top is moved to VertBarH
                // minus that height inside the clipped canvas. For example, VertBarH 30 and upFrac
                // 0.2 give height 6 at top 24.
                var upH = Math.Max(0, upFrac * w.VertBarH);
                var downH = Math.Max(0, downFrac * w.VertBarH);
                w.UpRect.Height = upH;
                w.DownRect.Height = downH;
                Canvas.SetTop(w.UpRect, w.VertBarH - upH);
                Canvas.SetTop(w.DownRect, w.VertBarH - downH);
            }
            else
            {
                w.DownRect.Width = Math.Max(0, downFrac * w.BarWidth);
                w.UpRect.Width = Math.Max(0, upFrac * w.BarWidth);
            }
            if (w.NumbersText is not null)
                w.NumbersText.Text = "↓" + FormatBwShort(down) + "\n↑" + FormatBwShort(up);
            // The tooltip is rewritten on every tick with both rates and the active adapter's
            // description.
            ToolTip.SetTip(w.WidgetBorder, $"↓ {FormatBytesPerSec(down)}  ↑ {FormatBytesPerSec(up)}\n{LinuxMetrics.ActiveAdapterDesc}");
        }
    }

    /// <summary>
    /// Compact decimal units (thousands, not the binary BwRawScale): 1,500,000 gives "1.5M", 2400
    /// gives "2K", and values under 1000 are truncated by the int cast, so 999.9 gives "999".
    /// </summary>
    private static string FormatBwShort(double bps)
    {
        if (bps >= 1_000_000) return $"{bps / 1_000_000:F1}M";
        if (bps >= 1000) return $"{bps / 1000:F0}K";
        return $"{(int)bps}";
    }

    /// <summary>
    /// Unrecognised mode strings fall through to auto. Auto uses the larger of the two peaks,
    /// floored at 1 so an idle link still divides safely; Manual is floored at 1 as well.
    /// </summary>
    private double GetBandwidthScale()
    {
        return _settings.BandwidthScaleMode switch
        {
            "Manual" => Math.Max(1, _settings.BandwidthManualScaleBytesPerSec),
            "Raw" => BwRawScale,
            _ => Math.Max(1.0, Math.Max(LinuxMetrics.PeakDownload, LinuxMetrics.PeakUpload))
        };
    }

    /// <summary>
    /// Same thresholds as FormatBwShort, with units added. Below 1000 the value is rounded by F0
    /// rather than truncated.
    /// </summary>
    private static string FormatBytesPerSec(double bps)
    {
        if (bps >= 1_000_000) return $"{bps / 1_000_000:F1} MB/s";
        if (bps >= 1000) return $"{bps / 1000:F0} KB/s";
        return $"{bps:F0} B/s";
    }

    /// <summary>
    /// An unparsable saved colour falls back to the given brush, so the bars still render.
    /// </summary>
    private static IBrush ParseBrush(string hex, IBrush fallback)
    {
        try { return new SolidColorBrush(Color.Parse(hex)); }
        catch { return fallback; }
    }

    private Border BuildBandwidthWidget(double h)
    {
        // Tiles 28 pixels or taller get room for the small arrow or "Net" label.
        var subLabel = h >= 28;

        // BarWidth is 56% of the height, at least 28. For example, h 48 gives round(26.88) = 27,
        // raised to 28, and h 64 gives 36.
        var w = new BandwidthWidgetInstance { IconSize = h, BarWidth = Math.Max(28, Math.Round(h * 0.56)) };

        var upFill = ParseBrush(_settings.BandwidthUpColor, Brushes.Lime);
        var downFill = ParseBrush(_settings.BandwidthDownColor, Brushes.Red);

        Control barGroup;

        if (_settings.BandwidthBarVertical)
        {
            // Vertical layout splits BarWidth into two equal columns around a 1-pixel divider:
            // BarWidth 36 gives floor(35 / 2) = 17 each.
            var barW = Math.Floor((w.BarWidth - 1) / 2);
            var labelReserve = subLabel ? 12 : 0;
            // Bar height is the tile height minus 12 for arrow labels (when shown) and 2 more, at
            // least 4. For example, h 64 with labels gives 50.
            w.VertBarH = Math.Max(4, h - labelReserve - 2);

            w.UpCanvas = new Canvas { Width = barW, Height = w.VertBarH, ClipToBounds = true };
            w.UpRect = new Rectangle { Width = barW, Height = 0, Fill = upFill };
            // The rectangle starts at height 0 with its top at the canvas bottom, an empty bar
            // until the first update.
            Canvas.SetLeft(w.UpRect, 0); Canvas.SetTop(w.UpRect, w.VertBarH);
            w.UpCanvas.Children.Add(w.UpRect);

            w.DownCanvas = new Canvas { Width = barW, Height = w.VertBarH, ClipToBounds = true };
            w.DownRect = new Rectangle { Width = barW, Height = 0, Fill = downFill };
            Canvas.SetLeft(w.DownRect, 0); Canvas.SetTop(w.DownRect, w.VertBarH);
            w.DownCanvas.Children.Add(w.DownRect);

            var upColumn = new StackPanel { Orientation = Orientation.Vertical };
            if (subLabel)
                upColumn.Children.Add(new TextBlock { Text = "↑", Foreground = upFill, FontSize = 7,
                    HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 1, 0, 1) });
            upColumn.Children.Add(w.UpCanvas);

            var downColumn = new StackPanel { Orientation = Orientation.Vertical };
            if (subLabel)
                downColumn.Children.Add(new TextBlock { Text = "↓", Foreground = downFill, FontSize = 7,
                    HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 1, 0, 1) });
            downColumn.Children.Add(w.DownCanvas);

            var barRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            barRow.Children.Add(upColumn);
            barRow.Children.Add(new Border { Width = 1, Background = new SolidColorBrush(Color.FromRgb(55, 55, 55)) });
            barRow.Children.Add(downColumn);

            // Wrapped in a Grid so the optional numbers text can be overlaid in the same cell.
            barGroup = new Grid { Children = { barRow } };
        }
        else
        {
            // Horizontal layout stacks two bars, each half of what remains after 12 pixels (with
            // label) or 2 pixels, at least 2. For example, h 64 gives floor(52 / 2) = 26 and h 24
            // gives floor(22 / 2) = 11.
            var innerH = subLabel ? Math.Max(2, Math.Floor((h - 12) / 2)) : Math.Max(2, Math.Floor((h - 2) / 2));

            w.UpCanvas = new Canvas { Width = w.BarWidth, Height = innerH, ClipToBounds = true };
            w.UpRect = new Rectangle { Height = innerH, Width = 0, Fill = upFill };
            Canvas.SetLeft(w.UpRect, 0); Canvas.SetTop(w.UpRect, 0);
            w.UpCanvas.Children.Add(w.UpRect);

            w.DownCanvas = new Canvas { Width = w.BarWidth, Height = innerH, ClipToBounds = true };
            w.DownRect = new Rectangle { Height = innerH, Width = 0, Fill = downFill };
            Canvas.SetLeft(w.DownRect, 0); Canvas.SetTop(w.DownRect, 0);
            w.DownCanvas.Children.Add(w.DownRect);

            w.Label = new TextBlock { Text = "Net", Foreground = LabelGrey, FontSize = 7,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 2),
                IsVisible = subLabel };

            var stackV = new StackPanel { Orientation = Orientation.Vertical, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            stackV.Children.Add(w.Label);
            stackV.Children.Add(w.UpCanvas);
            stackV.Children.Add(new Border { Height = 2 });
            stackV.Children.Add(w.DownCanvas);

            barGroup = new Grid { Children = { stackV } };
        }

        if (_settings.BandwidthShowNumbers)
        {
            // Overlay font is 14% of the height, kept between 6 and 9. It is not hit-testable, so
            // hover and right-click still reach the tile border.
            w.NumbersText = new TextBlock
            {
                Text = "↓--\n↑--",
                Foreground = Brushes.White,
                FontSize = Math.Max(6, Math.Min(9, h * 0.14)),
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(1, 0, 1, 2),
                TextAlignment = TextAlignment.Center,
                IsHitTestVisible = false,
                ZIndex = 5
            };
            // The bars and the overlay share one Grid cell; ZIndex 5 keeps the text above the
            // bars.
            barGroup = new Grid { Children = { barGroup, w.NumbersText } };
        }

        // Two pixels wider than the metric tiles' margin scheme: the tile is BarWidth plus 6 for
        // padding.
        w.WidgetBorder = new Border
        {
            Width = w.BarWidth + 6,
            Height = h,
            Background = TileBg,
            CornerRadius = new CornerRadius(3),
            Margin = new Thickness(1),
            Child = barGroup
        };
        ToolTip.SetTip(w.WidgetBorder, "Bandwidth monitor");
        ToolTip.SetShowDelay(w.WidgetBorder, 0);
        // Each bandwidth tile gets its own context menu instance, built from the settings as they
        // are at build time.
        w.WidgetBorder.ContextMenu = BuildBandwidthContextMenu();

        // The popup plots download history with upload as a second series, and passes 0 as
        // fixedMax where the percentage gauges pass 100.
        AttachHoverGraph(w.WidgetBorder, "Bandwidth", downFill,
            () => LinuxMetrics.NetDownHistory.Snapshot(),
            () => "↓" + FormatBytesPerSec(LinuxMetrics.DownloadBytesPerSec) + " ↑" + FormatBytesPerSec(LinuxMetrics.UploadBytesPerSec),
            0, () => LinuxMetrics.NetUpHistory.Snapshot(), upFill);

        _bandwidthWidgets.Add(w);
        return w.WidgetBorder;
    }

    /// <summary>
    /// The colour items recolour the retained rectangles in place and save. The vertical and
    /// numbers toggles change the layout, so they rebuild the tile.
    /// </summary>
    private ContextMenu BuildBandwidthContextMenu()
    {
        var cm = new ContextMenu();

        var miDown = new MenuItem { Header = "Customize Receive Color..." };
        miDown.Click += (_, _) => PromptColour("Customize Receive Color", _settings.BandwidthDownColor, hex =>
        {
            // Only hex strings that PromptColour has already parsed successfully reach this
            // callback.
            _settings.BandwidthDownColor = hex; _settings.Save();
            var brush = ParseBrush(hex, Brushes.Red);
            foreach (var w in _bandwidthWidgets)
                try { w.DownRect.Fill = brush; } catch { }
        });
        cm.Items.Add(miDown);

        var miUp = new MenuItem { Header = "Customize Send Color..." };
        miUp.Click += (_, _) => PromptColour("Customize Send Color", _settings.BandwidthUpColor, hex =>
        {
            _settings.BandwidthUpColor = hex; _settings.Save();
            var brush = ParseBrush(hex, Brushes.Lime);
            foreach (var w in _bandwidthWidgets)
                try { w.UpRect.Fill = brush; } catch { }
        });
        cm.Items.Add(miUp);

        cm.Items.Add(new Separator());

        var miVertical = new MenuItem
        {
            Header = "Vertical Bars",
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = _settings.BandwidthBarVertical
        };
        ToolTip.SetTip(miVertical, "Switch between horizontal (stacked) and vertical (side-by-side) bars");
        miVertical.Click += (_, _) =>
        {
            _settings.BandwidthBarVertical = miVertical.IsChecked;
            _settings.Save();
            RebuildBandwidthWidget();
        };
        cm.Items.Add(miVertical);

        var miNumbers = new MenuItem
        {
            Header = "Show Live KB/s",
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = _settings.BandwidthShowNumbers
        };
        ToolTip.SetTip(miNumbers, "Overlay live upload/download speed text on the bars");
        miNumbers.Click += (_, _) =>
        {
            _settings.BandwidthShowNumbers = miNumbers.IsChecked;
            _settings.Save();
            RebuildBandwidthWidget();
        };
        cm.Items.Add(miNumbers);

        cm.Items.Add(new Separator());

        // Three checkbox items act as a radio group by hand: each handler checks itself and
        // unchecks the other two. The mode strings must match GetBandwidthScale's switch.
        var miAuto = new MenuItem { Header = "Auto Scale (tracks peak)", ToggleType = MenuItemToggleType.CheckBox, IsChecked = _settings.BandwidthScaleMode == "Auto" };
        var miFixed = new MenuItem { Header = "Fixed 1 MB/s Scale", ToggleType = MenuItemToggleType.CheckBox, IsChecked = _settings.BandwidthScaleMode == "Raw" };
        var miManual = new MenuItem { Header = "Manual Scale...", ToggleType = MenuItemToggleType.CheckBox, IsChecked = _settings.BandwidthScaleMode == "Manual" };

        // Auto and Raw apply immediately; the next tick picks up the new scale.
        miAuto.Click += (_, _) => { _settings.BandwidthScaleMode = "Auto"; miAuto.IsChecked = true; miFixed.IsChecked = false; miManual.IsChecked = false; _settings.Save(); };
        miFixed.Click += (_, _) => { _settings.BandwidthScaleMode = "Raw"; miAuto.IsChecked = false; miFixed.IsChecked = true; miManual.IsChecked = false; _settings.Save(); };
        miManual.Click += (_, _) =>
        {
            // Clicking a checkbox item flips it by itself, so the check is reset to the current
            // mode and only moves if valid input is confirmed.
            miManual.IsChecked = _settings.BandwidthScaleMode == "Manual";
            // Shows the stored bytes per second back in MB/s, so 104857600 displays as "100.0
            // MB/s".
            var box = new TextBox { Text = $"{_settings.BandwidthManualScaleBytesPerSec / BwRawScale:F1} MB/s", MinWidth = 160 };
            var (win, ok) = TextEntryDialog("Manual Scale", "MB/s value that equals a full bar (e.g. 100):", box, "OK");
            ok.Click += (_, _) =>
            {
                // Strips the unit suffix, parses in invariant culture and requires a positive
                // value. For example, "100 MB/s" gives 100, which is stored as 104857600. Anything
                // else closes the dialog without changes.
                if (double.TryParse((box.Text ?? "").Replace("MB/s", "").Replace("mb/s", "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v > 0)
                {
                    _settings.BandwidthManualScaleBytesPerSec = v * BwRawScale;
                    _settings.BandwidthScaleMode = "Manual";
                    miAuto.IsChecked = false; miFixed.IsChecked = false; miManual.IsChecked = true;
                    _settings.Save();
                }
                win.Close();
            };
            ShowDialog(win, box);
        };

        cm.Items.Add(miAuto);
        cm.Items.Add(miFixed);
        cm.Items.Add(miManual);
        return cm;
    }

    /// <summary>
    /// Iterates a copy because the loop removes entries and BuildBandwidthWidget appends the
    /// replacement. The replacement goes back at the same index with the same height; entries not
    /// found in the container are left alone.
    /// </summary>
    private void RebuildBandwidthWidget()
    {
        // Find and replace in the container
        foreach (var w in _bandwidthWidgets.ToList())
        {
            var idx = _container.Children.IndexOf(w.WidgetBorder);
            if (idx >= 0)
            {
                var h = w.IconSize;
                _container.Children.RemoveAt(idx);
                _bandwidthWidgets.Remove(w);
                _container.Children.Insert(idx, BuildBandwidthWidget(h));
            }
        }
    }

    private Border BuildMetricWidget(string key, string label, IBrush fill, double h)
    {
        var subLabel = h >= 28;
        // BarWidth is 62% of the height, at least 30. For example, h 64 gives round(39.68) = 40
        // and the tile is 46 wide.
        var w = new MetricWidgetInstance { Key = key, IconSize = h, BarWidth = Math.Max(30, Math.Round(h * 0.62)) };

        var labelTb = new TextBlock
        {
            Text = label,
            Foreground = LabelGrey,
            FontSize = 7,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 1),
            IsVisible = subLabel
        };

        // Track thickness is 14% of the height, at least 3: h 64 gives round(8.96) = 9.
        var innerH = Math.Max(3, Math.Round(h * 0.14));
        var track = new Canvas
        {
            Width = w.BarWidth,
            Height = innerH,
            ClipToBounds = true,
            Background = new SolidColorBrush(Color.FromRgb(38, 38, 60))
        };
        w.FillRect = new Rectangle { Height = innerH, Width = 0, Fill = fill };
        Canvas.SetLeft(w.FillRect, 0); Canvas.SetTop(w.FillRect, 0);
        track.Children.Add(w.FillRect);

        w.ValueText = new TextBlock
        {
            Text = "--",
            Foreground = Brushes.White,
            FontSize = Math.Max(7, Math.Min(10, h * 0.16)),
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 1, 0, 0)
        };

        var stack = new StackPanel
        {
            Orientation = Orientation.Vertical,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        stack.Children.Add(labelTb);
        stack.Children.Add(track);
        stack.Children.Add(w.ValueText);

        w.WidgetBorder = new Border
        {
            Width = w.BarWidth + 6,
            Height = h,
            Background = TileBg,
            CornerRadius = new CornerRadius(3),
            Margin = new Thickness(1),
            Child = stack
        };
        ToolTip.SetShowDelay(w.WidgetBorder, 0);

        AttachHoverGraphForKey(w.WidgetBorder, key, label, fill);

        _metricWidgets.Add(w);
        // Filled right away so a new tile shows current values instead of "--" until the next
        // tick.
        UpdateOneMetricWidget(w);
        return w.WidgetBorder;
    }

    private void UpdateMetricWidgets()
    {
        foreach (var w in _metricWidgets)
            UpdateOneMetricWidget(w);
    }

    /// <summary>
    /// Starts from zero fill, "--" text and no tooltip. These remain when a source reports
    /// unavailable or the disk's mount is no longer listed. For example, CPU 37.4 gives fraction
    /// 0.374, text "37%" and tip "37.4%".
    /// </summary>
    private void UpdateOneMetricWidget(MetricWidgetInstance w)
    {
        try
        {
            double fillFraction = 0;          // 0..1 for the fill bar
            string valueText = "--";
            string tip = "";

            switch (w.Key)
            {
                case "cpu":
                {
                    fillFraction = LinuxMetrics.CpuPercent / 100.0;
                    valueText = $"{LinuxMetrics.CpuPercent:0}%";
                    tip = $"CPU usage: {LinuxMetrics.CpuPercent:0.#}%";
                    break;
                }
                case "mem":
                {
                    fillFraction = LinuxMetrics.MemPercent / 100.0;
                    valueText = $"{LinuxMetrics.MemPercent:0}%";
                    double usedGb = LinuxMetrics.MemUsedBytes / (1024.0 * 1024 * 1024);
                    double totalGb = LinuxMetrics.MemTotalBytes / (1024.0 * 1024 * 1024);
                    tip = $"Memory: {usedGb:0.#} / {totalGb:0.#} GB ({LinuxMetrics.MemPercent:0}%)";
                    break;
                }
                case "gpu":
                {
                    // A negative GpuPercent marks the counter as unavailable; the same convention
                    // applies to GpuMemUsedBytes below.
                    if (LinuxMetrics.GpuPercent >= 0)
                    {
                        fillFraction = LinuxMetrics.GpuPercent / 100.0;
                        valueText = $"{LinuxMetrics.GpuPercent:0}%";
                        tip = $"GPU usage (3D engine): {LinuxMetrics.GpuPercent:0.#}%";
                    }
                    else
                    {
                        tip = "GPU usage unavailable (no GPU performance counters on this system).";
                    }
                    break;
                }
                case "vram":
                {
                    if (LinuxMetrics.GpuMemUsedBytes >= 0)
                    {
                        var used = LinuxMetrics.GpuMemUsedBytes;
                        var total = LinuxMetrics.GpuMemTotalBytes;
                        // Without a known total the bar stays empty, but the used amount is still
                        // shown as text.
                        fillFraction = total > 0 ? Math.Clamp(used / total, 0, 1) : 0;
                        valueText = LinuxMetrics.FormatBytesShort(used);
                        tip = total > 0
                            ? $"GPU memory (dedicated): {used / (1024.0 * 1024 * 1024):0.#} / {total / (1024.0 * 1024 * 1024):0.#} GB"
                            : $"GPU memory (dedicated): {used / (1024.0 * 1024 * 1024):0.#} GB in use";
                    }
                    else
                    {
                        tip = "GPU memory unavailable (no GPU performance counters on this system).";
                    }
                    break;
                }
                default:
                {
                    if (w.Key.StartsWith("disk:"))
                    {
                        // Substring(5) removes the "disk:" prefix, leaving the mount used to find
                        // the disk.
                        var mount = w.Key.Substring(5);
                        var d = LinuxMetrics.Disks.FirstOrDefault(x => x.Letter == mount);
                        if (d != null)
                        {
                            fillFraction = d.UsedFrac;
                            valueText = LinuxMetrics.FormatBytesShort(d.FreeBytes);
                            tip = $"{d.Letter} {d.FreeBytes / (1024.0 * 1024 * 1024):0.#} GB free of " +
                                  $"{d.TotalBytes / (1024.0 * 1024 * 1024):0.#} GB ({d.UsedFrac * 100:0}% used)";
                        }
                    }
                    break;
                }
            }

            // The fill is clamped to the bar, so 120% draws a full bar and negative values draw
            // none.
            w.FillRect.Width = Math.Max(0, Math.Min(1.0, fillFraction) * w.BarWidth);
            w.ValueText.Text = valueText;
            // An empty tip removes the tooltip instead of showing an empty one.
            ToolTip.SetTip(w.WidgetBorder, tip.Length > 0 ? tip : null);
        }
        catch { }
    }

    private void AttachHoverGraphForKey(Border border, string key, string label, IBrush fill)
    {
        // CPU, memory, GPU and disk graphs pass 100 as fixedMax; VRAM passes 0. Unknown keys get
        // no graph.
        switch (key)
        {
            case "cpu":
                AttachHoverGraph(border, "CPU", fill,
                    () => LinuxMetrics.CpuHistory.Snapshot(),
                    () => $"{LinuxMetrics.CpuPercent:0}%", 100);
                break;
            case "mem":
                AttachHoverGraph(border, "Memory", fill,
                    () => LinuxMetrics.MemHistory.Snapshot(),
                    () => $"{LinuxMetrics.MemUsedBytes / (1024.0*1024*1024):0.#} GB · {LinuxMetrics.MemPercent:0}%", 100);
                break;
            case "gpu":
                AttachHoverGraph(border, "GPU", fill,
                    () => LinuxMetrics.GpuHistory.Snapshot(),
                    () => LinuxMetrics.GpuPercent >= 0 ? $"{LinuxMetrics.GpuPercent:0}%" : "--", 100);
                break;
            case "vram":
                AttachHoverGraph(border, "GPU Memory", fill,
                    () => LinuxMetrics.GpuMemHistory.Snapshot(),
                    () => LinuxMetrics.GpuMemUsedBytes >= 0 ? LinuxMetrics.FormatBytesShort(LinuxMetrics.GpuMemUsedBytes) : "--", 0);
                break;
            default:
                if (key.StartsWith("disk:"))
                {
                    var mount = key.Substring(5);
                    // Both closures look the disk up by mount on each call; if it has vanished,
                    // the history is an empty array and the text is "--".
                    AttachHoverGraph(border, "Disk " + label + " (used %)", fill,
                        () => LinuxMetrics.Disks.FirstOrDefault(d => d.Letter == mount)?.History.Snapshot() ?? Array.Empty<double>(),
                        () => { var d = LinuxMetrics.Disks.FirstOrDefault(x => x.Letter == mount); return d == null ? "--" : LinuxMetrics.FormatBytesShort(d.FreeBytes) + " free"; }, 100);
                }
                break;
        }
    }

    /// <summary>
    /// The timer and popup live in closure variables, one pair per tile. Entering starts a fresh
    /// delay, exiting closes, and the close action is registered in _hoverClosers for rebuilds.
    /// </summary>
    private void AttachHoverGraph(Border border, string title, IBrush stroke, Func<double[]> history, Func<string> currentText, double fixedMax, Func<double[]>? history2 = null, IBrush? stroke2 = null)
    {
        DispatcherTimer? hoverTimer = null;
        MetricGraphPopup? popup = null;
        Action closePopup = () =>
        {
            hoverTimer?.Stop();
            try { popup?.Close(); } catch { }
            popup = null;
        };
        _hoverClosers.Add(closePopup);
        border.PointerEntered += (_, _) =>
        {
            hoverTimer?.Stop();
            // The delay is read from settings on every entry, at least 0.1 seconds, so changing it
            // takes effect without rebuilding tiles.
            hoverTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Max(0.1, _settings.WidgetGraphHoverSeconds)) };
            hoverTimer.Tick += (_, _) =>
            {
                hoverTimer?.Stop();
                // The popup opens only if the pointer is still over the tile and the tile is still
                // in the tree when the delay ends.
                if (!border.IsPointerOver || !border.IsAttachedToVisualTree()) return;
                try
                {
                    // Any earlier popup for this tile is closed before replacing it, so at most
                    // one stays open per tile.
                    popup?.Close();
                    popup = new MetricGraphPopup(border, title, stroke, history, currentText, fixedMax, history2, stroke2);
                    popup.Show();
                }
                catch { }
            };
            hoverTimer.Start();
        };
        border.PointerExited += (_, _) => closePopup();
    }

    /// <summary>
    /// Iterator: the two top-level items are created only when enumerated, so their check states
    /// reflect the settings at that moment.
    /// </summary>
    public IEnumerable<MenuItem> BuildContextMenuItems()
    {
        var widgetsMenu = new MenuItem { Header = "📊 Choose Widgets (Settings › Widgets & Extras)..." };
        ToolTip.SetTip(widgetsMenu, "Turn the clock, bandwidth, CPU, memory, disk, GPU and VRAM widgets on or off.");
        widgetsMenu.Items.Add(Toggle("Show Clock", "Display the current time in the Widgets panel.", () => _settings.ShowClock, v => _settings.ShowClock = v));
        widgetsMenu.Items.Add(Toggle("Show Bandwidth Monitor", "Show download (red) and upload (green) bars in the Widgets panel.", () => _settings.ShowBandwidthMonitor, v => _settings.ShowBandwidthMonitor = v));
        widgetsMenu.Items.Add(Toggle("Show CPU Monitor", "Live CPU usage widget — bar plus percentage.", () => _settings.ShowCpuWidget, v => _settings.ShowCpuWidget = v));
        widgetsMenu.Items.Add(Toggle("Show Memory Monitor", "Live RAM usage widget — bar plus percentage; tooltip shows used/total GB.", () => _settings.ShowMemoryWidget, v => _settings.ShowMemoryWidget = v));
        widgetsMenu.Items.Add(Toggle("Show Disk Space Monitors", "One widget per fixed drive — used-space bar plus free space remaining.", () => _settings.ShowDiskWidgets, v => _settings.ShowDiskWidgets = v));
        var showGpu = Toggle("Show GPU Monitor", "Live GPU usage widget (3D engine, like a system monitor's main GPU graph). Needs GPU performance counters — shows -- where unavailable.", () => _settings.ShowGpuWidget, v => _settings.ShowGpuWidget = v);
        // The GPU toggles are hidden when the feature gate reports no counters, matching the
        // hidden GPU tiles.
        showGpu.IsVisible = FeatureGate.IsAvailable(Feature.GpuCounters);
        widgetsMenu.Items.Add(showGpu);
        var showGpuMem = Toggle("Show GPU Memory Monitor", "Dedicated GPU memory (VRAM) in use — bar scaled to your card's total where detectable.", () => _settings.ShowGpuMemoryWidget, v => _settings.ShowGpuMemoryWidget = v);
        showGpuMem.IsVisible = FeatureGate.IsAvailable(Feature.GpuMemoryCounters);
        widgetsMenu.Items.Add(showGpuMem);
        widgetsMenu.Items.Add(new Separator());
        var miHover = new MenuItem { Header = "Graph Hover Delay (sec)..." };
        ToolTip.SetTip(miHover, "Hold the mouse over any monitor widget (CPU, memory, disk, GPU, bandwidth) this many seconds to pop up its live history graph.");
        miHover.Click += (_, _) =>
        {
            var box = new TextBox { Text = _settings.WidgetGraphHoverSeconds.ToString("0.#", CultureInfo.InvariantCulture), MinWidth = 120 };
            var (win, ok) = TextEntryDialog("Graph Hover Delay", "Seconds to hover before the graph pops up:", box, "OK");
            ok.Click += (_, _) =>
            {
                // Accepts only values from 0.1 to 30 seconds; anything else closes the dialog with
                // no change.
                if (double.TryParse((box.Text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v >= 0.1 && v <= 30)
                {
                    _settings.WidgetGraphHoverSeconds = v;
                    _settings.Save();
                }
                win.Close();
            };
            ShowDialog(win, box);
        };
        widgetsMenu.Items.Add(miHover);
        widgetsMenu.Items.Add(BuildAdapterMenu());
        yield return widgetsMenu;

        var sizeMenu = new MenuItem { Header = "Widget Size" };
        foreach (int sz in new[] { 32, 48, 64, 80, 96 })
        {
            // WidgetSize is a double, so the current size is matched within half a pixel.
            var item = new MenuItem { Header = sz.ToString(), ToggleType = MenuItemToggleType.CheckBox, IsChecked = Math.Abs(_settings.WidgetSize - sz) < 0.5 };
            item.Click += (_, _) =>
            {
                _settings.WidgetSize = sz; _settings.Save();
                // Rebuilds at the chosen size even in embedded mode, where settings-driven
                // rebuilds otherwise use the fixed embedded size.
                PopulateWidgetContainer(sz);
            };
            sizeMenu.Items.Add(item);
        }
        yield return sizeMenu;
    }

    /// <summary>
    /// SelectAdapter saves the choice (null meaning auto-detect), points LinuxMetrics at it, and
    /// resamples and rebuilds only when the bandwidth tile is shown.
    /// </summary>
    private MenuItem BuildAdapterMenu()
    {
        var adapterMenu = new MenuItem { Header = "Network Adapter" };
        ToolTip.SetTip(adapterMenu, "Adapter to monitor. Auto-detect picks the highest-traffic internet-facing adapter.");

        void SelectAdapter(string? name)
        {
            _settings.BandwidthNetworkAdapter = name;
            _settings.Save();
            LinuxMetrics.SetAdapter(name);
            if (_settings.ShowBandwidthMonitor)
            {
                LinuxMetrics.SampleNetwork();
                RebuildBandwidthWidget();
            }
        }

        // Auto-detect is checked exactly when no adapter name is saved.
        var autoDetect = new MenuItem { Header = "Auto-detect (recommended)", ToggleType = MenuItemToggleType.CheckBox, IsChecked = _settings.BandwidthNetworkAdapter == null };
        autoDetect.Click += (_, _) => SelectAdapter(null);
        adapterMenu.Items.Add(autoDetect);

        var adapters = LinuxMetrics.GetAvailableAdapters();
        foreach (var (name, desc) in adapters)
        {
            var item = new MenuItem { Header = desc, ToggleType = MenuItemToggleType.CheckBox, IsChecked = _settings.BandwidthNetworkAdapter == name };
            item.Click += (_, _) => SelectAdapter(name);
            adapterMenu.Items.Add(item);
        }

        adapterMenu.Items.Add(new Separator());
        // A disabled information line at the bottom previewing what auto-detect would pick.
        var autoDetected = LinuxMetrics.AutoDetectBestAdapter();
        var infoItem = new MenuItem { IsEnabled = false };
        if (autoDetected != null)
        {
            // Shows the adapter's description when it is in the list. Otherwise the default
            // tuple's null Item2 falls back to the raw name.
            var name = adapters.FirstOrDefault(a => a.Item1 == autoDetected).Item2 ?? autoDetected;
            infoItem.Header = "Auto-detect would choose: " + name;
        }
        else
        {
            infoItem.Header = "Auto-detect: no suitable internet adapter found — please select one manually.";
            infoItem.Foreground = Brushes.Orange;
        }
        adapterMenu.Items.Add(infoItem);

        return adapterMenu;
    }

    /// <summary>
    /// Makes a checkbox item bound to one flag through get and set delegates. A click saves, starts
    /// or stops metrics, resamples, and rebuilds at the WidgetSize setting.
    /// </summary>
    private MenuItem Toggle(string header, string tip, Func<bool> get, Action<bool> set)
    {
        var mi = new MenuItem { Header = header, ToggleType = MenuItemToggleType.CheckBox, IsChecked = get() };
        ToolTip.SetTip(mi, tip);
        mi.Click += (_, _) =>
        {
            set(mi.IsChecked);
            _settings.Save();
            // Runs before the rebuild so newly enabled gauges get a running source and a fresh
            // sample on their first update.
            ReinitSystemMetrics();
            if (_settings.ShowBandwidthMonitor) LinuxMetrics.SampleNetwork();
            LinuxMetrics.SampleTick();
            PopulateWidgetContainer(_settings.WidgetSize);
        };
        return mi;
    }

    private void ShowStatus(string text)
    {
        _status.Text = text;
        _status.IsVisible = true;
        // Stop then Start restarts the countdown, so each message gets a full four seconds on
        // screen.
        _statusClear.Stop();
        _statusClear.Start();
        Console.WriteLine("[widgets] " + text);
    }

    /// <summary>
    /// The text is checked with Color.Parse before apply runs. Invalid input is reported in the
    /// status line, and the dialog closes either way.
    /// </summary>
    private void PromptColour(string title, string current, Action<string> apply)
    {
        var box = new TextBox { Text = current, MinWidth = 160 };
        var (win, ok) = TextEntryDialog(title, "Colour as #RRGGBB or #AARRGGBB:", box, "OK");
        ok.Click += (_, _) =>
        {
            var hex = (box.Text ?? "").Trim();
            // apply runs only if Color.Parse did not throw.
            try { Color.Parse(hex); apply(hex); }
            catch { ShowStatus("\"" + hex + "\" is not a colour - use #RRGGBB or #AARRGGBB."); }
            win.Close();
        };
        ShowDialog(win, box);
    }

    // ---- dialog helpers (the kit is shared with the OBS panel) ----

    private static (Window win, Button ok) TextEntryDialog(string title, string label, TextBox box, string okText)
        => PanelDialogs.TextEntryDialog(title, label, box, okText);

    /// <summary>
    /// Shows the dialog relative to this control and focuses the given box.
    /// </summary>
    private Task ShowDialog(Window win, Control focus) => PanelDialogs.ShowDialog(this, win, focus);
}
