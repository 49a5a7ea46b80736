using System.Collections.Generic;
using System.Linq;

namespace ZaldeDor.Bindings
{
    /// <summary>
    /// Per-panel click binding table. Ships porting the Windows defaults, then
    /// lets the user remap any entry in the settings UI.
    /// </summary>
    public sealed class ClickBindings
    {
        /// <summary>
        /// Holds at most one binding per panel, button and modifier set when filled through Set.
        /// </summary>
        private readonly List<Binding> _bindings = new List<Binding>();

        public IReadOnlyList<Binding> All => _bindings;

        /// <summary>The source tool's defaults (ported one-for-one).</summary>
        public static ClickBindings Defaults()
        {
            // The Right button on the open-apps strip carries three bindings, told apart only by
            // modifier.
            var b = new ClickBindings();

            // Open applications strip
            b.Set(PanelKind.OpenApps, PanelButton.Left,   Mods.None,  PanelAction.ActivateWindow);
            b.Set(PanelKind.OpenApps, PanelButton.Right,  Mods.None,  PanelAction.MaximiseWindow);
            b.Set(PanelKind.OpenApps, PanelButton.Middle, Mods.None,  PanelAction.CloseWindow);
            b.Set(PanelKind.OpenApps, PanelButton.Right,  Mods.Shift, PanelAction.ToggleMinimise);
            b.Set(PanelKind.OpenApps, PanelButton.Right,  Mods.Ctrl,  PanelAction.ShowContextMenu);

            // Pinned app strip
            b.Set(PanelKind.UserApps, PanelButton.Left,   Mods.None,  PanelAction.LaunchApp);
            b.Set(PanelKind.UserApps, PanelButton.Right,  Mods.None,  PanelAction.ShowContextMenu);
            b.Set(PanelKind.UserApps, PanelButton.Middle, Mods.None,  PanelAction.LaunchAppNewInstance);
            b.Set(PanelKind.UserApps, PanelButton.Left,   Mods.Shift, PanelAction.ShowAppProperties);

            // Pinned file strip / folder popups
            b.Set(PanelKind.Files, PanelButton.Left,   Mods.None,  PanelAction.OpenFile);
            b.Set(PanelKind.Files, PanelButton.Right,  Mods.None,  PanelAction.ShowContextMenu);
            b.Set(PanelKind.Files, PanelButton.Middle, Mods.None,  PanelAction.OpenAnchoredToFloater);
            b.Set(PanelKind.Files, PanelButton.Left,   Mods.Ctrl,  PanelAction.CopyPath);
            return b;
        }

        /// <summary>
        /// Replaces any binding on the same panel, button and modifiers. Passing PanelAction.None
        /// clears that slot and adds nothing.
        /// </summary>
        public void Set(PanelKind panel, PanelButton button, Mods mods, PanelAction action)
        {
            _bindings.RemoveAll(x => x.Panel == panel && x.Button == button && x.Modifiers == mods);
            if (action != PanelAction.None)
                _bindings.Add(new Binding(panel, button, mods, action));
        }

        /// <summary>
        /// Exact modifier match first; falls back to the unmodified binding so holding
        /// Ctrl on an unmodified gesture still does something sensible.
        /// </summary>
        public PanelAction Resolve(PanelKind panel, PanelButton button, Mods mods)
        {
            // First match wins; with Set keeping keys unique there is only one.
            var exact = _bindings.FirstOrDefault(x =>
                x.Panel == panel && x.Button == button && x.Modifiers == mods);
            if (exact != null) return exact.Action;

            // Fallback example: Alt+Left on OpenApps has no exact entry, so it resolves to the
            // plain Left binding, ActivateWindow. A gesture with no modifiers skips this second
            // search.
            if (mods != Mods.None)
            {
                var plain = _bindings.FirstOrDefault(x =>
                    x.Panel == panel && x.Button == button && x.Modifiers == Mods.None);
                if (plain != null) return plain.Action;
            }
            // None means the click has no action on this panel.
            return PanelAction.None;
        }

        /// <summary>Same button+modifier across two different actions. The UI must surface these.</summary>
        public IReadOnlyList<Conflict> Conflicts()
        {
            // Set keeps keys unique, so this stays empty unless the list ends up with duplicates
            // some other way. Each later duplicate is paired with the first binding seen for its
            // key.
            var result = new List<Conflict>();
            var seen = new Dictionary<(PanelKind, PanelButton, Mods), Binding>();
            foreach (var b in _bindings)
            {
                var key = (b.Panel, b.Button, b.Modifiers);
                if (seen.TryGetValue(key, out var first))
                    result.Add(new Conflict(first, b));
                else
                    seen[key] = b;
            }
            return result;
        }

        /// <summary>Actions with no binding on a given panel.</summary>
        public IReadOnlyList<PanelAction> Unbound(PanelKind panel)
        {
            // Only actions bound on this panel count; the same action bound on another panel does
            // not.
            var bound = _bindings.Where(b => b.Panel == panel).Select(b => b.Action).ToHashSet();
            // Keeps the display order of ActionsFor. Actions bound but not listed for the panel
            // are never reported.
            return ActionsFor(panel).Where(a => !bound.Contains(a)).ToList();
        }

        /// <summary>Rows shown in the click-bindings settings window, in display order.</summary>
        public static IReadOnlyList<PanelAction> ActionsFor(PanelKind panel) => panel switch
        {
            PanelKind.OpenApps => new[]
            {
                PanelAction.ActivateWindow, PanelAction.MinimiseWindow, PanelAction.MaximiseWindow,
                PanelAction.CloseWindow, PanelAction.ToggleMinimise, PanelAction.ShowContextMenu,
            },
            PanelKind.UserApps => new[]
            {
                PanelAction.LaunchApp, PanelAction.LaunchAppNewInstance, PanelAction.ShowAppProperties,
                PanelAction.PinItem, PanelAction.UnpinItem, PanelAction.ShowContextMenu,
            },
            PanelKind.Files => new[]
            {
                PanelAction.OpenFile, PanelAction.OpenContainingFolder, PanelAction.CopyPath,
                PanelAction.DeleteFile, PanelAction.PinItem, PanelAction.ShowContextMenu,
                PanelAction.OpenAnchoredToFloater,
            },
            _ => System.Array.Empty<PanelAction>(),
        };

        /// <summary>
        /// Actions that drive an existing window out from under the user.
        /// </summary>
        public static bool RequiresWindowControl(PanelAction a) => a is
            PanelAction.ActivateWindow or
            PanelAction.MinimiseWindow or
            PanelAction.MaximiseWindow or
            PanelAction.CloseWindow or
            PanelAction.ToggleMinimise;
    }
}
