using System.Diagnostics;
using System.Text.Json;
using ZaldeDor.Obs;

namespace ZaldeDor.Capture;

/// <summary>
/// ZaldeDor-side half of camera sharing. When OBS Studio is running, the
/// camera may be held by an OBS v4l2_input source.
///
/// Ownership is swapped, not shared: just before ZaldeDor opens the device
/// it turns that OBS source's device blank and records what it changed.
/// Every other OBS source is untouched.
///
/// Nothing is altered until the operator opens a webcam, and the change is
/// rolled back when it is closed. ProcessExit is a backstop only:
/// SIGKILL cannot be caught, so a hard-killed session leaves OBS's camera
/// blank.
/// </summary>
public static class WebcamObsRelease
{
    /// <summary>
    /// The v4l2_input source kind. Its device is the STRING property
    /// "device_id" — read from GetInputSettings and written with
    /// SetInputSettings.
    /// </summary>
    private const string InputKind = "v4l2_input";

    private static readonly object _lock = new();
    private static readonly List<(string Name, string Device)> _released = new();
    private static bool _hooked;

    /// <summary>True while OBS processes exist.</summary>
    public static bool ObsRunning
    {
        get
        {
            // Matches only processes named exactly "obs"; any failure to enumerate counts as not
            // running, so nothing is released.
            try { return Process.GetProcessesByName("obs").Length > 0; }
            catch { return false; }
        }
    }

    /// <summary>True while this session holds back OBS ownership.</summary>
    public static bool HasReleased { get { lock (_lock) return _released.Count > 0; } }

    /// <summary>
    /// Blanks the OBS v4l2_input source(s) holding <paramref name="deviceNode"/>.
    /// Returns true if any source was changed; callers restore on close then.
    /// <paramref name="deviceNode"/> may be empty (auto): every v4l2_input
    /// holding a device is blanked.
    /// </summary>
    public static async Task<bool> TryReleaseAsync(string deviceNode)
    {
        if (!ObsRunning) return false;
        // The exit hook is installed before anything is blanked, so a release that succeeds always
        // has a backstop.
        HookExit();
        using var obs = await ConnectAsync();
        if (obs is null) return false;

        bool any = false;
        foreach (var (name, device) in await WebcamInputsAsync(obs))
        {
            // Sources already blank hold no camera; recording them would restore an empty device.
            if (device.Length == 0) continue;
            // An empty node means auto mode, so every source with a device is blanked.
            if (deviceNode.Length > 0 && !SameCamera(device, deviceNode)) continue;
            // A source is recorded only when OBS confirms the write, so restore never touches a
            // source this session did not change.
            if (await SetDeviceAsync(obs, name, ""))
            {
                // Only the first recorded device per source is kept, so a repeat release of an
                // already blanked source cannot overwrite its real device with the empty string.
                lock (_lock)
                    if (!_released.Any(r => r.Name == name))
                        _released.Add((name, device));
                any = true;
            }
        }
        return any;
    }

    /// <summary>Puts back every source TryReleaseAsync blanked. Idempotent;
    /// a source removed while released is skipped.</summary>
    public static async Task RestoreAsync()
    {
        List<(string Name, string Device)> items;
        lock (_lock)
        {
            // The list is copied and emptied under the lock so a second or concurrent call finds
            // nothing and returns early, which keeps restore idempotent. Items are dropped even if
            // OBS is gone or the connection fails; they are not retried.
            items = _released.ToList();
            _released.Clear();
        }
        if (items.Count == 0 || !ObsRunning) return;

        using var obs = await ConnectAsync();
        if (obs is null) return;
        var current = await WebcamInputsAsync(obs);
        foreach (var (name, device) in items)
        {
            // Only restore a source that is still there and still blank — the
            // operator may have pointed it at another device in the meantime.
            if (current.Any(c => c.Name == name && c.Device.Length == 0))
                await SetDeviceAsync(obs, name, device);
        }
    }

    /// <summary>Backstop for process exit. Blocks up to 3s on exit.</summary>
    private static void HookExit()
    {
        // Checked without the lock, so two concurrent first releases could both subscribe; a
        // second restore then finds an empty list and does nothing.
        if (_hooked) return;
        _hooked = true;
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            // The restore runs on the thread pool because ProcessExit gives limited time; after
            // 3000 ms the wait gives up and exit continues with OBS possibly still blank.
            try { Task.Run(RestoreAsync).Wait(3000); } catch { }
        };
    }

    /// <summary>Equal paths match directly; otherwise both are resolved to
    /// a device node and compared.</summary>
    private static bool SameCamera(string obsDevice, string node)
    {
        if (string.Equals(obsDevice, node, StringComparison.Ordinal)) return true;
        var a = WebcamV4l2.ResolveNode(obsDevice);
        var b = WebcamV4l2.ResolveNode(node);
        // Never match on a failed resolution, or auto-mode could blank an unrelated camera.
        return a is not null && a == b;
    }

    private static async Task<ObsWebSocketClient?> ConnectAsync()
    {
        try
        {
            var settings = ObsPanelSettings.Instance;
            var obs = new ObsWebSocketClient();
            // A 4000 ms connect timeout bounds how long an open or close can wait on an
            // unreachable OBS.
            if (await obs.ConnectAsync(settings.ObsHost, settings.ObsPort,
                    settings.ObsPassword, timeoutMs: 4000))
                return obs;
            // The client is disposed here so a failed handshake leaks no socket; any exception
            // also yields null.
            obs.Dispose();
        }
        catch { }
        return null;
    }

    internal static bool Data(JsonElement? res, out JsonElement data)
    {
        data = default;
        return res.HasValue && res.Value.TryGetProperty("responseData", out data);
    }

    /// <summary>(Name, Device path) for every v4l2_input in the current
    /// scene collection.</summary>
    private static async Task<List<(string Name, string Device)>> WebcamInputsAsync(ObsWebSocketClient obs)
    {
        var list = new List<(string, string)>();
        if (!Data(await obs.RequestAsync("GetInputList", new { inputKind = InputKind }),
                out var data) || !data.TryGetProperty("inputs", out var inputs))
            return list;

        foreach (var item in inputs.EnumerateArray())
        {
            if (!item.TryGetProperty("inputName", out var n)) continue;
            var name = n.GetString() ?? "";
            if (name.Length == 0) continue;
            if (Data(await obs.RequestAsync("GetInputSettings", new { inputName = name }),
                    out var p) && p.TryGetProperty("inputSettings", out var s))
            {
                // A missing or non-string device_id is treated as blank, so such sources are never
                // released.
                var device = s.TryGetProperty("device_id", out var d) && d.ValueKind == JsonValueKind.String
                    ? d.GetString() ?? "" : "";
                list.Add((name, device));
            }
        }
        return list;
    }

    /// <summary>Sets the source's device_id STRING property
    /// (overlay: true — only this one property changes).</summary>
    private static async Task<bool> SetDeviceAsync(ObsWebSocketClient obs, string inputName, string device)
    {
        var res = await obs.RequestAsync("SetInputSettings",
            new { inputName, inputSettings = new Dictionary<string, object?> { ["device_id"] = device }, overlay = true });
        // Only an explicit JSON true in requestStatus.result counts as success; a null response or
        // missing field is failure.
        return res?.TryGetProperty("requestStatus", out var status) == true &&
               status.TryGetProperty("result", out var result) &&
               result.ValueKind == JsonValueKind.True;
    }
}
