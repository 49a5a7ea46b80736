using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ZaldeDor.Platform;

namespace ZaldeDor.Panels;

/// <summary>
/// Magnifier panel content — shows a zoomed view of a region of the desktop around a persisted
/// center and zoom level (<see cref="MagnifierSettings"/>), refreshed on a timer. Mouse wheel
/// over the panel zooms around the pointer, left-drag pans (with DPI correction), and the
/// right-click menu toggles smooth vs raw pixel scaling, resets zoom, centers on the cursor and
/// copies the hex color of the pixel under the right-click to the clipboard.
/// </summary>
public sealed partial class MagnifierContent : UserControl, IPanelContent, IPanelContextMenu
{
    public event EventHandler? CloseRequested;
    public event EventHandler? ActionPerformed;

    private readonly MagnifierSettings _config = MagnifierSettings.Instance;
    private readonly Image _image;
    private readonly DispatcherTimer _refreshTimer;
    private readonly DispatcherTimer _moveSaveDebounce;
    private WriteableBitmap? _bmpA;
    private WriteableBitmap? _bmpB;
    private bool _useA;
    private int _pixW;
    private int _pixH;
    private byte[] _pixels = Array.Empty<byte>();
    private bool _isPanning;
    private Point _panStart;
    private double _panStartCenterX;
    private double _panStartCenterY;
    private PixelPoint? _lastScreenPos;
    private Point _lastRightClickPos;

    private const double MinZoom = 1.0;
    private const double MaxZoom = 32.0;
    private const double DefaultZoom = 2.0;
    private const int RefreshIntervalMs = 50; // ~20 fps — low overhead, responsive enough

    public MagnifierContent()
    {
        // First run: initialize the magnifier to the current cursor position; after that,
        // persisted coordinates are used as-is.
        if (!_config.MagnifierCenterInitialized)
        {
            var reading = X11Pointer.GetPosition();
            // With no pointer reading the flag stays false, and the next construction tries again.
            if (reading.HasValue)
            {
                _config.MagnifierCenterX = reading.Value.x;
                _config.MagnifierCenterY = reading.Value.y;
                _config.MagnifierCenterInitialized = true;
            }
        }

        Background = Brushes.Black;
        ClipToBounds = true;
        Cursor = new Cursor(StandardCursorType.Cross);
        Focusable = true;

        _image = new Image
        {
            Stretch = Stretch.Fill,
            IsHitTestVisible = false // let PointerWheelChanged/PointerPressed reach this panel so zoom/pan works
        };
        ApplyScalingMode();
        Content = _image;

        var ctx = new ContextMenu();
        ctx.Opening += (_, _) =>
        {
            // Rebuilt on each opening so the checkbox shows the current setting.
            ctx.Items.Clear();
            foreach (var item in BuildContextMenuItems())
                ctx.Items.Add(item);
        };
        ctx.Items.Add(new MenuItem { Header = "" }); // placeholder, replaced on Opening
        ContextMenu = ctx;

        PointerWheelChanged += OnMouseWheel;
        PointerPressed += OnPointerPressed;
        PointerMoved += OnPointerMoved;
        PointerReleased += OnPointerReleased;
        // Losing capture ends the pan without a save or ActionPerformed.
        PointerCaptureLost += (_, _) => _isPanning = false;

        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(RefreshIntervalMs) };
        _refreshTimer.Tick += (_, _) =>
        {
            // Skip capture and movement tracking while hidden.
            if (!IsEffectivelyVisible) return;
            TrackPanelMovement();
            CaptureAndRender();
        };

        _moveSaveDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        // Stop first, so each burst of moves gives one save.
        _moveSaveDebounce.Tick += (_, _) => { _moveSaveDebounce.Stop(); _config.Save(); };

