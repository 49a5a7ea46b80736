using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZaldeDor.Settings;

namespace ZaldeDor.Net;

/// <summary>
/// LAN messaging settings and the address book, kept in network.json in
/// <see cref="AppSettings.ConfigDirectory"/>.
/// </summary>
public sealed class NetworkSettings
{
    private static NetworkSettings? _instance;
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Raised after every save, so panels showing contacts or status redraw.</summary>
    public static event Action? SettingsSaved;

    /// <summary>Loaded once, on first use.</summary>
    public static NetworkSettings Instance => _instance ??= Load(DefaultPath());

    public static string DefaultPath() => Path.Combine(AppSettings.ConfigDirectory(), "network.json");

    private string _path = "";

    /// <summary>This copy's id on the network, made on first load and kept, so contacts keep knowing it.</summary>
    public string LocalPeerId { get; set; } = "";
    public string LocalDisplayName { get; set; } = Environment.UserName;
    public int NetworkListenPort { get; set; } = 47611;
    /// <summary>Off: no listening socket is opened at all.</summary>
    public bool P2PNetworkingEnabled { get; set; } = true;
    public bool NetworkDiscoveryEnabled { get; set; } = true;
    public string NetworkDownloadFolder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "CymeRex");
    public bool NetworkPopupImages { get; set; } = true;
    public bool NetworkPopupVideos { get; set; } = true;
    /// <summary>Received files are deleted 30 seconds after arriving unless saved.</summary>
    public bool NetworkAutoDeleteReceivedFiles { get; set; }
    public bool NetworkAutoCopyReceivedFilePath { get; set; } = true;
    public UserStatus CurrentUserStatus { get; set; } = UserStatus.Online;
    public double WhoIsOnlineFontSize { get; set; } = 11;
    public bool WhoIsOnlineBoldText { get; set; }
    public string WhoIsOnlineFontColor { get; set; } = "#FFFFFFFF";
    /// <summary>Read and changed under <see cref="NetworkService.AddressBookLock"/>.</summary>
    public List<NetworkPeer> NetworkAddressBook { get; set; } = new();

    /// <summary>A missing or unreadable file gives defaults; a new peer id is saved at once.</summary>
    public static NetworkSettings Load(string path)
    {
        NetworkSettings? loaded = null;
        try
        {
            if (File.Exists(path))
                loaded = JsonSerializer.Deserialize<NetworkSettings>(File.ReadAllText(path), Json);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[net] ignoring unreadable {path}: {ex.Message}");
        }
        var s = loaded ?? new NetworkSettings();
        s._path = path;
        if (string.IsNullOrEmpty(s.LocalPeerId))
        {
            s.LocalPeerId = Guid.NewGuid().ToString("N");
            s.Save();
        }
        return s;
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            string json;
            lock (NetworkService.AddressBookLock)
                json = JsonSerializer.Serialize(this, Json);
            // Written beside and renamed over, so a crash mid-write keeps the old address book.
            string tmp = _path + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[net] save failed: {ex.Message}");
        }
        SettingsSaved?.Invoke();
    }
}
