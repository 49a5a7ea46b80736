using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;
using ZaldeDor.Net;
using ZaldeDor.Relay;
using ZaldeDor.Settings;

namespace CymeRex.Tests;

/// <summary>One CymeRex copy's messaging: its own settings file, listen port and download folder.</summary>
internal sealed class LanPeer : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("cymerex-lan-").FullName;
    public readonly NetworkSettings Settings;
    public readonly NetworkService Service;

    public LanPeer(string name)
    {
        Settings = NetworkSettings.Load(Path.Combine(Dir, "network.json"));
        Settings.LocalDisplayName = name;
        Settings.NetworkListenPort = TestHost.FreePort();
        Settings.NetworkDownloadFolder = Path.Combine(Dir, "Downloads");
        Service = new NetworkService(Settings);
        Service.Start();
    }

    public string Downloads => Settings.NetworkDownloadFolder;

    /// <summary>This copy as a contact in someone's address book.</summary>
    public NetworkPeer Contact(bool approved = true) => new()
    {
        Id = Settings.LocalPeerId, Name = Settings.LocalDisplayName, Host = "127.0.0.1",
        Port = Settings.NetworkListenPort, Approved = approved,
    };

    public NetworkPeer? Entry(LanPeer other)
    {
        lock (NetworkService.AddressBookLock)
            return Settings.NetworkAddressBook.FirstOrDefault(p => p.Id == other.Settings.LocalPeerId);
    }

    /// <summary>Both copies approve each other.</summary>
    public static void Pair(LanPeer a, LanPeer b)
    {
        a.Settings.NetworkAddressBook.Add(b.Contact());
        b.Settings.NetworkAddressBook.Add(a.Contact());
    }

    public Task<NetworkLogEntry> NextReceived()
    {
        var tcs = new TaskCompletionSource<NetworkLogEntry>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<NetworkLogEntry>? handler = null;
        handler = e => { Service.Received -= handler; tcs.TrySetResult(e); };
        Service.Received += handler;
        return tcs.Task.WaitAsync(TimeSpan.FromSeconds(20));
    }

    public void Dispose()
    {
        Service.Stop();
        try { Directory.Delete(Dir, true); } catch { }
    }
}

public class LanMessagingTests
{
    [Fact]
    public async Task EachDiscoversTheOther()
    {
        using var a = new LanPeer("Ada");
        using var b = new LanPeer("Bo");
        // The loopback broadcast address: every copy bound to the discovery port hears it.
        var target = new IPEndPoint(IPAddress.Parse("127.255.255.255"), FreeUdpPort());
        var da = new NetworkDiscoveryService(a.Settings, target);
        var db = new NetworkDiscoveryService(b.Settings, target);
        try
        {
            da.Start();
            db.Start();
            Assert.True(await Until(() => da.GetDiscoveredPeers().Count == 1 && db.GetDiscoveredPeers().Count == 1));
            var seen = da.GetDiscoveredPeers()[0];
            Assert.Equal((b.Settings.LocalPeerId, "Bo", "127.0.0.1", b.Settings.NetworkListenPort), (seen.PeerId, seen.Name, seen.Host, seen.Port));
            Assert.Equal(a.Settings.LocalPeerId, db.GetDiscoveredPeers()[0].PeerId);

            // A new display name is announced again at once.
            b.Settings.LocalDisplayName = "Bo2";
            db.RequestReAnnounce();
            Assert.True(await Until(() => da.GetDiscoveredPeers().Single().Name == "Bo2"));
        }
        finally
        {
            da.Stop();
            db.Stop();
        }
    }

    [Fact]
    public async Task TextMessageIsDelivered()
    {
        using var a = new LanPeer("Ada");
        using var b = new LanPeer("Bo");
        LanPeer.Pair(a, b);
        var received = b.NextReceived();

        var result = await a.Service.SendTextAsync(b.Contact(), "hello Bo");

        Assert.True(result.Success, result.Message);
        var entry = await received;
        Assert.Equal((NetworkMessageKind.Text, "hello Bo", "Ada", false), (entry.Kind, entry.TextBody, entry.PeerName, entry.Outgoing));
        Assert.Contains(b.Service.LogSnapshot(), e => e.TextBody == "hello Bo");
    }

