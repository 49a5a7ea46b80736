using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ZaldeDor.Net;
using ZaldeDor.Relay;
using ZaldeDor.Settings;

namespace ZaldeDor.Panels;

/// <summary>
/// The Chat Channel: text, files and folders to and from other CymeRex copies. A send goes to the
/// picked contact, or in a group mode to the checked contacts, the whole address book or everyone
/// discovered on the local network. Attachments are staged and go out with the next Enter. A
/// contact who cannot be reached is emailed instead when email is set up and their address is
/// known; ✉ emails on purpose. Emailed attachments that would make the email larger than 25 MB go through FTP.
/// </summary>
public sealed class MessengerContent : UserControl, IPanelContent, IPanelContextMenu, IFileDropTarget
{
    private enum SendMode { Contact, Checked, AddressBook, LocalNetwork }

    public event EventHandler? CloseRequested;
    public event EventHandler? ActionPerformed;

    private static readonly IBrush Muted = new SolidColorBrush(Color.FromRgb(170, 170, 204));
    private static readonly IBrush MineBrush = new SolidColorBrush(Color.FromRgb(140, 200, 255));
    private static readonly IBrush TheirsBrush = new SolidColorBrush(Color.FromRgb(160, 230, 160));
    private static readonly IBrush ButtonBg = new SolidColorBrush(Color.FromArgb(100, 100, 100, 100));
    private static readonly IBrush OnBg = new SolidColorBrush(Color.FromArgb(200, 90, 140, 90));

    private static NetworkService Service => NetworkService.Instance;
    private static NetworkSettings Settings => NetworkSettings.Instance;

    private readonly ComboBox _contacts;
    private readonly Button _groupButton, _ownButton, _textOnlyButton;
    private readonly StackPanel _lines = new();
    private readonly ScrollViewer _scroll;
    private readonly TextBlock _staged, _status;
    private readonly TextBox _input;
    private readonly DispatcherTimer _statusClear = new() { Interval = TimeSpan.FromSeconds(4) };
    private readonly List<string> _attachments = new();
    private readonly HashSet<string> _checked = new();
    private SendMode _mode = SendMode.Contact;
    private bool _showOwn = true, _textOnly;
    private string? _contactsSignature;

    public MessengerContent()
    {
        Background = Brushes.Transparent;
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto,Auto") };

        // Contact picker, then the mode and view buttons.
        var bar = new DockPanel { Margin = new Thickness(4, 4, 4, 2) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Margin = new Thickness(4, 0, 0, 0) };
        _groupButton = BarButton("👥", "Group send: Checked Contacts, Everyone in Address Book, or Everyone on Local Network", ShowGroupMenu);
        buttons.Children.Add(_groupButton);
        buttons.Children.Add(BarButton("✉", "Send the typed message and any attachments to this contact's email address", () => _ = SendAsync(viaEmail: true)));
        buttons.Children.Add(BarButton("⚙", "Network settings", () => SettingsWindow.OpenToTab("Network")));
        _ownButton = BarButton("💬", "Show your own messages", () => { _showOwn = !_showOwn; Rebuild(); });
        _textOnlyButton = BarButton("🧹", "Text-only mode: hide files", () => { _textOnly = !_textOnly; Rebuild(); });
        buttons.Children.Add(_ownButton);
        buttons.Children.Add(_textOnlyButton);
        DockPanel.SetDock(buttons, Dock.Right);
        bar.Children.Add(buttons);
        _contacts = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, FontSize = 11, MinHeight = 0, Padding = new Thickness(6, 2) };
        ToolTip.SetTip(_contacts, "Choose who you're messaging");
        _contacts.SelectionChanged += (_, _) => Rebuild();
        bar.Children.Add(_contacts);
        root.Children.Add(bar);

