using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Media;
using ZaldeDor.Settings;

namespace ZaldeDor.Info;

/// <summary>
/// Applies Settings › Menus to the live Floater menu: hidden entries come out, moved entries go
/// into the submenu chosen for them, and every level is ordered by
/// <see cref="AppSettings.MenuOrderMode"/> (0 Default, 1 Custom, 2 Most Used, 3 Most Recent,
/// 4 Alphabetical, 5 Categorized). It works on whatever the menu holds, so new entries take part
/// on their own and settings naming removed ones are ignored. An entry's key is its header after
/// the keys of the submenus it was built in, joined by '|', so it keeps its key wherever it is moved.
/// </summary>
public static class MenuOrganizer
{
    private sealed class Place
    {
        public ItemsControl Parent = null!;
        public int Index;
        public string Key = "";
    }

    private sealed class Use
    {
        public int Count { get; set; }
        public DateTime Last { get; set; }
    }

    /// <summary>Where each entry was built, noted the first time it is seen; entries the menu
    /// rebuilds come and go with their controls.</summary>
    private static readonly ConditionalWeakTable<Control, Place> _built = new();
    /// <summary>Entries taken out of the menu (hidden ones, and separators under the Categorized
    /// headings), with the level they would sit in.</summary>
    private static readonly List<(Control C, ItemsControl In)> _parked = new();
    private static readonly object Heading = new();
    private static Dictionary<string, Use>? _usage;

    /// <summary>The Floater menu, once the surface has attached it.</summary>
    public static ContextMenu? Live { get; private set; }

    public static void Attach(ContextMenu menu)
    {
        Live = menu;
        Apply(menu, AppSettings.Current);
        // Most Used and Most Recent follow the clicks, so each opening brings the order up to date.
        menu.Opening += (_, _) => Apply(menu, AppSettings.Current);
    }

    public static void Apply(ContextMenu live, AppSettings s)
    {
        // Back to the menu as built: headings out, every entry into the level it was built in,
        // in build order.
        var now = Walk(live).Concat(_parked.SelectMany(p => p.C is MenuItem m ? Walk(m) : [])).ToList();
        var entries = now.Where(w => w.C.Tag != Heading).Select(w => (w.C, Built: Built(w.C, w.Parent, w.Index)))
            .Concat(_parked.Select(p => (p.C, Built: _built.TryGetValue(p.C, out var b) ? b : null!)))
            .Where(e => e.Built != null).ToList();
        _parked.Clear();
        foreach (var (c, parent, _) in now) parent.Items.Remove(c);
        foreach (var e in entries.OrderBy(e => e.Built.Index)) e.Built.Parent.Items.Add(e.C);

        var byKey = new Dictionary<string, MenuItem>();
        foreach (var e in entries)
            if (e.C is MenuItem mi && e.Built.Key.Length > 0) byKey.TryAdd(e.Built.Key, mi);
        var parentOf = entries.ToDictionary(e => e.C, e => e.Built.Parent);

        foreach (var (key, dest) in s.MenuMoves)
        {
            if (!byKey.TryGetValue(key, out var item)) continue;
            ItemsControl? to = dest.Length == 0 ? live : byKey.GetValueOrDefault(dest);
            // A level that is gone, or one inside the entry itself, leaves the entry where it is.
            if (to == null || Within(to, item, parentOf)) continue;
            parentOf[item].Items.Remove(item);
            to.Items.Add(item);
            parentOf[item] = to;
        }
        foreach (var key in s.MenuHidden.Distinct())
        {
            if (!byKey.TryGetValue(key, out var item)) continue;
            parentOf[item].Items.Remove(item);
            _parked.Add((item, parentOf[item]));
        }
        Arrange(live, "", s);
    }

    /// <summary>The menu as it stands, hidden entries included in the level they would sit in.</summary>
    public static List<MenuNode> Snapshot(ItemsControl live) => Nodes(live, "");

    public static List<string> SiblingKeys(List<MenuNode> nodes, string path) =>
        (path.Length == 0 ? nodes : FindNode(nodes, path)?.Children ?? new()).Select(n => n.Key).ToList();

    public static MenuNode? FindNode(List<MenuNode> nodes, string key)
    {
        foreach (var n in nodes)
            if ((n.Key == key ? n : FindNode(n.Children, key)) is { } found) return found;
        return null;
    }

    /// <summary>The key of the submenu an entry was built in; "" for the top level.</summary>
    public static string NaturalParent(string key)
    {
        int i = key.LastIndexOf('|');
        return i < 0 ? "" : key[..i];
    }

    private static List<MenuNode> Nodes(ItemsControl level, string path) =>
        level.Items.OfType<MenuItem>().Where(m => m.Tag != Heading)
            .Concat(_parked.Where(p => p.In == level).Select(p => p.C).OfType<MenuItem>())
            .Select(m =>
            {
                var key = KeyOf(m);
                var children = Nodes(m, key);
                return new MenuNode { Key = key, Path = path, Display = Text(m), HasChildren = children.Count > 0, Children = children };
            }).ToList();

