using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using ZaldeDor.Relay;

namespace ZaldeDor.Net;

/// <summary>
/// CymeRex-to-CymeRex messaging. One listening socket on NetworkListenPort, open only while P2P
/// networking is on; every item (text, file, status, FTP offer) goes over its own encrypted
/// connection and is answered by the receiver. A sender not in the address book lands there as
/// Pending Approval, and each of its items waits for <see cref="ApprovalPrompt"/>; an approved
/// contact's items are kept without asking; a locked-out one is refused.
/// </summary>
public sealed class NetworkService
{
    private static NetworkService? _instance;
    /// <summary>The app's own service, on the saved settings.</summary>
    public static NetworkService Instance => _instance ??= new NetworkService(NetworkSettings.Instance);

    /// <summary>Taken by every reader and writer of NetworkSettings.NetworkAddressBook.</summary>
    public static readonly object AddressBookLock = new();

    /// <summary>
    /// Enums travel as their names, so both ends must agree on member names, not on their order.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };
    /// <summary>
    /// Opens each public-key frame; a connection without it is dropped before any decryption.
    /// </summary>
    private static readonly byte[] Magic = "CYRX1"u8.ToArray();
    /// <summary>
    /// Well under MaxFrameBytes, so each file chunk fits in one frame.
    /// </summary>
    private const int ChunkBytes = 64 * 1024;
    /// <summary>
    /// Caps one decrypted frame, so a header or text above 1 MiB is refused by the receiver.
    /// </summary>
    private const int MaxFrameBytes = 1024 * 1024;
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);
    // Long enough for the receiver to answer an approval prompt.
    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromMinutes(2);

    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".ico", ".tif", ".tiff" };
    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".mp4", ".mkv", ".webm", ".mov", ".avi", ".m4v", ".wmv", ".flv", ".mpg", ".mpeg" };

    private readonly object _gate = new();
    private TcpListener? _listener;
    private int _listeningPort;
    private readonly List<NetworkLogEntry> _log = new();
    private readonly HashSet<string> _deleteDue = new();

    public NetworkSettings Settings { get; }

    /// <summary>Raised, on any thread, when the log gains an entry or an entry's Status changes.</summary>
    public event Action? LogChanged;
    /// <summary>Raised, on any thread, for each item kept: a text, or a file now in the download folder.</summary>
    public event Action<NetworkLogEntry>? Received;
    /// <summary>Asked, on a network thread, about each item from a contact who is not approved; none refuses it.</summary>
    public Func<NetworkPeer, NetworkMessageHeader, Task<bool>>? ApprovalPrompt { get; set; }

    public NetworkService(NetworkSettings settings) => Settings = settings;

    public static NetworkFileKind DetectFileKind(string path)
    {
        var ext = Path.GetExtension(path);
        return ImageExtensions.Contains(ext) ? NetworkFileKind.Image
             : VideoExtensions.Contains(ext) ? NetworkFileKind.Video
             : NetworkFileKind.Other;
    }

    /// <summary>Opens, moves or closes the listening socket to match the settings; safe to call again.</summary>
    public void Start()
    {
        lock (_gate)
        {
            // Port 0 stands for "not listening", both here and in _listeningPort.
            int port = Settings.P2PNetworkingEnabled ? Settings.NetworkListenPort : 0;
            // An unchanged setting keeps the running listener, so repeated calls do nothing.
            if (port == _listeningPort) return;
            // The old listener stops before the new one binds; if binding throws, the service is
            // left not listening.
            StopListening();
            if (port == 0) return;
            var listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            _listener = listener;
            _listeningPort = port;
            // Runs until this listener is stopped, which ends its accept loop.
            _ = AcceptLoopAsync(listener);
            Console.WriteLine($"[net] listening on port {port}");
        }
    }

    public void Stop()
    {
        lock (_gate) StopListening();
    }

    private void StopListening()
    {
        _listener?.Stop();
        _listener = null;
        _listeningPort = 0;
    }

    // ---------------------------------------------------------------- the log

    public List<NetworkLogEntry> LogSnapshot()
    {
        // A copy, so callers can iterate while network threads append.
        lock (_log) return _log.ToList();
    }

    public void AppendLog(NetworkLogEntry entry)
    {
        lock (_log) _log.Add(entry);
        LogChanged?.Invoke();
    }

    public void NotifyLogChanged() => LogChanged?.Invoke();

    /// <summary>Drops one contact's lines, or every line when peerId is null.</summary>
    public void ClearLog(string? peerId)
    {
        lock (_log) _log.RemoveAll(e => peerId == null || e.PeerId == peerId);
        LogChanged?.Invoke();
    }

    /// <summary>Keeps a received file that is due to be deleted 30 seconds after it arrived.</summary>
    public void KeepReceivedFile(string path)
    {
        lock (_deleteDue) _deleteDue.Remove(path);
    }

    public bool IsDeleteDue(string path)
    {
        lock (_deleteDue) return _deleteDue.Contains(path);
    }

    // ---------------------------------------------------------------- sending

    public Task<NetworkSendResult> SendTextAsync(NetworkPeer peer, string text) =>
        SendAsync(peer, new NetworkMessageHeader { Kind = NetworkMessageKind.Text, Text = text }, null);

    /// <summary>Sends a file; a folder is zipped into a temporary archive first.</summary>
    public async Task<NetworkSendResult> SendFileAsync(NetworkPeer peer, string path)
    {
        string? zip = null;
        try
        {
            // Trimming a trailing slash keeps a folder path from yielding an empty name.
            var name = Path.GetFileName(path.TrimEnd('/'));
            if (Directory.Exists(path))
            {
                zip = Path.Combine(Path.GetTempPath(), $"cymerex-{Guid.NewGuid():N}.zip");
                // includeBaseDirectory keeps the folder's own name as the archive's top level.
                await Task.Run(() => ZipFile.CreateFromDirectory(path, zip, CompressionLevel.Fastest, includeBaseDirectory: true));
                name += ".zip";
            }
            var file = new FileInfo(zip ?? path);
            if (!file.Exists) return NetworkSendResult.Fail(name + " no longer exists.");
            return await SendAsync(peer, new NetworkMessageHeader
            {
                Kind = NetworkMessageKind.File, FileName = name, FileSizeBytes = file.Length
            }, file.FullName);
        }
        catch (Exception ex)
        {
            return NetworkSendResult.Fail("Couldn't read " + Path.GetFileName(path) + ": " + ex.Message);
        }
        finally
        {
            // Runs only after the send has finished, since SendAsync is awaited inside the try.
            if (zip != null) try { File.Delete(zip); } catch { }
        }
    }

    /// <summary>Tells the peer where to fetch a file uploaded to FTP; fits MessengerRelay.FtpOfferSender.</summary>
    public Task<NetworkSendResult> SendFtpOfferAsync(NetworkPeer peer, string fileName, long sizeBytes, NetworkFileKind kind,
        string host, int port, string user, string password, string remoteDir, string remoteFileName, bool useSsl) =>
        SendAsync(peer, new NetworkMessageHeader
        {
            Kind = NetworkMessageKind.FtpOffer, FileName = fileName, FileSizeBytes = sizeBytes,
            FtpHost = host, FtpPort = port, FtpUsername = user, FtpPassword = password,
            FtpRemoteDirectory = remoteDir, FtpRemoteFileName = remoteFileName, FtpUseSsl = useSsl
        }, null);

    /// <summary>Sends the status to every contact with an address; failures are left for the reachability probes to show.</summary>
    public async Task BroadcastStatusAsync(UserStatus status)
    {
        List<NetworkPeer> peers;
        // The list is copied under the lock and sent to outside it, so slow peers never hold up
        // the address book.
        lock (AddressBookLock)
            peers = Settings.NetworkAddressBook
                .Where(p => !p.LockedOut && !string.IsNullOrWhiteSpace(p.Host) && p.Port > 0).ToList();
        // SendAsync turns every failure into a result, so WhenAll always completes; the results
        // are dropped.
        await Task.WhenAll(peers.Select(p =>
            SendAsync(p, new NetworkMessageHeader { Kind = NetworkMessageKind.Status, Status = status }, null)));
    }

    /// <summary>True when the contact's listening port takes a connection within 2 seconds.</summary>
    public async Task<bool> IsReachableAsync(NetworkPeer peer)
    {
        try
        {
            using var client = new TcpClient();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            // Connecting and closing again is what the receiver treats as a probe and ignores.
            await client.ConnectAsync(peer.Host.Trim(), peer.Port, cts.Token);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private async Task<NetworkSendResult> SendAsync(NetworkPeer peer, NetworkMessageHeader header, string? filePath)
    {
        if (!Settings.P2PNetworkingEnabled)
            return NetworkSendResult.Fail("P2P networking is off (Settings › Privacy).");
        if (string.IsNullOrWhiteSpace(peer.Host) || peer.Port <= 0)
            return NetworkSendResult.Fail("No address for " + peer.Name + ".");
        header.SenderId = Settings.LocalPeerId;
        header.SenderName = Settings.LocalDisplayName;
        header.SenderPort = Settings.NetworkListenPort;
        try
        {
            using var client = new TcpClient();
            // Covers only the connect; each answer has its own longer timeout.
            using (var cts = new CancellationTokenSource(ConnectTimeout))
                await client.ConnectAsync(peer.Host.Trim(), peer.Port, cts.Token);
            using var channel = await Channel.OpenAsync(client.GetStream(), client: true);
            await channel.SendAsync(JsonSerializer.SerializeToUtf8Bytes(header, Json));
            // The first answer is the receiver's verdict, which may wait on its approval prompt; a
            // timeout throws and ends up as a Fail.
            var answer = await ReadAnswerAsync(channel).WaitAsync(AnswerTimeout);
            // Texts, statuses and FTP offers end here; for a file this verdict only allows the
            // upload.
            if (!answer.Success || filePath == null) return answer;

            await using (var file = File.OpenRead(filePath))
            {
                var buffer = new byte[ChunkBytes];
                int read;
                while ((read = await file.ReadAsync(buffer)) > 0)
                    await channel.SendAsync(buffer.AsMemory(0, read));
            }
            // The second answer comes once the receiver has written every byte.
            return await ReadAnswerAsync(channel).WaitAsync(AnswerTimeout);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[net] send to {peer.DisplayAddress} failed: {ex.Message}");
            return NetworkSendResult.Fail("Couldn't reach " + peer.Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// A literal JSON null answer becomes a failure instead of a null result.
    /// </summary>
    private static async Task<NetworkSendResult> ReadAnswerAsync(Channel channel) =>
        JsonSerializer.Deserialize<NetworkSendResult>(await channel.ReceiveAsync(), Json)
            ?? NetworkSendResult.Fail("No answer.");

    // ---------------------------------------------------------------- receiving

    private async Task AcceptLoopAsync(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            // Stopping the listener makes the accept throw, which ends this loop.
            try { client = await listener.AcceptTcpClientAsync(); }
            catch { return; }
            // Not awaited, so a slow approval prompt never blocks the next accept.
            _ = ReceiveAsync(client);
        }
    }

    private async Task ReceiveAsync(TcpClient client)
    {
        string? partial = null;
        try
        {
            using var channel = await Channel.OpenAsync(client.GetStream(), client: false);
            var header = JsonSerializer.Deserialize<NetworkMessageHeader>(await channel.ReceiveAsync(), Json)
                ?? throw new InvalidDataException("empty header");
            // Mapped to IPv4 text, the form compared against and stored as Host in the address
            // book.
            var host = ((IPEndPoint)client.Client.RemoteEndPoint!).Address.MapToIPv4().ToString();
            // Runs before admission, so even a refused or locked-out sender is recorded and its
            // address updated.
            var peer = Sender(header, host);
            var verdict = await AdmitAsync(peer, header);
            // Sent before any file byte is read; the sender uploads only after a success.
            await channel.SendAsync(JsonSerializer.SerializeToUtf8Bytes(verdict, Json));
            if (!verdict.Success) return;
            // Status items are stored on the contact and never logged or raised as Received.
            if (header.Kind == NetworkMessageKind.Status)
            {
                lock (AddressBookLock) peer.Status = header.Status;
                Settings.Save();
                return;
            }

            var entry = new NetworkLogEntry
            {
                PeerId = peer.Id, PeerName = peer.Name, PeerHost = peer.DisplayAddress,
                Kind = NetworkMessageKind.Text, Status = "Received"
            };
            switch (header.Kind)
            {
                case NetworkMessageKind.Text:
                    entry.TextBody = header.Text ?? "";
                    break;

                case NetworkMessageKind.File:
                    Directory.CreateDirectory(Settings.NetworkDownloadFolder);
                    var path = FtpRelay.ResolveCollisionSafePath(Settings.NetworkDownloadFolder, header.FileName ?? "")
                        ?? throw new InvalidDataException("unsafe file name");
                    partial = path;
                    // The byte count comes from the header; a zero-length file leaves an empty
                    // file and reads no chunk.
                    long left = header.FileSizeBytes ?? 0;
                    await using (var file = File.Create(path))
                    {
                        while (left > 0)
                        {
                            var chunk = await channel.ReceiveAsync();
                            // An empty chunk or one past the announced size aborts, and finally
                            // deletes the partial file.
                            if (chunk.Length == 0 || chunk.Length > left) throw new InvalidDataException("file size mismatch");
                            await file.WriteAsync(chunk);
                            left -= chunk.Length;
                        }
                    }
                    // Cleared only once every byte is written, so finally keeps the completed
                    // file.
                    partial = null;
                    // This is the second answer the sender waits for.
                    await channel.SendAsync(JsonSerializer.SerializeToUtf8Bytes(NetworkSendResult.Ok("Delivered"), Json));
                    entry.Kind = NetworkMessageKind.File;
                    entry.FilePath = path;
                    entry.FileSizeBytes = header.FileSizeBytes ?? 0;
                    entry.FileKind = DetectFileKind(path);
                    break;

                case NetworkMessageKind.FtpOffer:
                    // The download shows its own progress window; the entry is kept once it is done.
                    var name = Path.GetFileName(header.FileName ?? "");
                    // Not awaited: the callback fills in and keeps the entry later, after this
                    // connection has closed.
                    _ = MessengerRelay.ReceiveFtpOfferAsync(header, peer.Name, name, Settings.NetworkDownloadFolder,
                        (result, saved) =>
                        {
                            entry.Kind = NetworkMessageKind.File;
                            entry.ViaFtp = true;
                            entry.FilePath = saved ?? name;
                            entry.FileSizeBytes = header.FileSizeBytes ?? 0;
                            entry.FileKind = DetectFileKind(name);
                            entry.Status = result.Success ? "Received" : result.Message;
                            // Only a download that produced a file can be due for auto-delete.
                            Keep(entry, saved != null);
                        });
                    // Returns here so the entry is not kept twice.
                    return;
            }
            // Texts are kept with no file to delete.
            Keep(entry, entry.Kind == NetworkMessageKind.File);
        }
        catch (EndOfStreamException)
        {
            // A reachability probe, or a sender that gave up.
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[net] receive failed: {ex.Message}");
        }
        finally
        {
            client.Dispose();
            // Whatever the failure, an unfinished download does not stay in the download folder.
            if (partial != null) try { File.Delete(partial); } catch { }
        }
    }

    private void Keep(NetworkLogEntry entry, bool savedFile)
    {
        // The path is marked due first; KeepReceivedFile removing it within the 30 seconds spares
        // the file.
        if (savedFile && Settings.NetworkAutoDeleteReceivedFiles)
        {
            var path = entry.FilePath;
            lock (_deleteDue) _deleteDue.Add(path);
            _ = Task.Delay(TimeSpan.FromSeconds(30)).ContinueWith(_ =>
            {
                bool due;
                // Remove reports whether the path was still due, so a keep and the timer cannot
                // both act.
                lock (_deleteDue) due = _deleteDue.Remove(path);
                if (!due) return;
                try { File.Delete(path); Console.WriteLine($"[net] auto-deleted {path}"); }
                catch { }
            });
        }
        AppendLog(entry);
        Received?.Invoke(entry);
    }

    /// <summary>The sender's address-book entry, added as Pending Approval when it is new.</summary>
    private NetworkPeer Sender(NetworkMessageHeader header, string host)
    {
        NetworkPeer? peer;
        lock (AddressBookLock)
        {
            var book = Settings.NetworkAddressBook;
            // A contact typed in by address takes the id of whoever answers from that address.
            peer = book.FirstOrDefault(p => p.Id == header.SenderId)
                ?? book.FirstOrDefault(p => p.Host == host && p.Port == header.SenderPort);
            // An unknown sender gets a new entry with Approved, AddedByUser and LockedOut all
            // false, which is Pending Approval.
            if (peer == null)
            {
                peer = new NetworkPeer { Name = header.SenderName };
                book.Add(peer);
                Console.WriteLine($"[net] {header.SenderName} at {host} added as Pending Approval");
            }
            // Id, address and port are overwritten on every connection, for a matched entry too.
            peer.Id = header.SenderId;
            peer.Host = host;
            peer.Port = header.SenderPort;
            peer.LastSeenUtc = DateTime.UtcNow;
        }
        // Called outside the lock; Save takes AddressBookLock itself while serializing.
        Settings.Save();
        return peer;
    }

    private async Task<NetworkSendResult> AdmitAsync(NetworkPeer peer, NetworkMessageHeader header)
    {
        if (peer.LockedOut)
            return NetworkSendResult.Fail(Settings.LocalDisplayName + " has locked you out.");
        // Status is let through even from an unapproved contact, so a pending contact's status is
        // still stored.
        if (peer.Approved || header.Kind == NetworkMessageKind.Status)
            return NetworkSendResult.Ok("Accepted");
        var ask = ApprovalPrompt;
        // With no prompt set, every item from an unapproved contact is refused.
        if (ask != null && await ask(peer, header))
            return NetworkSendResult.Ok("Accepted");
        return NetworkSendResult.Fail("Not accepted: " + Settings.LocalDisplayName + " hasn't approved you.");
    }

    /// <summary>
    /// One connection's encryption: an ephemeral ECDH (P-256) agreement, then AES-GCM frames,
    /// each direction counting its own nonces.
    /// </summary>
    private sealed class Channel : IDisposable
    {
        private readonly Stream _stream;
        private readonly AesGcm _aes;
        private readonly byte _direction;
        private ulong _sent, _received;

        private Channel(Stream stream, byte[] key, byte direction)
        {
            _stream = stream;
            // 16-byte tags, matching the 16 bytes each frame reserves after the ciphertext.
            _aes = new AesGcm(key, 16);
            _direction = direction;
        }

        public static async Task<Channel> OpenAsync(Stream stream, bool client)
        {
            using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            var mine = ecdh.PublicKey.ExportSubjectPublicKeyInfo();
            byte[] theirs;
            // One side writes first while the other reads first, so the two never both wait to
            // read.
            if (client)
            {
                await WriteKeyAsync(stream, mine);
                theirs = await ReadKeyAsync(stream);
            }
            else
            {
                theirs = await ReadKeyAsync(stream);
                await WriteKeyAsync(stream, mine);
            }
            using var other = ECDiffieHellman.Create();
            other.ImportSubjectPublicKeyInfo(theirs, out _);
            // SHA-256 of the shared secret gives a 32-byte AES-256 key; the connecting side sends
            // as direction 0, the listener as 1.
            return new Channel(stream, ecdh.DeriveKeyFromHash(other.PublicKey, HashAlgorithmName.SHA256), client ? (byte)0 : (byte)1);
        }

        private static async Task WriteKeyAsync(Stream stream, byte[] key)
        {
            // Magic, a 2-byte big-endian length, then the key: 5 + 2 + 91 bytes for a P-256 key.
            var buffer = new byte[Magic.Length + 2 + key.Length];
            Magic.CopyTo(buffer, 0);
            BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(Magic.Length), (ushort)key.Length);
            key.CopyTo(buffer, Magic.Length + 2);
            await stream.WriteAsync(buffer);
        }

        private static async Task<byte[]> ReadKeyAsync(Stream stream)
        {
            var head = new byte[Magic.Length + 2];
            await stream.ReadExactlyAsync(head);
            if (!head.AsSpan(0, Magic.Length).SequenceEqual(Magic))
                throw new InvalidDataException("not a CymeRex peer");
            var key = new byte[BinaryPrimitives.ReadUInt16BigEndian(head.AsSpan(Magic.Length))];
            await stream.ReadExactlyAsync(key);
            return key;
        }

        public async Task SendAsync(ReadOnlyMemory<byte> plain)
        {
            // A 4-byte clear length, the ciphertext, then a 16-byte tag: a 10-byte text makes a
            // 30-byte frame.
            var frame = new byte[4 + plain.Length + 16];
            BinaryPrimitives.WriteInt32BigEndian(frame, plain.Length);
            _aes.Encrypt(Nonce(_direction, _sent++), plain.Span, frame.AsSpan(4, plain.Length), frame.AsSpan(4 + plain.Length));
            await _stream.WriteAsync(frame);
        }

        public async Task<byte[]> ReceiveAsync()
        {
            var head = new byte[4];
            await _stream.ReadExactlyAsync(head);
            int length = BinaryPrimitives.ReadInt32BigEndian(head);
            // Checked before the body buffer is allocated from it.
            if (length < 0 || length > MaxFrameBytes) throw new InvalidDataException("bad frame length");
            var body = new byte[length + 16];
            await _stream.ReadExactlyAsync(body);
            var plain = new byte[length];
            // Expects the peer's direction byte and its next counter, so frames must arrive in
            // order; any mismatch fails the tag check and throws.
            _aes.Decrypt(Nonce((byte)(1 - _direction), _received++), body.AsSpan(0, length), body.AsSpan(length), plain);
            return plain;
        }

        private static byte[] Nonce(byte direction, ulong counter)
        {
            // Byte 0 names the sending side and bytes 4 to 11 hold its counter, so the two sides
            // never share a nonce under the one key.
            var nonce = new byte[12];
            nonce[0] = direction;
            BinaryPrimitives.WriteUInt64BigEndian(nonce.AsSpan(4), counter);
            return nonce;
        }

        public void Dispose() => _aes.Dispose();
    }
}
