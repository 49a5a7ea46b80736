using System;
using System.Collections.Generic;

namespace ZaldeDor.Layouts;

/// <summary>
/// CymeRex's own operation history: each operation is pushed with a way to reverse it (undo) and a
/// way to do it again (redo). Undo moves the newest entry onto the redo list; anything new pushed
/// in between empties that list.
/// </summary>
public static class UndoService
{
    private sealed record Entry(string Description, Action Redo, Action Undo);

    /// <summary>Older entries fall off the bottom, so a long session does not keep every
    /// captured layout alive.</summary>
    private const int MaxEntries = 50;

    private static readonly List<Entry> _undo = new();
    private static readonly Stack<Entry> _redo = new();

    /// <summary>Set while an entry's own handler runs, so the operations it repeats (a delete
    /// that pushes its own entry) do not push again.</summary>
    private static bool _replaying;

    public static void Push(string description, Action redo, Action undo)
    {
        if (_replaying) return;
        _undo.Add(new Entry(description, redo, undo));
        if (_undo.Count > MaxEntries) _undo.RemoveAt(0);
        _redo.Clear();
    }

    public static void UndoLastOperation()
    {
        if (_undo.Count == 0) { Console.WriteLine("[undo] nothing to undo"); return; }
        var e = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        Replay("undo", e, e.Undo);
        _redo.Push(e);
    }

    public static void RedoLastOperation()
    {
        if (_redo.Count == 0) { Console.WriteLine("[undo] nothing to redo"); return; }
        var e = _redo.Pop();
        Replay("redo", e, e.Redo);
        _undo.Add(e);
    }

    /// <summary>The entry Undo would reverse, or null when there is none.</summary>
    public static string? PeekDescription() => _undo.Count > 0 ? _undo[^1].Description : null;

    public static string? PeekRedoDescription() => _redo.Count > 0 ? _redo.Peek().Description : null;

    private static void Replay(string what, Entry e, Action handler)
    {
        Console.WriteLine($"[undo] {what}: {e.Description}");
        _replaying = true;
        // A failing handler is logged and the entry still changes lists, so one broken entry
        // cannot block every older one.
        try { handler(); }
        catch (Exception ex) { Console.WriteLine($"[undo] {what} of \"{e.Description}\" failed: {ex.Message}"); }
        finally { _replaying = false; }
    }
}