        // The conversation.
        _scroll = new ScrollViewer
        {
            Content = _lines,
            Margin = new Thickness(4, 0, 4, 2),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        Grid.SetRow(_scroll, 1);
        root.Children.Add(_scroll);

        _staged = new TextBlock { Foreground = Muted, FontSize = 10, Margin = new Thickness(6, 0, 6, 2), TextWrapping = TextWrapping.Wrap, IsVisible = false };
        ToolTip.SetTip(_staged, "Staged attachments; they go out with the next message. Click to clear them");
        _staged.PointerPressed += (_, _) => { _attachments.Clear(); UpdateStaged(); };
        Grid.SetRow(_staged, 2);
        root.Children.Add(_staged);

        _status = new TextBlock { Foreground = Muted, FontSize = 10, Margin = new Thickness(6, 0, 6, 2), TextWrapping = TextWrapping.Wrap, IsVisible = false };
        _statusClear.Tick += (_, _) => { _statusClear.Stop(); _status.IsVisible = false; };
        Grid.SetRow(_status, 3);
        root.Children.Add(_status);

        // The message box, with 🖇 for files and folders.
        var entry = new DockPanel { Margin = new Thickness(4, 0, 4, 4) };
        var attach = BarButton("🖇", "Attach files or a folder (click again to add more — they're sent together)", ShowAttachMenu);
        DockPanel.SetDock(attach, Dock.Right);
        entry.Children.Add(attach);
        _input = new TextBox
        {
            FontSize = 12, MinHeight = 0, Padding = new Thickness(6, 3), Margin = new Thickness(0, 0, 4, 0),
            Background = new SolidColorBrush(Color.FromArgb(60, 0, 0, 0)), Foreground = Brushes.White, CaretBrush = Brushes.White,
            PlaceholderText = "Message — Enter sends",
        };
        // Tunnelled, so Enter is taken before the text box sees it.
        _input.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            _ = SendAsync(viaEmail: false);
        }, RoutingStrategies.Tunnel);
        entry.Children.Add(_input);
        Grid.SetRow(entry, 4);
        root.Children.Add(entry);
        Content = root;

        // The service and settings outlive the panel, so they are followed only while it is shown.
        AttachedToVisualTree += (_, _) =>
        {
            LanPresence.RegisterTopLevel(this);
            Service.LogChanged += OnChanged;
            NetworkSettings.SettingsSaved += OnChanged;
            ReloadContacts();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            Service.LogChanged -= OnChanged;
            NetworkSettings.SettingsSaved -= OnChanged;
        };
        ReloadContacts();
    }

    private Button BarButton(string text, string tip, Action click)
    {
        var b = new Button
        {
            Content = text, FontSize = 11, MinWidth = 0, MinHeight = 0, Padding = new Thickness(4, 1),
            Background = ButtonBg, Foreground = Brushes.White, BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(b, tip);
        b.Click += (_, _) => { click(); ActionPerformed?.Invoke(this, EventArgs.Empty); };
        return b;
    }

    private void OnChanged() => Dispatcher.UIThread.Post(ReloadContacts);

    private void ShowStatus(string text)
    {
        _status.Text = text;
        _status.IsVisible = true;
        _statusClear.Stop();
        _statusClear.Start();
    }

    // ---------------------------------------------------------------- contacts and modes

    private static List<NetworkPeer> Contacts()
    {
        lock (NetworkService.AddressBookLock)
            return Settings.NetworkAddressBook.ToList();
    }

    private string? SelectedId => (_contacts.SelectedItem as ComboBoxItem)?.Tag as string;

    /// <summary>Refills the picker when the address book's names changed, keeping the selection, then redraws.</summary>
    private void ReloadContacts()
    {
        var book = Contacts();
        var signature = string.Join("\n", book.Select(p => p.Id + "\t" + p.Name));
        if (signature != _contactsSignature)
        {
            _contactsSignature = signature;
            var keep = SelectedId;
            var items = book.Select(p => new ComboBoxItem { Content = p.Name, Tag = p.Id, FontSize = 11 }).ToList();
            _contacts.Items.Clear();
            foreach (var i in items) _contacts.Items.Add(i);
            _contacts.SelectedItem = items.FirstOrDefault(i => (string)i.Tag! == keep) ?? items.FirstOrDefault();
        }
        Rebuild();
    }

    private void ShowGroupMenu()
    {
        var menu = new ContextMenu();
        foreach (var (mode, text) in new[]
        {
            (SendMode.Contact, "Picked Contact"), (SendMode.Checked, "Checked Contacts"),
            (SendMode.AddressBook, "Everyone in Address Book"), (SendMode.LocalNetwork, "Everyone on Local Network"),
        })
        {
            var item = new MenuItem { Header = text, ToggleType = MenuItemToggleType.Radio, IsChecked = _mode == mode };
            item.Click += (_, _) => SetMode(mode);
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        foreach (var peer in Contacts())
        {
            var item = new MenuItem { Header = peer.Name, ToggleType = MenuItemToggleType.CheckBox, IsChecked = _checked.Contains(peer.Id), StaysOpenOnClick = true };
            var id = peer.Id;
            item.Click += (_, _) =>
            {
                if (!_checked.Remove(id)) _checked.Add(id);
                item.IsChecked = _checked.Contains(id);
            };
            menu.Items.Add(item);
        }
        menu.Open(_groupButton);
    }

    private void SetMode(SendMode mode)
    {
        _mode = mode;
        _contacts.IsEnabled = mode == SendMode.Contact;
        _groupButton.Background = mode == SendMode.Contact ? ButtonBg : OnBg;
        Rebuild();
    }

    private List<NetworkPeer> Recipients()
    {
        var book = Contacts();
        switch (_mode)
        {
            case SendMode.Checked:
                return book.Where(p => _checked.Contains(p.Id)).ToList();
            case SendMode.AddressBook:
                return book.Where(p => !p.LockedOut && !string.IsNullOrWhiteSpace(p.Host) && p.Port > 0).ToList();
            case SendMode.LocalNetwork:
                // A discovered copy already in the address book is sent to as that contact.
                return NetworkDiscoveryService.Instance.GetDiscoveredPeers()
                    .Select(d => book.FirstOrDefault(p => p.Id == d.PeerId)
                        ?? new NetworkPeer { Id = d.PeerId, Name = d.Name, Host = d.Host, Port = d.Port })
                    .ToList();
            default:
                return book.Where(p => p.Id == SelectedId).ToList();
        }
    }

    // ---------------------------------------------------------------- sending

    private async Task SendAsync(bool viaEmail)
    {
        var text = (_input.Text ?? "").Trim();
        var files = _attachments.ToList();
        if (text.Length == 0 && files.Count == 0) return;
        var peers = Recipients();
        if (peers.Count == 0)
        {
            ShowStatus(_mode == SendMode.Contact ? "Pick a contact first, or a group with 👥." : "Nobody to send to in this group.");
            return;
        }
        _input.Text = "";
        _attachments.Clear();
        UpdateStaged();
        // One contact after another, so email address prompts never stack up.
        foreach (var peer in peers)
            await SendToAsync(peer, text, files, viaEmail);
    }

    private async Task SendToAsync(NetworkPeer peer, string text, List<string> files, bool viaEmail)
    {
        var settings = AppSettings.Current;
        bool reachable = await Service.IsReachableAsync(peer);
        if (!viaEmail && (reachable || !EmailRelay.IsConfigured(settings) || string.IsNullOrWhiteSpace(peer.Email)))
        {
            if (text.Length > 0)
                await DeliverAsync(peer, new NetworkLogEntry { Kind = NetworkMessageKind.Text, TextBody = text },
                    () => Service.SendTextAsync(peer, text));
            foreach (var path in files)
                await DeliverAsync(peer, new NetworkLogEntry
                {
                    Kind = NetworkMessageKind.File, FilePath = path, FileKind = NetworkService.DetectFileKind(path),
                    FileSizeBytes = File.Exists(path) ? new FileInfo(path).Length : 0
                }, () => Service.SendFileAsync(peer, path));
            return;
        }

        var address = peer.Email ?? "";
        if (viaEmail)
        {
            if (TopLevel.GetTopLevel(this) is not Window owner) return;
            var resolved = await MessengerRelay.ResolveAddressAsync(settings, peer, owner);
            if (resolved is not { } got) return;
            address = got.Address;
            if (got.SaveToContact)
            {
                lock (NetworkService.AddressBookLock) peer.Email = address;
                Settings.Save();
            }
        }
        // Email takes files, not folders.
        var attachments = files.Where(File.Exists).ToList();
        if (attachments.Count < files.Count) ShowStatus("Folders can't be emailed; send them directly.");
        // A contact that can be reached is offered large files straight from FTP; otherwise the link is emailed.
        await MessengerRelay.SendCombinedViaEmailAsync(settings, peer, text, attachments, address,
            Service.AppendLog, Service.NotifyLogChanged, offer: reachable ? Service.SendFtpOfferAsync : null);
    }

    private static async Task DeliverAsync(NetworkPeer peer, NetworkLogEntry entry, Func<Task<NetworkSendResult>> send)
    {
        entry.Outgoing = true;
        entry.PeerId = peer.Id;
        entry.PeerName = peer.Name;
        entry.PeerHost = peer.DisplayAddress;
        entry.Status = "Sending...";
        Service.AppendLog(entry);
        var result = await send();
        entry.Status = result.Success ? "Delivered" : result.Message;
        Service.NotifyLogChanged();
    }

    // ---------------------------------------------------------------- attachments

    private void Stage(IEnumerable<string> paths)
    {
        foreach (var p in paths)
            if (!_attachments.Contains(p)) _attachments.Add(p);
        UpdateStaged();
    }

    private void UpdateStaged()
    {
        _staged.IsVisible = _attachments.Count > 0;
        _staged.Text = "🖇 " + string.Join(", ", _attachments.Select(p => Path.GetFileName(p.TrimEnd('/')) + (Directory.Exists(p) ? "/ (zipped)" : ""))) + "  ✖";
    }

    private void ShowAttachMenu()
    {
        var menu = new ContextMenu();
        var files = new MenuItem { Header = "Attach Files…" };
        files.Click += async (_, _) =>
        {
            if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage) return;
            var picked = await storage.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Attach files", AllowMultiple = true });
            Stage(picked.Select(f => f.TryGetLocalPath()).OfType<string>());
        };
        var folder = new MenuItem { Header = "Attach Folder…" };
        folder.Click += async (_, _) =>
        {
            if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage) return;
            var picked = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Attach a folder (it is zipped)" });
            Stage(picked.Select(f => f.TryGetLocalPath()).OfType<string>());
        };
        menu.Items.Add(files);
        menu.Items.Add(folder);
        menu.Open(_input);
    }

    public DragDropEffects DropEffects(DragEventArgs e) =>
        FileDrops.HasFiles(e) ? DragDropEffects.Copy : DragDropEffects.None;

    public void Dropped(DragEventArgs e)
    {
        var paths = FileDrops.Paths(e);
        if (paths.Count == 0) return;
        Stage(paths);
        FileDrops.Log("Messenger", paths.Count, "staged to send");
    }

    // ---------------------------------------------------------------- the conversation

    private List<NetworkLogEntry> Shown()
    {
        var id = SelectedId;
        return Service.LogSnapshot()
            .Where(e => _mode != SendMode.Contact || e.PeerId == id)
            .Where(e => _showOwn || !e.Outgoing)
            .Where(e => !_textOnly || e.Kind == NetworkMessageKind.Text)
            .ToList();
    }

    private static string LineText(NetworkLogEntry e)
    {
        var who = e.Outgoing ? "→ " + e.PeerName : e.PeerName;
        var via = e.ViaEmail ? " ✉" : e.ViaFtp ? " (FTP)" : "";
        var body = e.Kind == NetworkMessageKind.Text ? e.TextBody : "📎 " + Path.GetFileName(e.FilePath);
        var status = e.Status is "Delivered" or "Received" ? "" : "  [" + e.Status + "]";
        return $"{e.Time:HH:mm} {who}{via}: {body}{status}";
    }

    private void Rebuild()
    {
        _ownButton.Background = _showOwn ? OnBg : ButtonBg;
        _textOnlyButton.Background = _textOnly ? OnBg : ButtonBg;
        _lines.Children.Clear();
        foreach (var e in Shown())
        {
            var line = new SelectableTextBlock
            {
                Text = LineText(e), FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1),
                Foreground = e.Outgoing ? MineBrush : TheirsBrush,
            };
            line.ContextMenu = LineMenu(line, e);
            _lines.Children.Add(line);
        }
        _scroll.ScrollToEnd();
    }

    private ContextMenu LineMenu(SelectableTextBlock line, NetworkLogEntry entry)
    {
        var menu = new ContextMenu();
        menu.Items.Add(MenuItemFor("Copy", () => Copy(string.IsNullOrEmpty(line.SelectedText) ? line.Text ?? "" : line.SelectedText)));
        menu.Items.Add(MenuItemFor("Select All", line.SelectAll));
        menu.Items.Add(MenuItemFor("Copy whole conversation", () => Copy(string.Join(Environment.NewLine, Shown().Select(LineText)))));
        if (!entry.Outgoing && entry.Kind == NetworkMessageKind.File && File.Exists(entry.FilePath))
        {
            menu.Items.Add(new Separator());
            menu.Items.Add(MenuItemFor("Open", () => Capture.Tools.Open(entry.FilePath)));
            menu.Items.Add(MenuItemFor("Show in Folder", () => Capture.Tools.OpenFolderAndSelectFile(entry.FilePath)));
            if (Service.IsDeleteDue(entry.FilePath))
                menu.Items.Add(MenuItemFor("Save (keep this file)", () => Service.KeepReceivedFile(entry.FilePath)));
        }
        return menu;
    }

    private static MenuItem MenuItemFor(string header, Action click)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => click();
        return item;
    }

    private void Copy(string text)
    {
        if (TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
            _ = clipboard.SetTextAsync(text);
    }

    // ---------------------------------------------------------------- title-bar menu

    public IEnumerable<MenuItem> BuildContextMenuItems()
    {
        yield return MenuItemFor("Clear This Conversation",
            () => Service.ClearLog(_mode == SendMode.Contact ? SelectedId ?? "" : null));
        yield return MenuItemFor("Add Address Book Entry…", () => _ = AddEntryAsync());
    }

    /// <summary>Adds a contact from the address their Settings › Network shows: mailto:name@address:port.</summary>
    private async Task AddEntryAsync()
    {
        var text = await NetworkDialogs.TextEntryAsync("Add Address Book Entry",
            "Their CymeRex address (Settings › Network › Your CymeRex Address), e.g. mailto:Sam@192.168.1.20:47611", "");
        if (string.IsNullOrWhiteSpace(text)) return;
        var address = text.Trim();
        if (address.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)) address = address[7..];
        int at = address.LastIndexOf('@');
        int colon = address.LastIndexOf(':');
        if (at <= 0 || colon < at || !int.TryParse(address[(colon + 1)..], out var port) || port is < 1 or > 65535)
        {
            await NetworkDialogs.MessageAsync("Add Address Book Entry", "That is not a CymeRex address (mailto:name@address:port).");
            return;
        }
        lock (NetworkService.AddressBookLock)
        {
            // The id is a stand-in until the contact first sends from this address.
            Settings.NetworkAddressBook.Add(new NetworkPeer
            {
                Id = Guid.NewGuid().ToString("N"), Name = address[..at], Host = address[(at + 1)..colon], Port = port,
                Approved = true, AddedByUser = true,
            });
        }
        Settings.Save();
        ActionPerformed?.Invoke(this, EventArgs.Empty);
    }
}
