namespace ZaldeDor.Behaviour;

/// <summary>What a WaitTicket is waiting for: an app to start, a window to come forward, or CymeRex's own UI thread.</summary>
public enum WaitKind { Launch, Activate, UiStall }