        // No last position on attach: the host places the panel only after attaching it, so the
        // first visible tick seeds it rather than count the panel's whole offset as movement.
        AttachedToVisualTree += (_, _) => { _lastScreenPos = null; CaptureAndRender(); _refreshTimer.Start(); };
        DetachedFromVisualTree += (_, _) => { _refreshTimer.Stop(); _moveSaveDebounce.Stop(); };
        SizeChanged += (_, _) => CaptureAndRender();
    }

    private PixelPoint? ScreenOrigin()
    {
        try { return TopLevel.GetTopLevel(this) != null ? this.PointToScreen(new Point(0, 0)) : null; }
        catch { return null; } // avoid exceptions if widget isn't visible yet
    }

    private double GetDpiScale()
    {
        var tl = TopLevel.GetTopLevel(this);
        // Fall back to 1.0 when there is no top level yet or its scaling isn't positive.
        return tl is { RenderScaling: > 0 } ? tl.RenderScaling : 1.0;
    }

    private void TrackPanelMovement()
    {
        var screenPos = ScreenOrigin();
        if (screenPos == null) return;
        if (_lastScreenPos != null)
        {
            // Shift the center by the panel's own screen movement so the magnified area travels
            // with the panel. Movement made while hidden is applied on the first visible tick,
            // because _lastScreenPos is kept.
            var dx = screenPos.Value.X - _lastScreenPos.Value.X;
            var dy = screenPos.Value.Y - _lastScreenPos.Value.Y;
            if (dx != 0 || dy != 0)
            {
                _config.MagnifierCenterX += dx;
                _config.MagnifierCenterY += dy;
                // Restarting the timer on every move means only one save happens, 300 ms after the
                // panel stops moving.
                _moveSaveDebounce.Stop();
                _moveSaveDebounce.Start();
            }
        }
        _lastScreenPos = screenPos;
    }

    /// <summary>Whether a real screen coordinate falls within this panel's current on-screen
    /// bounds — "Center on Cursor" skips its jump in that case.</summary>
    private bool IsScreenPointOverThisPanel(int x, int y)
    {
        var screenOrigin = ScreenOrigin();
        if (screenOrigin == null) return false;
        var dpi = GetDpiScale();
        // Bounds are in DIPs, while the origin and cursor are in screen pixels. Both edges count
        // as inside.
        var panelWidth = Bounds.Width * dpi;
        var panelHeight = Bounds.Height * dpi;
        return x >= screenOrigin.Value.X && x <= screenOrigin.Value.X + panelWidth
            && y >= screenOrigin.Value.Y && y <= screenOrigin.Value.Y + panelHeight;
    }

    private void OnMouseWheel(object? sender, PointerWheelEventArgs e)
    {
        // A zero-sized panel would divide by zero in the normalization below.
        if (Bounds.Width <= 0 || Bounds.Height <= 0) { e.Handled = true; return; }
        // the captured area is measured in real screen pixels, so adjust by dpi like pan does
        var dpi = GetDpiScale();
        var dpiWidth = Bounds.Width * dpi;
        var dpiHeight = Bounds.Height * dpi;
        var mousePos = e.GetPosition(this);
        var nx = Math.Clamp(mousePos.X / Bounds.Width, 0, 1);
        var ny = Math.Clamp(mousePos.Y / Bounds.Height, 0, 1);

        var oldZoom = _config.MagnifierZoomLevel;
        var oldCapW = dpiWidth / oldZoom;
        var oldCapH = dpiHeight / oldZoom;
        // Remember which screen point sits under the pointer before zooming, so it can be kept
        // under the pointer afterwards. E.g. a 400-wide panel at dpi 1.5 is 600 screen px; at zoom
        // 2 that captures 300 px, and nx = 0.75 puts the pointer 75 px right of center.
        var mouseCaptureX = _config.MagnifierCenterX + (nx - 0.5) * oldCapW;
        var mouseCaptureY = _config.MagnifierCenterY + (ny - 0.5) * oldCapH;

        // One fixed 1.2 step per wheel event, whatever the delta's size. Any delta that isn't
        // above zero zooms out.
        var factor = e.Delta.Y > 0 ? 1.2 : 1 / 1.2;
        var newZoom = Math.Clamp(oldZoom * factor, MinZoom, MaxZoom);
        _config.MagnifierZoomLevel = newZoom;

        var newCapW = dpiWidth / newZoom;
        var newCapH = dpiHeight / newZoom;
        // Move the center so that point stays under the pointer. Continuing the example, zoom 2.4
        // captures 250 px, the offset becomes 62.5, and the center shifts 12.5 px toward the
        // pointer. When the zoom is clamped at a limit, the center comes back unchanged.
        _config.MagnifierCenterX = mouseCaptureX - (nx - 0.5) * newCapW;
        _config.MagnifierCenterY = mouseCaptureY - (ny - 0.5) * newCapH;

        CaptureAndRender();
        _config.Save();
        ActionPerformed?.Invoke(this, EventArgs.Empty);
        e.Handled = true;
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var pointerProperties = e.GetCurrentPoint(this).Properties;
        if (pointerProperties.IsRightButtonPressed)
        {
            // remember where the right-click landed so the "Copy Color Here" menu item can
            // sample the pixel under it
            _lastRightClickPos = e.GetPosition(this);
            return;
        }
        if (!pointerProperties.IsLeftButtonPressed) return;
        _isPanning = true;
        _panStart = e.GetPosition(this);
        _panStartCenterX = _config.MagnifierCenterX;
        _panStartCenterY = _config.MagnifierCenterY;
        // Capture keeps pan moves and the release coming while the pointer is outside the panel.
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_isPanning) return;
        var pos = e.GetPosition(this);
        var dpi = GetDpiScale();
        // Drag distance is in DIPs. Times dpi it becomes screen pixels, and dividing by zoom gives
        // captured pixels. E.g. a 100 DIP drag at dpi 2 and zoom 4 moves the center 50 px,
        // opposite to the drag, so the image follows the pointer.
        var dx = (pos.X - _panStart.X) * dpi;
        var dy = (pos.Y - _panStart.Y) * dpi;
        _config.MagnifierCenterX = _panStartCenterX - dx / _config.MagnifierZoomLevel;
        _config.MagnifierCenterY = _panStartCenterY - dy / _config.MagnifierZoomLevel;
        CaptureAndRender();
        e.Handled = true;
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_isPanning) return;
        _isPanning = false;
        e.Pointer.Capture(null);
        _config.Save();
        ActionPerformed?.Invoke(this, EventArgs.Empty);
        e.Handled = true;
    }

    private void ApplyScalingMode()
        => RenderOptions.SetBitmapInterpolationMode(_image, _config.MagnifierSmoothScaling
            ? Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality
            : Avalonia.Media.Imaging.BitmapInterpolationMode.None);

    public IEnumerable<MenuItem> BuildContextMenuItems()
    {
        var smoothItem = new MenuItem
        {
            Header = "Smooth Scaling",
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = _config.MagnifierSmoothScaling
        };
        ToolTip.SetTip(smoothItem, "On: interpolate the zoomed image so it stays clean instead of blocky.\n" +
                                  "Off: show raw hard-edged pixels — useful for inspecting exact pixel boundaries.");
        smoothItem.Click += (_, _) =>
        {
            _config.MagnifierSmoothScaling = !_config.MagnifierSmoothScaling;
            ApplyScalingMode();
            _image.InvalidateVisual(); // force redraw even though the bitmap itself didn't change
            _config.Save();
        };
        yield return smoothItem;

        var resetItem = new MenuItem { Header = "Reset Zoom" };
        resetItem.Click += (_, _) =>
        {
            _config.MagnifierZoomLevel = DefaultZoom;
            CaptureAndRender();
            _config.Save();
        };
        yield return resetItem;

        var centerItem = new MenuItem { Header = "Center on Cursor" };
        centerItem.Click += (_, _) =>
        {
            var reading = X11Pointer.GetPosition();
            if (reading is not { } pos) return;
            // leave the capture center where it is if the cursor is over this panel
            if (IsScreenPointOverThisPanel(pos.x, pos.y)) return;
            _config.MagnifierCenterX = pos.x;
            _config.MagnifierCenterY = pos.y;
            CaptureAndRender();
            _config.Save();
        };
        yield return centerItem;

        var copyItem = new MenuItem { Header = "📋 Copy Color Here" };
        copyItem.Click += (_, _) => CopyColorAtLastRightClick();
        yield return copyItem;
    }

    private async void CopyColorAtLastRightClick()
    {
        // Zero sizes would mean no frame yet, or a division by zero below.
        if (_pixW <= 0 || _pixH <= 0 || Bounds.Width <= 0 || Bounds.Height <= 0) return;
        // sample the captured frame by normalizing the right-click position to the panel size
        if (_pixels.Length < _pixW * _pixH * 4) return;
        var nx = Math.Clamp(_lastRightClickPos.X / Bounds.Width, 0, 1);
        var ny = Math.Clamp(_lastRightClickPos.Y / Bounds.Height, 0, 1);
        // nx = 1 would give px = _pixW, one past the last column, so clamp to the last index.
        var px = Math.Clamp((int)(nx * _pixW), 0, _pixW - 1);
        var py = Math.Clamp((int)(ny * _pixH), 0, _pixH - 1);
        var o = (py * _pixW + px) * 4;
        // The frame is read as 4 bytes per pixel with blue first, so offsets 2, 1, 0 give R, G, B.
        var hex = $"#{_pixels[o + 2]:X2}{_pixels[o + 1]:X2}{_pixels[o]:X2}";
        try
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard != null) await clipboard.SetTextAsync(hex);
        }
        catch { /* clipboard unavailable — not worth surfacing an error over */ }
    }
}
