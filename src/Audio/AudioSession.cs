namespace ZaldeDor.Audio;

/// <summary>
/// One row in an application-audio mixer.
/// </summary>
public sealed class AudioSession
{
    public int Index;
    public int ProcessId;
    public float Volume;
    public bool Muted;
    public bool IsSystemSounds;
    /// <summary>
    /// Starts as an empty string rather than null on every new row.
    /// </summary>
    public string DisplayName = "";
}
