using System;
using System.Collections.Generic;

namespace ZaldeDor.Tools;

/// <summary>A named snapshot of the whole audio mix.</summary>
public sealed class MixerProfile
{
    public DateTime CreatedAt { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Starts empty so that a profile saved with no devices, or read without this field, can still
    /// be iterated.
    /// </summary>
    public List<MixerDeviceState> Devices { get; set; } = new();
}

/// <summary>One output or input device's level and mute, plus its apps' levels.</summary>
public sealed class MixerDeviceState
{
    public bool IsInput { get; set; }
    public float MasterVolume { get; set; }
    public bool IsMuted { get; set; }
    /// <summary>
    /// Empty default keeps the id non-null when it is missing from the JSON.
    /// </summary>
    public string DeviceId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public List<MixerAppState> Apps { get; set; } = new();
}

/// <summary>One app's mixer level and mute.</summary>
public sealed class MixerAppState
{
    public float Volume { get; set; }
    public bool IsMuted { get; set; }
    /// <summary>
    /// Apps are keyed by process name, so two instances of one program share a single entry.
    /// </summary>
    public string ProcessName { get; set; } = "";
}
