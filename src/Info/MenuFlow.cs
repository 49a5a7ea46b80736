using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ZaldeDor.Settings;

namespace ZaldeDor.Info;

/// <summary>
/// Alternating submenus - sets each submenu's popup placement as it opens, so submenus open to
/// the left and right by turns. Enabled by <see cref="AppSettings.MenuSubmenusAlternate"/>, whose
/// side flips per level with <see cref="AppSettings.MenuSubmenusOpenLeftFirst"/> as the opening
/// side. Even depth (the number of ancestor MenuItems) gets the configured side, odd depth the
/// opposite.
/// </summary>
public static class MenuFlow
{
    private static readonly Dictionary<Popup, (PlacementMode Placement, double HorizontalOffset)> _original = new();
    private static bool _initialized;

    /// <summary>Route every opened submenu through <see cref="OnSubmenuOpened"/>.</summary>
    public static void Init()
    {
        if (_initialized) return;
        _initialized = true;
        MenuItem.SubmenuOpenedEvent.AddClassHandler<MenuItem>(OnSubmenuOpened, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    /// <summary>
    /// Lay out the root menu's children too - from the menu's Opened event, once the items are
    /// loaded.
    /// </summary>
    public static void PrepareRoot(ContextMenu menu)
    {
        Init();
        menu.Opened += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            try { foreach (var mi in menu.Items.OfType<MenuItem>()) Place(mi, 0); } catch { }
        }, DispatcherPriority.Loaded);
    }

    private static void OnSubmenuOpened(MenuItem? mi, RoutedEventArgs e)
    {
        if (!ReferenceEquals(mi, e.Source)) return;
        try
        {
            int depth = Depth(mi);
            Place(mi, depth);

            // Also lay out this submenu's own children, one level deeper.
            Dispatcher.UIThread.Post(() =>
            {
                foreach (var child in mi.Items.OfType<MenuItem>())
                    Place(child, depth + 1);
            }, DispatcherPriority.Loaded);
        }
        catch { }
    }

    // The submenu's level: how many ancestor MenuItems it sits inside (0 = directly under the
    // context menu). The opening side alternates with this.
    private static int Depth(MenuItem mi)
    {
        int d = 0;
        Avalonia.StyledElement? p = mi.Parent;
        while (p is MenuItem up) { d++; p = up.Parent; }
        return d;
    }

    private static void Place(MenuItem mi, int depth)
    {
        var popup = FindPopup(mi);
        if (popup == null) return;

        // With alternation switched off, the popup's original placement is put back.
        var cfg = AppSettings.Current;
        if (!cfg.MenuSubmenusAlternate)
        {
            if (_original.Remove(popup, out var orig))
            {
                popup.Placement = orig.Placement;
                popup.HorizontalOffset = orig.HorizontalOffset;
            }
            return;
        }

        bool openLeftFirst = cfg.MenuSubmenusOpenLeftFirst;
        bool left = (depth % 2 == 0) ? openLeftFirst : !openLeftFirst;

        if (!_original.ContainsKey(popup))
            _original[popup] = (popup.Placement, popup.HorizontalOffset);

        var target = left ? PlacementMode.LeftEdgeAlignedTop : PlacementMode.RightEdgeAlignedTop;
        if (popup.Placement != target) popup.Placement = target;
        // Touch the setter only when the value would actually change, for the same reason as Placement.
        double wantOffset = left ? -5 : 5;
        if (popup.HorizontalOffset != wantOffset) popup.HorizontalOffset = wantOffset;
    }

    // The submenu's Popup, found among the menu item's visual descendants.
    private static Popup? FindPopup(MenuItem mi)
    {
        try { return mi.GetVisualDescendants().OfType<Popup>().FirstOrDefault(); }
        catch { return null; }
    }
}
