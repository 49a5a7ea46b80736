using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeDor.Net;

/// <summary>
/// Local-network discovery, running while discovery and P2P networking are both on: a small
/// notice (id, display name, listening port) sent to the discovery address on start, every 30
/// seconds and when the display name changes. A copy that hears a notice answers the sender
/// directly, so a newcomer sees everyone at once; a peer not heard from for 95 seconds drops out.
/// </summary>
public sealed class NetworkDiscoveryService
{
    public const int DefaultPort = 47610;
    private static readonly TimeSpan Period = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan Expiry = TimeSpan.FromSeconds(95);

    private static NetworkDiscoveryService? _instance;
    /// <summary>The app's own discovery, on the saved settings and <see cref="DefaultTarget"/>.</summary>
    public static NetworkDiscoveryService Instance => _instance ??= new NetworkDiscoveryService(NetworkSettings.Instance, DefaultTarget());

    /// <summary>
    /// CYMEREX_DISCOVERY_ADDRESS ("address" or "address:port"), else the local network's broadcast
    /// address; the port defaults to <see cref="DefaultPort"/>.
    /// </summary>
    public static IPEndPoint DefaultTarget()
    {
        var s = Environment.GetEnvironmentVariable("CYMEREX_DISCOVERY_ADDRESS")?.Trim();
        var target = !string.IsNullOrEmpty(s) && IPEndPoint.TryParse(s, out var ep) ? ep : new IPEndPoint(IPAddress.Broadcast, 0);
        if (target.Port == 0) target.Port = DefaultPort;
        return target;
    }

    private sealed class Notice
    {
        public string App { get; set; } = "";
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public int Port { get; set; }
        public bool Answer { get; set; }
    }

    private readonly NetworkSettings _settings;
    private readonly IPEndPoint _target;
    private readonly object _gate = new();
    private Socket? _listen, _send;
    private Timer? _timer;
    private readonly Dictionary<string, (DiscoveredPeer Peer, DateTime Heard)> _peers = new();

    /// <summary>Raised, on any thread, when a peer appears, changes or drops out.</summary>
    public event Action? PeersChanged;

    public NetworkDiscoveryService(NetworkSettings settings, IPEndPoint target)
    {
        _settings = settings;
        _target = target;
    }

    /// <summary>Starts or stops to match the settings; safe to call again.</summary>
    public void Start()
    {
        lock (_gate)
        {
            bool on = _settings.NetworkDiscoveryEnabled && _settings.P2PNetworkingEnabled;
            if (on == (_listen != null)) return;
            if (!on)
            {
                StopLocked();
                return;
            }
            // Every copy on this host binds the same port; a broadcast reaches all of them.
            var listen = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            listen.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listen.Bind(new IPEndPoint(IPAddress.Any, _target.Port));
            // Notices go out from a port of this copy's own, which is where the answers come back.
            var send = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { EnableBroadcast = true };
            send.Bind(new IPEndPoint(IPAddress.Any, 0));
            _listen = listen;
            _send = send;
            _ = ReceiveLoopAsync(listen);
            _ = ReceiveLoopAsync(send);
            _timer = new Timer(_ => { Announce(); Prune(); }, null, TimeSpan.Zero, Period);
        }
    }

    public void Stop()
    {
        lock (_gate) StopLocked();
    }

    private void StopLocked()
    {
        _timer?.Dispose();
        _listen?.Dispose();
        _send?.Dispose();
        _timer = null;
        _listen = _send = null;
        bool had;
        lock (_peers)
        {
            had = _peers.Count > 0;
            _peers.Clear();
        }
        if (had) PeersChanged?.Invoke();
    }

    /// <summary>Sends the notice now, so a new display name shows at once.</summary>
    public void RequestReAnnounce() => Announce();

    public List<DiscoveredPeer> GetDiscoveredPeers()
    {
        lock (_peers) return _peers.Values.Select(v => v.Peer).ToList();
    }

    private void Announce() => Send(false, _target);

    private void Send(bool answer, IPEndPoint to)
    {
        var socket = _send;
        if (socket == null) return;
        var notice = new Notice
        {
            App = "CymeRex", Id = _settings.LocalPeerId, Name = _settings.LocalDisplayName,
            Port = _settings.NetworkListenPort, Answer = answer
        };
        try { socket.SendTo(JsonSerializer.SerializeToUtf8Bytes(notice), to); }
        catch (Exception ex) { Console.WriteLine($"[net] discovery notice to {to} failed: {ex.Message}"); }
    }

    private async Task ReceiveLoopAsync(Socket socket)
    {
        var buffer = new byte[2048];
        while (true)
        {
            SocketReceiveFromResult got;
            try { got = await socket.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0)); }
            catch { return; }
            Notice? notice;
            try { notice = JsonSerializer.Deserialize<Notice>(buffer.AsSpan(0, got.ReceivedBytes)); }
            catch { continue; }
            if (notice is not { App: "CymeRex" } || notice.Id == _settings.LocalPeerId || notice.Port <= 0) continue;
            var from = (IPEndPoint)got.RemoteEndPoint;
            Heard(notice, from.Address.ToString());
            if (!notice.Answer) Send(true, from);
        }
    }

    private void Heard(Notice n, string host)
    {
        bool changed;
        lock (_peers)
        {
            changed = !_peers.TryGetValue(n.Id, out var known)
                || known.Peer.Name != n.Name || known.Peer.Host != host || known.Peer.Port != n.Port;
            _peers[n.Id] = (new DiscoveredPeer { PeerId = n.Id, Name = n.Name, Host = host, Port = n.Port }, DateTime.UtcNow);
        }
        if (changed) PeersChanged?.Invoke();
    }

    private void Prune()
    {
        int removed;
        lock (_peers)
        {
            var stale = _peers.Where(kv => DateTime.UtcNow - kv.Value.Heard > Expiry).Select(kv => kv.Key).ToList();
            stale.ForEach(id => _peers.Remove(id));
            removed = stale.Count;
        }
        if (removed > 0) PeersChanged?.Invoke();
    }
}

/// <summary>The Settings window's name for discovery, and this machine's LAN address.</summary>
public static class LocalNetworkDiscovery
{
    public static NetworkDiscoveryService Instance => NetworkDiscoveryService.Instance;

    /// <summary>The IPv4 address of the first interface that is up, preferring one with a gateway; null when there is none.</summary>
    public static string? TryGetLocalIpv4()
    {
        try
        {
            var found = NetworkInterface.GetAllNetworkInterfaces()
                .Where(ni => ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(ni => ni.GetIPProperties())
                .Select(p => (Gateway: p.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork),
                              Address: p.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)?.Address))
                .Where(x => x.Address != null)
                .OrderByDescending(x => x.Gateway)
                .FirstOrDefault();
            return found.Address?.ToString();
        }
        catch
        {
            return null;
        }
    }
}
