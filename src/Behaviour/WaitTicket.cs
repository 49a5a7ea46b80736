using System.Collections.Concurrent;

namespace ZaldeDor.Behaviour;

// Live view of the long-running "singular actions" (docs/CONTRIBUTING.md: async-always), so the
// Wait center can show what's in flight, offer CLEAR NOW, and reassure after SLOW. A ticket is
// the token SafeOps registers while an action runs - dispose it and it never reports.
public sealed class WaitTicket : IDisposable
{
    internal readonly string Label;
    internal readonly WaitKind Kind;
    /// <summary>
    /// This is polled by the Wait center, and the ticket doesn't complete itself from it.
    /// </summary>
    internal readonly Func<bool> IsDone;       // true once the op finished or faulted
    internal readonly Action CancelAction;     // null unless cancellable (kill a shell-out, drop a download)
    internal readonly long GiveUpMs;           // after this, the row offers "Try another way" (CLEAR NOW)
    internal readonly long StartedTick;
    /// <summary>
    /// Set to 1 exactly once. Dispose and Complete may race from different threads, and repeating
    /// either has no further effect.
    /// </summary>
    int _finished;                             // Interlocked: single-shot completion
    internal WaitTicket(string label, WaitKind kind, Func<bool> isDone, Action cancel, long giveUpMs, long startedTick)
    { Label = label; Kind = kind; IsDone = isDone; CancelAction = cancel; GiveUpMs = giveUpMs; StartedTick = startedTick; }
    /// <summary>
    /// A volatile read, so a completion made on a worker thread is seen by the UI thread without a
    /// lock.
    /// </summary>
    internal bool Finished => System.Threading.Volatile.Read(ref _finished) != 0;
    internal void Complete() => System.Threading.Interlocked.Exchange(ref _finished, 1);
    public void Dispose() => Complete();
}
