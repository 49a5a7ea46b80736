/*
 * Draws a 0–100 history as a line with a gradient-filled area beneath it, plus a dashed threshold
 * line, on a rounded translucent plate. SetData stores new values and redraws only on a visible
 * change. Render right-aligns the samples across SystemPressureMonitor.HistoryLength slots and
 * clips the fills to the plate's corners.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace ZaldeDor.Behaviour;

/// <summary>60-second pressure history: an accent-coloured line with a gradient wash against a
/// dashed threshold line, over a translucent plate.</summary>
internal sealed class PressureSparkline : Control
{
    private static readonly IPen ThresholdPen = new Pen(
        new SolidColorBrush(Color.FromArgb(90, 255, 255, 255), 1), 1,
        new DashStyle(new[] { 3d, 3d }, 0));

    private static readonly IBrush Plate = new SolidColorBrush(Color.FromArgb(46, 255, 255, 255));

    private double[] _values = Array.Empty<double>();
    private double _threshold = 100;
    private Color _accent = Color.FromRgb(90, 155, 255);

    public PressureSparkline()
    {
        Height = 34;
        HorizontalAlignment = HorizontalAlignment.Stretch;
    }

    internal void SetData(double[] values, double threshold, Color accent)
    {
        // A length change counts as changed, which also keeps the loop below from indexing past
        // either array.
        var changed = _threshold != threshold || _accent != accent || _values.Length != values.Length;
        if (!changed)
        {
            // Differences of 0.01 or less are ignored, so near-identical ticks skip
            // InvalidateVisual.
            for (var i = 0; i < values.Length; i++)
                if (Math.Abs(_values[i] - values[i]) > 0.01) { changed = true; break; }
        }

        if (!changed) return;
        _values = values;
        _threshold = threshold;
        _accent = accent;
        InvalidateVisual();
    }

    public override void Render(DrawingContext dc)
    {
        var w = Bounds.Width;
        var h = Bounds.Height;
        if (w <= 1 || h <= 1) return;

        dc.DrawRectangle(Plate, null, new Rect(0, 0, w, h), 3, 3);

        // Values are clamped to 0–100, so 100 maps to the top (0) and 0 to the bottom (h).
        double Y(double v) => h - Math.Clamp(v, 0, 100) / 100d * h;

        // threshold line
        var ly = Y(_threshold);
        // Drawn before the sample-count check, so the threshold shows even with fewer than two
        // samples.
        dc.DrawLine(ThresholdPen, new Point(0, ly), new Point(w, ly));

        if (_values.Length < 2) return;

        // Samples are right-aligned in a 60-second window (ticks accumulate from t=0).
        var stepX = w / Math.Max(1, SystemPressureMonitor.HistoryLength - 1);
        // With HistoryLength 60 and 20 samples, first is 40, so the samples fill the rightmost 20
        // slots.
        var first = SystemPressureMonitor.HistoryLength - _values.Length;

        // Scaling by h-2 and offsetting by 1 puts 100 at y=1 and 0 at y=h-1, keeping the 1.6-wide
        // stroke inside the clip.
        Point Pt(int i) => new((first + i) * stepX, h - Math.Clamp(_values[i], 0, 100) / 100d * (h - 2) - 1);

        var line = new StreamGeometry();
        var area = new StreamGeometry();
        using (var g = line.Open()) using (var a = area.Open())
        {
            var p0 = Pt(0);
            g.BeginFigure(p0, false);
            // The area starts on the bottom edge under the first sample and its final LineTo
            // returns to the bottom under the last, closing the shape the gradient fills.
            a.BeginFigure(new Point(p0.X, h), true);
            a.LineTo(p0);
            for (var i = 1; i < _values.Length; i++)
            {
                var p = Pt(i);
                g.LineTo(p);
                a.LineTo(p);
            }

            a.LineTo(new Point(Pt(_values.Length - 1).X, h));
            g.EndFigure(false);
            a.EndFigure(true);
        }

        var wash = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Color.FromArgb(150, _accent.R, _accent.G, _accent.B), 0),
                new GradientStop(Color.FromArgb(20, _accent.R, _accent.G, _accent.B), 1),
            },
        };

        using var clip = dc.PushClip(new RoundedRect(new Rect(0, 0, w, h), 3));
        dc.DrawGeometry(wash, null, area);
        dc.DrawGeometry(null, new Pen(new SolidColorBrush(_accent), 1.6,
            null, PenLineCap.Flat, PenLineJoin.Miter), line);
    }
}
