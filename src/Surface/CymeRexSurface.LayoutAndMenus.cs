/*
 * Manages the surface window's panels and builds their right-click menus. Layout callers read the
 * live panel list, the floater position and the window size, capture a PanelLayout snapshot or
 * apply one, and add or remove panels. After a panel changes, the input shape is reapplied and
 * then the layout is saved, in that order. The settings host reaches these same methods through
 * delegates. A default layout is a JSON snapshot plus a copy of the User Apps pin list. Built-in
 * primary panels get a fixed menu chosen by type; every other panel gets a menu assembled from its
 * type and content.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using ZaldeDor.Behaviour;
using ZaldeDor.Layouts;
using ZaldeDor.Net;
using ZaldeDor.Panels;
using ZaldeDor.Settings;
using ZaldeDor.Tools;

namespace ZaldeDor.Surface;

public partial class CymeRexSurface : Window, ILayoutSurface
{
	/// <summary>
	/// Keeps a single Input Visualizer: the first panel of type "InputViz" is reused. If there is
	/// none, one is added. Otherwise a hidden one is unhidden, and the toast is shown whether or
	/// not it was hidden.
	/// </summary>
	internal void AddInputVisualizer()
	{
		PanelHost? viz = _panels.FirstOrDefault((PanelHost p) => p.Type == "InputViz");
		if (viz == null)
		{
			AddPanel("InputViz");
		}
		else
		{
			if (viz.Hidden)
			{
				Unhide(viz);
			}
			LayoutToast.Show("CymeRex", "⌨ The Input Visualizer panel is already open. Look for it beside the Floater — or use \"Unhide Hidden Panels\" if you've hidden it.", 3000);
		}
	}

	/// <summary>
	/// Returns the backing list itself, so later adds and removes show through it.
	/// </summary>
	public IReadOnlyList<PanelHost> LayoutPanels => _panels;

	/// <summary>
	/// Reads the floater's Canvas.Left and Canvas.Top attached values; if either was never set, it
	/// comes back as NaN.
	/// </summary>
	public Avalonia.Point FloaterCanvasPosition
		=> new Avalonia.Point(
			Avalonia.Controls.Canvas.GetLeft(_floater),
			Avalonia.Controls.Canvas.GetTop(_floater)
		);

	public Avalonia.Size SurfaceSize => new Avalonia.Size(Width, Height);
	/// <summary>
	/// A fresh layout filled by Snapshot; DeletePanel keeps one of these so undo can restore
	/// geometry.
	/// </summary>
	public PanelLayout CapturePanelLayout()
	{
		var l = new PanelLayout();
		Snapshot(l);
		return l;
	}

	/// <summary>
	/// Count runs RestoreGeometry on every panel rather than stopping early, so each panel gets its
	/// restore attempt and the return value is how many succeeded, e.g. 3 of 5. Visibility is then
	/// recomputed, because a panel shows only while the surface is revealed, not dormant and the
	/// panel itself is not hidden.
	/// </summary>
	public int ApplyPanelLayout(PanelLayout layout)
	{
		int matched = _panels.Count(p => RestoreGeometry(p, layout));
		RepositionPanels();
		foreach (PanelHost p in _panels) p.IsVisible = _revealed && !Dormant && !p.Hidden;
		ApplyInputShape();
		SaveLayout();
		return matched;
	}

	public void RefreshInputShape() => ApplyInputShape();

	/// <summary>
	/// Sizes the panel from its type's default and places it with a custom anchor; a User panel
	/// with a saved list loads that list. An ArgumentException from sizing or adding yields null,
	/// which the undo in DeletePanel checks before restoring geometry.
	/// </summary>
	public PanelHost? AddLayoutPanel(string name, string type)
	{
		try
		{
			var (w, h) = DefaultSize(type);
			var host = Add(name, type, AnchorEdge.Custom, w, h);
			if (type == "User" && PanelLoader.HasSavedList(name) && host.Content is UserAppsContent u) u.UseLoadedList(name);
			return host;
		}
		catch (ArgumentException) { return null; }
	}

	public void RemoveLayoutPanel(string name) => DeletePanel(name);

	/// <summary>
	/// Handled only on the floater itself (direct or bubbled), skipping events another handler
	/// already marked handled.
	/// </summary>
	private void HookFloaterFileDrop()
	{
		DragDrop.SetAllowDrop(_floater, true);
		_floater.AddHandler(DragDrop.DragOverEvent, (_, e) =>
		{
			// Offers a copy only when the drag carries files; anything else shows no drop effect.
			e.DragEffects = e.DataTransfer.Contains(DataFormat.File) ? DragDropEffects.Copy : DragDropEffects.None;
			e.Handled = true;
		}, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
		_floater.AddHandler(DragDrop.DropEvent, (_, e) =>
		{
			// Items without a local path are dropped from the list, so a drop of only such items
			// ends with nothing added.
			var paths = e.DataTransfer.TryGetFiles()?
				.Select(f => f.TryGetLocalPath())
				.Where(p => p != null)
				.Select(p => p!)
				.ToList();
			if (paths is { Count: > 0 })
			{
				FileShelfWindow.ShowAndAdd(paths);
				FileDrops.Log("Floater", paths.Count, "put on the File Shelf");
			}
			// Recorded for every drop, including ones that added no files.
			_lastAction = DateTime.UtcNow;
			e.Handled = true;
		}, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: false);
	}

	/// <summary>
	/// CanDelete is false both for unknown names and for primary panels, TitleOf falls back to the
	/// raw name, and TestIdleAnimation reports false when there are no behaviours.
	/// </summary>
	private SettingsHost BuildSettingsHost() => new SettingsHost
	{
		AddPanel = (string t) => AddPanel(t),
		Power = (string a) => Power(a),
		RestartApp = () => RestartApp(),
		ResetPanelSizes = () => HomePositions(),
		ListPanels = () => _panels.Select(p => (p.Name, p.Type)).ToList(),
		TitleOf = (string n) => _panels.FirstOrDefault(p => p.Name == n)?.Title ?? n,
		CanDelete = (string n) => _panels.FirstOrDefault(p => p.Name == n) is { } pp && !IsPrimaryPanel(pp),
		DeletePanel = (string n) => DeletePanel(n),
		SetDefaultLayout = () => SetDefaultLayout(),
		ResetLayoutToDefaults = () => ResetLayoutToDefaults(),
		TestIdleAnimation = () => _behaviours?.TestIdleAnimation() == true,
		OpenSummonSetup = () => _behaviours?.OpenSummonSetup()
	};

	private static string DefaultLayoutPath() => Path.Combine(AppSettings.ConfigDirectory(), "panel-layout.default.json");
	/// <summary>
	/// The default pin list sits beside the live one with a ".default" suffix.
	/// </summary>
	private static string DefaultPinsPath() => UserAppsSource.PinListPath() + ".default";

	private void SetDefaultLayout()
	{
		var l = new PanelLayout();
		Snapshot(l);
		// Only the layout's save result decides which message appears.
		bool saved = l.Save(DefaultLayoutPath());
		try
		{
			var pins = UserAppsSource.PinListPath();
			// Copying the pins is best effort; a missing pin file or a failed copy still reports
			// the layout as saved, since the message depends only on the layout's own save.
			if (File.Exists(pins)) File.Copy(pins, DefaultPinsPath(), overwrite: true);
		}
		catch (Exception ex) { Console.WriteLine("[surface] default shortcuts not saved: " + ex.Message); }
		NetworkDialogs.MessageAsync(saved ? "Default Layout Saved" : "Default Layout",
			saved ? "Current panel layout and User Apps shortcuts saved as the new default.\nReset to Defaults will now restore this layout."
				: "The layout could not be saved - see the log.");
	}

	/// <summary>
	/// With no saved default layout file, panels are sent back to their home positions instead.
	/// </summary>
	private void ResetLayoutToDefaults()
	{
		string defaultLayoutPath = DefaultLayoutPath();
		if (File.Exists(defaultLayoutPath))
		{
			// The layout is applied before the pins are restored, so a pin copy failure is logged
			// but leaves the applied layout in place.
			LayoutSync.Apply(this, PanelLayout.Load(defaultLayoutPath));
			try
			{
				if (File.Exists(DefaultPinsPath()))
				{
					File.Copy(DefaultPinsPath(),
						UserAppsSource.PinListPath(), overwrite: true);
					// Every User Apps panel, primary or not, reloads the restored pins.
					foreach (var p in _panels)
					{
						if (p.Content is UserAppsContent ua) ua.Refresh();
					}
				}
			}
			catch (Exception ex) { Console.WriteLine("[surface] default shortcuts not restored: " + ex.Message); }
		}
		else
		{
			HomePositions();
		}
	}

	/// <summary>
	/// Primary panels and unknown names are ignored.
	/// </summary>
	private void DeletePanel(string name)
	{
		var host = _panels.FirstOrDefault(p => p.Name == name);
		if (host == null || IsPrimaryPanel(host)) return;
		// Taken before anything is removed so undo can put geometry and lock links back.
		var before = CapturePanelLayout();
		string type = host.Type;
		// The flag is set only when the Notepad still has its default anchor, so a Notepad placed
		// elsewhere is removed without it.
		if (name == "Notepad" && host.DefaultAnchor == AnchorEdge.NotepadAboveLeft)
			_layout.NotepadRemoved = true;
		_panels.Remove(host);
		_canvas.Children.Remove(host.Container);
		// Panels locked to the deleted one are released so no lock points at a missing name.
		foreach (PanelHost s in _panels)
			if (s.LockedToPanelId == name) s.LockedToPanelId = null;
		ApplyInputShape(); SaveLayout();
		Console.WriteLine("[surface] deleted panel '" + name + "'");
		// The undo handler re-creates the panel from the layout captured before removal, so
		// geometry and lock links saved in that snapshot return with it. Redo deletes it again by
		// name, which is a no-op once it is already gone.
		UndoService.Push("Delete panel \"" + host.Title + "\"", redo: () => DeletePanel(name), undo: () =>
		{
			// Guards against undo running while a panel with this name already exists, which would
			// otherwise add a duplicate.
			if (_panels.Any(p => p.Name == name)) return;
			if (name == "Notepad") _layout.NotepadRemoved = false;
			// The Notepad comes back at its own anchor with a placeholder 200 by 200 size that
			// RestoreGeometry then overrides; every other type goes through AddLayoutPanel, which
			// can return null.
			var back = name == "Notepad" ? Add("Notepad", "Notepad", AnchorEdge.NotepadAboveLeft, 200, 200)
				: AddLayoutPanel(name, type);
			if (back != null) RestoreGeometry(back, before);
			// Same visibility rule as ApplyPanelLayout.
			RepositionPanels(); foreach (PanelHost p in _panels) p.IsVisible = _revealed && !Dormant && !p.Hidden;
			ApplyInputShape(); SaveLayout();
		});
	}

	internal static bool IsPrimaryPanel(PanelHost p) => p.IsBuiltInPrimary;

	private void RestartApp()
	{
		try
		{
			string? exe = Environment.ProcessPath;
			// Without a known executable path nothing happens and the app keeps running.
			if (exe == null) return;
			var psi = new ProcessStartInfo(exe) { UseShellExecute = false };
			// Skips the first element, the program's own path, and passes the rest through
			// unchanged.
			foreach (string arg in Environment.GetCommandLineArgs().Skip(1)) psi.ArgumentList.Add(arg);
			// Saved before exit so the new process starts from the current layout.
			SaveLayout();
			// The new process is started once this one has ended: until then this one holds the
			// single-instance lock, and a copy started earlier finds it taken and exits.
			AppDomain.CurrentDomain.ProcessExit += (_, _) =>
			{
				// A failure here is only logged; this process is already exiting.
				try { Process.Start(psi)?.Dispose(); }
				catch (Exception ex) { Console.WriteLine("[surface] restart failed: " + ex.Message); }
			};
			ExitApp();
		}
		catch (Exception ex) { Console.WriteLine("[surface] restart failed: " + ex.Message); }
	}

	/// <summary>
	/// Reapplies the input shape and saves, the same finishing pair the other panel changes use.
	/// </summary>
	public void CommitGeometry()
	{
		ApplyInputShape();
		SaveLayout();
	}

	// --- Right-click / title menu ---------------------------------------

	private ContextMenu BuildPanelMenu(PanelHost host)
	{
		// Primary panels pick a menu by type, with any primary other than User or Oapps getting
		// the files menu. If building throws, the error is logged and a menu holding only the
		// colour item is returned, so right-click still opens something.
		try
		{
			if (host.IsBuiltInPrimary)
			{
				switch (host.Type)
				{
					case "User":  return PrimaryUserMenu(host);
					case "Oapps": return PrimaryOappsMenu(host);
					default:      return PrimaryFilesMenu(host);
				}
			}
			return DynamicPanelMenu(host);
		}
		catch (Exception ex)
		{
			Console.WriteLine($"[panelmenu] {host.Name}: {ex.GetType().Name}: {ex.Message}");
			return new ContextMenu { Items = { PanelColors.MenuItem() } };
		}
	}

	/// <summary>
	/// Shared items come in a fixed order: header, rename, type-specific options, display toggles,
	/// hide, lock, colours and finally the red remove item.
	/// </summary>
	private ContextMenu DynamicPanelMenu(PanelHost host)
	{
		var menu = new ContextMenu();
		menu.Items.Add(new MenuItem { Header = host.Title + " (" + host.Type + ")", IsEnabled = false });
		menu.Items.Add(new Separator());
		menu.Items.Add(Mi("Rename Panel...", () => RenamePanelAsync(host, "Rename Panel", byUser: true)));
		menu.Items.Add(new Separator());
		if (SupportsAutoFit(host))
			menu.Items.Add(Check("Auto-Fit to Icons", host.AutoFitToIcons, () =>
			{
				host.AutoFitToIcons = !host.AutoFitToIcons;
				SaveLayout();
				FitToIcons(host);
				ApplyColumnLayout(host);
				NoteAction();
			}));
		if (host.Type == "Oapps")
		{
			var colMenu = new MenuItem { Header = "Icon Columns" };
			// A value of 0 means wrap by width; 9 and 11 are not offered. Each check captures its
			// own v, so a click stores the value shown on that item.
			foreach ((string lbl, int v) in new[] { ("Auto (wrap by width)", 0), ("1", 1), ("2", 2), ("3", 3),
				("4", 4), ("5", 5), ("6", 6), ("7", 7), ("8", 8), ("10", 10), ("12", 12) })
			{
				colMenu.Items.Add(Check(lbl, host.OappsIconColumns == v, () => { host.OappsIconColumns = v; ApplyColumnLayout(host); SaveLayout(); }));
			}
			menu.Items.Add(colMenu);
			menu.Items.Add(OappsSortMenu());
		}
		// Only one of these branches adds items: User content, Notepad, or any other content that
		// supplies its own menu items.
		if (host.Type == "User" && host.Content is UserAppsContent ua)
		{
			menu.Items.Add(UserSortMenu(
				() => host.UserGridSortMode,
				m => { host.UserGridSortMode = m; SaveLayout(); ua.Resort(); }));
			menu.Items.Add(new Separator());
			menu.Items.Add(AddThisPcItem(ua));
		}
		else if (host.Type == "Notepad" && host.Content is NotepadContent np)
		{
			menu.Items.Add(Mi("Clear All Text", np.ClearAllTextWithConfirm));
		}
		else if (host.Content is IPanelContextMenu dynamic)
		{
			foreach (MenuItem mi in dynamic.BuildContextMenuItems())
				menu.Items.Add(mi);
		}
		// User panels also get the icon toggle and, below, the full-path tooltip option.
		if (host.Type == "User") menu.Items.Add(ShowIconsItem());
		menu.Items.Add(Check("Show Tooltips", host.ShowTooltips, () => { host.ShowTooltips = !host.ShowTooltips; SaveLayout(); }));
		if (host.Type == "User")
			menu.Items.Add(Check("Long Tooltips (Full Path)", host.LongTooltips,
				() => { host.LongTooltips = !host.LongTooltips; SaveLayout(); }));
		// Oapps reads from S.ShowOappsItemLabels, not from host.ShowItemLabels —
		// use the global checkbox so the menu state matches what actually renders.
		if (host.Type == "Oapps")
			menu.Items.Add(GlobalCheck("Show Labels", () => S.ShowOappsItemLabels, v => S.ShowOappsItemLabels = v, nameof(AppSettings.ShowOappsItemLabels)));
		else if (host.Content is FilesContent fc)
			menu.Items.Add(Check("Show Labels", !fc.HideLabels, () => { fc.HideLabels = !fc.HideLabels; SaveLayout(); }));
		else
			menu.Items.Add(Check("Show Labels", host.ShowItemLabels, () => { host.ShowItemLabels = !host.ShowItemLabels; SaveLayout(); if (host.Content is UserAppsContent ulab) ulab.Grid.RebuildCells(); }));
		if (host.Content is FilesContent filesC) AddTerminalItems(menu, filesC);
		menu.Items.Add(new Separator());
		menu.Items.Add(Mi("Hide Panel", () => HidePanel(host)));
		menu.Items.Add(new Separator());
		menu.Items.Add(LockItem(host));
		menu.Items.Add(new Separator());
		menu.Items.Add(PanelColors.MenuItem());
		menu.Items.Add(new Separator());
		var remove = Mi("Remove This Panel", () => RemovePanelAsync(host));
		remove.Foreground = Avalonia.Media.Brushes.Red;
		menu.Items.Add(remove);
		return menu;
	}

	/// <summary>
	/// Options here write global settings rather than per-panel fields, saving and raising change
	/// notifications. There is no remove item, since DeletePanel refuses primary panels anyway.
	/// </summary>
	private ContextMenu PrimaryUserMenu(PanelHost host)
	{
		var menu = new ContextMenu();
		menu.Items.Add(new MenuItem { Header = host.Title + " (Primary)", IsEnabled = false });
		menu.Items.Add(new Separator());
		menu.Items.Add(Mi("Rename Panel...", () => RenamePanelAsync(host, "Rename User Apps", byUser: false)));
		menu.Items.Add(Check("Auto-Fit to Icons", S.PrimaryUserAutoFit, () =>
		{
			S.PrimaryUserAutoFit = !S.PrimaryUserAutoFit;
			S.Save(); AppSettings.NotifyChanged(nameof(AppSettings.PrimaryUserAutoFit));
			FitToIcons(host);
			NoteAction();
		}));
		var uap = host.Content as UserAppsContent;
		menu.Items.Add(UserSortMenu(() => S.PrimaryUserSortMode,
			m => { S.PrimaryUserSortMode = m; S.Save(); uap?.Resort(); }));
		menu.Items.Add(ShowIconsItem());
		// Tooltip and label changes rebuild the grid cells so the new setting shows at once.
		menu.Items.Add(GlobalCheck("Show Tooltips", () => S.ShowTooltips, v => { S.ShowTooltips = v; uap?.Grid.RebuildCells(); }, nameof(AppSettings.ShowTooltips)));
		menu.Items.Add(GlobalCheck("Long Tooltips (Full Path)", () => S.LongTooltips, v => { S.LongTooltips = v; uap?.Grid.RebuildCells(); }, nameof(AppSettings.LongTooltips)));
		menu.Items.Add(GlobalCheck("Show Labels", () => S.ShowItemLabels, v => { S.ShowItemLabels = v; uap?.Grid.RebuildCells(); }, nameof(AppSettings.ShowItemLabels)));
		if (uap != null)
		{
			menu.Items.Add(new Separator());
			menu.Items.Add(AddThisPcItem(uap));
		}
		menu.Items.Add(new Separator());
		menu.Items.Add(Mi("Hide Panel", () => HidePanel(host)));
		return menu;
	}

	/// <summary>
	/// Auto-fit runs only when the option is being turned on and the content is Open Apps; turning
	/// it off leaves the current size as it is.
	/// </summary>
	private ContextMenu PrimaryOappsMenu(PanelHost host)
	{
		var menu = new ContextMenu();
		menu.Items.Add(new MenuItem { Header = host.Title + " (Primary)", IsEnabled = false });
		menu.Items.Add(new Separator());
		menu.Items.Add(Mi("Rename Panel...", () => RenamePanelAsync(host, "Rename Open Apps Panel", byUser: false)));
		menu.Items.Add(Check("Auto-Fit to Icons", S.PrimaryOappsAutoFit, () =>
		{
			S.PrimaryOappsAutoFit = !S.PrimaryOappsAutoFit;
			S.Save(); AppSettings.NotifyChanged(nameof(AppSettings.PrimaryOappsAutoFit));
			if (S.PrimaryOappsAutoFit && host.Content is OpenAppsContent oa) FitPrimaryOapps(host, oa);
			NoteAction();
		}));
		menu.Items.Add(GlobalCheck("Show Labels", () => S.ShowOappsItemLabels, v => S.ShowOappsItemLabels = v, nameof(AppSettings.ShowOappsItemLabels)));
		menu.Items.Add(OappsSortMenu());
		menu.Items.Add(new Separator());
		menu.Items.Add(Mi("Hide Panel", () => HidePanel(host)));
		return menu;
	}
}