    /// <summary>Every control of the menu, each before its submenu's, with the level holding it.</summary>
    private static IEnumerable<(Control C, ItemsControl Parent, int Index)> Walk(ItemsControl level)
    {
        var items = level.Items.OfType<Control>().ToList();
        for (int i = 0; i < items.Count; i++)
        {
            yield return (items[i], level, i);
            if (items[i] is MenuItem mi)
                foreach (var w in Walk(mi)) yield return w;
        }
    }

    private static Place Built(Control c, ItemsControl parent, int index)
    {
        if (_built.TryGetValue(c, out var known)) return known;
        string parentKey = parent is MenuItem pm ? KeyOf(pm) : "";
        var place = new Place
        {
            Parent = parent,
            Index = index,
            Key = c is MenuItem mi ? (parentKey.Length > 0 ? parentKey + "|" : "") + Text(mi) : ""
        };
        _built.Add(c, place);
        // Click bubbles, so a submenu counts every use of the entries inside it.
        if (c is MenuItem item) item.Click += (_, _) => Used(place.Key);
        return place;
    }

    private static bool Within(ItemsControl to, MenuItem item, Dictionary<Control, ItemsControl> parentOf)
    {
        for (ItemsControl? at = to; at is MenuItem m; at = parentOf.GetValueOrDefault(m))
            if (m == item) return true;
        return false;
    }

    /// <summary>Orders one level and every submenu under it.</summary>
    private static void Arrange(ItemsControl level, string key, AppSettings s)
    {
        var entries = level.Items.OfType<MenuItem>().ToList();
        foreach (var m in entries) Arrange(m, KeyOf(m), s);
        int mode = s.MenuOrderMode;
        if (mode == 0 || entries.Count < 2) return;

        // OrderBy is stable, so ties keep the built order.
        var sorted = (mode switch
        {
            1 when s.MenuCustomOrder.TryGetValue(key, out var order) =>
                entries.OrderBy(m => order.IndexOf(KeyOf(m)) is var i && i >= 0 ? i : int.MaxValue),
            2 => entries.OrderByDescending(m => UseOf(m).Count),
            3 => entries.OrderByDescending(m => UseOf(m).Last),
            4 or 5 => entries.OrderBy(m => new string(Text(m).SkipWhile(ch => !char.IsLetterOrDigit(ch)).ToArray()), StringComparer.CurrentCultureIgnoreCase),
            _ => entries.AsEnumerable(),
        }).ToList();

        if (mode != 5)
        {
            // Separators keep their places; the entries fill the slots between them in the new order.
            int next = 0;
            var arranged = level.Items.OfType<Control>().Select(c => c is MenuItem ? sorted[next++] : c).ToList();
            level.Items.Clear();
            foreach (var c in arranged) level.Items.Add(c);
            return;
        }
        // Categorized: submenus, then commands, each under a heading when both are there.
        foreach (var sep in level.Items.OfType<Separator>().ToList())
        {
            level.Items.Remove(sep);
            _parked.Add((sep, level));
        }
        var groups = new[] { ("Menus", sorted.Where(m => m.Items.Count > 0).ToList()), ("Commands", sorted.Where(m => m.Items.Count == 0).ToList()) };
        level.Items.Clear();
        foreach (var (title, group) in groups)
        {
            if (groups.All(g => g.Item2.Count > 0))
                level.Items.Add(new MenuItem { Header = title, IsEnabled = false, Tag = Heading, FontWeight = FontWeight.Bold });
            foreach (var m in group) level.Items.Add(m);
        }
    }

    private static string KeyOf(MenuItem m) => _built.TryGetValue(m, out var p) ? p.Key : "";

    /// <summary>The header without the bound shortcut FloaterMenu adds after six spaces.</summary>
    private static string Text(MenuItem m) => (m.Header?.ToString() ?? "").Split("      ")[0].Trim();

    // ---- use counts for Most Used / Most Recent, kept in menu-usage.json ----

    private static string UsagePath => Path.Combine(AppSettings.ConfigDirectory(), "menu-usage.json");

    private static Dictionary<string, Use> Usage()
    {
        if (_usage != null) return _usage;
        try { _usage = File.Exists(UsagePath) ? JsonSerializer.Deserialize<Dictionary<string, Use>>(File.ReadAllText(UsagePath)) : null; }
        catch (Exception ex) { Console.WriteLine("[menus] menu-usage.json not read: " + ex.Message); }
        return _usage ??= new();
    }

    private static Use UseOf(MenuItem m) => Usage().GetValueOrDefault(KeyOf(m)) ?? new Use();

    private static void Used(string key)
    {
        var usage = Usage();
        if (!usage.TryGetValue(key, out var u)) usage[key] = u = new Use();
        u.Count++;
        u.Last = DateTime.UtcNow;
        try { File.WriteAllText(UsagePath, JsonSerializer.Serialize(usage)); }
        catch (Exception ex) { Console.WriteLine("[menus] menu-usage.json not saved: " + ex.Message); }
    }
}
