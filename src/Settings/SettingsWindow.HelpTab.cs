/*
 * Builds the Help tab of the settings window as one vertical stack, in order: a version title, a
 * safety note section, buttons for help, the manual and licensing, a licence or trial status line,
 * an Updates section, a Diagnostics section, a quick reference built partly from the user's mouse
 * bindings, data-safety and platform notes, and the legal texts. Checkboxes are bound to
 * properties of S by name, so the tab reads and writes the live settings object. The same partial
 * class also holds the save-timer and window lifecycle handlers, which flush pending saves and
 * clear the static _current reference. A DockButton helper builds async buttons for other tabs.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using ZaldeDor.Bindings;

namespace ZaldeDor.Settings;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Twenty-four colours in #AARRGGBB form, six per row, all with alpha FF and so fully opaque.
    /// </summary>
    private static readonly string[] Palette =
    {
        "#FF000000","#FF1F2937","#FF4B5563","#FF9CA3AF","#FFE5E7EB","#FFFFFFFF",
        "#FF001530","#FF0078D7","#FF3B82F6","#FF06B6D4","#FF14B8A6","#FF22C55E",
        "#FF84CC16","#FFEAB308","#FFF97316","#FFEF4444","#FFEC4899","#FFA855F7",
        "#FF7C3AED","#FF1976D2","#FF00796B","#FFC2185B","#FFE64A19","#FF43A047",
    };

    // ---------------- Help ----------------
    private void BuildHelpTab()
    {
        // Every element below is added to the panel returned by Tab; the same object is also kept
        // in _helpTab.
        var tab = _helpTab = Tab("Help", "#0288D1");

        // Reads attributes from the assembly that contains this window, so the shown version is
        // the one this build was stamped with.
        var asm = typeof(SettingsWindow).Assembly;
        // Prefer the informational version, which can carry a suffix, and fall back to the numeric
        // assembly version. If neither exists, the version is empty and the Trim below leaves the
        // title as "CymeRex for Linux".
        string? rawVersion = asm.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
            .OfType<AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion
            ?? asm.GetName().Version?.ToString();
        // Show only what precedes the '+' (SemVer build metadata).
        string version = rawVersion ?? "";
        // A '+' at index 0 is not cut, because that would leave an empty string. For example,
        // "1.4.2+abc123" gives meta 5 and becomes "1.4.2".
        int meta = version.IndexOf('+');
        if (meta > 0) version = version.Substring(0, meta);

        // Trim only matters when the version is empty, where it drops the trailing space after the
        // product name.
        var title = new TextBlock { Text = ("CymeRex for Linux " + version).Trim(), FontSize = 12, FontWeight = FontWeight.Bold, Margin = new Thickness(0, 0, 0, 12), Foreground = Brush("#29A8E8") };
        tab.Children.Add(title);

        // Sec creates the titled section and returns its panel, which SafetyReviewLines then
        // fills.
        SafetyReviewLines(Sec(tab, "🛡️ AI Models Used for Safety & Quality Control (development-time code review only)", "#43A047"));

        // This button is adjusted after Btn returns, with bold text and extra padding, so it
        // stands out from the two buttons beside it.
        Button globals = Btn("📖 Global shortcuts and info", onClick: () => Info.HelpViewerWindow.ShowHelp("Global"));
        globals.FontWeight = FontWeight.Bold;
        globals.Padding = new Thickness(8, 6);
        // The licence button's label is chosen by IsLicensed once, when the tab is built. Either
        // label opens the same LicenseDialog.
        Buttons(tab, globals, Btn("📄 Full Keyboard & Mouse Manual (PDF)",
            onClick: () => Info.ManualHelper.Open(Info.ManualHelper.GetManualPdfPath())),
            Btn(Licensing.LicenseManager.IsLicensed() ? "🔑 License" : "🔑 Activate License", "Enter a license key, or see and deactivate the one on this machine.", () => new Licensing.LicenseDialog().Show()));
        // Only one of the two branches adds lines. Licensed users see the edition and holder, and
        // everyone else sees trial or free-tier text.
        if (Licensing.LicenseManager.IsLicensed())
        {
            // Blank or whitespace-only edition and email values are skipped, so no empty or
            // half-filled line appears.
            if (!string.IsNullOrWhiteSpace(S.LicenseEditionLabel))
                Note(tab, S.LicenseEditionLabel, 11, new Thickness(0, 0, 0, 2));
            if (!string.IsNullOrWhiteSpace(S.LicenseHolderEmail))
                Note(tab, "Licensed to: " + S.LicenseHolderEmail, 10, new Thickness(0, 0, 0, 6), "#7D8FA3");
        }
        else
            Note(tab, Licensing.LicenseManager.IsTrialActive()
                ? "Full version demo: " + Licensing.LicenseManager.FormatDaysHours(Licensing.LicenseManager.TrialHoursRemaining()) + " of running time left, then CymeRex continues on the free version."
                : "Free version. " + Licensing.FeatureTier.FreeTierSummary, 10, new Thickness(0, 0, 0, 6), "#7D8FA3");


        // Reserved insertion point for asynchronous results (update availability).
        var updSec = Pending(Sec(tab, "🔄 Updates", "#00796B", top: 4), "UpdateCheck");
        // The notes and tooltips in this section describe the update behaviour as fixed text.
        // Nothing here reads or enforces it, so they must be edited by hand if that behaviour
        // changes.
        Note(updSec, "Updating is one click: CymeRex downloads the new build, verifies its signature, installs it and comes right back — settings, panels and license kept. The check only fetches the public build list; no license data or identifiers are sent.");
        // nameof ties each checkbox to its settings property at compile time, so renaming the
        // property cannot silently break the binding.
        Row(updSec, "Check for updates automatically:", new TT("Automatic Update Check", "Off by default. When on, CymeRex checks once a day at startup and only shows a prompt if a newer version exists — you still choose Update Now, Later, or Skip."), Chk(S, nameof(S.UpdateCheckAutomatically), "Check for a newer version once a day at startup."));
        // The tooltip says this option is ignored while the automatic check is on; that precedence
        // is not applied here, only described.
        Row(updSec, "Notify me of updates:", new TT("Update Notification Only", "Off by default. The same once-a-day check, but when a newer version exists you only get a small toast notification — click it if you want the update prompt. Ignored when the automatic check above is on (that one already shows the prompt)."), Chk(S, nameof(S.UpdateNotifyOnly), "Show a small toast when a newer version exists, instead of the update prompt."));
        // The leading spaces and arrow in the label indent this row under the ones above, to show
        // it refines the update check.
        Row(updSec, "  ↳ Tell it which version I have:", new TT("Report my version when checking", "Off by default, and entirely your choice. The update check already asks for the current version list; with this on it also says which CymeRex version is asking — the same way every web browser names itself when it loads a page. That is the whole of it: a version number. Nothing about you, your computer, your files or what you do in CymeRex is sent, and none of that is ever collected whether this is on or off.", "Why it is worth turning on: it is the only way to know how many people are still on older builds, and whether an update actually reached them — which is what decides when an old version can stop being supported."), Chk(S, nameof(S.UpdateCheckReportVersion), "Include this CymeRex version number in the update check. Nothing else is sent."));
        // Placeholder only: the button does nothing by itself.
        Buttons(updSec, Btn("🔄 Check for Updates Now",
            onClick: () => { }));

        // The notes below describe what the diagnostic log records and hides. Like the update
        // texts, they are static strings and must match the logging code by hand.
        var diagSec = Sec(tab, "🩺 Diagnostics (for reporting a bug)", "#C2185B", top: 4);
        Note(diagSec, "Records what CymeRex does and decides — every menu item and action it runs, what succeeded, what failed and why, and what this desktop allows — with a header naming your CymeRex version, distribution and desktop, into one local file you can send with a bug report, instead of describing the problem from memory. Leave it off for normal use.");
        Note(diagSec, "Your typing is never recorded. Where keys are logged, letters, digits and punctuation appear only as \"a letter\" or \"a digit\" — the file cannot reveal what you typed. Nothing is ever sent anywhere: this writes one file on your computer, and sending it to anyone is entirely your choice.", 10, colour: "#E0457F");
        Row(diagSec, "Record a diagnostic log:", new TT("Diagnostic Logging", "Turn on, reproduce the problem, then turn off and send the log. Off by default and never switched on by CymeRex itself. Keys are recorded by class only — never the character you typed — and the file never leaves your computer unless you send it."), Chk(S, nameof(S.DiagnosticLoggingEnabled), "Record diagnostics to a local log file."));
        // The status line is kept in a field so that it can be refreshed later; the Clear Log
        // handler calls RefreshDiagStatus right after deleting.
        _diagStatus = DiagnosticStatusLine(diagSec);
        // The log is viewed inside CymeRex; the folder still opens for moving the file by hand.
        Buttons(diagSec, Btn("🔎 View Log", "Show the diagnostic log inside CymeRex: filter it, follow new lines, copy or export it.", Info.DiagnosticLogWindow.ShowViewer, 110),
            Btn("📂 Open Log Folder", "Open the folder containing the diagnostic log and select it.", OpenDiagnosticFolder, 140),
            Btn("📋 Copy Log Path", "Copy the full path of the diagnostic log to the clipboard.",
                () => CopyText(Info.DiagnosticLog.LogPath), 130),
            Btn("🗑 Clear Log", "Delete the current diagnostic log so the next run starts clean.",
                () => { Info.DiagnosticLog.Clear(out _); RefreshDiagStatus(); }, 110));
        // Quick Reference on top; Legal at the bottom.
        var quick = new TextBlock { Text = "Quick Reference", FontSize = 13, FontWeight = FontWeight.Bold, Foreground = Brush("#29A8E8"), Margin = new Thickness(0, 12, 0, 10) };
        // A second heading, styled like the title, separates the settings-like sections above from
        // the reference text below.
        tab.Children.Add(quick);

        // The first four sections are fixed text, for gestures that do not come from the
        // click-binding list.
        Section("Opening CymeRex",
            "• Mouse Toggle: Click the forward mouse button to show/hide.",
            "• Ctrl + Alt + Space: Show/hide from the keyboard.");
        Section("Floater Dot",
            "• Left-Click: Toggle panels.",
            "• Right-Click: Open CymeRex Menu.",
            "• Left-Drag: Move the dot.",
            "• Middle-Click: Press the Super key (the desktop launcher). Swap Floater Buttons swaps it with Right-Click.");
        Section("Panel Management",
            "• Drag Title: Move panels freely.");
        // These three sections are generated from the current bindings, so they change when the
        // user rebinds a mouse gesture.
        Section("Open Apps", GestureLines(PanelKind.OpenApps));
        Section("Files Panel", GestureLines(PanelKind.Files));
        Section("User Apps", GestureLines(PanelKind.UserApps));
        Section("Notepad Panel",
            "• Auto-Save: Everything is saved as you type.",
            "• Ctrl+F: Open inline search.");

        // Unlike the other sections, this one is stored in a field. The FactLine calls that follow
        // take no parent argument.
        _crash = Sec(tab, "Crash Recovery & Data Safety", "#0288D1", top: 6);
        Note(_crash, "CymeRex writes its settings so that a crash, power loss or unexpected shutdown can never leave you with a half-written file.");
        // These facts describe atomic saving and the .bad-N recovery files as plain text; nothing
        // here checks them against the settings code.
        FactLine("Atomic save", "Settings are written to a temporary file in the same folder, flushed to disk, then renamed over settings.json in one step. A crash mid-save leaves the previous file untouched.");
        FactLine("Unreadable file", "If settings.json cannot be parsed at startup it is kept as settings.json.bad-1 (then -2, ...) and CymeRex starts with defaults, telling you where the old file went. It is never deleted.");
        FactLine("Unreachable file", "If the file exists but cannot be read (permissions, an unmounted drive), CymeRex runs on defaults and leaves the file exactly where it is.");
        FactLine("Data location", "All files are in ~/.config/cymerex (or $XDG_CONFIG_HOME/cymerex). No data is written anywhere else during normal operation.");

        // This section holds only one explanatory note and no controls.
        var plat = Sec(tab, "If Something Doesn't Work", "#0288D1", top: 6);
        // The text says unsupported features are hidden rather than shown broken; that hiding is
        // done elsewhere, not in this tab.
        Note(plat, "Some features depend on the desktop CymeRex runs on. Listing, activating and closing other programs' windows, placing panels at the pointer, global hotkeys and screen capture are all things the display server and window manager must allow; X11 desktops allow nearly all of them, Wayland desktops far fewer, and remote-desktop sessions fewer still. CymeRex checks what this desktop provides and hides whatever it cannot do rather than showing it broken. A small number of functions also depend on your hardware (for example mice without thumb buttons). These are platform and hardware constraints, not defects in CymeRex.");

        // Legal
        tab.Children.Add(new Rectangle { Height = 1, Fill = Brush("#444444"), Margin = new Thickness(0, 16, 0, 10) });
        // The top margin is 0 because the divider rectangle just above already supplies 16 above
        // and 10 below.
        var lgl = new TextBlock { Text = "Legal", FontSize = 13, FontWeight = FontWeight.Bold, Foreground = Brush("#29A8E8"), Margin = new Thickness(0, 0, 0, 6) };
        tab.Children.Add(lgl);

        // The legal sections use top 0 for the first and 10 for the rest, so the first one sits
        // right under the Legal heading.
        var tos = Sec(tab, "Terms of Service (User Agreement)", "#00796B", top: 0);
        Legal(tos, "Acceptable Use: ", "By using CymeRex, you agree to use it only for lawful purposes. You are solely responsible for any content or data you manage, transfer, or process through CymeRex.");
        Legal(tos, "Termination: ", "Your right to use CymeRex terminates automatically if you breach any of its terms or engage in unauthorized distribution. Upon termination, you must cease all use and destroy all copies of the Software.");

        var eula = Sec(tab, "End User License Agreement (EULA)", "#00796B", top: 10);
        Legal(eula, "License Grant: ", "You are granted a personal, non-exclusive, non-transferable license to install and use CymeRex on computers you own or control, for personal or internal business purposes only.");
        Legal(eula, "Restrictions: ", "You may not distribute, resell, sublicense, reverse engineer, decompile, modify, or create derivative works from the Software, or remove any proprietary notices.");
        Legal(eula, "Disclaimer of Warranties: ", "THE SOFTWARE IS PROVIDED \"AS IS\" WITHOUT WARRANTY OF ANY KIND. THE AUTHOR DISCLAIMS ALL WARRANTIES, EXPRESS OR IMPLIED, INCLUDING MERCHANTABILITY, FITNESS FOR A PARTICULAR PURPOSE, AND NON-INFRINGEMENT. YOUR USE IS AT YOUR SOLE RISK.");
        Legal(eula, "System-Dependent Functionality: ", "Certain features depend on your display server (X11 or Wayland), window manager and desktop environment, and on your hardware, drivers, and session type. Feature differences or limitations arising from these operating-system or hardware constraints are inherent to the platform, are not defects in the Software, and do not constitute grounds for warranty claims.");
        Legal(eula, "Limitation of Liability: ", "TO THE MAXIMUM EXTENT PERMITTED BY LAW, THE AUTHOR SHALL NOT BE LIABLE FOR ANY INDIRECT, INCIDENTAL, SPECIAL, CONSEQUENTIAL, OR PUNITIVE DAMAGES, INCLUDING LOSS OF DATA OR PROFITS, ARISING FROM YOUR USE OR INABILITY TO USE THE SOFTWARE. TOTAL LIABILITY SHALL NOT EXCEED THE AMOUNT PAID FOR THE SOFTWARE OR US $50, WHICHEVER IS GREATER.");
        Legal(eula, "No Affiliation: ", "CymeRex and its author are independent of all third-party technologies referenced in this software. CymeRex is not affiliated with, associated with, endorsed by, or sponsored by any Linux distribution, desktop environment project, or other third-party technology provider. All third-party product names and trademarks belong solely to their respective owners and are referenced only to describe the technologies the software interacts with.");

        var priv = Sec(tab, "Privacy Policy", "#00796B", top: 10);
        Legal(priv, "Data Collection: ", "CymeRex does not collect, transmit, or share any personal information or usage data with the developer or any third party, and keeps no record of what you do in it. All user data, settings, layouts, and states are stored exclusively on your local computer.");
        // This text lists the network connections by name. It is the user-facing statement, so it
        // must change whenever a connection is added or removed.
        Legal(priv, "Network Connectivity: ", "CymeRex works without an internet connection. On its own it makes only the connection listed under Settings › Privacy › \"What CymeRex Sends Automatically\": a local-network discovery notice that never leaves your network. If you choose to use the optional Network Messaging feature (Network tab), text and files you explicitly send go directly, peer-to-peer and encrypted, to the contact you specify — never through any intermediary server operated by the developer. The optional OBS Control panel connects only to the OBS Studio WebSocket address you configure (your own computer by default) — CymeRex is not affiliated with the OBS Project and does not include or distribute OBS Studio. The remaining connections are user-triggered buttons, such as \"Check Public IP\" (ipify.org) and the Who Is lookup (public whois servers).");

        // These three closing notes go straight onto the tab rather than into a section, so they
        // appear unframed at the very end.
        Note(tab, "The full legal agreements are included in the documentation distributed with this software.", 9, new Thickness(0, 10, 0, 2));
        Note(tab, "CymeRex is AI-free: no AI models or functions are built in or attached, and it never contacts an AI service.", 9, new Thickness(0, 0, 0, 2));
        Note(tab, "CymeRex  •  Copyright © 2026  •  All settings and data are stored locally on this machine only.", 9, new Thickness(0, 0, 0, 6));
    }

    // Help lists what is bound in S.Clicks.All rather than a fixed text, so it matches the user's bindings.
    private string[] GestureLines(PanelKind kind)
    {
        // Bindings with Action None are dropped, so cleared slots do not appear. Sorting by
        // modifiers and then button, both by their enum values, keeps the list order stable
        // between builds. Each line is built by BindingRow.Describe plus the action name turned
        // into spaced words.
        var lines = S.Clicks.All
            .Where(b => b.Panel == kind && b.Action != PanelAction.None)
            .OrderBy(b => b.Modifiers).ThenBy(b => b.Button)
            .Select(b => $"• {BindingRow.Describe(b.Panel, b.Button, b.Modifiers)}: {Spaced(b.Action.ToString())}.")
            .ToArray();
        // With no bindings left for the panel, the section still gets one line, which points to
        // the keybind editor instead of showing nothing.
        return lines.Length > 0 ? lines : new[] { "• (no mouse gestures bound — see Inputs › Keybind Editor)" };
    }

    // Enum members are PascalCase ("ZoomCorner").
    private static string Spaced(string pascal)
    {
        // The extra 8 characters of capacity leave room for the inserted spaces; the builder grows
        // anyway if more are needed.
        var sb = new System.Text.StringBuilder(pascal.Length + 8);
        for (int i = 0; i < pascal.Length; i++)
        {
            // A space goes before an uppercase letter only when the letter before it is not
            // uppercase, so a run of capitals stays together. For example, in "ZoomCorner" at i =
            // 4, 'C' follows 'r', so a space is added.
            if (i > 0 && char.IsUpper(pascal[i]) && !char.IsUpper(pascal[i - 1])) sb.Append(' ');
            // Every uppercase letter after the first is lowercased, so "ZoomCorner" becomes "Zoom
            // corner" and "OpenURL" becomes "Open url". The first character is copied as it is.
            sb.Append(i > 0 && char.IsUpper(pascal[i]) ? char.ToLowerInvariant(pascal[i]) : pascal[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Adds one wrapping paragraph with a bold lead-in followed by the body text, both inside a
    /// single TextBlock.
    /// </summary>
    private static void Legal(Panel parent, string lead, string text)
    {
        var tb = new TextBlock
        {
            FontSize = 10,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 4),
            Foreground = Brush("#C8D3DF"),
        };
        // Two Runs in one InlineCollection let the bold lead and the plain text flow and wrap as
        // one paragraph instead of two stacked blocks.
        tb.Inlines = new Avalonia.Controls.Documents.InlineCollection
        {
            new Avalonia.Controls.Documents.Run(lead) { FontWeight = FontWeight.Bold },
            new Avalonia.Controls.Documents.Run(text),
        };
        parent.Children.Add(tb);
    }

    /// <summary>
    /// The set is shared by all instances because it is static. The ordinal comparer sorts feature
    /// names byte-wise and ignores culture, and a duplicate name is stored only once.
    /// </summary>
    private static readonly System.Collections.Generic.SortedSet<string> _pendingFeatures =
        new(StringComparer.Ordinal);

    /// <summary>
    /// The timer is stopped before flushing, so one tick causes one flush and it does not fire
    /// again until it is started once more.
    /// </summary>
    private void OnSaveTimerTick(object? s, System.EventArgs e)
    {
        _saveTimer.Stop();
        FlushSaves();
    }
    /// <summary>
    /// Closing flushes any pending saves, so changes still waiting on the timer are written before
    /// the window goes away.
    /// </summary>
    private void OnWindowClosing(object? s, WindowClosingEventArgs e) => FlushSaves();
    /// <summary>
    /// _current is cleared only if it still refers to this window, so closing an older instance
    /// cannot null out a newer one.
    /// </summary>
    private void OnWindowClosed(object? s, System.EventArgs e) { if (_current == this) _current = null; }
    /// <summary>
    /// Each pair maps a display label to the stored value. The values are strings typed as object,
    /// so a caller comparing them must compare against strings.
    /// </summary>
    private static readonly (string Label, object Value)[] BgTypes =
    {
        ("Theme (default)", "Theme"),
        ("Solid Color",     "Solid"),
        ("Gradient",        "Gradient"),
        ("Image",           "Image"),
    };

    /// <summary>
    /// Builds a fixed-width button, docks it to the given side of the row and adds it there. The
    /// 5-pixel gap sits on the side facing the rest of the row: the right side for Dock.Left and
    /// the left side otherwise.
    /// </summary>
    internal static Button DockButton(DockPanel row, string text, string tip, System.Func<System.Threading.Tasks.Task> click, double width, Dock dock = Dock.Left)
    {
        var btn = new Button
        {
            Content = text,
            Width = width,
            Margin = dock == Dock.Left ? new Thickness(0, 0, 5, 0) : new Thickness(5, 0, 0, 0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        Tip(btn, tip);
        // The click delegate returns a Task, and the async handler awaits it, so the work runs
        // without blocking the UI thread.
        btn.Click += async (_, _) => await click();
        // The dock side is an attached property on the button, and DockPanel reads it when it
        // arranges the row.
        DockPanel.SetDock(btn, dock);
        row.Children.Add(btn);
        // The button is returned so that callers can keep it and change it later, for example to
        // relabel or disable it.
        return btn;
    }
}
