using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using ZaldeDor.Platform;

namespace ZaldeDor.Capture
{
    /// <summary>
    /// The Capture menu tree: one top-level item per kind of capture, each gated by its Feature.
    /// The check toggles and Start Timer submenus are re-synced with the settings whenever a
    /// top-level submenu opens, so the tree is built only once.
    /// </summary>
    public static class CaptureMenu
    {
        public static IReadOnlyList<MenuItem> Build(CaptureService svc)
        {
            var s = svc.Settings;
            var timerMenus = new List<MenuItem>();   // every Start Timer submenu — kept in sync with [svc] and [s]
            var editorChecks = new List<MenuItem>(); // "Open in Editor After" toggle menus, kept in sync
            var pointerChecks = new List<MenuItem>(); // "Record Mouse Pointer" toggle menus — shared by Record Region and Record Video

            // Exclude/Include CymeRex: "Exclude" hides CymeRex before the region selector opens; "Include"
            // locks CymeRex open for the capture so it stays in frame, and restores it afterward.
            var capture = Item("✂ Capture Region", "Drag a rubber-band rectangle (or press F for full screen) to capture part of the screen and save it as a PNG file.");
            capture.Items.Add(Item("Exclude CymeRex", "Drag a rubber-band rectangle (or press F for full screen) to capture part of the screen as a PNG. CymeRex hides itself before the region selector opens.",
                () => svc.CaptureRegionToFileAsync(includeCymeRex: false)));
            capture.Items.Add(Item("Include CymeRex", "Drag a rubber-band rectangle (or press F for full screen) to capture part of the screen as a PNG. CymeRex locks itself open for this capture so it can't auto-hide out of frame — restored afterward.",
                () => svc.CaptureRegionToFileAsync(includeCymeRex: true)));
            capture.Items.Add(new Separator());
            capture.Items.Add(OpenInEditorToggle());  // open the just-saved PNG in the paint program
            capture.Items.Add(CaptureTimerMenu("Delay between drawing the region and the capture itself — a countdown pill shows the seconds (Cancel/Esc aborts). One shared setting for Capture Region, Record Region, Record Video, and Capture Text. The menu stays open so you can adjust it and then pick Exclude/Include CymeRex."));   // the shared countdown

            var gif = Item("🎥 Record Region (GIF)", "Drag a rubber-band rectangle (or press F for full screen) to record an animated GIF.");
            gif.Items.Add(Item("Exclude CymeRex", "Drag a rubber-band rectangle (or press F for full screen) to record an animated GIF. CymeRex hides itself before the region selector opens.",
                () => svc.StartScreenRecordingAsync(includeCymeRex: false)));
            gif.Items.Add(Item("Include CymeRex", "Drag a rubber-band rectangle (or press F for full screen) to record an animated GIF. CymeRex locks itself open for the whole recording so it can't auto-hide out of frame — restored afterward.",
                () => svc.StartScreenRecordingAsync(includeCymeRex: true)));
            gif.Items.Add(new Separator());
            gif.Items.Add(MousePointerCheck("Draw the mouse pointer into the recording so viewers can follow your cursor."));
            gif.Items.Add(CaptureTimerMenu("Delay between drawing the region and the start of the recording — a countdown pill shows the seconds (Cancel/Esc aborts). One shared setting for Capture Region, Record Region, Record Video, and Capture Text. The menu stays open so you can adjust it and then pick Exclude/Include CymeRex."));   // the shared countdown

            var video = Item("🎬 Record Video", "Drag a rubber-band rectangle (or press F for full screen) to record a video — MP4 (H.264 or HEVC) via ffmpeg, with an audio track (system audio by default, or microphone, or none — asked once per source). Format, scale, frame rate, quality, and the audio source/sample rate/bitrate are in capture.json; the audio source is also picked on the region selector.");
            video.Items.Add(Item("Exclude CymeRex", "Drag a rubber-band rectangle (or press F for full screen) to record a video — MP4 (H.264/HEVC) with an audio track (system audio/microphone/none). CymeRex hides itself before the region selector opens.",
                () => svc.StartVideoRecordingAsync(includeCymeRex: false)));
            video.Items.Add(Item("Include CymeRex", "Drag a rubber-band rectangle (or press F for full screen) to record a video — MP4 (H.264/HEVC) with an audio track (system audio/microphone/none). CymeRex locks itself open for the whole recording — restored afterward.",
                () => svc.StartVideoRecordingAsync(includeCymeRex: true)));
            video.Items.Add(new Separator());
            video.Items.Add(MousePointerCheck("Draw the mouse pointer into the recording so viewers can follow your cursor. Same toggle as in Record Region (GIF) — it applies to both."));
            video.Items.Add(CaptureTimerMenu("Delay between drawing the region (and answering the audio prompt, if any) and the start of the recording — a countdown pill shows the seconds (Cancel/Esc aborts). One shared setting for Capture Region, Record Region, Record Video, and Capture Text. The menu stays open so you can adjust it and then pick Exclude/Include CymeRex."));   // the shared countdown
            video.Items.Add(new Separator());
            video.Items.Add(Item("📤 Upload to YouTube...", "Opens YouTube's upload page in your browser and your videos folder with the newest recording selected — drag it in. Does nothing until at least one recording exists. Nothing is ever uploaded automatically; YouTube's own page handles the upload under your account.",
                () => svc.UploadToYouTubeAsync()));
            video.Items.Add(Item("🎞 Open in Vid Editor", "Opens your newest recording in your video editor (set CaptureVideoEditorPath in capture.json; DaVinci Resolve, Kdenlive, Shotcut, OpenShot and Flowblade are tried if none is set, then whatever app the desktop associates with the file).",
                () => svc.OpenNewestRecordingInEditorAsync()));

            // Each item opens the webcam window — WebcamWindow — in the mode it names (see WebcamStart).
            var webcam = Item("📷 Webcam (Photo / Video)");
            webcam.Items.Add(Item("Open Webcam", "The webcam window: live preview, camera picker, 📷 Photo (Space), ⏺ Record MP4, and the camera's own settings (autofocus, exposure, white balance, brightness, zoom, anti-flicker). The camera is only on while the window is open.",
                () => WebcamWindow.ShowWebcam(svc, WebcamStart.None)));
            webcam.Items.Add(Item("📷 Take Photo Now", "Opens the webcam and takes the photo as soon as the picture is live — after the ⏱ Start Timer countdown, if one is set. Saved as a PNG in the Capture image folder and put on the clipboard.",
                () => WebcamWindow.ShowWebcam(svc, WebcamStart.Photo)));
            webcam.Items.Add(Item("⏺ Record Video Now", "Opens the webcam and starts recording an MP4 straight away. Click ⏹ Stop in the window when done; the file is saved to the Capture video folder and put on the clipboard.",
                () => WebcamWindow.ShowWebcam(svc, WebcamStart.Record)));
            webcam.Items.Add(new Separator());
            webcam.Items.Add(CaptureTimerMenu("Delay before a webcam photo is taken — the countdown shows on the picture. One shared setting for Capture Region, Record Region, Record Video, Capture Text and Webcam."));

            var text = Item("🔤 Capture Text (OCR)", "Drag a rubber-band rectangle (or press F for full screen) and the text inside it is copied to your clipboard — error dialogs, video frames, images, anything that won't let you select text. Uses the tesseract OCR engine, fully local: nothing ever leaves your machine.");
            text.Items.Add(Item("Capture Text Now", "Drag a rubber-band rectangle (or press F for full screen) and the text inside it is copied to your clipboard. Tesseract, fully local OCR — nothing ever leaves your machine. Honors the Start Timer below.",
                () => svc.CaptureTextToClipboardAsync()));
            text.Items.Add(new Separator());
            text.Items.Add(CaptureTimerMenu("Delay between drawing the region and the text capture — a countdown pill shows the seconds (Cancel/Esc aborts), so you can open the menu or tooltip you want to read first. One shared setting for Capture Region, Record Region, Record Video, and Capture Text. The menu stays open so you can adjust it and then click Capture Text Now."));   // the shared countdown

            var all = new List<MenuItem> { capture, gif, video, webcam, text };
            // Gate each top-level item once, then re-sync the toggle/timer state on every SubmenuOpened
            // instead of rebuilding the tree.
            EventHandler<Avalonia.Interactivity.RoutedEventArgs> refreshStatus = (_, _) => RefreshStatus();
            foreach (var top in all)
            {
                // One shared handler for all five top-level items; any of them opening re-syncs
                // the whole tree, which covers settings changed elsewhere since the last open.
                top.SubmenuOpened += refreshStatus;
                // Only the webcam item uses its own feature; every screen-based item shares the
                // screenshot gate.
                FeatureGate.Gate(top, top == webcam ? Feature.Webcam : Feature.ScreenRecorder);
            }
            // Sets the initial check and header state before the menu is first shown.
            RefreshStatus();
            return all;

            // Syncs every check toggle and every Start Timer submenu with the current settings.
            // Called once right after the initial build and again on every top-level SubmenuOpened.
            void RefreshStatus()
            {
                // Lists are filled while the tree is built, so this must run after every Check and
                // CaptureTimerMenu call or some items would stay stale.
                foreach (var c in editorChecks) c.IsChecked = s.CaptureOpenInEditor;
                foreach (var p in pointerChecks) p.IsChecked = s.CaptureRecordMousePointer;
                foreach (var tm in timerMenus) SyncTimer(tm, s.CaptureStartDelaySeconds);
            }

            // A Start Timer submenu: how long to wait, after the region is chosen, before the
            // capture/recording actually starts. One delay shared by every capture kind; each submenu
            // is registered in timerMenus so all of them stay in sync.
            MenuItem CaptureTimerMenu(string tip)
            {
                var root = Item("⏱ Start Timer", tip);
                foreach (var v in CaptureService.CaptureTimerChoices)
                {
                    string label = v switch { 0 => "Off (start immediately)", 60 => "1 minute", _ => $"{v} seconds" };
                    var mi = new MenuItem
                    {
                        Header = label,
                        ToggleType = MenuItemToggleType.CheckBox,
                        StaysOpenOnClick = true,   // pick a delay, then keep picking (e.g. region, then Include CymeRex)
                        Tag = v
                    };
                    ToolTip.SetTip(mi, v != 0
                        ? $"After you draw the region, a countdown pill counts {v} seconds before the capture/recording starts. Cancel, Esc, or right-click on the pill aborts."
                        : "No delay — capture/record the moment the region is chosen.");
                    // Refreshing straight away updates every Start Timer submenu, not just this
                    // one, because the delay is one shared setting.
                    mi.Click += (_, _) => { svc.SetStartDelay(v); RefreshStatus(); };
                    root.Items.Add(mi);
                }
                timerMenus.Add(root);
                return root;
            }

            // "Open in Editor After" — a check toggle: flips and persists CaptureOpenInEditor so each
            // capture opens its saved PNG in the configured paint program.
            MenuItem OpenInEditorToggle()
            {
                var item = Check("🖌 Open in Editor After",
                    "After each capture saves, open it in your image editor. Set CaptureEditorPath in capture.json — the first paint program found (Pinta, KolourPaint, Drawing, GIMP, Krita) is used if none is set.",
                    () => { s.CaptureOpenInEditor = !s.CaptureOpenInEditor; s.Save(); RefreshStatus(); });
                editorChecks.Add(item);
                return item;
            }

            // "Record Mouse Pointer" toggle; each instance registers in pointerChecks so GIF and
            // video stay in step.
            MenuItem MousePointerCheck(string tip)
            {
                var item = Check("🖱 Record Mouse Pointer", tip,
                    () => { s.CaptureRecordMousePointer = !s.CaptureRecordMousePointer; s.Save(); RefreshStatus(); });
                pointerChecks.Add(item);
                return item;
            }
        }

