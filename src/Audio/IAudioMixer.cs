using System.Collections.Generic;

namespace ZaldeDor.Audio;

/// <summary>
/// The Volume Mixer panel's view of the sound server: the default output's master level and
/// every application stream's own level and mute.
/// </summary>
public interface IAudioMixer
{
    bool IsAvailable { get; }
    string UnavailableReason { get; }
    List<AudioSession> GetSessions();
    void SetVolume(AudioSession session, float level);
    void SetMute(AudioSession session, bool mute);
    bool GetMaster(out float level, out bool muted);
    void SetMaster(float level, bool? mute = null);
}
