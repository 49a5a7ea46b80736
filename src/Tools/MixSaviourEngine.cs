/*
 * Records and replays the audio mixer through PactlDevices. Capture walks output devices and then
 * input devices. For each one it saves the level, the mute state and one level per process name
 * found on that device. Apply lists the current devices and streams once and matches each saved
 * device. It then pushes the saved levels back and returns how many devices and app levels it set.
 * Saved devices or apps that are not present are skipped.
 */
namespace ZaldeDor.Tools;

/// <summary>Snapshots and restores the whole mixer: every output and input device's volume and mute, plus the level each app plays at on every device.</summary>
internal static class MixSaviourEngine
{
    public static MixerProfile Capture(string name)
    {
        var profile = new MixerProfile { Name = name, CreatedAt = DateTime.Now };
        CaptureFlow(profile, render: true);
        CaptureFlow(profile, render: false);
        return profile;
    }

    private static void CaptureFlow(MixerProfile profile, bool render)
    {
        // Streams are listed once per direction. They are then split per device by the index of
        // the device that owns them.
        var streams = PactlDevices.Streams(render);
        foreach (var ep in PactlDevices.Get(render))
        {
            var state = new MixerDeviceState
            {
                DeviceId = ep.Id,
                DeviceName = ep.Name,
                IsInput = !render,
                MasterVolume = ep.Volume,
                IsMuted = ep.Muted,
            };
            foreach (var s in streams.Where(s => s.DeviceIndex == ep.Index))
            {
                // Process names are compared ignoring case. When two streams on one device come
                // from the same process, only the first one's level and mute are saved.
                if (state.Apps.Any(a => a.ProcessName.Equals(s.ProcessName, StringComparison.OrdinalIgnoreCase))) continue;
                state.Apps.Add(new MixerAppState { ProcessName = s.ProcessName, Volume = s.Volume, IsMuted = s.Muted });
            }
            profile.Devices.Add(state);
        }
    }

    public static (int Devices, int Apps) Apply(MixerProfile profile)
    {
        int devices = 0, apps = 0;
        var endpoints = new Dictionary<bool, List<AudioEndpoint>>
        {
            [true] = PactlDevices.Get(true),
            [false] = PactlDevices.Get(false),
        };
        var streams = new Dictionary<bool, List<AudioStream>>
        {
            [true] = PactlDevices.Streams(true),
            [false] = PactlDevices.Streams(false),
        };
        foreach (var saved in profile.Devices)
        {
            var render = !saved.IsInput;
            // A saved device is looked up by id first and then by display name. If neither
            // matches, the device is skipped and not counted.
            var ep = endpoints[render]
                .FirstOrDefault(d => d.Id == saved.DeviceId)
                 ?? endpoints[render].FirstOrDefault(d => d.Name == saved.DeviceName);
            if (ep is null) continue;
            PactlDevices.SetDeviceVolume(render, ep.Id, saved.MasterVolume, saved.IsMuted);
            devices++;
            // Every live stream on the device whose process matches gets the saved level. One
            // saved app entry can therefore set several streams, and each of them adds one to the
            // app count.
            foreach (var app in saved.Apps)
                foreach (var s in streams[render].Where(s => s.DeviceIndex == ep.Index))
                {
                    if (!s.ProcessName.Equals(app.ProcessName, StringComparison.OrdinalIgnoreCase)) continue;
                    PactlDevices.SetStream(render, s.Index, app.Volume, app.IsMuted);
                    apps++;
                }
        }
        return (devices, apps);
    }
}