        /// <summary>
        /// Syncs one Start Timer submenu's checks and its header's "⏱ Start Timer: …" state label.
        /// <paramref name="current"/> is whatever delay is in effect; only the item whose delay matches
        /// it is checked.
        /// </summary>
        static void SyncTimer(MenuItem parent, int current)
        {
            foreach (var item in parent.Items.OfType<MenuItem>())
            {
                // Tag holds the delay in seconds; a delay not among the choices leaves every item
                // unchecked while the header still shows it.
                item.IsChecked = item.Tag is int v && v == current;
            }
            // The header carries the live value so it can be read without opening the submenu,
            // e.g. 60 shows "1 min", 5 shows "5 s", 0 or below shows "Off".
            parent.Header = current > 0 ? "⏱ Start Timer: " + (current == 60 ? "1 min" : current + " s") : "⏱ Start Timer: Off";
        }

        static MenuItem Item(string header, string? tip = null, Action? onClick = null)
        {
            var mi = new MenuItem { Header = header };
            if (tip != null)
                ToolTip.SetTip(mi, tip);
            if (onClick != null)
                mi.Click += (_, _) => { Console.WriteLine($"[menu] {header}"); try { onClick(); } catch (Exception ex) { Console.WriteLine($"[menu] '{header}' FAILED: {ex.GetType().Name}: {ex.Message}"); } };
            return mi;
        }

