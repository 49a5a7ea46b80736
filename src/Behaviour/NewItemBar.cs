using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace ZaldeDor.Behaviour;

/// <summary>
/// The prompt that surfaces new items discovered at startup.
/// Hidden while there is nothing to report; when an item appears it asks for
/// the window to grow downward by its own measured height. Dismissing it hands
/// the space back.
/// </summary>
public sealed class NewItemBar : Border
{
    private readonly TextBlock _label;
    /// <summary>
    /// Height last requested through GrowRequested; zero whenever no space is currently held.
    /// </summary>
    private double _growth;

    /// <summary>Raised with the height delta whenever the bar's own height changes,
    /// so the hub strip can track the window's grown size.</summary>
    public event Action<double>? GrowRequested;

    public NewItemBar()
    {
        Background = new SolidColorBrush(Color.Parse("#CC003366"));
        BorderBrush = new SolidColorBrush(Color.Parse("#8800AAFF"));
        BorderThickness = new(0, 1, 0, 0);
        Padding = new(4, 3);
        IsVisible = false;

        _label = new TextBlock
        {
            Foreground = Brushes.White,
            FontSize = 8.5,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

        var add = Btn("+ Add", "#AA0060AA", Brushes.White, new(3, 0, 2, 0), null);
        add.Click += (_, _) => NewItemPrompts.AddCurrent();
        var later = Btn("Later", null, new SolidColorBrush(Color.Parse("#AAFFFFFF")),
            new(0, 0, 1, 0), "Ask again next time CymeRex starts");
        later.Click += (_, _) => NewItemPrompts.AskLater();
        var never = Btn("Never", null, new SolidColorBrush(Color.Parse("#66FFFFFF")),
            new(0, 0, 0, 0), "Don't ask about this app again");
        never.Click += (_, _) => NewItemPrompts.Never();

        // The star column lets the label take the leftover width and trim with an ellipsis, while
        // the buttons keep their natural size.
        var grid = new Grid { ColumnDefinitions = new("*,Auto,Auto,Auto") };
        Grid.SetColumn(add, 1);
        Grid.SetColumn(later, 2);
        Grid.SetColumn(never, 3);
        grid.Children.Add(_label);
        grid.Children.Add(add);
        grid.Children.Add(later);
        grid.Children.Add(never);
        Child = grid;

        // Subscribing on attach and unsubscribing on detach keeps the static event from holding
        // this bar alive; the immediate Refresh picks up an item found before the bar was
        // attached.
        AttachedToVisualTree += (_, _) => { NewItemPrompts.Changed += Refresh; Refresh(); };
        DetachedFromVisualTree += (_, _) => NewItemPrompts.Changed -= Refresh;
    }

    private static Button Btn(string text, string? bg, IBrush fg, Thickness margin, string? tip)
    {
        var b = new Button
        {
            Content = text,
            FontSize = 8,
            Foreground = fg,
            BorderThickness = new(0),
            Padding = new(4, 2),
            Margin = margin,
            MinHeight = 0,
            VerticalAlignment = VerticalAlignment.Center,
            Background = bg is null ? Brushes.Transparent : new SolidColorBrush(Color.Parse(bg)),
        };
        b.Cursor = new(StandardCursorType.Hand);
        if (tip is not null) ToolTip.SetTip(b, tip);
        return b;
    }

    private void Refresh()
    {
        bool was = IsVisible;
        if (NewItemPrompts.Current is { } current)
        {
            var (path, name, isFile, inPanel) = current;
            _label.Text = isFile
                ? (inPanel ? $"File (in panel): {name}" : $"New file: {name}")
                : (inPanel ? $"App (in panel): {name}" : $"New app: {name}");
            ToolTip.SetTip(_label, path);
            IsVisible = true;
        }
        else IsVisible = false;

        // Only a change in visibility moves the window; a new item replacing the current one
        // updates the text but requests no further growth.
        if (IsVisible == was) return;
        if (IsVisible)
        {   // grow the hub strip downward by our own measured height
            // Measure with unbounded space to get the bar's natural height; on the first show no
            // layout pass may have run yet, so DesiredSize could otherwise still be stale or zero.
            Measure(Avalonia.Size.Infinity);
            // Fall back to 22 when measuring yields nothing, so the window still grows enough to
            // show the bar.
            _growth = DesiredSize.Height > 0 ? DesiredSize.Height : 22;
            GrowRequested?.Invoke(_growth);
        }
        else if (_growth != 0)
        {
            // Give back exactly the amount granted on show, not a fresh measurement, so grow and
            // shrink always cancel even if the font or text changed meanwhile.
            GrowRequested?.Invoke(-_growth);
            _growth = 0;
        }
    }
}
