/*
 * Turns one expression into four radix readouts. Every edit, width change or Signed toggle calls
 * Recalc, which evaluates the text with ExprEval.Eval, masks the result to the chosen bit width
 * and writes HEX, DEC, OCT and BIN strings into read-only boxes looked up by label. An evaluation
 * error shows its message in a line under the controls instead.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace ZaldeDor.Tools;

/// <summary>
/// "Programmer's Calculator": one expression line in, the same value out in HEX,
/// DEC, OCT and BIN. The parser is <see cref="ExprEval"/>.
/// </summary>
internal sealed class ProgrammerCalcWindow : Window
{
    private readonly TextBox _input;
    private readonly TextBlock _err;
    private readonly ComboBox _width;
    private readonly CheckBox _signed;
    /// <summary>
    /// Keyed by the labels passed to ResultRow; WriteAll indexes exactly "HEX", "DEC", "OCT" and
    /// "BIN", so each of those rows must exist before any result is written.
    /// </summary>
    private readonly Dictionary<string, TextBox> _rowBoxes = new();

    public ProgrammerCalcWindow()
    {
        ToolUi.Dress(this, "Programmer's Calculator", 440);
        SizeToContent = SizeToContent.Height;

        var root = new StackPanel { Margin = new Thickness(14) };
        root.Children.Add(new TextBlock
        {
            Text = "Expression  (dec, 0x hex, 0b bin, 0o oct · & | ^ ~ << >> + − * / %)",
            FontSize = 11, Foreground = ToolUi.Label, Margin = new Thickness(0, 0, 0, 4),
        });
        _input = ToolUi.Input(18, multiline: false);
        _input.FontFamily = ToolUi.Mono;
        _input.Padding = new Thickness(8, 6, 8, 6);
        // The TextChanged handler is attached on the next line, so this default is first evaluated
        // by the Recalc in Opened, not here.
        _input.Text = "0xFF & 0b1111";
        _input.TextChanged += (_, _) => Recalc();
        root.Children.Add(_input);

        // Operator / radix shortcuts. They insert at the caret rather than just
        // appending: typing every hex digit by hand gets old fast, and `0xFF & 0b1111`
        // means picking operators out of the middle of the line as often as not.
        var ops = new WrapPanel { Margin = new Thickness(0, 8, 0, 8) };
        foreach (var op in new[] { "&", "|", "^", "~", "<<", ">>", "%", "(", ")", "0x", "0b" })
            ops.Children.Add(OpButton(op));
        root.Children.Add(ops);

        ResultRow(root, "HEX");
        ResultRow(root, "DEC");
        ResultRow(root, "OCT");
        ResultRow(root, "BIN");

        var wRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        wRow.Children.Add(new TextBlock { Text = "Width:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        // Index 2 is the 32-bit default. Recalc maps indices 0–2 to 8/16/32 bits and any other
        // index, including -1 for no selection, to 64.
        _width = new ComboBox { Width = 100, ItemsSource = new[] { "8-bit", "16-bit", "32-bit", "64-bit" }, SelectedIndex = 2 };
        _width.SelectionChanged += (_, _) => Recalc();
        wRow.Children.Add(_width);
        // Signed/unsigned only changes how the *displayed* decimal value is rendered —
        // the input is evaluated the same way either way.
        _signed = new CheckBox
        {
            Content = "Signed", Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0),
        };
        _signed.IsCheckedChanged += (_, _) => Recalc();
        wRow.Children.Add(_signed);
        root.Children.Add(wRow);

        _err = new TextBlock
        {
            Foreground = ToolUi.Error, FontSize = 11, Margin = new Thickness(0, 6, 0, 0), IsVisible = false,
        };
        root.Children.Add(_err);

        Content = root;
        Opened += (_, _) =>
        {
            _input.Focus();
            _input.SelectAll();
            Recalc();
        };
    }

    private Button OpButton(string op)
    {
        var b = ToolUi.Button(op, null, 12);
        b.FontFamily = ToolUi.Mono;
        b.MinWidth = 34;
        b.Margin = new Thickness(0, 0, 4, 4);
        b.Padding = new Thickness(6, 3, 6, 3);
        b.Focusable = false; // clicking it shouldn't steal focus from the expression box
        b.Click += (_, _) =>
        {
            var text = _input.Text ?? "";
            // The caret can sit past the end of the text, so it is clamped to keep Insert in
            // range.
            int at = Math.Clamp(_input.CaretIndex, 0, text.Length);
            _input.Text = text.Insert(at, op);
            // Assigning Text has already fired Recalc, so moving the caret afterwards only affects
            // where the next shortcut lands.
            _input.CaretIndex = at + op.Length;
            _input.Focus();
        };
        return b;
    }

    private void ResultRow(Avalonia.Controls.Panel parent, string label)
    {
        var row = new Grid
        {
            Margin = new Thickness(0, 3, 0, 0),
            ColumnDefinitions = new ColumnDefinitions("46,*"),
        };
        var l = new TextBlock { Text = label, Foreground = ToolUi.Muted, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        var box = new TextBox
        {
            IsReadOnly = true, FontFamily = ToolUi.Mono, FontSize = 14,
            BorderThickness = new Thickness(0), Background = Brushes.Transparent,
            Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetColumn(box, 1);
        row.Children.Add(l);
        row.Children.Add(box);
        parent.Children.Add(row);
        // Dictionary.Add throws on a repeated label, so each label can be used only once.
        _rowBoxes.Add(label, box);
    }

    private void Recalc()
    {
        if (_err is null || _width is null || _signed is null) return; // before the constructor has built every control
        _err.IsVisible = false;
        var text = (_input.Text ?? "").Trim();
        // Blank input clears all four boxes instead of showing a parse error.
        if (text.Length == 0) { WriteAll("", "", "", ""); return; }
        try
        {
            long value = ExprEval.Eval(text);
            int bits = _width.SelectedIndex switch { 0 => 8, 1 => 16, 2 => 32, _ => 64 };
            // Width 64 needs its own case because a ulong shift by 64 wraps to a shift by 0, which
            // would give a mask of 0. For 8 bits the mask is 0xFF.
            ulong mask = bits == 64 ? ulong.MaxValue : (1UL << bits) - 1;
            // Masking keeps only the low bits. For example, -1 at 8 bits becomes 0xFF, which shows
            // as 255 unsigned or -1 signed.
            ulong u = (ulong)value & mask;
            string hex = "0x" + u.ToString("X").PadLeft(bits / 4, '0');
            // Casting to long means a 64-bit value above long.MaxValue goes negative, and
            // Convert.ToString then prints its two's-complement digits, so the bit pattern is
            // still shown. Octal is not padded.
            string oct = "0o" + Convert.ToString((long)u, 8);
            string bin = "0b" + GroupNibbles(Convert.ToString((long)u, 2).PadLeft(bits, '0'));
            string dec;
            if (_signed.IsChecked == true)
            {
                // If the top bit of the width is set, 2^bits is subtracted. For example, at 8 bits
                // 0xF0 is 240, and 240 − 256 gives -16. At 64 bits the unmasked long is already
                // the signed value.
                long signed = bits == 64 ? value : ((u >> (bits - 1) & 1) == 1 ? (long)(u - (1UL << bits)) : (long)u);
                dec = signed.ToString();
            }
            else dec = u.ToString();
            WriteAll(hex, dec, oct, bin);
        }
        catch (Exception ex)
        {
            // The result boxes keep their previous values while the error is shown.
            _err.Text = ex.Message;
            _err.IsVisible = true;
        }
    }

    /// <summary>
    /// Puts a space before every group of four digits counted from the right, so "101101" becomes
    /// "10 1101" and padded widths split into full nibbles.
    /// </summary>
    private static string GroupNibbles(string bits)
    {
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < bits.Length; i++)
        {
            if (i > 0 && (bits.Length - i) % 4 == 0) sb.Append(' ');
            sb.Append(bits[i]);
        }
        return sb.ToString();
    }

    private void WriteAll(string hex, string dec, string oct, string bin)
    {
        _rowBoxes["HEX"].Text = hex;
        _rowBoxes["DEC"].Text = dec;
        _rowBoxes["OCT"].Text = oct;
        _rowBoxes["BIN"].Text = bin;
    }
}