        /// <summary>
        /// A check/bullet toggle item: <paramref name="toggle"/> runs on click and the caller refreshes
        /// <c>IsChecked</c>. <c>StaysOpenOnClick</c> keeps the submenu open so the check state can be seen.
        /// </summary>
        static MenuItem Check(string header, string tip, Action toggle)
        {
            // StaysOpenOnClick lets the user see the check flip and keep changing options before
            // picking an action.
            var mi = new MenuItem { Header = header, ToggleType = MenuItemToggleType.CheckBox, StaysOpenOnClick = true };
            ToolTip.SetTip(mi, tip);
            // Same guard as Item: a throwing toggle is logged rather than propagated, and
            // RefreshStatus is skipped if the toggle throws before reaching it.
            mi.Click += (_, _) => { try { toggle(); } catch (Exception ex) { Console.WriteLine($"[menu] '{header}' FAILED: {ex.GetType().Name}: {ex.Message}"); } };
            return mi;
        }
    }

    /// <summary>
    /// Tiny transparent-window chrome helpers for the region selector and webcam window — kept out
    /// of those Window classes so each one is only about its own logic.
    /// </summary>
    static class OverlayKit
    {
        /// <summary>Borderless, transparent, topmost window with no taskbar entry.</summary>
        public static void MakeBorderless(Window w)
        {
            w.WindowDecorations = WindowDecorations.None;
            w.Background = Brushes.Transparent;
            // The transparency hint is needed along with the transparent background for the window
            // to show what is behind it.
            w.TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
            w.Topmost = true;             // keep the webcam window / status pill above other windows
            w.ShowInTaskbar = false;
            w.CanResize = false;
            // Manual startup location so callers can place the window at exact desktop
            // coordinates.
            w.WindowStartupLocation = WindowStartupLocation.Manual;
        }

