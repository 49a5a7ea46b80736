using System;
using System.Collections.Generic;
using System.Linq;

namespace ZaldeDor.Platform;

/// <summary>
/// What the window manager owning the desktop supports (EWMH, the freedesktop
/// standard for "extended window manager hints").
///
/// On X11, window operations are messages to whichever window manager the user
/// runs - and a window manager only implements what it chooses to. So: don't
/// assume - read the capability atoms and degrade per feature.
/// </summary>
public sealed class EwmhCapabilities
{
    // Atoms from the EWMH spec. Names are the spec's.
    public const string ClientListAtom = "_NET_CLIENT_LIST";
    public const string ActiveWindowAtom = "_NET_ACTIVE_WINDOW";
    public const string CloseWindowAtom = "_NET_CLOSE_WINDOW";
    public const string WmStateAtom = "_NET_WM_STATE";
    public const string MaxHorzAtom = "_NET_WM_STATE_MAXIMIZED_HORZ";
    public const string MaxVertAtom = "_NET_WM_STATE_MAXIMIZED_VERT";
    public const string HiddenAtom = "_NET_WM_STATE_HIDDEN";
    /// <summary>
    /// Filled once in the constructor and never changed, so every Can* property answers from a
    /// fixed snapshot.
    /// </summary>
    private readonly HashSet<string> _atoms;

    public EwmhCapabilities(bool serverAvailable, bool wmPresent, string? wmName,
        IEnumerable<string> supported, string? problem)
    {
        ServerAvailable = serverAvailable;
        WindowManagerPresent = wmPresent;
        WindowManagerName = wmName;
        // Atom names are compared ordinally, so lookups are case-sensitive and
        // culture-independent, matching how X11 interns names. Duplicate names in the input
        // collapse to one entry.
        _atoms = new HashSet<string>(supported, StringComparer.Ordinal);
        // Sorted copy taken from the set rather than the input, so duplicates are already gone and
        // Supported.Count counts distinct atoms.
        Supported = _atoms.OrderBy(a => a, StringComparer.Ordinal).ToList();
        Problem = problem;
    }

    /// <summary>False when there is no X11 server to talk to at all.</summary>
    public bool ServerAvailable { get; }

    /// <summary>
    /// True when an EWMH window manager answered the root-window advertisement.
    /// False means requests are being made into the void.
    /// </summary>
    public bool WindowManagerPresent { get; }

    public string? WindowManagerName { get; }

    /// <summary>Every atom the root window advertised as supported, sorted.</summary>
    public IReadOnlyList<string> Supported { get; }

    /// <summary>Non-null when something prevented detection outright.</summary>
    public string? Problem { get; }

    /// <summary>True when the WM advertised this atom as supported.</summary>
    public bool Has(string atom) => _atoms.Contains(atom);

    /// <summary>Can enumerate top-level windows.</summary>
    public bool CanList => Has(ClientListAtom);

    /// <summary>Can focus a window.</summary>
    public bool CanActivate => Has(ActiveWindowAtom);

    /// <summary>Can close a window.</summary>
    public bool CanClose => Has(CloseWindowAtom);

    /// <summary>Can change _NET_WM_STATE - required for maximise.</summary>
    public bool CanChangeState => Has(WmStateAtom);

    /// <summary>Can maximise: needs both axes advertised to actually take effect.</summary>
    public bool CanMaximise => Has(WmStateAtom) && Has(MaxHorzAtom) && Has(MaxVertAtom);

    /// <summary>Can minimise (iconify). EWMH has no standard minimise atom,
    /// so it's gated on the WM being present at all.</summary>
    public bool CanMinimise => WindowManagerPresent;

    /// <summary>Human summary for the log.</summary>
    public string Summary
    {
        get
        {
            // Checked first: without a server the WM fields carry no meaning, so the status from
            // X11Windows is reported instead.
            if (!ServerAvailable) return "no X11 connection - " + X11Windows.Status;
            if (!WindowManagerPresent)
                return "no EWMH window manager detected - window control unavailable";
            // A present WM may leave its name unset or blank, so fall back to a placeholder rather
            // than print an empty prefix.
            var wm = string.IsNullOrWhiteSpace(WindowManagerName)
                ? "unnamed WM" : WindowManagerName;
            // Maximise and minimise are left out of the summary; the atom count shows how much
            // else was advertised.
            return $"{wm}: list {YN(CanList)}, activate {YN(CanActivate)}, " +
                   $"close {YN(CanClose)}, state {YN(CanChangeState)} ({Supported.Count} atoms)";
        }
    }

    /// <summary>
    /// Uppercase "NO" makes a missing feature stand out in the log line.
    /// </summary>
    private static string YN(bool b) => b ? "yes" : "NO";
}