    [Fact]
    public async Task FileAndZippedFolderAreDelivered()
    {
        using var a = new LanPeer("Ada");
        using var b = new LanPeer("Bo");
        LanPeer.Pair(a, b);
        var file = Path.Combine(a.Dir, "notes.txt");
        File.WriteAllText(file, "some notes");
        var folder = Directory.CreateDirectory(Path.Combine(a.Dir, "Photos")).FullName;
        File.WriteAllText(Path.Combine(folder, "one.txt"), "1");

        var gotFile = b.NextReceived();
        Assert.True((await a.Service.SendFileAsync(b.Contact(), file)).Success);
        Assert.Equal(Path.Combine(b.Downloads, "notes.txt"), (await gotFile).FilePath);
        Assert.Equal("some notes", File.ReadAllText(Path.Combine(b.Downloads, "notes.txt")));

        var gotFolder = b.NextReceived();
        Assert.True((await a.Service.SendFileAsync(b.Contact(), folder)).Success);
        var zip = (await gotFolder).FilePath;
        Assert.Equal(Path.Combine(b.Downloads, "Photos.zip"), zip);
        using var archive = ZipFile.OpenRead(zip);
        Assert.Equal("Photos/one.txt", archive.Entries.Single().FullName);
    }

    [Fact]
    public async Task UnknownSenderIsHeldPendingThenApproved()
    {
        using var a = new LanPeer("Ada");
        using var b = new LanPeer("Bo");
        a.Settings.NetworkAddressBook.Add(b.Contact());
        int asked = 0;
        b.Service.ApprovalPrompt = (_, _) => { asked++; return Task.FromResult(false); };

        var refused = await a.Service.SendTextAsync(b.Contact(), "let me in");

        Assert.False(refused.Success);
        Assert.Equal(1, asked);
        var entry = b.Entry(a);
        Assert.NotNull(entry);
        Assert.False(entry!.Approved);   // Pending Approval
        Assert.Empty(b.Service.LogSnapshot());

        entry.Approved = true;
        var received = b.NextReceived();
        Assert.True((await a.Service.SendTextAsync(b.Contact(), "thanks")).Success);
        Assert.Equal("thanks", (await received).TextBody);
        Assert.Equal(1, asked);   // approved contacts are not asked about

        entry.LockedOut = true;
        Assert.Contains("locked you out", (await a.Service.SendTextAsync(b.Contact(), "again")).Message);
    }

    [Fact]
    public async Task StatusChangeIsSeenByTheOtherSide()
    {
        using var a = new LanPeer("Ada");
        using var b = new LanPeer("Bo");
        LanPeer.Pair(a, b);

        await a.Service.BroadcastStatusAsync(UserStatus.Away);

        Assert.Equal(UserStatus.Away, b.Entry(a)!.Status);
        Assert.True(await a.Service.IsReachableAsync(b.Contact()));
    }

    [Fact]
    public async Task TrafficIsEncrypted()
    {
        using var a = new LanPeer("Ada");
        using var b = new LanPeer("Bo");
        LanPeer.Pair(a, b);
        // A relay between the two copies records every byte that passes.
        var relay = new TcpListener(IPAddress.Loopback, 0);
        relay.Start();
        var wire = new MemoryStream();
        var relaying = Task.Run(async () =>
        {
            using var inbound = await relay.AcceptTcpClientAsync();
            using var outbound = new TcpClient();
            await outbound.ConnectAsync(IPAddress.Loopback, b.Settings.NetworkListenPort);
            async Task Pump(NetworkStream from, NetworkStream to)
            {
                var buffer = new byte[8192];
                int n;
                while ((n = await from.ReadAsync(buffer)) > 0)
                {
                    lock (wire) wire.Write(buffer, 0, n);
                    await to.WriteAsync(buffer.AsMemory(0, n));
                }
                to.Socket.Shutdown(SocketShutdown.Send);
            }
            await Task.WhenAll(Pump(inbound.GetStream(), outbound.GetStream()), Pump(outbound.GetStream(), inbound.GetStream()));
        });
        var viaRelay = b.Contact();
        viaRelay.Port = ((IPEndPoint)relay.LocalEndpoint).Port;

        var result = await a.Service.SendTextAsync(viaRelay, "top secret words");

        Assert.True(result.Success, result.Message);
        await relaying.WaitAsync(TimeSpan.FromSeconds(10));
        relay.Stop();
        var bytes = Encoding.UTF8.GetString(wire.ToArray());
        Assert.DoesNotContain("top secret", bytes);
        Assert.DoesNotContain("Ada", bytes);
    }