        /// <summary>
        /// A dark pill-shaped flat button with white text; <paramref name="padding"/> is chosen by the caller.
        /// </summary>
        public static Button PillButton(string text, Color bg, Thickness padding, string? tip = null)
        {
            var b = new Button
            {
                Content = text,
                FontSize = 12,
                Padding = padding,
                Background = new SolidColorBrush(bg),
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
                // A pill must hug its text even when its parent stretches it cross-axis.
                VerticalAlignment = VerticalAlignment.Center,
                MinHeight = 0,
            };
            if (tip != null) ToolTip.SetTip(b, tip);
            return b;
        }

        /// <summary>The floating pill-shaped container with a soft drop shadow.</summary>
        public static Border Pill(Control child)
        {
            return new Border
            {
                Background = PillBg,
                CornerRadius = new CornerRadius(8),
                Child = child,
                BoxShadow = new BoxShadows(new BoxShadow
                {
                    OffsetX = 0, OffsetY = 2, Blur = 8,
                    Color = Color.FromArgb(128, 0, 0, 0)
                }),
                Margin = new Thickness(8),
            };
        }

        /// <summary>
        /// Alpha 230 of 255 keeps the pill mostly opaque with a little of the background showing
        /// through.
        /// </summary>
        public static readonly IBrush PillBg = new SolidColorBrush(Color.FromArgb(230, 30, 30, 30));

        /// <summary>
        /// The full virtual-desktop rectangle. Uses <see cref="ScreenGrab.GetVirtualScreenRect"/> first,
        /// falls back to the union of the window's screens' bounds when that returns nothing usable,
        /// and to 1920×1080 when there are no screens at all.
        /// </summary>
        public static CaptureRect VirtualScreen(Window any)
        {
            var (x, y, w, h) = ScreenGrab.GetVirtualScreenRect();
            // A zero or negative width or height counts as no answer, and the screen-union
            // fallback is used instead.
            if (w > 0 && h > 0)
                return new CaptureRect(x, y, w, h);

            // The sentinels only survive when there are no screens, which the check below uses to
            // detect that case.
            int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
            foreach (var s in any.Screens.All)
            {
                minX = Math.Min(minX, s.Bounds.X);
                minY = Math.Min(minY, s.Bounds.Y);
                maxX = Math.Max(maxX, s.Bounds.Right);
                maxY = Math.Max(maxY, s.Bounds.Bottom);
            }
            if (minX != int.MaxValue)
                return new CaptureRect(minX, minY, maxX - minX, maxY - minY);
            return new CaptureRect(0, 0, 1920, 1080);  // last-resort fallback
        }
    }
}
