/*
 * Converts a number between units of one measurement category, both in an interactive window and
 * for typed text queries. The window fills a category combo from UnitConvert.Categories and
 * refills the From and To combos when the category changes. It recomputes the result whenever the
 * value text or either selection changes. Non-temperature units carry a factor relative to their
 * category's factor-1 unit, so a conversion multiplies by the source factor and divides by the
 * target factor, while temperature goes through Celsius. TryParse reuses the same tables: it maps
 * typed unit words through an alias map, then finds a category that holds both units.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace ZaldeDor.Tools;

/// <summary>Offline measurement converter
/// (length / weight / area / volume / temperature / speed / data size / time).</summary>
internal sealed class UnitConverterWindow : Window
{
    private readonly ComboBox _catBox, _fromBox, _toBox;
    private readonly TextBox _value;
    private readonly TextBlock _result;
    /// <summary>
    /// Stays false until every control field is assigned. PopulateUnits and Recalc return early
    /// while it is false, so a selection event raised during construction cannot reach the combos
    /// or _result before they exist.
    /// </summary>
    private bool _ready;

    /// <summary>
    /// This references the shared Categories list, so the category combo's SelectedIndex maps
    /// directly to a list position in PopulateUnits and Recalc.
    /// </summary>
    private readonly List<UnitConvert.UnitCategory> _cats = UnitConvert.Categories;

    public UnitConverterWindow()
    {
        ToolUi.Dress(this, "Unit Converter", 420);
        SizeToContent = SizeToContent.Height;

        var panel = new StackPanel { Margin = new Thickness(14) };

        _catBox = MakeCombo();
        _catBox.ItemsSource = _cats.Select(c => c.Name).ToList();
        // PopulateUnits resets the unit selections first. The explicit Recalc then still produces
        // a result if those index assignments raise no change event.
        _catBox.SelectionChanged += (_, _) => { PopulateUnits(); Recalc(); };

        panel.Children.Add(Labeled("Category", _catBox));

        _value = ToolUi.Input(18);
        _value.Padding = new Thickness(8, 6, 8, 6);
        _value.Text = "1";
        _value.TextChanged += (_, _) => Recalc();
        panel.Children.Add(Labeled("Value", _value));

        _fromBox = MakeCombo();
        _fromBox.SelectionChanged += (_, _) => Recalc();
        panel.Children.Add(Labeled("From", _fromBox));

        _toBox = MakeCombo();
        _toBox.SelectionChanged += (_, _) => Recalc();
        panel.Children.Add(Labeled("To", _toBox));

        var swap = ToolUi.Button("⇅ Swap");
        swap.Margin = new Thickness(0, 4, 0, 8);
        swap.HorizontalAlignment = HorizontalAlignment.Left;
        // Swapping exchanges indexes rather than names. This works because both combos list the
        // same units in the same order, and each changed index raises SelectionChanged and thus
        // Recalc.
        swap.Click += (_, _) =>
        {
            var f = _fromBox.SelectedIndex;
            _fromBox.SelectedIndex = _toBox.SelectedIndex;
            _toBox.SelectedIndex = f;
        };
        panel.Children.Add(swap);

        _result = new TextBlock
        {
            FontSize = 22, FontWeight = FontWeight.SemiBold,
            FontFamily = ToolUi.Mono, TextWrapping = TextWrapping.Wrap,
        };
        panel.Children.Add(_result);

        Content = panel;
        // _ready is set before the first category is selected, so that selection populates the
        // units and computes the initial result. Index 0 holds m (factor 1) and index 1 holds km
        // (factor 1000), so the window first shows "1 m  =  0.001 km".
        _ready = true;
        _catBox.SelectedIndex = 0;
        // Focusing and selecting the value when the window opens lets typing replace the initial
        // "1" directly.
        Opened += (_, _) => { _value.Focus(); _value.SelectAll(); };
    }

    private static ComboBox MakeCombo() =>
        new() { Margin = new Thickness(0, 2, 0, 8), HorizontalAlignment = HorizontalAlignment.Stretch };

    private static StackPanel Labeled(string label, Control child)
    {
        var sp = new StackPanel();
        sp.Children.Add(new TextBlock { Text = label, FontSize = 11, Foreground = ToolUi.Label });
        sp.Children.Add(child);
        return sp;
    }

    private void PopulateUnits()
    {
        if (!_ready || _catBox.SelectedIndex < 0) return;
        var cat = _cats[_catBox.SelectedIndex];
        var names = cat.Units.Select(u => u.Name).ToList();
        _fromBox.ItemsSource = names;
        // The To combo receives its own copy of the name list, so the two combos do not share one
        // ItemsSource instance.
        _toBox.ItemsSource = names.ToList();
        _fromBox.SelectedIndex = 0;
        // To defaults to the second unit, so the first result is a real conversion; a single-unit
        // category falls back to index 0 to keep the index in range.
        _toBox.SelectedIndex = cat.Units.Count > 1 ? 1 : 0;
    }

    private void Recalc()
    {
        if (!_ready) return;
        if (_catBox.SelectedIndex < 0 || _fromBox.SelectedIndex < 0 || _toBox.SelectedIndex < 0) return;
        var cat = _cats[_catBox.SelectedIndex];
        // Rejects indexes beyond the current category's unit count, such as a selection still left
        // over from a category with more units.
        if (_fromBox.SelectedIndex >= cat.Units.Count || _toBox.SelectedIndex >= cat.Units.Count) return;

        // Parsing uses the invariant culture with NumberStyles.Float, so "." is the only decimal
        // separator and "1,5" fails; empty or unparseable text shows "—".
        if (!double.TryParse((_value.Text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
        { _result.Text = "—"; return; }

        var from = cat.Units[_fromBox.SelectedIndex].Name;
        var to = cat.Units[_toBox.SelectedIndex].Name;

        var r = UnitConvert.Convert(cat, from, to, v);
        _result.Text = $"{UnitConvert.Format(v)} {from}  =  {UnitConvert.Format(r)} {to}";
    }
}

/// <summary>Shared conversion model used by the converter window and by
/// typed "&lt;number&gt; &lt;unit&gt; to &lt;unit&gt;" queries (one definition of the unit tables).</summary>
internal static class UnitConvert
{
    /// <summary>
    /// Factor is how many of the category's factor-1 unit make one of this unit; Convert ignores
    /// the factors when IsTemperature is set and calls ConvertTemp instead.
    /// </summary>
    public sealed class UnitCategory
    {
        public string Name = "";
        public List<(string Name, double Factor)> Units = new();
        public bool IsTemperature;
    }

    /// <summary>
    /// Unit names here are the canonical strings that Alias values, Convert lookups and the combos
    /// rely on, so renaming one means updating Alias too. Example: 3 ft to in is 3 * 0.3048 /
    /// 0.0254 = 36.
    /// </summary>
    public static readonly List<UnitCategory> Categories = new()
    {
        new() { Name = "Length / Distance", Units = { ("m", 1), ("km", 1000), ("cm", 0.01), ("mm", 0.001), ("µm", 0.000001), ("mi", 1609.344), ("yd", 0.9144), ("ft", 0.3048), ("in", 0.0254), ("nmi", 1852) } },
        new() { Name = "Weight / Mass", Units = { ("g", 1), ("kg", 1000), ("mg", 0.001), ("t (tonne)", 1_000_000), ("lb", 453.59237), ("oz", 28.349523125), ("st (stone)", 6350.29318) } },
        new() { Name = "Area", Units = { ("m²", 1), ("km²", 1_000_000), ("cm²", 0.0001), ("ha", 10_000), ("acre", 4046.8564224), ("ft²", 0.09290304), ("in²", 0.00064516), ("mi²", 2_589_988.110336), ("yd²", 0.83612736) } },
        new() { Name = "Volume", Units = { ("L", 1), ("mL", 0.001), ("m³", 1000), ("gal (US)", 3.785411784), ("qt (US)", 0.946352946), ("pt (US)", 0.473176473), ("cup (US)", 0.2365882365), ("fl oz (US)", 0.0295735295625), ("gal (UK)", 4.54609), ("in³", 0.016387064), ("ft³", 28.316846592) } },
        new() { Name = "Temperature", IsTemperature = true, Units = { ("°C", 1), ("°F", 1), ("K", 1) } },
        new() { Name = "Speed", Units = { ("m/s", 1), ("km/h", 0.2777777778), ("mph", 0.44704), ("knot", 0.5144444444), ("ft/s", 0.3048) } },
        new() { Name = "Data Size", Units = { ("byte", 1), ("KB", 1000), ("MB", 1_000_000), ("GB", 1_000_000_000), ("TB", 1_000_000_000_000), ("KiB", 1024), ("MiB", 1048576), ("GiB", 1073741824), ("TiB", 1099511627776), ("bit", 0.125) } },
        new() { Name = "Time", Units = { ("s", 1), ("ms", 0.001), ("min", 60), ("h", 3600), ("day", 86400), ("week", 604800), ("year", 31557600) } },
    };

    /// <summary>
    /// Keys match case-insensitively, so "KB" and "kb" resolve alike, and "kb" maps to KB (factor
    /// 1000), not KiB. An alias whose target is missing from Categories makes TryParse find no
    /// category and return false.
    /// </summary>
    static readonly Dictionary<string, string> Alias = new(StringComparer.OrdinalIgnoreCase)
    {
        ["meter"] = "m", ["metre"] = "m", ["meters"] = "m", ["metres"] = "m", ["m"] = "m",
        ["km"] = "km", ["kilometer"] = "km", ["kilometre"] = "km",
        ["cm"] = "cm", ["mm"] = "mm", ["mile"] = "mi", ["miles"] = "mi", ["mi"] = "mi",
        ["yard"] = "yd", ["yards"] = "yd", ["yd"] = "yd", ["foot"] = "ft", ["feet"] = "ft", ["ft"] = "ft",
        ["inch"] = "in", ["inches"] = "in", ["in"] = "in", ["nmi"] = "nmi",
        ["gram"] = "g", ["grams"] = "g", ["g"] = "g", ["kg"] = "kg", ["kilogram"] = "kg", ["mg"] = "mg",
        ["pound"] = "lb", ["pounds"] = "lb", ["lb"] = "lb", ["lbs"] = "lb",
        ["ounce"] = "oz", ["ounces"] = "oz", ["oz"] = "oz",
        ["tonne"] = "t (tonne)", ["ton"] = "t (tonne)", ["stone"] = "st (stone)",
        ["celsius"] = "°C", ["fahrenheit"] = "°F", ["kelvin"] = "K",
        ["liter"] = "L", ["litre"] = "L", ["liters"] = "L", ["l"] = "L", ["ml"] = "mL",
        ["gallon"] = "gal (US)", ["gallons"] = "gal (US)", ["gal"] = "gal (US)",
        ["quart"] = "qt (US)", ["pint"] = "pt (US)", ["cup"] = "cup (US)", ["cups"] = "cup (US)",
        ["mph"] = "mph", ["kmh"] = "km/h", ["kph"] = "km/h", ["knot"] = "knot", ["knots"] = "knot",
        ["byte"] = "byte", ["bytes"] = "byte", ["kb"] = "KB", ["mb"] = "MB", ["gb"] = "GB", ["tb"] = "TB",
        ["kib"] = "KiB", ["mib"] = "MiB", ["gib"] = "GiB", ["tib"] = "TiB", ["bit"] = "bit", ["bits"] = "bit",
        ["second"] = "s", ["seconds"] = "s", ["sec"] = "s", ["s"] = "s", ["ms"] = "ms",
        ["min"] = "min", ["minute"] = "min", ["minutes"] = "min", ["hour"] = "h", ["hours"] = "h",
        ["hr"] = "h", ["h"] = "h", ["day"] = "day", ["days"] = "day", ["week"] = "week", ["weeks"] = "week",
        ["year"] = "year", ["years"] = "year",
    };

    /// <summary>
    /// Group 1 is an optional minus, then digits with an optional fraction (no exponent or leading
    /// "."). Group 2 is one non-space token, optionally followed by a parenthesised suffix, so "gal
    /// (US)" stays whole. Then comes to, in, -&gt; or &gt;, with whitespace on both sides, and
    /// group 3 takes the trimmed rest. Example: "5 km to mi" gives "5", "km" and "mi".
    /// </summary>
    static readonly Regex Pat = new(@"^\s*(-?\d+(?:\.\d+)?)\s*([^\s]+(?:\s*\([^)]*\))?)\s+(?:to|in|->|>)\s+(.+?)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Resolve a unit token (alias or exact) to its canonical unit string, or null.</summary>
    static string? Resolve(string token)
    {
        token = token.Trim();
        // Aliases are tried first, then a case-insensitive match against canonical names, which
        // returns the canonical casing; for example, "TIB" hits the alias "tib" and yields "TiB".
        if (Alias.TryGetValue(token, out var canon)) return canon;
        foreach (var c in Categories)
            foreach (var (Name, _) in c.Units)
                if (string.Equals(Name, token, StringComparison.OrdinalIgnoreCase)) return Name;
        return null;
    }

    /// <summary>Parse "&lt;number&gt; &lt;unit&gt; to &lt;unit&gt;" and convert. Both units
    /// must belong to the same category. Returns (display, copyValue).</summary>
    public static bool TryParse(string query, out string display, out string copyValue)
    {
        display = ""; copyValue = "";
        var m = Pat.Match(query);
        if (!m.Success) return false;
        if (!double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out var v)) return false;
        var from = Resolve(m.Groups[2].Value);
        var to = Resolve(m.Groups[3].Value);
        if (from is null || to is null) return false;
        // The first category holding both units is used; mixed categories such as "5 km to kg"
        // yield null and a false result.
        var cat = Categories.FirstOrDefault(c => c.Units.Any(u => u.Name == from) && c.Units.Any(u => u.Name == to));
        if (cat is null) return false;

        // Example: "5 km to mi" gives 5 * 1000 / 1609.344 ≈ 3.106856, so the display is "5 km =
        // 3.106856 mi" and copyValue is "3.106856".
        var result = Convert(cat, from, to, v);
        copyValue = Format(result);
        display = $"{Format(v)} {from} = {copyValue} {to}";
        return true;
    }

    public static double Convert(UnitCategory cat, string from, string to, double v)
    {
        if (cat.IsTemperature) return ConvertTemp(v, from, to);
        // First throws if a name is not in the category; both callers pass names taken from that
        // category's own units.
        var fromBase = cat.Units.First(u => u.Name == from).Factor;
        var toBase = cat.Units.First(u => u.Name == to).Factor;
        // Example: 2 GiB to MB is 2 * 1073741824 / 1000000 = 2147.483648.
        return v * fromBase / toBase;
    }

    public static double ConvertTemp(double v, string from, string to)
    {
        // The value is converted to Celsius first and then to the target; any other unit name is
        // treated as Celsius. Example: 212 °F gives (212 - 32) * 5 / 9 = 100, which becomes 373.15
        // for K.
        double c = from switch { "°F" => (v - 32) * 5 / 9, "K" => v - 273.15, _ => v };
        return to switch { "°F" => c * 9 / 5 + 32, "K" => c + 273.15, _ => c };
    }

    public static string Format(double d)
    {
        // NaN and infinite results show as "—", the same text the window uses for unparseable
        // input.
        if (double.IsNaN(d) || double.IsInfinity(d)) return "—";
        // The format keeps at most six decimals, drops trailing zeros and adds no group
        // separators, so 1.5 shows "1.5" and 0.0000001 shows "0".
        return d.ToString("0.######", CultureInfo.InvariantCulture);
    }
}