    private static int FreeUdpPort()
    {
        using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)s.LocalEndPoint!).Port;
    }

    internal static async Task<bool> Until(Func<bool> condition, int ms = 5000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(ms);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) return false;
            await Task.Delay(25);
        }
        return true;
    }
}

/// <summary>The email and FTP relays and the public-IP check, against Debian's servers and the stand-in in stubs/.</summary>
[Collection("Process-wide state")]
public class LanRelayTests
{
    // Debian's python, which has python3-aiosmtpd and python3-pyftpdlib.
    private const string Python = "/usr/bin/python3";

    public LanRelayTests()
    {
        // EmailRelay names the sender from the app's network settings, and the FTP password is
        // read from the secret store: both live in the config directory.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("cymerex-config-").FullName);
    }

    [Fact]
    public async Task UnreachablePeersMessageGoesByEmail()
    {
        var dir = Directory.CreateTempSubdirectory("cymerex-mail-").FullName;
        int port = TestHost.FreePort();
        using var smtp = await StartAsync(port, "-m", "aiosmtpd", "-n", "-l", $"127.0.0.1:{port}", "-c", "aiosmtpd.handlers.Mailbox", Path.Combine(dir, "Maildir"));
        try
        {
            var settings = new AppSettings { EmailSmtpHost = "127.0.0.1", EmailSmtpPort = port, EmailFromAddress = "ada@example.test" };
            var gone = new NetworkPeer { Id = "gone", Name = "Gone", Host = "127.0.0.1", Port = TestHost.FreePort() };
            Assert.False(await NetworkService.Instance.IsReachableAsync(gone));
            var attachment = Path.Combine(dir, "plan.txt");
            File.WriteAllText(attachment, "the plan");
            var log = new List<NetworkLogEntry>();

            await MessengerRelay.SendCombinedViaEmailAsync(settings, gone, "see attached", new List<string> { attachment },
                "gone@example.test", log.Add, () => { });

            Assert.Equal(2, log.Count);
            Assert.All(log, e => Assert.Equal(("Delivered", true), (e.Status, e.ViaEmail)));
            var mail = File.ReadAllText(Directory.GetFiles(Path.Combine(dir, "Maildir", "new")).Single());
            Assert.Contains("To: gone@example.test", mail);
            Assert.Contains("see attached", mail);
            Assert.Contains("plan.txt", mail);
        }
        finally { smtp.Kill(); }
    }

    [Fact]
    public async Task LargeFileIsOfferedOverFtpAndFetched()
    {
        var root = Directory.CreateTempSubdirectory("cymerex-ftp-").FullName;
        int port = TestHost.FreePort();
        using var ftp = await StartAsync(port, "-m", "pyftpdlib", "-i", "127.0.0.1", "-p", port.ToString(), "-w", "-d", root);
        using var a = new LanPeer("Ada");
        using var b = new LanPeer("Bo");
        LanPeer.Pair(a, b);
        try
        {
            // One byte over the 25 MB email limit, with a marker at the end.
            var big = Path.Combine(a.Dir, "big.bin");
            using (var fs = File.Create(big))
            {
                fs.SetLength(25L * 1024 * 1024);
                fs.Seek(0, SeekOrigin.End);
                fs.WriteByte(42);
            }
            var settings = new AppSettings { FtpHost = "127.0.0.1", FtpPort = port, FtpUsername = "anonymous", FtpRemoteDirectory = "/" };
            var log = new List<NetworkLogEntry>();
            var received = b.NextReceived();

            // The transfer windows are shown on the UI thread.
            await await Ui.Run(() => MessengerRelay.SendCombinedViaEmailAsync(settings, b.Contact(), "",
                new List<string> { big }, "", log.Add, () => { }, offer: a.Service.SendFtpOfferAsync));

            Assert.Equal(("Delivered", true), (log.Single().Status, log.Single().ViaFtp));
            var entry = await received;
            Assert.True(entry.ViaFtp);
            Assert.Equal(Path.Combine(b.Downloads, "big.bin"), entry.FilePath);
            var fetched = File.ReadAllBytes(entry.FilePath);
            Assert.Equal(25L * 1024 * 1024 + 1, fetched.LongLength);
            Assert.Equal(42, fetched[^1]);
        }
        finally { ftp.Kill(); }
    }

