using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using ZaldeDor.Settings;

namespace ZaldeDor.Info;

/// <summary>
/// The two-tier tooltip card — hover shows a plain-language SHORT line;
/// holding <b>Shift</b> unrolls the full LONG explanation, and the FULL
/// text copies to the clipboard when it does.
///
/// HOW IT WIRES, with zero per-call-site code: <see cref="Install"/> hooks
/// <c>ToolTip.ToolTipOpeningEvent</c> — the one chokepoint every hover
/// tooltip passes through. There it either (a) suppresses a menu tooltip
/// when tooltips or menu tooltips are turned off, or (b) wraps the tip
/// content as a two-part <see cref="Card"/>. Raw string tips are converted
/// too, so every tooltip in the app gets the unrolling behavior without a
/// single edit at its assignment site (Create() is the escape hatch for a
/// call site that wants the short wording to differ from the derived one).
///
/// SHIFT DETECTION: X11RawKeys reports Shift_L/Shift_R press state here as
/// plain booleans; a 90ms poll during a hover checks them.
/// </summary>
public static class TwoTierTooltip
{
    /// <summary>
    /// The (short, long) pair that turns a plain tooltip string INTO the
    /// two-part unrolling card. <paramref name="canCopy"/>=false keeps the
    /// unrolling behavior but drops the copy-hint/copy affordance, for the
    /// handful of hover tips that aren't meant to be pasted anywhere.
    /// </summary>
    public static Card Create(string shortText, string longText, bool canCopy = true) =>
        new(shortText, longText, canCopy);

    // ================================================================
    // SHIFT STATE — set from the raw key hook; the volatile bools are the
    // thread-safe hand-off.
    // ================================================================

    private static bool _installed;
    /// <summary>
    /// Written from the raw key hook and read from UI-thread timers; volatile keeps each read
    /// current without a lock.
    /// </summary>
    private static volatile bool _shiftL, _shiftR;
    private static bool ShiftHeld => _shiftL || _shiftR;

    // ================================================================
    // INSTALL (called once, before any window builds)
    // ================================================================

