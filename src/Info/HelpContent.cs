/*
 * Builds the in-app help as a list of HelpSection pages, each holding a prose Detail and a set of
 * HelpItem rows that pair a key or gesture with what it does. Build creates the pages in a fixed
 * order through its AddSection helper. It fills the mouse-gesture rows of three panel pages from
 * the live click-binding settings via GestureItems, which turns action names into words with
 * Spaced. It drops the Notepad clipboard row when clipboard history is unavailable, and finally
 * keeps only the pages whose Available check passes or throws. ContextForPanelType maps a panel
 * type name to the Contexts strings those pages carry.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZaldeDor.Info;

/// <summary>
/// CymeRex's own explanations, written out in full. Each page explains what its feature is,
/// why it exists and why it is worth using — not just which keys it takes.
/// </summary>
public static class HelpContent
{
    /// <summary>
    /// Thin wrapper so the Available lambdas below stay short. It asks FeatureGate on every call
    /// and caches nothing, so each evaluation sees the gate state of that moment.
    /// </summary>
    static bool Has(Platform.Feature f) => Platform.FeatureGate.IsAvailable(f);
    /// <summary>
    /// Second gate source, for desktop capabilities rather than product features. Only the Input
    /// Visualizer page uses it, tying that page to whether a global mouse hook can be installed,
    /// not to a feature flag.
    /// </summary>
    static bool Cap(Platform.Capability c) => Platform.Capabilities.Has(c);

    // Built fresh on every call — it is a method, not a field, so help
    // always reflects the current state of Available. Reflecting it once at start-up would
    // freeze the help window at whatever was true the moment it opened.
    public static List<HelpSection> Build()
    {
        // A new list on every call, so a caller may keep or change the returned list without
        // affecting later calls. The order of AddSection calls below is exactly the order the
        // pages come out in, because the final filter keeps the survivors in sequence.
        var list = new List<HelpSection>();
        // Fetched once per Build and used only by the first page. Its Body becomes that page's
        // Detail, and its Heading and Summary become the page's single row, while the page's
        // DetailTitle is a literal written here.
        var safety = SafetyReview.HelpText();
        // Adds the section to the list at once and hands the same object back, so a call can chain
        // straight into .Items. Because the list holds a reference rather than a snapshot, rows
        // added later through a kept variable (oapps, files, userApps, notepad) still appear in
        // the finished page.
        HelpSection AddSection(HelpSection s) { list.Add(s); return s; }

        // Which AI models the development-time code review used.
        AddSection(new HelpSection { Id = "Section_Safety", Title = "AI Models Used for Safety & Quality Control (development-time code review)",
            DetailTitle = "AI Models Used for Safety & Quality Control", Detail = safety.Body })
            .Items.Add(new HelpItem(safety.Heading, safety.Summary));

        // CymeRex itself is AI-free; the review above refers only to development-time tooling.
        AddSection(new HelpSection { Id = "Section_AiFree", Title = "CymeRex Is AI-Free", Detail =
            "CymeRex is AI-free. The CymeRex application contains no AI models, no AI features or functions, and connects to no AI service. The review note below refers only to tools that checked CymeRex's source code during development, like an outside code reviewer; none of that is inside the program you're running.\n\n" +
            "Capture Text (OCR) is performed by the tesseract program on your own computer, only when you press the button. There is no voice typing on this build. The website's help-chat mascot is the only AI anywhere near CymeRex, and it lives on the website, not in the app." })
            .Items.Add(new HelpItem("No AI inside", "No AI models, no AI functions, no AI service"));

        // How the summon gestures reach CymeRex no matter which app has the focus.
        AddSection(new HelpSection { Id = "Section_GlobalHooks", Title = "Opening and Closing CymeRex", DetailTitle = "Opening and Closing CymeRex Details", Detail =
            "CymeRex watches for its summon gestures from anywhere, whatever app has focus. The backtick and the forward mouse button are observed rather than taken over, so they still reach the app you are using; Ctrl + Alt + Space belongs to CymeRex while it runs. These keys depend on the desktop: on X11 they work everywhere, on Wayland the desktop does not let one app see another's input, so CymeRex hides what it cannot do there.\n\n" +
            "How it behaves: a summon brings the Floater Dot to your pointer and shows the panels around it. Moving the pointer well away from the dot and its panels (further than the Hover Buffer in Settings) hides everything again, unless 🔒 Lock Open is on, the dot is 💤 Dormant, a menu is open, or you are dragging or resizing a panel. Hovering the dot for about a quarter of a second shows the panels too.\n\n" +
            "Tips & Tricks: which mouse gesture does what on each panel is yours to change in Settings › Inputs › Panel Click Bindings…. The forward button is often lost over VNC or remote-desktop sessions; Ctrl + Alt + Space still works there."
        }).Items.AddRange(new[] {
            new HelpItem("Double-tap ` (backtick)", "Bring CymeRex to the pointer (two taps within about 0.4 s). The key still reaches the app you are typing in"),
            new HelpItem("Forward mouse button", "Bring CymeRex to the pointer (mouse button 9, the thumb button). The press still reaches the app under your cursor"),
            new HelpItem("Ctrl + Alt + Space", "Bring CymeRex to the pointer from the keyboard"),
            new HelpItem("Hover the Floater Dot", "Shows the panels after about a quarter of a second"),
            new HelpItem("Move the pointer away", "Everything hides once the pointer leaves the dot and its panels by more than the Hover Buffer (Settings › Inputs)"),
        });

        // Help you can give back: everything CymeRex does is written to one local file on
        // request, and nothing about what you type is ever recorded.
        AddSection(new HelpSection { Id = "Section_Diagnostics", Title = "Reporting a Bug (Diagnostic Log)",
            DetailTitle = "Diagnostic Log Details", Detail =
            "Turn it on under Settings › Help › 🩺 Diagnostics, reproduce the problem, turn it back off, then send the log — the '🔎 View Log', 'Open Log Folder' and 'Copy Log Path' buttons are right beside the switch. It beats describing a fault from memory, because it records what CymeRex actually did and decided.\n\n" +
            "What goes in: every menu item and action CymeRex runs, what succeeded and what failed and why, which parts of the desktop it could and could not use, and the same status lines CymeRex prints when started from a terminal. The file opens with your CymeRex version, your distribution, whether the session is X11 or Wayland, your desktop and how many of CymeRex's features this desktop allows, so none of that has to be asked for afterwards. Your computer's name and your user name are not written.\n\n" +
            "What never goes in: what you type. Where keys are logged at all, letters, digits and punctuation are recorded by class only, as Key(letter), Key(digit) or Key(sym). The log cannot reconstruct a password, a message or anything else you typed.\n\n" +
            "Nothing is ever transmitted. It writes one file, ~/.config/cymerex/cymerex_diag.log, readable only by your user account — CymeRex never uploads it, and sending it to anyone is entirely your decision. It is off by default and CymeRex never switches it on by itself. The log caps at 8 MB and keeps one previous generation (cymerex_diag.log.1). The viewer can filter it, follow new lines as they arrive, and Export both generations into one file.\n\n" +
            "If the bug is that Settings itself will not open, logging can be switched on without the window: create an empty file named CymeRex_diag_on.txt in your home folder, or diag_on.txt in ~/.config/cymerex. Prefer the home-folder one — it survives a reset of the config folder."})
            .Items.AddRange(new[] {
                new HelpItem("Settings › Help › 🩺 Diagnostics", "Records what CymeRex does and decides into one local file to attach to a bug report; 🔎 View Log shows it inside CymeRex"),
                new HelpItem("Your typing is never recorded", "Letters, digits and punctuation are logged as \"a letter\"/\"a digit\" — the file cannot reveal what you typed"),
                new HelpItem("Nothing is transmitted", "It writes one file on your computer; sending it to anyone is entirely your choice. Off by default"),
            });


        // First page with an Available gate. The lambda is only stored here; it runs in the final
        // Where at the end of Build, so a Floater Dot feature that is off at that moment removes
        // the whole page. The "Floater" Contexts entry is shared with the VNote, Saved Home
        // Positions and Menu Organizer pages.
        AddSection(new HelpSection { Id = "Section_Floater", Title = "Floater Dot", DetailTitle = "Floater Dot Details", Contexts = new[] { "Floater" },
            Available = () => Has(Platform.Feature.FloaterDot), Detail =
            "The Floater Dot is the anchor for every panel. A left click shows or hides the panels (or wakes CymeRex when the dot is dormant); hold the button and drag to move the dot. " +
            "Right-clicking opens CymeRex's menu, where panels are added, layouts saved and recalled, captures started and tools opened. Middle-clicking the dot presses the Super key, which opens your desktop's launcher (the Linux Start menu). With Swap Floater Buttons on (Settings › Inputs) the right and middle buttons swap roles.\n\n" +
            "Tips & Tricks: 🔒 Lock Open (in the menu) keeps CymeRex on screen even when the pointer wanders off. 💤 Dormant Floater leaves only the dot showing until you click it. " +
            "Drop files onto the dot to stage them on the File Shelf. The whole menu can be reordered, trimmed and regrouped in Settings › Menus." })
            .Items.AddRange(new[] {
                new HelpItem("Left-Click", "Show or hide the panels / wake a dormant CymeRex"),
                new HelpItem("Hold Left & Drag", "Move the dot"),
                new HelpItem("Right-Click", "Open CymeRex's menu"),
                new HelpItem("Right-Click + Drag", "Create a VNote (visual sticky note from a screen region)"),
                new HelpItem("Middle-Click", "Press the Super key (opens the desktop launcher); swaps with Right-Click under Settings › Inputs › Swap Floater Buttons"),
                new HelpItem("Drop files on the dot", "Stage them on the File Shelf"),
                new HelpItem("Mouse Enter / Leave", "Shows the panels / starts the auto-hide"),
            });

        // No Available gate here, so the page's survival in the final filter depends only on what
        // Safe returns for this section's Available value. It shares the "Floater" context with
        // the Floater Dot page, and its rows describe the gesture that page lists as Right-Click +
        // Drag.
        AddSection(new HelpSection { Id = "Section_VNote", Title = "VNote (Visual Sticky Note)", DetailTitle = "VNote Details", Contexts = new[] { "Floater" }, Detail =
            "A VNote is a screenshot snippet you slap on top of your screen super quick and get rid of just as quick - a visual sticky note. Right-click and drag the dot, pick a region, and the snippet appears beside the dot at about a quarter of the monitor, always on top. It is never saved or listed anywhere: it exists exactly as long as you are looking at it." })
            .Items.AddRange(new[] {
                new HelpItem("Right-Click + Drag on Floater", "Start a VNote — region selector appears"),
                new HelpItem("Esc / Right-Click (selector)", "Cancel; F captures the full screen"),
                new HelpItem("Drag title bar (or image while unzoomed)", "Move the note anywhere"),
                new HelpItem("Scroll Wheel (over image)", "Zoom into the snippet at the cursor, like the preview panel"),
                new HelpItem("Left-Click & Drag (while zoomed)", "Pan around the zoomed snippet"),
                new HelpItem("Middle-Click", "Reset zoom back to the whole snippet"),
                new HelpItem("Edges & corners", "Resize grabbers on all sides"),
                new HelpItem("Right-Click (on note) / title bar ✕", "Close and dispose of it instantly"),
            });

        // The only page using the "Global" context, which none of the strings ContextForPanelType
        // returns point at. The hour figure in the text is consistent with itself: 60 days × 24
        // hours = 1440 hours. The three rows restate the same terms in short form.
        AddSection(new HelpSection { Id = "Section_License", Title = "Free Version, Demo and Licence", Contexts = new[] { "Global" }, Detail =
            "CymeRex is free forever. Every new install runs the whole program unlocked for 1440 hours (60 days) of actual running time; when those hours are up CymeRex keeps running on the free version - three each of the core panels, the capture toolkit, the accessibility tools and the Color Picker - and the panels over that ceiling are set aside, never deleted. A licence key from licence-portal.example unlocks the full version on this machine, and one key covers Windows and Linux installs alike (each machine takes one seat). Settings > Help shows the hours left and has the Activate License button." })
            .Items.AddRange(new[] {
                new HelpItem("Settings › Help › Activate License", "Enter a key, see which account it belongs to, or deactivate this machine to free its seat"),
                new HelpItem("Demo hours", "Count down only while CymeRex is running; an install nobody opens never burns down"),
                new HelpItem("Free version", "No time limit and nothing shuts down; anything set aside comes back with a licence"),
            });

        // Carries two contexts, so it is associated both with the Floater and with the "Panel
        // Management" context that ContextForPanelType returns for any panel type it does not
        // recognise. The rows repeat the title-bar wheel and double-click gestures that the Panel
        // Management page also describes.
        AddSection(new HelpSection { Id = "Section_HomeLayouts", Title = "Saved Home Positions", Contexts = new[] { "Floater", "Panel Management" }, Detail =
            "Several saved arrangements of every panel's size and position — all compact, one panel opened up to work in, another set — each restored with the same slide as Home Positions. Arrange the panels, then right-click the Floater, 🏠 Saved Home Positions, Save current as…, ＋ New home (or replace an existing one). Recall one by name in that menu (the one used last is marked with a dot), or one-handed with the mouse: the mouse wheel over any panel title bar steps through the saved homes, and a double-click on a title bar flips between Home 1 and the last one used. Rename… and Remove… are in the same menu.\n\n" +
            "No keyboard shortcuts are involved: Ctrl + wheel is still the icon zoom and a drag still moves the panel. 🏠 Home Positions (in the main menu) puts every panel back to the size and place it had when CymeRex started.",
        }).Items.AddRange(new[] {
                new HelpItem("Mouse wheel on a title bar", "Step through the saved home positions"),
                new HelpItem("Double-click a title bar", "Flip between Home 1 and the last one used"),
            });

        // Kept in a variable because its rows are added in two steps below. Its Contexts value
        // "Open Apps" must stay identical to what ContextForPanelType returns for "Oapps". The
        // Available check gates on the OpenAppsPanel feature, the same flag used by the Snap Zones
        // and Window Management pages.
        var oapps = AddSection(new HelpSection { Id = "Section_OappsPanel", Title = "Open Apps", DetailTitle = "Open Apps Details", Contexts = new[] { "Open Apps" },
            Available = () => Has(Platform.Feature.OpenAppsPanel), Detail =
            "The Open Apps panel shows one icon for every window that is open, plus a clock and date tile. Click an icon to bring that window to the front, middle-click to close it gently, and right-click to minimise or restore it (these are the default gestures; change any of them in Settings › Inputs › Panel Click Bindings…). Hover an icon to see the window's class and whether it is minimised or maximised.\n\n" +
            "What CymeRex can do to other programs' windows is up to the window manager. If it refuses something — some refuse to close or minimise another app's window — the gesture is not offered, or the panel's status line says why instead of silently doing nothing." });
        // Mouse rows come from the current click bindings for this panel kind, not from fixed
        // text. A user who rebinds a button sees the new meaning the next time help is built. If
        // nothing is bound, the page gets the placeholder row that GestureItems supplies.
        oapps.Items.AddRange(GestureItems(Bindings.PanelKind.OpenApps));
        // Fixed keyboard and wheel rows go after the generated gesture rows. Putting this AddRange
        // first would list the keys before the mouse gestures.
        oapps.Items.AddRange(new[] {
            new HelpItem("Ctrl + Scroll Wheel", "Resize the icons"), new HelpItem("F5", "Refresh the list of windows"), new HelpItem("Esc", "Hide the panel") });

        // Same two-step pattern as Open Apps. Its Contexts string "Files Panel" pairs with the
        // "Files" arm of ContextForPanelType, and the page has no Available gate.
        var files = AddSection(new HelpSection { Id = "Section_FilesPanel", Title = "Files Panel", DetailTitle = "Files Panel Details", Contexts = new[] { "Files Panel" }, Detail =
            "The Files Panel gives you instant access to your folders. It opens in your home folder; a click on a folder opens it inside the panel and a click on a file opens it with its default program (the default gestures — change them in Settings › Inputs › Panel Click Bindings…). " +
            "The \"..\" row goes up a level, ◀ / ▶ step through the folders you visited, 🖥 jumps to the top of the file system and ✕ closes the panel and resets it to your home folder. Hovering an item shows its full path.\n\n" +
            "Tips & Tricks: Ctrl + Scroll Wheel cycles the view from super-small icons up to Details (Name, Size, Modified, Accessed, Created, Type). " +
            "Start typing a name to jump to it. Ctrl+H shows or hides hidden (dot) files." });
        // Generated from the Files bindings, so the click-to-open-folder and click-to-open-file
        // gestures described in the prose appear here only while they are actually bound.
        files.Items.AddRange(GestureItems(Bindings.PanelKind.Files));
        // Fixed rows for keys, buttons, the context menu and drag-and-drop. They are appended
        // after the generated gesture rows and are not checked against the live bindings, so they
        // read the same whatever the user binds.
        files.Items.AddRange(new[] {
            new HelpItem("Ctrl + Scroll Wheel", "Cycle through view modes (super-small icons to Details)"), new HelpItem("◀ / ▶ buttons", "Step backward or forward through folder history"),
            new HelpItem("🖥 button", "Jump to the top of the file system (/)"), new HelpItem("✕ button", "Close the panel and reset it to your home folder"),
            new HelpItem("◫ button (title bar)", "Split view: a second pane on the right with its own folder, history and view mode. Drag the divider to resize; click ◫ again to close it"),
            new HelpItem("Backspace / Alt + Up", "Go up one folder"), new HelpItem("Alt + Left / Alt + Right", "Back / forward"),
            new HelpItem("Arrow keys / Enter", "Move the selection / open it"), new HelpItem("Type letters or digits", "Jump to a matching name"),
            new HelpItem("Ctrl + H", "Show or hide hidden (dot) files"),
            new HelpItem("Right-click an entry", "Open, Open Containing Folder, Open Terminal, Add to User Apps, Copy, Cut / Move, Paste (on a folder), Copy Full Path, Copy File Name, Delete"),
            new HelpItem("Delete (menu)", "Asks first, then moves the entry to the desktop's trash; ↶ Undo Last CymeRex Operation brings it back"),
            new HelpItem("Drop files or folders on the panel", "Move them into the folder on screen (↶ Undo Last CymeRex Operation in the Floater menu moves them back)"),
            new HelpItem("Ctrl + Drop", "Copy them into the folder on screen instead of moving"),
            new HelpItem("Drag an item out", "A normal file drag to another program — a file manager asks Move or Copy, most other programs copy"),
            new HelpItem("Shift + Drag an item out", "Ask for a move outright"),
            new HelpItem("Esc", "Hide the panel"),
        });

        // Third panel page built in steps. "User Apps" is the value ContextForPanelType returns
        // for the "User" panel type, and this page has no Available gate.
        var userApps = AddSection(new HelpSection { Id = "Section_UserPanel", Title = "User Apps", DetailTitle = "User Apps Details", Contexts = new[] { "User Apps" }, Detail =
            "User Apps is your quick-launch grid: the applications installed on this computer plus the files and folders you pinned. Click to launch (the default gesture — change it in Settings › Inputs › Panel Click Bindings…); an icon pulses until the program's window appears, so you can tell a slow start from a missed click. The status line under the grid shows how many items are listed.\n\n" +
            "Tips & Tricks: Ctrl + Scroll Wheel resizes the icons. ➕ Add Panel › 📥 Panel Loader fills a new User Apps panel with every image, video, document, audio file or archive found in a folder (or a wildcard / regular-expression match), sized and stacked to match; running the same scan again refreshes that panel in place." });
        // Generated gesture rows for the User Apps panel kind. These come first, so the user's own
        // click bindings lead the page, ahead of the fixed folder and icon rows below.
        userApps.Items.AddRange(GestureItems(Bindings.PanelKind.UserApps));
        // Single Add rather than AddRange because only one fixed row sits between the generated
        // gestures and the folder-specific rows below.
        userApps.Items.Add(new HelpItem("Ctrl + Scroll Wheel", "Resize the icons"));
        // Folder, app and drop rows are fixed text describing behaviour that the panel click
        // bindings are not shown to cover, so they are listed whether or not any gesture was
        // generated above.
        userApps.Items.AddRange(new[] {
            new HelpItem("Click (Folder)", "Highlight the folder and lock the Files panel open on it; click the highlighted folder again to unlock"),
            new HelpItem("Right-Click (Folder)", "Lock the Files panel on the folder and open it in the file manager"),
            new HelpItem("Hold Right + Click Left (Folder)", "The folder's menu — Open in File Manager, Open in File Manager Anchored to CymeRex, Open as Files Panel (Follows CymeRex), Change Icon, Remove from Panel, Open Terminal Here"),
            new HelpItem("Double-Click (Folder)", "Open the folder in the file manager, anchored to the floater so the window travels with it"),
            new HelpItem("Right-Click (App or File)", "The icon's menu — Change Icon, Remove from Panel, Open Terminal Here"),
            new HelpItem("Ctrl + Drag", "Rearrange the icons"),
            new HelpItem("Drop files, folders or app shortcuts on the panel", "Add them to the panel as icons"), new HelpItem("Drop a link from a browser", "Add it as a web shortcut. With Settings › Panels › Fetch Site Icons for Web Links on (off by default), CymeRex asks that site, once, for its icon"), new HelpItem("Ctrl + Double Middle-Click", "Remove the icon from the panel (Undo Last CymeRex Operation brings it back)"),
        });

        // Held in a variable because a row may be removed after the rows are added. The page is
        // gated on the NotepadPanel feature, while the clipboard row inside it depends on a
        // different flag checked right after the rows are filled.
        var notepad = AddSection(new HelpSection { Id = "Section_NotepadPanel", Title = "Notepad Panel", DetailTitle = "Notepad Panel Details", Contexts = new[] { "Notepad Panel" },
            Available = () => Has(Platform.Feature.NotepadPanel), Detail =
            "The Notepad keeps quick, persistent plain-text notes. Everything you type is saved automatically a moment after you stop typing — there is no Save button to forget — and the note's file is named after its first line. Press Ctrl+F for the inline search bar (Enter finds the next match, Shift+Enter the previous one, Esc closes it).\n\n" +
            "Tips & Tricks: A− and A+ change the text size (6 to 36 pt). 📋 inserts anything from your clipboard history at the cursor. 🗑 clears the whole note after asking. The notes are ordinary text files in ~/.local/share/cymerex/notes." });
        // The clipboard-history row is the only entry whose KeyCombo starts with "📋". The removal
        // step after this call matches on that prefix with an ordinal comparison, so changing the
        // emoji or its position in that string would leave the row in place even without clipboard
        // history.
        notepad.Items.AddRange(new[] {
                new HelpItem("(typing)", "Saved automatically — no manual save needed"),
                new HelpItem("Ctrl+F", "Open inline search (Enter next, Shift+Enter previous, Esc closes)"),
                new HelpItem("Ctrl+S", "Save right now"),
                new HelpItem("A− / A+ toolbar buttons", "Decrease / increase the text size"),
                new HelpItem("📋 toolbar button", "Insert an entry from your clipboard history at the cursor"),
                new HelpItem("Right-Click the note", "Cut, Copy, Paste, Select All, Clear All Text"),
                new HelpItem("🗑 toolbar button / right-click › Clear All Text", "Clear the note (asks first)"),
                new HelpItem("Drop files or folders on the note", "Insert their full paths at the cursor, one per line"),
                new HelpItem("Drop text on the note", "Insert the text at the cursor"),
                new HelpItem("Esc", "Close search, or hide the panel"),
        });
        // The 📋 toolbar button pastes from clipboard history, which may not be available
        // here. It is removed rather than offered locked — a button that can only
        // ever open a "locked" message is worse than one that is not there.
        if (!Has(Platform.Feature.ClipboardHistory))
            notepad.Items.RemoveAll(i => i.KeyCombo.StartsWith("📋", System.StringComparison.Ordinal));

        // The Input Visualizer panel — its own page.
        AddSection(new HelpSection { Id = "Section_InputViz", Title = "Input Visualizer Panel", DetailTitle = "Input Visualizer Details", Contexts = new[] { "Input Visualizer Panel" },
            Available = () => Cap(Platform.Capability.GlobalMouseHook), Detail =
            "The Input Visualizer panel is a live on-screen drawing of your mouse and keyboard that lights up for every key and button you press — handy for streaming, recording tutorials, or diagnosing a flaky mouse button. Keys without a place on the drawing appear as small pills. Add it from 🛠 Tools › ⌨ Add Input Visualizer Panel; there is only ever one.\n\n" +
            "Tips & Tricks: the mouse wheel zooms the drawing. Right-click its title bar to show or hide the mouse or the keyboard, reset the zoom, or change its opacity." })
            .Items.AddRange(new[] {
                new HelpItem("Scroll Wheel", "Zoom the drawing"),
                new HelpItem("Right-Click Title Bar", "Show Mouse, Show Keyboard, Reset Zoom, opacity"),
                new HelpItem("Alt + Shift + R", "Treat the forward mouse button as a wheel tilt on the drawing (on/off)"),
            });

        // Gated on the same ClipboardHistory flag that strips the Notepad's 📋 row. When history is
        // missing, the whole Clipboard History page and that Notepad row disappear together, so
        // neither page mentions a feature the other lacks. The "Clipboard Panel" context pairs
        // with the "Clipboard" panel type.
        AddSection(new HelpSection { Id = "Section_Clipboard", Title = "Clipboard History Panel", DetailTitle = "Clipboard History Details", Contexts = new[] { "Clipboard Panel" },
            Available = () => Has(Platform.Feature.ClipboardHistory), Detail =
            "CymeRex keeps your last 100 copies (adjustable 10–1000 in Settings › Capture › Clipboard Panel Keeps), text and images, saved as you go and reloaded at startup. Everything stays on this computer — text in ~/.config/cymerex/clipboard.json and images as PNG files in ~/.local/share/cymerex/clipboard — and is never transmitted anywhere. Pinned favorites survive restarts and don't count against the limit; deleting an image entry deletes its file. Recent entries also appear in the Command Palette and in the Notepad's 📋 menu." })
            .Items.AddRange(new[] {
                new HelpItem("Click an entry", "Copy it back to the clipboard — an image comes back as a picture"),
                new HelpItem("Ctrl+Click / Shift+Click / Ctrl+A", "Add to, extend, or select the whole selection (☑ All button too); Esc clears it"),
                new HelpItem("📋 Copy / Enter", "Copy the selection back — several texts join line by line"),
                new HelpItem("📌 Pin (toolbar) / 📌 (row)", "Pin or unpin — pinned entries are kept forever and shown first"),
                new HelpItem("✕ Delete / Delete key / ✕ (row)", "Remove the selection or one entry from history"),
                new HelpItem("Hover an image row", "Larger preview; the row shows a thumbnail"),
                new HelpItem("Search box", "Type to filter the history"),
            });

        // The Screen Ruler.
        AddSection(new HelpSection { Id = "Section_Ruler", Title = "Screen Ruler", DetailTitle = "Screen Ruler Details",
            Available = () => Has(Platform.Feature.ScreenRuler), Detail =
            "Open it from 🛠 Tools › 📏 Screen Ruler (choosing it again closes it). Metric and Imperial need a pixels-per-inch value: by default it is worked out from the size your monitor reports, which many monitors report wrongly, so treat it as an estimate. For an accurate value, measure a real object of known length in Pixels mode, then enter (pixel length ÷ its length in inches) as the Pixels per Inch value in Settings › Capture › Screen Ruler." })
            .Items.AddRange(new[] {
                new HelpItem("Move the mouse", "Crosshair follows; the readout shows the position and the colour under it"),
                new HelpItem("Click + drag", "Measure distance, Δx, Δy and angle; releasing copies the measurement to the clipboard"),
                new HelpItem("Click (no drag)", "Copy the colour under the cursor to the clipboard"),
                new HelpItem("C", "Copy the current colour to the clipboard"),
                new HelpItem("U", "Cycle the unit (Pixels → Metric → Imperial)"),
                new HelpItem("X", "Toggle the inverting crosshair"),
                new HelpItem("G", "Toggle the tick marks"),
                new HelpItem("Esc / right-click", "Close the ruler"),
            });

        // No Contexts and no Available gate. No string ContextForPanelType returns leads to this
        // page, and its survival depends only on what Safe returns for the default Available
        // value.
        AddSection(new HelpSection { Id = "Section_Deskspaces", Title = "Deskspaces (desktop icon sets)", DetailTitle = "Deskspaces Details", Detail =
            "A desktop's own workspaces switch windows but keep the same icons; Deskspaces switch the ICONS — Work, Gaming, Social, each with its own set. A parked deskspace is just a folder of your real files under \"CymeRex Deskspaces\" in your home folder: files are only ever moved, never copied or deleted.\n\n" +
            "Removing a deskspace: use 🗑 Remove Deskspace… — its icons are moved to the space you pick and only the empty folder is removed. Fair warning about the folders: \"CymeRex Deskspaces\" holds your real files, and the folders on disk are the source of truth — delete one in the file manager and those files are gone along with the space.\n\n" +
            "Desktop notes: switching the wallpaper with a deskspace needs gsettings (GNOME, Cinnamon, MATE, Budgie); where it is missing, the menu says so. GNOME shows desktop icons only with its desktop-icons extension installed." })
            .Items.AddRange(new[] {
                new HelpItem("🖥 Deskspaces › (a deskspace)", "Park the current desktop icons and bring out that deskspace's (files moved, never deleted)"),
                new HelpItem("➕ Add Deskspace…", "Create a new, empty deskspace"),
                new HelpItem("🗑 Remove Deskspace…", "The safe way to get rid of one: its icons move into a space you pick, then the empty folder is removed"),
                new HelpItem("📂 Open Deskspaces Folder", "Show the folders that hold the parked icons"),
                new HelpItem("⚠ The Deskspaces folders hold your REAL files", "Deleting a deskspace's folder deletes those files; use Remove Deskspace instead"),
            });

        // Gated on the OpenAppsPanel feature rather than a flag of its own, so this page is hidden
        // whenever the Open Apps page is. The layout names in the last row are fixed text and are
        // not read from the zone layouts themselves.
        AddSection(new HelpSection { Id = "Section_SnapZones", Title = "Snap Zones (window layouts)", DetailTitle = "Snap Zones Details",
            Available = () => Has(Platform.Feature.OpenAppsPanel), Detail =
            "A quick way to place windows: choose 🛠 Tools › 🪟 Snap Window to Zone while a window is active, click a highlighted zone, and the window jumps to fill that part of the monitor. Choose the zone layout in 🛠 Tools › 🪟 Snap Zone Layout. Whether CymeRex may move another program's window is up to the window manager; X11 window managers allow it." })
            .Items.AddRange(new[] {
                new HelpItem("🪟 Snap Window to Zone", "Shows zones over the monitor under your cursor — click one and the active window fills it"),
                new HelpItem("Esc / Right-Click", "Dismiss the zones without snapping"),
                new HelpItem("🪟 Snap Zone Layout", "Halves, Thirds, Quarters (2×2), Main + 2 side, Left 2/3 + right 1/3"),
            });

        // Ungated and without Contexts, even though staging starts from a drop on the Floater Dot.
        // Its first row repeats the Floater Dot page's "Drop files on the dot" gesture in other
        // words.
        AddSection(new HelpSection { Id = "Section_FileShelf", Title = "File Shelf (Tools menu)", Detail =
            "The File Shelf is a floating drop zone for gathering files from several folders before dropping them all in one place. It lasts for the current session only; nothing on it is copied or moved until you drag it somewhere." })
            .Items.AddRange(new[] {
                new HelpItem("Drag files onto the Floater", "Stage them on the File Shelf, a floating drop-zone window"),
                new HelpItem("Drag a shelf item out", "Copy it to where you drop it; hold Shift while dragging to move it"),
                new HelpItem("Right-click a shelf item", "Open it"),
                new HelpItem("Esc", "Close the shelf"),
            });

        // A reference page for the Tools menu with no gate and no context. The Command Palette
        // keyword list lives in the prose only, so a new keyword needs an edit to this string to
        // appear in help.
        AddSection(new HelpSection { Id = "Section_Tools", Title = "Tools Menu", DetailTitle = "Tools Menu Details", Detail =
            "Everything under 🛠 Tools runs on your own computer. A few tools call standard Linux programs and tell you the package to install if one is missing: the audio tools use pactl (pulseaudio-utils, or pipewire-pulse), and Text Snippets types into the focused app through the X server. The WhoIs lookup is the only tool that contacts the internet, and only when you press Look Up.\n\n" +
            "Command Palette developer keywords: type b64enc, b64dec, urlenc, urldec, md5, sha1, sha256, jwt, epoch, uuid, upper, lower or title followed by text (or nothing, to use the clipboard); Enter copies the result." })
            .Items.AddRange(new[] {
                new HelpItem("🔎 Command Palette", "Type to find open windows, User Apps, CymeRex actions, workspaces, clipboard entries, snippets and recent captures. ↑/↓ select, Enter runs, Esc closes"),
                new HelpItem("🎨 Color Picker", "ARGB sliders, hex box, 🎨 Pick from Screen, 📋 Copy Hex / Copy RGBA, presets"),
                new HelpItem("🔎 Grep", "Search inside files. Enter searches; Ctrl+C copies the selected rows; Ctrl + wheel zooms the results"),
                new HelpItem("🧮 Programmer's Calculator / 📐 Unit Converter", "Number bases and bit views / everyday unit conversions"),
                new HelpItem("🔊 Audio Device Switcher", "Choose the default playback and recording device"),
                new HelpItem("🎛 MixSaviour — Mixer Profiles", "Save and recall the whole audio mix by name"),
                new HelpItem("🔌 Port / Process Peek", "Which program is listening on each TCP port — and end it"),
                new HelpItem("🌐 WhoIs Lookup", "Look up a domain or address; paste a list for a table"),
                new HelpItem("✍ Text Snippets…", "Manage snippets that CymeRex types into the focused app"),
            });

        // The "Volume Mixer Panel" context matches the "Volume" arm of ContextForPanelType. No
        // Available check ties the page to pactl being installed; the prose instead tells the user
        // what happens when it is missing.
        AddSection(new HelpSection { Id = "Section_Volume", Title = "Volume Mixer Panel", DetailTitle = "Volume Mixer Details", Contexts = new[] { "Volume Mixer Panel" }, Detail =
            "Shows every app currently producing sound with its own volume slider and mute, plus the output device's master volume at the top — without opening your desktop's sound settings. The list refreshes every couple of seconds as apps start and stop making sound. It uses pactl (package pulseaudio-utils, or pipewire-pulse on PipeWire systems) and says so if it is missing. All local; nothing is transmitted." })
            .Items.AddRange(new[] {
                new HelpItem("App slider", "Set that app's volume (0–100%)"),
                new HelpItem("🔊 / 🔇 button", "Mute or unmute that app"),
                new HelpItem("Master (device)", "The top row controls the whole output device's volume and mute"),
            });

        // Context "Messenger Panel" matches the "Messenger" panel type, although the page title
        // calls the feature Chat Channel. The rows for the ✉ and 🖇 buttons are fixed text and do
        // not depend on the email or FTP settings being filled in.
        AddSection(new HelpSection { Id = "Section_Messenger", Title = "Chat Channel (Messenger Panel)", DetailTitle = "Chat Channel Details", Contexts = new[] { "Messenger Panel" }, Detail =
            "The Chat Channel sends text, files and folders directly to other CymeRex users on your local network — encrypted, peer-to-peer, never through any server of ours. Choose who you are writing to with the contact picker, or a group-send mode with 👥. Attachments are staged and sent together when you press Enter.\n\n" +
            "Contacts who are not running CymeRex, or cannot be reached directly, can be sent the message by email through your own outgoing mail server (Settings › Network › Email) with the ✉ button. Attachments that would make the email larger than 25 MB go through your own FTP server instead (Settings › Network › FTP), with a progress window and a Cancel button on both ends.\n\n" +
            "Tips & Tricks: right-click a chat line to copy it or the whole conversation; right-click the title bar to clear the conversation or add an address-book entry." })
            .Items.AddRange(new[] {
                new HelpItem("Enter", "Send the message and any attachments"),
                new HelpItem("Contact picker", "Choose who you're messaging"),
                new HelpItem("👥 button", "Group send: Checked Contacts, Everyone in Address Book, or Everyone on Local Network"),
                new HelpItem("🖇 button", "Attach files or a folder (click again to add more — they're sent together)"),
                new HelpItem("Drop files or folders on the panel", "Attach them, same as 🖇 (a folder is zipped); they go out with the next message"),
                new HelpItem("✉ button", "Send the typed message and any attachments to this contact's email address"),
                new HelpItem("⚙ button", "Network settings"),
                new HelpItem("💬 / 🧹 buttons", "Show your own messages / text-only mode"),
                new HelpItem("Right-Click a chat line", "Copy, Select All, Copy whole conversation"),
                new HelpItem("Right-Click Title Bar", "Clear This Conversation, Add Address Book Entry…"),
            });

        // The context string contains an apostrophe ("Who's Online Panel") and must match the
        // value ContextForPanelType returns for "WhoIsOnline" character for character.
        AddSection(new HelpSection { Id = "Section_WhosOnline", Title = "Who's Online Panel", DetailTitle = "Who's Online Panel Details", Contexts = new[] { "Who's Online Panel" }, Detail =
            "The Who's Online panel shows which of your contacts are reachable right now. It uses local-network discovery to find nearby CymeRex users automatically (switch that off in Settings › Network › Discovery). You can broadcast your own status to others, and they will see you as long as you're not set to Invisible. Your contacts are saved locally and checked for reachability in the background." })
            .Items.AddRange(new[] {
                new HelpItem("Status Dropdown", "Set your broadcast status (Online, Away, DND, Invisible, BRB)"),
                new HelpItem("− / + Buttons", "Decrease or increase the font size of the list"),
                new HelpItem("B Button", "Toggle bold names"),
                new HelpItem("🔍 Discover", "Look for nearby CymeRex users on the local network"), new HelpItem("+ Add", "Add a discovered nearby user to your contacts"),
                new HelpItem("Right-Click (contact)", "Edit Name… or Delete Peer"),
            });

        // Gated on the Magnifier feature. The "Magnifier Panel" context is one of the twelve named
        // arms of ContextForPanelType.
        AddSection(new HelpSection { Id = "Section_Magnifier", Title = "Magnifier Panel", DetailTitle = "Magnifier Panel Details", Contexts = new[] { "Magnifier Panel" },
            Available = () => Has(Platform.Feature.Magnifier), Detail =
            "The Magnifier panel shows a live magnified view of your screen, from 1× to 32×. Scroll to zoom toward the pointer and drag to pan. Useful for reading fine print or checking pixel-level detail without leaving CymeRex. Add it from 🛠 Tools › 🔍 Add Magnifier Panel." })
            .Items.AddRange(new[] {
                new HelpItem("Scroll Wheel", "Zoom in or out"), new HelpItem("Left-Click + Drag", "Pan around the magnified view"),
                new HelpItem("Right-Click", "Smooth Scaling, Reset Zoom, Center on Cursor, or 📋 Copy Color Here"),
            });

        // No Available gate. The right-click rows name the widget menu entries as fixed text, so
        // renaming those entries needs a matching edit here.
        AddSection(new HelpSection { Id = "Section_Widgets", Title = "Widgets Panel", DetailTitle = "Widgets Panel Details", Contexts = new[] { "Widgets Panel" }, Detail =
            "The Widgets panel holds CymeRex's small live gadgets: the clock, the bandwidth monitor, and the CPU, memory and per-drive disk-space monitors. Add it from ➕ Add Panel › 📊 Add Widgets Panel. Hover any widget for a graph of its recent history. Everything is read from this computer; nothing is sent anywhere." })
            .Items.AddRange(new[] {
                new HelpItem("Hover a widget", "Live history graph"),
                new HelpItem("Right-Click Title Bar", "📊 Choose Widgets… (which widgets show, graph hover delay, network adapter) and Widget Size"),
                new HelpItem("Right-Click the bandwidth widget", "Colours, vertical bars, live KB/s, and the scale"),
            });

        // The OBS Control panel — its own page.
        AddSection(new HelpSection { Id = "Section_ObsControl", Title = "OBS Control Panel", DetailTitle = "OBS Control Panel Details", Contexts = new[] { "OBS Control Panel" }, Detail =
            "Add one from the Floater's menu (➕ Add Panel › Add OBS Control).\n\n" +
            "This panel remote-controls OBS Studio through the WebSocket server OBS has built in — no OBS plugin needed. In OBS, open Tools › WebSocket Server Settings, tick 'Enable WebSocket server', and copy the password from 'Show Connect Info' into this panel's OBS Connection Settings (right-click the title bar). It only ever talks to the address you enter — your own computer by default.\n\n" +
            "Once connected you get a small live preview of OBS's output, one-click record, pause and stream with live timecodes, chapter markers, an auto-stop timer, a last-recording strip (play, rename, open folder, copy path), the replay buffer, the virtual camera, Studio Mode with Transition, a one-click screenshot, quick encoder presets, an audio mixer with level meters, media controls, scene buttons with ⭐ favorites, source groups, per-source show/hide and filter toggles, Profile and Scene Collection pickers, live text-source editing, a grid of OBS hotkeys, and named OBS Snapshots of the whole current state — all kept in step with OBS in both directions. The panel reconnects by itself when OBS starts." })
            .Items.AddRange(new[] {
                new HelpItem("⏺ Record / ⏸ Pause", "Start, stop, pause or resume recording (timecode in the activity line)"), new HelpItem("📡 Stream", "Start or stop streaming"),
                new HelpItem("⟲ Replay / 💾 Save", "Run the replay buffer and save clips from it"), new HelpItem("🎥 VirtCam", "Toggle the OBS Virtual Camera"),
                new HelpItem("🎭 Studio / ⇄ Transition", "Studio Mode: queue a scene as Preview, then push it live"), new HelpItem("📸 Screenshot", "Save a still of the program scene"),
                new HelpItem("🎬 High / ⚙ Balanced / ⚡ Low", "Quick encoder quality presets"),
                new HelpItem("🔖 Marker (while recording)", "Drop a chapter marker at the current timecode"), new HelpItem("⏱ Auto-stop", "Stop the recording automatically after a number of minutes"),
                new HelpItem("📺 YT Live", "Point OBS at YouTube with your saved stream key and start streaming, after a confirmation"),
                new HelpItem("Scene buttons (⭐ favorites first)", "Switch scenes; right-click to toggle a favorite"),
                new HelpItem("Source right-click", "Group sources, toggle their filters"),
                new HelpItem("Text section", "Edit a text source and press Update Text (or Enter) to push it live"),
                new HelpItem("Right-Click Title Bar", "OBS Connection Settings…, Reconnect Now, Auto-Connect, Show Live Preview, After Recording, YouTube Stream Key…, OBS Snapshots"),
            });

        // The page that ContextForPanelType's fallback arm leads to, so any panel type without its
        // own mapping lands here. The Right-Click Title Bar row lists by hand which panels have
        // title-bar options.
        AddSection(new HelpSection { Id = "Section_PanelManagement", Title = "Panel Management (Any Panel)", DetailTitle = "Panel Management Details", Contexts = new[] { "Panel Management" }, Detail =
            "Every panel can be moved by dragging its title bar (or any empty part of it), and resized from any edge or corner. Panels snap to each other as you drag, with guide lines showing the match, and they travel with the Floater Dot. ⚓ Anchor Panels in the Floater's menu locks them in place so a stray drag cannot move them.\n\n" +
            "Panels that have been hidden come back from the Floater's menu › Unhide Hidden Panels. A panel you no longer want is removed in Settings › Panels, where every panel is listed with a Delete button.\n\n" +
            "Tips & Tricks: the mouse wheel over a title bar steps through your Saved Home Positions, and a double-click on a title bar flips between Home 1 and the last one used. 🗂 Workspaces, 📐 Panel Layouts and Quick Panels Save / Load keep whole arrangements for different kinds of work." })
            .Items.AddRange(new[] {
                new HelpItem("Drag Title Bar", "Move the panel"), new HelpItem("Edges & corners", "Resize the panel"), new HelpItem("⚓ Anchor Panels", "Lock every panel in place"),
                new HelpItem("Right-Click Title Bar", "Panel options (Magnifier, Input Visualizer, Chat Channel, OBS Control, Widgets)"),
                new HelpItem("Unhide Hidden Panels", "Bring back hidden panels (Floater menu)"), new HelpItem("🗂 Workspaces / 📐 Panel Layouts", "Save and recall whole arrangements"),
            });

        // Shares "Panel Management" with the page above and "Window Management" with the page
        // after it. A lookup by either context string can therefore bring up this page alongside
        // the other.
        AddSection(new HelpSection { Id = "Section_Layouts", Title = "Workspaces, Layouts and Snapshots", DetailTitle = "Workspaces, Layouts and Snapshots Details", Contexts = new[] { "Panel Management", "Window Management" }, Detail =
            "🗂 Workspaces save everything about a way of working — the panel layout, the pinned User Apps, and the positions of your programs' windows (relaunching any that are closed) — and bring it all back from one menu entry. 📐 Panel Layouts keep just CymeRex's own panels. Quick Panels Save / Load and Quick Apps Save / Load are one-slot versions for panels and for application windows.\n\n" +
            "💾 Snapshots record the windows that are open and where they are. Restoring a snapshot puts those windows back — and closes any open window that is not in the snapshot, so save your work first. ❓ About Snapshots in the same menu explains it." })
            .Items.AddRange(new[] {
                new HelpItem("🗂 Workspaces › 💾 Save Current…", "Save panels, pinned apps and window positions under a name"),
                new HelpItem("📐 Panel Layouts › Save Panel Layout…", "Save the panels' sizes and positions under a name"),
                new HelpItem("💾 Snapshots › Take Snapshot…", "Record the open windows and their positions"),
                new HelpItem("⚠ Restoring a snapshot", "Closes open windows that are not in the snapshot"),
            });

        // Arranging every open application window (not CymeRex's own panels).
        AddSection(new HelpSection { Id = "Section_WindowManagement", Title = "Window Management", DetailTitle = "Window Management Details", Contexts = new[] { "Window Management" },
            Available = () => Has(Platform.Feature.OpenAppsPanel), Detail =
            "The 🪟 Window Layout menu in the Floater's menu arranges every open window at once: stacked, side by side, in a grid (pick the grid, let CymeRex choose the best fit, or span all monitors), or cascaded. Minimize All / Restore All clears the desktop and brings it back; 🔔 Dismiss All Flashing silences every window asking for attention. Force Close All Windows closes everything and can lose unsaved work — it says so in its name.\n\n" +
            "What CymeRex may do to other programs' windows is decided by the window manager; this menu is only shown where it can list windows." })
            .Items.AddRange(new[] {
                new HelpItem("Tile Windows Stacked / Side by Side", "Arrange every open window"),
                new HelpItem("Grid Layout", "2–4 × 1–4 grids, Auto Best Fit, or Span All Monitors"),
                new HelpItem("Cascade Windows", "Cascade every open window"),
                new HelpItem("Minimize All / Restore All Windows", "Clear the desktop and bring it back"),
                new HelpItem("🔔 Dismiss All Flashing", "Stop every window's attention flashing"),
            });

        // The Region Selector and capture — its own page.
        AddSection(new HelpSection { Id = "Section_RegionSelector", Title = "Screen Region Selector (Capture)", DetailTitle = "Screen Region Selector Details", Contexts = new[] { "Screen Region Selector" },
            Available = () => Has(Platform.Feature.ScreenRecorder), Detail =
            "The Region Selector appears when you take a screenshot, record a GIF or video, or capture text. Drag to mark the area. Each capture entry offers Exclude CymeRex (CymeRex hides itself first) and Include CymeRex (CymeRex stays on screen for the shot).\n\n" +
            "Start Timer: each capture menu has a '⏱ Start Timer' submenu. Pick a delay and, after you mark the region, a small countdown pill counts it down before the capture is taken or the recording starts — time to open the menu you want in the shot or get ready to narrate. It is one shared setting for all of them.\n\n" +
            "Where things go: screenshots are saved as PNG to your Pictures folder (or the folder set in Settings › Capture) and their path is put on the clipboard; recordings go to your Videos folder. Record Video lets you choose no audio, system audio, the microphone, or both, and asks once before recording either. Capture Text reads the text in the region on your own computer and puts it on the clipboard.\n\n" +
            "Programs used: ffmpeg (video, GIF and webcam recording), tesseract-ocr with a language pack such as tesseract-ocr-eng (Capture Text), and xdg-utils (opening files and folders). CymeRex names the package if one is missing." })
            .Items.AddRange(new[] {
                new HelpItem("Left-Click & Drag", "Draw the capture region"), new HelpItem("Esc / Right-Click", "Cancel without capturing"), new HelpItem("F", "Select the whole screen"),
                new HelpItem("⏱ Start Timer (menu submenu)", "Off / 3 / 5 / 10 / 15 / 30 s / 1 min countdown before the capture or recording starts"),
                new HelpItem("Countdown pill", "✖ Cancel, Esc or right-click aborts"),
                new HelpItem("Recording pill", "⏹ Stop, Esc or right-click stops; ✏ draws on the recording and 🧹 clears the drawing"),
                new HelpItem("🖱 Record Mouse Pointer", "Include the pointer in recordings (on/off)"),
                new HelpItem("Caption prompt (optional)", "After a capture: type a caption and press Enter, or Esc to skip (Settings › Capture › Prompt for a Caption)"),
                new HelpItem("🔤 Capture Text (OCR)", "Recognise the text in a region and copy it to the clipboard — entirely on this computer"),
            });

        // Shares the "Screen Region Selector" context with the capture page but has its own Webcam
        // gate. It can therefore be filtered out on its own while the region selector page stays.
        AddSection(new HelpSection { Id = "Section_Webcam", Title = "📷 Webcam (Photo / Video)", DetailTitle = "Webcam Details", Contexts = new[] { "Screen Region Selector" },
            Available = () => Has(Platform.Feature.Webcam), Detail =
            "The 📷 Webcam (Photo / Video) menu sits with the other capture entries. Open Webcam shows the window with a live preview, a camera picker, a Mirror switch (for the preview only — saved photos and videos are never flipped) and Record mic. 📷 Take Photo Now opens the window and takes the photo as soon as the picture is live, after the shared ⏱ Start Timer if one is set; ⏺ Record Video Now opens it and starts recording until you click ⏹ Stop.\n\n" +
            "CymeRex asks once before it first turns the camera on, and the camera is on only while the window is open. Photos are saved as PNG to the Capture image folder, videos as MP4 to the Capture video folder, and each saved file is put on the clipboard so Ctrl+V pastes it straight into a chat. Nothing is transmitted.\n\n" +
            "⚙ Camera Settings shows only what your camera offers Linux: focus with autofocus, exposure, white balance, brightness, contrast, hue, backlight compensation, zoom, pan and tilt (each with an Auto box and a slider), and anti-flicker (Off / 50 / 60 Hz / Auto), remembered per camera.\n\n" +
            "If OBS is using the camera, CymeRex asks OBS to let go of its webcam source while the window is open and gives it back when you close it (through the OBS Control panel's connection).\n\n" +
            "On Linux: the Webcam menu appears only if a camera was connected when CymeRex started. If the camera cannot be opened for lack of permission, add your account to the \"video\" group (then log out and back in). There is no view-only mode and no roll control on this build." })
            .Items.AddRange(new[] {
                new HelpItem("Capture › 📷 Webcam (submenu)", "Open Webcam, 📷 Take Photo Now, or ⏺ Record Video Now"),
                new HelpItem("📷 Photo / Space", "Save a PNG (honours the shared ⏱ Start Timer)"),
                new HelpItem("⏺ Record / ⏹ Stop", "Record an MP4 video"),
                new HelpItem("Clipboard hand-off", "Every saved photo or video is put on the clipboard, ready to paste"),
                new HelpItem("⚙ Camera Settings", "Only the controls your camera supports — remembered per camera"),
                new HelpItem("OBS has the camera", "CymeRex asks OBS to let go of it while the window is open, and gives it back afterwards"),
                new HelpItem("Esc", "Close the webcam window"),
            });

        // Context "Settings" is shared with the Menu Organizer page that follows. The Panel Click
        // Bindings row names the same four panels whose gesture tables GestureItems reads,
        // although only three of those pages call it.
        AddSection(new HelpSection { Id = "Section_Settings", Title = "Settings Window", DetailTitle = "Settings Window Details", Contexts = new[] { "Settings" }, Detail =
            "Every change in Settings takes effect the moment you make it and is saved automatically. Use the search box at the top to find any setting by name or description — it forgives small typos, Enter jumps to the first match, and ☆ keeps a setting in your favorites.\n\n" +
            "Experiment freely: 'Revert Tab' and 'Revert All' at the bottom undo the changes made since the window was opened — Revert Tab just the current tab, Revert All every tab. (Different from 'Reset Defaults', which restores factory values.) Export and Import save and load your settings as a file; Favorite Settings File keeps one file a click away.\n\n" +
            "Settings › Inputs has two editors. The Keybind Editor gives any CymeRex action your own extra keyboard or mouse triggers, and shows a conflict warning if two actions end up on the same one. Panel Click Bindings… chooses what each mouse button does on the Open Apps, User Apps, Files and Notepad panels: click a gesture box, then click it again with the mouse button and modifier keys you want; Esc cancels.\n\n" +
            "Where things are kept: all settings live in ~/.config/cymerex (or $XDG_CONFIG_HOME/cymerex); notes and clipboard images in ~/.local/share/cymerex. Settings are written so that a crash or power cut can never leave a half-written file. The email and FTP passwords are kept apart from settings.json, in a file only your user account can read." })
            .Items.AddRange(new[] {
                new HelpItem("🔍 Search settings…", "Find any setting; Enter jumps to the first match; ☆ marks favorites"),
                new HelpItem("Revert Tab / Revert All", "Undo the changes made since the window was opened"),
                new HelpItem("Export / Import", "Save your settings to a file, or load them from one"),
                new HelpItem("Keybind Editor", "Give any CymeRex action your own keyboard or mouse triggers"),
                new HelpItem("Panel Click Bindings…", "Change what each mouse button does on the Open Apps, User Apps, Files and Notepad panels"),
            });

        // Reorganising the Floater menu — Settings › Menus.
        AddSection(new HelpSection { Id = "Section_MenuOrganizer", Title = "Organizing the Floater Menu (Settings › Menus)", DetailTitle = "Menu Organizer Details", Contexts = new[] { "Settings", "Floater" }, Detail =
            "Settings › Menus rearranges the Floater's right-click menu to suit you. It works on whatever the menu contains, so new features appear on their own and removed ones are ignored.\n\n" +
            "Order by: Default (as built), Custom (your own order), Most Used, Most Recent, Alphabetical, or Categorized (grouped under headings). Untick an entry to hide it; select one and use ▲ / ▼ to move it, ◀ to pull it out of its submenu, or ▶ to push it into the submenu above it. ↺ Reset to Default puts everything back.\n\n" +
            "Menu Presets save the whole arrangement under a name, and Export… / Import… share it as a file — a preset made on the Windows edition of CymeRex works here too." })
            .Items.AddRange(new[] {
                new HelpItem("Order by", "Default, Custom, Most Used, Most Recent, Alphabetical or Categorized"),
                new HelpItem("☑ / ☐ (an entry)", "Show or hide it in the Floater menu"),
                new HelpItem("▲ / ▼ / ◀ / ▶", "Move the selected entry up, down, out of its submenu, or into the one above"),
                new HelpItem("Menu Presets", "Save, load, export and import whole menu arrangements"),
            });

        // A feature is listed only where it can work here: a command that does not exist, or a
        // capability the desktop denies, has no place in the guide.
        return list.Where(s => Safe(s.Available)).ToList();
    }

    // A section whose availability check fails is kept, never dropped.
    static bool Safe(System.Func<bool> f) { try { return f(); } catch { return true; } }

    /// Gesture rows for a panel, generated from the table the inputs actually use.
    static IEnumerable<HelpItem> GestureItems(Bindings.PanelKind kind)
    {
        // Declared outside the try so that both the success path and the catch can assign it, and
        // the empty check below sees whichever list resulted.
        List<HelpItem> items;
        // ToList sits inside the try, so the deferred LINQ query actually runs here. Any throw
        // from the settings, the feature gate or Describe while enumerating is caught, and the
        // whole gesture list falls back to empty rather than keeping a partial one.
        try
        {
            // Reads AppSettings.Current at call time. Rows with the None action, or with an
            // action FeatureGate reports unavailable, are left out. Rows are sorted by modifiers
            // and then button, so gestures with the same modifier set sit together.
            items = ZaldeDor.Settings.AppSettings.Current.Clicks.All
                .Where(b => b.Panel == kind && b.Action != Bindings.PanelAction.None
                            && Platform.FeatureGate.IsActionAvailable(b.Action))
                .OrderBy(b => b.Modifiers).ThenBy(b => b.Button)
                .Select(b => new HelpItem(Settings.BindingRow.Describe(b.Panel, b.Button, b.Modifiers),
                                          Spaced(b.Action.ToString())))
                .ToList();
        }
        catch { items = new List<HelpItem>(); }
        // Reached both when no binding for this panel survives the filter and when the settings
        // read failed. Either way the page gets one explanatory row instead of none, so a panel
        // section never shows a blank gesture block.
        if (items.Count == 0)
            items.Add(new HelpItem("(no mouse gestures bound)",
                "Set them in Settings › Inputs › Panel Click Bindings…"));
        // The returned list always holds at least one row, either the real gestures or the
        // placeholder. Callers can add it straight to a page without checking for empty.
        return items;
    }

    /// "OpenInFileManager" → "Open in file manager".
    static string Spaced(string pascal)
    {
        // The extra 8 is only an initial capacity for the inserted spaces. The builder grows past
        // it if a name holds more words, so a long name is never cut short.
        var sb = new System.Text.StringBuilder(pascal.Length + 8);
        // Walks the enum name once, left to right. Index 0 is copied unchanged, which keeps the
        // first letter capitalised.
        for (int i = 0; i < pascal.Length; i++)
        {
            // A space goes before an uppercase letter only when the letter before it is not
            // uppercase, so runs of capitals stay joined. For "OpenInFileManager", spaces land
            // before I, F and M, giving four words. For a name like "OpenURL", only U gets a
            // space, because R and L follow uppercase letters.
            if (i > 0 && char.IsUpper(pascal[i]) && !char.IsUpper(pascal[i - 1])) sb.Append(' ');
            // Every uppercase letter after the first position is lowered, whether or not a space
            // was inserted. "OpenURL" therefore comes out as "Open url", and "OpenInFileManager"
            // as "Open in file manager".
            sb.Append(i > 0 && char.IsUpper(pascal[i]) ? char.ToLowerInvariant(pascal[i]) : pascal[i]);
        }
        // An empty input skips the loop and returns an empty string. Since the argument is always
        // an enum's ToString(), a null never reaches this method from GestureItems.
        return sb.ToString();
    }

    /// Maps the Floater's DisplayName for a panel type to the matching help-section Context.
    public static string ContextForPanelType(string panelType) => panelType switch
    {
        "Notepad" => "Notepad Panel",
        "Files" => "Files Panel",
        "User" => "User Apps",
        "Oapps" => "Open Apps",
        "InputViz" => "Input Visualizer Panel",
        "Messenger" => "Messenger Panel",
        "WhoIsOnline" => "Who's Online Panel",
        "Magnifier" => "Magnifier Panel",
        "Obs" => "OBS Control Panel",
        "Widgets" => "Widgets Panel",
        "Clipboard" => "Clipboard Panel",
        "Volume" => "Volume Mixer Panel",
        _ => "Panel Management",
    };
}