    [Fact]
    public async Task AttachmentsThatWouldTakeTheEmailPastTheServersCapGoOverFtp()
    {
        var dir = Directory.CreateTempSubdirectory("cymerex-mail-").FullName;
        int smtpPort = TestHost.FreePort(), ftpPort = TestHost.FreePort();
        // A server that caps messages at 25 MB, as the relay expects.
        using var smtp = await StartAsync(smtpPort, "-m", "aiosmtpd", "-n", "-l", $"127.0.0.1:{smtpPort}", "-s", (25 * 1024 * 1024).ToString(),
            "-c", "aiosmtpd.handlers.Mailbox", Path.Combine(dir, "Maildir"));
        using var ftp = await StartAsync(ftpPort, "-m", "pyftpdlib", "-i", "127.0.0.1", "-p", ftpPort.ToString(), "-w", "-d", dir);
        try
        {
            // Each file is under 25 MB, but the two take the encoded email past it.
            var files = new List<string> { Path.Combine(dir, "one.bin"), Path.Combine(dir, "two.bin") };
            foreach (var f in files)
                using (var fs = File.Create(f)) fs.SetLength(10L * 1024 * 1024);
            var settings = new AppSettings
            {
                EmailSmtpHost = "127.0.0.1", EmailSmtpPort = smtpPort, EmailFromAddress = "ada@example.test",
                FtpHost = "127.0.0.1", FtpPort = ftpPort, FtpUsername = "anonymous", FtpRemoteDirectory = "/"
            };
            var gone = new NetworkPeer { Id = "gone", Name = "Gone", Host = "127.0.0.1", Port = TestHost.FreePort() };
            var log = new List<NetworkLogEntry>();

            await await Ui.Run(() => MessengerRelay.SendCombinedViaEmailAsync(settings, gone, "", files,
                "gone@example.test", log.Add, () => { }));

            Assert.Equal(new[] { ("two.bin", "Delivered", true), ("one.bin", "Delivered", false) },
                log.Select(e => (Path.GetFileName(e.FilePath!), e.Status, e.ViaFtp)));
            Assert.Single(Directory.GetFiles(dir, "*_two.bin"));
            Assert.Equal(2, Directory.GetFiles(Path.Combine(dir, "Maildir", "new")).Length);
        }
        finally { smtp.Kill(); ftp.Kill(); }
    }

    [Fact]
    public async Task PublicIpCheckAsksTheConfiguredService()
    {
        int port = TestHost.FreePort();
        using var service = await StartAsync(port, Path.Combine(TestHost.RepoRoot(), "stubs", "public-ip"), port.ToString());
        try
        {
            Environment.SetEnvironmentVariable("CYMEREX_PUBLIC_IP_SERVICE", $"http://127.0.0.1:{port}/");
            Assert.Equal("127.0.0.1", await PublicIp.GetPublicIpAsync());
        }
        finally
        {
            Environment.SetEnvironmentVariable("CYMEREX_PUBLIC_IP_SERVICE", null);
            service.Kill();
        }
    }

    /// <summary>Starts a python server and waits until its port takes connections.</summary>
    private static async Task<Process> StartAsync(int port, params string[] args)
    {
        var psi = new ProcessStartInfo(Python) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        var p = Process.Start(psi)!;
        p.OutputDataReceived += (_, _) => { };
        p.ErrorDataReceived += (_, _) => { };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        bool up = await LanMessagingTests.Until(() =>
        {
            try { using var c = new TcpClient(); c.Connect(IPAddress.Loopback, port); return true; }
            catch { return p.HasExited; }
        }, 10000);
        Assert.True(up && !p.HasExited, $"{string.Join(' ', args)} did not start");
        return p;
    }
}