    public static void Install()
    {
        // Guards against a second Install adding a second set of class handlers and a second key
        // subscription.
        if (_installed) return;
        _installed = true;

        // Class handlers fire for every Control, so every tooltip is caught without per-control
        // wiring.
        ToolTip.ToolTipOpeningEvent.AddClassHandler<Control>(
            OnOpening, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        ToolTip.ToolTipClosingEvent.AddClassHandler(typeof(Control),
            (s, e) => OnClosing((Control)s!, e), RoutingStrategies.Direct | RoutingStrategies.Bubble);

        ZaldeDor.Platform.X11RawKeys.RawInput += e =>
        {
            if (e.Kind != ZaldeDor.Platform.RawInputKind.KeyDown &&
                e.Kind != ZaldeDor.Platform.RawInputKind.KeyUp) return;
            bool down = e.Kind == ZaldeDor.Platform.RawInputKind.KeyDown;
            // Left and right Shift are tracked apart so releasing one while holding the other
            // still counts as held.
            if (e.KeyName == "Shift_L") _shiftL = down;
            else if (e.KeyName == "Shift_R") _shiftR = down;
        };
    }

    /// <summary>
    /// Derives the short line from a plain tip: the text before the first
    /// dash separator, else the first sentence when it is short, else the
    /// text itself cut to 57 characters plus an ellipsis.
    /// </summary>
    public static string ShortFrom(string text)
    {
        text = text.Trim();
        foreach (string sep in new[] { " — ", " – ", " - " })
        {
            int at = text.IndexOf(sep, System.StringComparison.Ordinal);
            // at > 0 skips a separator at position 0, which would give an empty short line.
            // Example: "Save — writes the file" gives "Save".
            if (at > 0) return text[..at].Trim();
        }
        int dot = text.IndexOf('.');
        // A period at index 60 or later falls through to truncation, so the short line stays near
        // 60 characters.
        if (dot > 0 && dot < 60) return text[..dot].Trim();
        // 57 characters plus the ellipsis keeps a cut line at 58 characters, under the 60 limit.
        return text.Length <= 60 ? text : text[..57] + "…";
    }

    // ================================================================
    // HANDLERS
    // ================================================================

    private static void OnOpening(Control c, CancelRoutedEventArgs e)
    {
        // An exception here would escape into tooltip opening; logging it just leaves that tip as
        // it was.
        try
        {
            var s = AppSettings.Current;
            // A tooltip inside a menu goes unanswered when tooltips or menu
            // tooltips are turned off.
            if (IsInMenu(c) && (!s.ShowTooltips || !s.ShowMenuTooltips))
            {
                // Cancelling stops the tooltip from opening at all, rather than showing it empty.
                e.Cancel = true;
                return;
            }
            var raw = ToolTip.GetTip(c);
            // The existing string-tip values stay valid; convert in place so
            // nothing needs editing at the call site.
            if (raw is not Card card)
            {
                // Whitespace-only or non-string tips are left as they are; only non-empty strings
                // become cards.
                if (raw is string text && text.Trim().Length > 0)
                    card = new Card(ShortFrom(text), text.Trim(), true);
                else
                    return; // empty tip: nothing to wrap
                // Storing the card back means the next hover finds a Card and skips the
                // conversion.
                ToolTip.SetTip(c, card);
            }
            Begin(card, c);
        }
        catch (System.Exception ex)
        {
            System.Console.WriteLine($"[tooltip] {ex.Message}");
        }
    }

    private static void OnClosing(Control c, RoutedEventArgs e)
    {
        // Closing stops both timers so a hidden card cannot unroll or copy later.
        if (ToolTip.GetTip(c) is Card card) Stop(card);
    }

    // A hover tooltip inside a MenuItem/MenuBase is a menu-item tooltip —
    // the toggle-gated family — as opposed to a panel-header button or
    // value-pill tooltip, which live outside any menu and are unaffected.
    private static bool IsInMenu(Control c)
    {
        // Walks logical parents up to the root; any MenuItem or MenuBase ancestor makes it a menu
        // tip.
        StyledElement? node = c;
        while (node is not null)
        {
            if (node is MenuItem or MenuBase) return true;
            node = node.Parent;
        }
        return false;
    }

    // ================================================================
    // EXPAND / COLLAPSE
    // ================================================================

    private static void Begin(Card card, Control owner)
    {
        Stop(card); // a leftover timer from a previous hover must not unroll this one
        var s = AppSettings.Current;
        // Kept so the copy can reach the clipboard of the window the hover came from.
        card.Owner = TopLevel.GetTopLevel(owner);

        // A reused card starts collapsed and uncopied each hover, so each Shift hold copies once
        // per hover.
        card.Expanded = false; card.Copied = false;
        card.LongText.IsVisible = false;

        bool hasDetail = !string.Equals(card.Long, card.Short,
            System.StringComparison.Ordinal);
        // When long and short are identical there is nothing to unroll, so no hint and no timers.
        if (!s.ExpandableTooltips || !hasDetail) { card.Hint.IsVisible = false; return; }

        card.Hint.IsVisible = true;
        card.Hint.Text = card.CanCopy ? "Hold Shift for details + copy"
                                      : "Hold Shift for details";

        // Shift already held at hover start unrolls at once, delay or not.
        if (ShiftHeld) { Expand(card, byShift: true); return; }

        // Detail delay (settings): after this much hover with no Shift press
        // the card unrolls on its own, without a copy.
        if (s.TooltipExpandDelayMs > 0)
        {
            card.Delay = new DispatcherTimer
                { Interval = System.TimeSpan.FromMilliseconds(s.TooltipExpandDelayMs) };
            card.Delay.Tick += (_, _) =>
            {
                // The timer is one-shot, stopped before expanding so it doesn't fire again.
                card.Delay?.Stop();
                Expand(card, byShift: false);
            };
            card.Delay.Start();
        }

        // The poll that watches for Shift during the hover: 90ms.
        card.ShiftPoll = new DispatcherTimer
            { Interval = System.TimeSpan.FromMilliseconds(90) };
        // Keeps polling after an auto-expand, so Shift still triggers the copy later.
        card.ShiftPoll.Tick += (_, _) => { if (ShiftHeld) Expand(card, byShift: true); };
        card.ShiftPoll.Start();
    }

    private static void Expand(Card card, bool byShift)
    {
        card.Delay?.Stop();
        card.Expanded = true;
        card.LongText.IsVisible = true;
        // A card that can't copy has nothing left to wait for once unrolled, so the poll stops and
        // the hint is hidden.
        if (!card.CanCopy) { card.Hint.IsVisible = false; card.ShiftPoll?.Stop(); return; }
        // An expand by delay keeps the poll running and only changes the hint, leaving the copy
        // for a later Shift press.
        if (!byShift) { card.Hint.Text = "Shift to copy"; return; }

        card.ShiftPoll?.Stop();
        // Copied stops a repeat when Shift is held again in the same hover.
        if (card.Copied) return;
        card.Copied = true;
        // The FULL text: the long wording when it already begins with the
        // short line, otherwise short + long.
        string full = card.Long.StartsWith(card.Short, System.StringComparison.Ordinal)
            ? card.Long
            : card.Short + "\n\n" + card.Long;
        // The copy is started without awaiting; any failure is reported through the hint, not
        // thrown.
        _ = CopyAsync(card, full);
    }

    private static async System.Threading.Tasks.Task CopyAsync(Card card, string text)
    {
        try
        {
            // With no owner or clipboard it falls through to the "busy" message too.
            var clip = card.Owner?.Clipboard;
            if (clip is not null)
            {
                await ClipboardExtensions.SetTextAsync(clip, text);
                card.Hint.Text = "✓ Copied to clipboard";
                return;
            }
        }
        catch { /* clipboard busy — announce it below, don't throw up */ }
        card.Hint.Text = "Couldn't copy — clipboard busy";
    }

    private static void Stop(Card card)
    {
        card.Delay?.Stop(); card.ShiftPoll?.Stop();
        // Nulling the fields lets Expand's null-conditional calls skip timers that are already
        // stopped.
        card.Delay = null; card.ShiftPoll = null;
    }

    // ================================================================
    // THE CARD — the inline tooltip content that the (short, long) pair
    // converts a string tip INTO.
    // ================================================================

    public sealed class Card : StackPanel
    {
        internal readonly TextBlock ShortText, LongText, Hint;
        internal readonly string Short, Long;
        internal readonly bool CanCopy;
        internal bool Expanded, Copied;
        internal DispatcherTimer? Delay, ShiftPoll;
        internal TopLevel? Owner;

        internal Card(string shortText, string longText, bool canCopy)
        {
            Short = shortText; Long = longText; CanCopy = canCopy;
            // 360 pixels keeps the wrapped text to a few lines.
            MaxWidth = 360; // tooltips read as a line or three, never a column

            ShortText = new TextBlock { Text = shortText, FontWeight = FontWeight.SemiBold,
                                        TextWrapping = TextWrapping.Wrap };
            LongText = new TextBlock { Text = longText, TextWrapping = TextWrapping.Wrap,
                                       Opacity = 0.92, Margin = new Thickness(0, 4, 0, 0),
                                       IsVisible = false };
            Hint = new TextBlock { FontSize = 9, FontStyle = FontStyle.Italic,
                                   Opacity = 0.55, Margin = new Thickness(0, 4, 0, 0) };

            Children.Add(ShortText);
            Children.Add(LongText);
            Children.Add(Hint);
        }
    }
}
