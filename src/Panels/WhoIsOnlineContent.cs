/*
 * A panel that lets the local user set and broadcast their presence status, adjust how the contact
 * list looks, and see which address-book peers are reachable and which nearby peers were found by
 * discovery but not yet added. The constructor stacks six grid rows and starts a first refresh.
 * Every refresh goes through RefreshOnlineList, which moves to the UI thread, copies the address
 * book under its lock, probes reachability with a short-lived cache, and rebuilds the list and
 * count. While the control is in the visual tree it listens to peer, settings and notification
 * events and runs a 5-second refresh timer; detaching removes those handlers and stops the timers.
 * Most user actions save settings, refresh the list and raise ActionPerformed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ZaldeDor.Net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ZaldeDor.Panels;

public sealed class WhoIsOnlineContent : UserControl, IPanelContent
{
    public event EventHandler? CloseRequested;
    /// <summary>
    /// Raised after a user-driven change (status, font size, bold toggle, discover, delete, rename,
    /// add) so a host can react; a cancelled rename does not raise it.
    /// </summary>
    public event EventHandler? ActionPerformed;

    /// <summary>
    /// Re-reads the shared settings singleton on every access, so values saved elsewhere are seen
    /// on the next read.
    /// </summary>
    private NetworkSettings Settings => NetworkSettings.Instance;

    /// <summary>
    /// These colours are shared by the status combo, the legend and the peer dots, so changing one
    /// changes all three places together.
    /// </summary>
    private static readonly Color Green = Color.FromArgb(255, 76, 175, 80);
    private static readonly Color Yellow = Color.FromArgb(255, 255, 193, 7);
    private static readonly Color Red = Color.FromArgb(255, 244, 67, 54);
    private static readonly Color Grey = Color.FromArgb(255, 158, 158, 158);
    private static readonly Color Blue = Color.FromArgb(255, 33, 150, 243);
    private static readonly IBrush BtnBg = new SolidColorBrush(Color.FromArgb(100, 100, 100, 100));
    private static readonly IBrush BoldOnBg = new SolidColorBrush(Color.FromArgb(200, 150, 200, 150));
    private static readonly IBrush LabelGrey = new SolidColorBrush(Color.FromArgb(180, 150, 150, 150));

    private TextBlock _onlineCountText = null!;
    private StackPanel _onlineListPanel = null!;
    private TextBlock _noticeText = null!;
    /// <summary>
    /// Created on the first notification only and reused after that.
    /// </summary>
    private DispatcherTimer? _noticeTimer;
    private readonly DispatcherTimer _refreshTimer;
    /// <summary>
    /// Keyed by peer Id; holds the last probe result and the UTC time it was taken. Entries older
    /// than 5 seconds are re-probed, and a probe that throws leaves the previous entry (or none) in
    /// place.
    /// </summary>
    private readonly ConcurrentDictionary<string, (bool reachable, DateTime ts)> _peerReachabilityCache = new();
    /// <summary>
    /// Guards against overlapping refresh passes; a call that arrives while a pass is running is
    /// dropped, not queued.
    /// </summary>
    private bool _refreshing;

    public WhoIsOnlineContent()
    {
        Background = Brushes.Transparent;
        // Rows from top to bottom: status and display controls, legend, online count, notice,
        // discovery button, and the scrolling list, which takes the remaining height.
        var outer = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,*")
        };
        Content = outer;

        BuildStatusRow(outer);
        BuildLegendRow(outer);
        BuildCountRow(outer);
        BuildNoticeRow(outer);
        BuildDiscoveryRow(outer);
        BuildOnlineList(outer);

        // Runs before the control is attached; the attach handler refreshes again once the panel
        // is shown.
        RefreshOnlineList();

        _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _refreshTimer.Tick += (_, _) => RefreshOnlineList();

        // Every handler added here has a matching removal in the detach handler below; adding one
        // without removing it would leave the singleton or static event calling into a detached
        // panel.
        AttachedToVisualTree += (_, _) =>
        {
            LanPresence.RegisterTopLevel(this);
            NetworkDiscoveryService.Instance.PeersChanged += RefreshOnlineList;
            NetworkSettings.SettingsSaved += RefreshOnlineList;
            LanPresence.Notification += OnNotification;
            _refreshTimer.Start();
            RefreshOnlineList();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            NetworkDiscoveryService.Instance.PeersChanged -= RefreshOnlineList;
            NetworkSettings.SettingsSaved -= RefreshOnlineList;
            LanPresence.Notification -= OnNotification;
            _refreshTimer.Stop();
            _noticeTimer?.Stop();
        };
    }

    private void BuildStatusRow(Grid grid)
    {
        var statusRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(4, 2, 4, 2),
            VerticalAlignment = VerticalAlignment.Center
        };

        statusRow.Children.Add(new TextBlock
        {
            Text = "Status:",
            Foreground = Brushes.Gray,
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        });

        var statusCombo = new ComboBox
        {
            Width = 70,
            Height = 18, MinHeight = 0,
            FontSize = 8,
            Padding = new Thickness(2, 1, 2, 1),
            VerticalContentAlignment = VerticalAlignment.Center
        };

        // Each item's Tag holds its UserStatus, and the lookups below match on Tag rather than on
        // list position.
        foreach (var (status, text, color) in new[]
        {
            (UserStatus.Online,   "🟢 Online",    Green),
            (UserStatus.Away,     "🟡 Away",      Yellow),
            (UserStatus.DND,      "🔴 DND",       Red),
            (UserStatus.Invisible,"⚫ Invisible", Grey),
            (UserStatus.BRB,      "🔵 BRB",       Blue)
        })
        {
            statusCombo.Items.Add(new ComboBoxItem
            {
                Content = text,
                Tag = status,
                Foreground = new SolidColorBrush(color),
                FontWeight = FontWeight.Bold,
                FontSize = 8,
                MinHeight = 0,
                Padding = new Thickness(4, 2, 4, 2),
                Background = new SolidColorBrush(Color.FromArgb(30, 100, 100, 100))
            });
        }

        // Preselects the saved status and copies that item's colour onto the closed combo so its
        // text shows the current colour.
        var current = Settings.CurrentUserStatus;
        for (int i = 0; i < statusCombo.Items.Count; i++)
        {
            if (statusCombo.Items[i] is ComboBoxItem item
                && item.Tag is UserStatus s && s == current)
            {
                statusCombo.SelectedIndex = i;
                statusCombo.Foreground = item.Foreground;
                break;
            }
        }

        // Setting SelectedIndex inside the handler raises SelectionChanged again. While this flag
        // is set the nested call returns at once, so the status is not saved and broadcast twice.
        bool suppress = false;
        statusCombo.SelectionChanged += (_, _) =>
        {
            if (suppress) return;
            if (statusCombo.SelectedItem is ComboBoxItem sel
                && sel.Tag is UserStatus newStatus)
            {
                // Saves, refreshes and broadcasts the new status before the combo's colour and
                // selection are updated.
                SetUserStatus(newStatus);
                statusCombo.Foreground = sel.Foreground;
                suppress = true;
                try
                {
                    for (int i = 0; i < statusCombo.Items.Count; i++)
                    {
                        if (statusCombo.Items[i] is ComboBoxItem item
                            && item.Tag is UserStatus s && s == newStatus)
                        {
                            statusCombo.SelectedIndex = i;
                            break;
                        }
                    }
                }
                finally { suppress = false; }
                ActionPerformed?.Invoke(this, EventArgs.Empty);
            }
        };

        statusRow.Children.Add(statusCombo);
        statusRow.Children.Add(new TextBlock { Text = "  ", Foreground = Brushes.Transparent });

        statusRow.Children.Add(new TextBlock
        {
            Text = "Size:",
            Foreground = LabelGrey,
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0, 2, 0)
        });

        var fontSizeDisplay = new TextBlock
        {
            Text = Settings.WhoIsOnlineFontSize.ToString("F0"),
            Width = 18,
            TextAlignment = Avalonia.Media.TextAlignment.Center,
            FontSize = 7,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(1, 0, 1, 0)
        };

        var minusBtn = TinyButton("−", 8);
        var plusBtn = TinyButton("+", 8);

        // Lower bound is 7: a size of 8 becomes 7, and 7 stays 7. The value is saved and the list
        // rebuilt even when nothing changed.
        minusBtn.Click += (_, _) =>
        {
            double s = Settings.WhoIsOnlineFontSize;
            if (s > 7) s--;
            Settings.WhoIsOnlineFontSize = s;
            Settings.Save();
            fontSizeDisplay.Text = s.ToString("F0");
            RefreshOnlineList();
            ActionPerformed?.Invoke(this, EventArgs.Empty);
        };
        plusBtn.Click += (_, _) =>
        {
            double s = Settings.WhoIsOnlineFontSize;
            if (s < 23) s++;
            Settings.WhoIsOnlineFontSize = s;
            Settings.Save();
            fontSizeDisplay.Text = s.ToString("F0");
            RefreshOnlineList();
            ActionPerformed?.Invoke(this, EventArgs.Empty);
        };

        statusRow.Children.Add(minusBtn);
        statusRow.Children.Add(fontSizeDisplay);
        statusRow.Children.Add(plusBtn);
        statusRow.Children.Add(new TextBlock { Text = "  ", Foreground = Brushes.Transparent });

        var boldButton = TinyButton("B", 7);
        boldButton.FontWeight = FontWeight.Bold;
        // The button's background shows the bold setting, and the click handler keeps it in step
        // after each toggle.
        boldButton.Background = Settings.WhoIsOnlineBoldText ? BoldOnBg : BtnBg;
        boldButton.Click += (_, _) =>
        {
            Settings.WhoIsOnlineBoldText = !Settings.WhoIsOnlineBoldText;
            Settings.Save();
            boldButton.Background = Settings.WhoIsOnlineBoldText ? BoldOnBg : BtnBg;
            RefreshOnlineList();
            ActionPerformed?.Invoke(this, EventArgs.Empty);
        };
        statusRow.Children.Add(boldButton);

        Grid.SetRow(statusRow, 0);
        grid.Children.Add(statusRow);
    }

    /// <summary>
    /// Builds a fixed 13×13 button; MinWidth and MinHeight are set to zero so theme minimums cannot
    /// make it larger.
    /// </summary>
    private static Button TinyButton(string text, double fontSize) => new()
    {
        Content = text,
        Width = 13,
        Height = 13,
        MinWidth = 0,
        MinHeight = 0,
        FontSize = fontSize,
        Padding = new Thickness(0),
        Background = BtnBg,
        Foreground = Brushes.White,
        BorderThickness = new Thickness(0),
        HorizontalContentAlignment = HorizontalAlignment.Center,
        VerticalContentAlignment = VerticalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
    };

    private void BuildLegendRow(Grid grid)
    {
        var legend = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(3, 1, 3, 1),
            VerticalAlignment = VerticalAlignment.Center
        };

        // The legend uses Grey for "Offline", while the combo uses the same colour for Invisible.
        // This matches GetStatusVisuals, which shows Invisible as Offline.
        foreach (var (color, label) in new[] {
            (Green, "Online"), (Yellow, "Away"), (Red, "DND"), (Grey, "Offline"), (Blue, "BRB") })
        {
            var item = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 5, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            item.Children.Add(new Avalonia.Controls.Shapes.Ellipse
            {
                Width = 5, Height = 5,
                Fill = new SolidColorBrush(color),
                Margin = new Thickness(0, 0, 2, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            item.Children.Add(new TextBlock
            {
                Text = label,
                Foreground = new SolidColorBrush(Color.FromArgb(180, 200, 200, 200)),
                FontSize = 7,
                VerticalAlignment = VerticalAlignment.Center
            });
            legend.Children.Add(item);
        }

        Grid.SetRow(legend, 1);
        grid.Children.Add(legend);
    }

    private void BuildCountRow(Grid grid)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(4, 1, 4, 1)
        };
        row.Children.Add(new TextBlock { Text = "Online: ", Foreground = LabelGrey, FontSize = 9 });
        // Kept as a field so each refresh can write the reachable-peer count into it.
        _onlineCountText = new TextBlock
        {
            Text = "0",
            Foreground = new SolidColorBrush(Color.FromArgb(200, 100, 255, 100)),
            FontSize = 9,
            FontWeight = FontWeight.Bold
        };
        row.Children.Add(_onlineCountText);
        Grid.SetRow(row, 2);
        grid.Children.Add(row);
    }

    private void BuildNoticeRow(Grid grid)
    {
        // Hidden until OnNotification shows it, and hidden again by HideNotice.
        _noticeText = new TextBlock
        {
            FontSize = 8,
            Foreground = new SolidColorBrush(Color.FromArgb(220, 255, 220, 120)),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(4, 0, 4, 1),
            IsVisible = false
        };
        Grid.SetRow(_noticeText, 3);
        grid.Children.Add(_noticeText);
    }

    /// <summary>
    /// Shows "title: text", or just the text when the title is null or empty. Stopping and then
    /// starting the timer restarts the 10-second countdown, so a notice arriving at 0 s followed by
    /// another at 7 s stays visible until 17 s.
    /// </summary>
    private void OnNotification(string title, string text)
    {
        _noticeText.Text = string.IsNullOrEmpty(title) ? text : title + ": " + text;
        _noticeText.IsVisible = true;
        if (_noticeTimer == null)
        {
            _noticeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            _noticeTimer.Tick += HideNotice;
        }
        _noticeTimer.Stop();
        _noticeTimer.Start();
    }

    /// <summary>
    /// Stops the timer so it fires only once per shown notice.
    /// </summary>
    private void HideNotice(object? sender, EventArgs e)
    {
        _noticeTimer?.Stop();
        _noticeText.IsVisible = false;
    }

    private void BuildDiscoveryRow(Grid grid)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(4, 1, 4, 1)
        };
        row.Children.Add(new TextBlock
        {
            Text = "Nearby:",
            Foreground = LabelGrey,
            FontSize = 7,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 2, 0)
        });
        var discoverButton = new Button
        {
            Content = "🔍",
            FontSize = 8,
            Padding = new Thickness(2, 1, 2, 1),
            Height = 16,
            Width = 16,
            MinWidth = 0,
            MinHeight = 0,
            Background = new SolidColorBrush(Color.FromArgb(80, 100, 150, 200)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        ToolTip.SetTip(discoverButton, "Discover - refresh who is reachable and who is nearby on this network");
        // Runs the normal refresh path: stale reachability entries are re-probed and the
        // discovered-peer list is read again.
        discoverButton.Click += (_, _) =>
        {
            RefreshOnlineList();
            ActionPerformed?.Invoke(this, EventArgs.Empty);
        };
        row.Children.Add(discoverButton);
        Grid.SetRow(row, 4);
        grid.Children.Add(row);
    }

    private void BuildOnlineList(Grid grid)
    {
        _onlineListPanel = new StackPanel { Orientation = Orientation.Vertical };

        // Horizontal scrolling is disabled so rows are limited to the panel width and long
        // discovered names get trimmed.
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(2),
            Content = _onlineListPanel
        };

        Grid.SetRow(scroll, 5);
        grid.Children.Add(scroll);
    }

    /// <summary>
    /// Saves before refreshing so the rebuilt list reads the new setting. The broadcast task is not
    /// awaited, so this method returns before the broadcast finishes.
    /// </summary>
    private void SetUserStatus(UserStatus status)
    {
        Settings.CurrentUserStatus = status;
        Settings.Save();
        RefreshOnlineList();
        NetworkService.Instance.BroadcastStatusAsync(status);
    }

    /// <summary>
    /// Can be called from any thread. Off the UI thread it posts itself to the dispatcher and
    /// returns; on the UI thread it starts the async pass and discards the returned task.
    /// </summary>
    public void RefreshOnlineList()
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(RefreshOnlineList);
            return;
        }

        _ = RefreshOnlineListAsync();
    }

    private async Task RefreshOnlineListAsync()
    {
        if (_refreshing)
        {
            return;
        }

        _refreshing = true;

        try
        {
            List<NetworkPeer> peers;
            // Copies the list under the shared lock so probing and rendering work on a snapshot
            // while other code edits the address book. The NetworkPeer objects themselves are
            // still shared with the settings.
            lock (NetworkService.AddressBookLock)
            {
                peers = Settings.NetworkAddressBook.ToList();
            }

            var discoveredPeers = NetworkDiscoveryService.Instance.GetDiscoveredPeers();
            // Peers with no host or with a port of 0 or less are never probed, never enter the
            // cache, and so always show as offline.
            var lookupTasks = peers
                .Where(p => !string.IsNullOrWhiteSpace(p.Host) && p.Port > 0)
                .Select(async p =>
                {
                    // A probe taken at 10:00:00 is reused by a refresh at 10:00:04 but replaced at
                    // 10:00:06. With the 5-second timer, most ticks re-probe. Probes for different
                    // peers run at the same time, which is why the cache is a
                    // ConcurrentDictionary.
                    if (!_peerReachabilityCache.TryGetValue(p.Id, out var cached)
                        || (DateTime.UtcNow - cached.ts).TotalSeconds > 5)
                    {
                        try
                        {
                            var reachable = await NetworkService.Instance.IsReachableAsync(p);
                            _peerReachabilityCache[p.Id] = (reachable, DateTime.UtcNow);
                        }
                        catch
                        {
                        }
                    }
                })
                .ToList();

            if (lookupTasks.Count > 0)
            {
                // The list is redrawn only after every probe finishes, so one slow peer delays the
                // whole update.
                await Task.WhenAll(lookupTasks);
            }

            RefreshOnlineListUI(peers, discoveredPeers);
        }
        finally
        {
            _refreshing = false;
        }
    }

    private void RefreshOnlineListUI(List<NetworkPeer> peers, List<DiscoveredPeer> discoveredPeers)
    {
        // Each pass rebuilds every row from scratch; no row is kept between refreshes.
        _onlineListPanel.Children.Clear();

        // A discovered peer is treated as already paired if its Id matches, or if its host:port
        // matches ignoring case. For example, a contact at "PC-1" port 5000 hides a discovered
        // "pc-1:5000" even when the Ids differ.
        var pairedIds = new HashSet<string>(peers.Select(p => p.Id));
        var pairedHostPorts = new HashSet<string>(
            peers.Where(p => !string.IsNullOrWhiteSpace(p.Host))
                .Select(p => $"{p.Host}:{p.Port}".ToLowerInvariant()));
        var unpairedDiscovered = discoveredPeers
            .Where(d => !pairedIds.Contains(d.PeerId) &&
                        !pairedHostPorts.Contains($"{d.Host}:{d.Port}".ToLowerInvariant()))
            .ToList();

        // The help text appears only when both sources are empty. If every contact is Invisible
        // and nothing is discovered, the list is simply blank.
        if (peers.Count == 0 && unpairedDiscovered.Count == 0)
        {
            _onlineListPanel.Children.Add(new TextBlock
            {
                Text = "No contacts yet.\nUse 🔍 Discover to find peers nearby,\nor add manually in Messenger panel.",
                Foreground = new SolidColorBrush(Color.FromArgb(200, 100, 100, 100)),
                Margin = new Thickness(0, 20, 0, 0),
                TextAlignment = Avalonia.Media.TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 9
            });
        }
        else
        {
            foreach (var peer in peers)
            {
                // Contacts whose stored status is Invisible get no row and are not counted.
                if (peer.Status == UserStatus.Invisible)
                    continue;

                // A contact with no cache entry, such as one that was never probed or whose probe
                // failed the first time, is drawn as offline.
                var isOnline = _peerReachabilityCache.TryGetValue(peer.Id, out var reach) && reach.reachable;
                _onlineListPanel.Children.Add(CreatePeerItem(peer, isOnline));
            }

            if (unpairedDiscovered.Count > 0)
            {
                // The separator is added only when paired contacts come before the discovered
                // section.
                if (peers.Count > 0)
                {
                    _onlineListPanel.Children.Add(new Separator
                    {
                        Background = new SolidColorBrush(Color.FromArgb(40, 150, 150, 150)),
                        Margin = new Thickness(0, 4, 0, 4)
                    });
                }
                _onlineListPanel.Children.Add(new TextBlock
                {
                    Text = "Discovered Nearby",
                    Foreground = new SolidColorBrush(Color.FromArgb(180, 150, 200, 150)),
                    FontSize = 9,
                    FontWeight = FontWeight.Bold,
                    Margin = new Thickness(0, 0, 0, 4)
                });
                foreach (var discovered in unpairedDiscovered)
                {
                    _onlineListPanel.Children.Add(CreateDiscoveredPeerItem(discovered));
                }
            }
        }

        // Counts only visible, reachable contacts; discovered peers are never included.
        _onlineCountText.Text = peers.Count(p => p.Status != UserStatus.Invisible
            && _peerReachabilityCache.TryGetValue(p.Id, out var r) && r.reachable).ToString();
    }

    private Border CreatePeerItem(NetworkPeer peer, bool isOnline)
    {
        Color statusColor;
        string statusLabel;

        // A stored status is shown only when the peer is reachable: Away and reachable gives
        // yellow "Away", while Away and unreachable gives grey "Offline". A reachable peer with no
        // stored status shows green "Online (LAN)".
        if (peer.Status.HasValue && isOnline)
        {
            (statusColor, statusLabel) = GetStatusVisuals(peer.Status.Value);
            if (peer.Status == UserStatus.Online) statusLabel = "Online (LAN)";
        }
        else
        {
            statusColor = isOnline ? Green : Grey;
            statusLabel = isOnline ? "Online (LAN)" : "Offline";
        }

        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(20, 100, 100, 100)),
            Padding = new Thickness(6, 4, 6, 4),
            Margin = new Thickness(0, 0, 0, 2),
            BorderThickness = new Thickness(0, 0, 0, 1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(40, 100, 100, 100))
        };

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*") };

        var dot = new Avalonia.Controls.Shapes.Ellipse
        {
            Width = 8, Height = 8,
            Fill = new SolidColorBrush(statusColor),
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(dot, 0);
        grid.Children.Add(dot);

        // The name uses the configured size; the status label is one point smaller, with a floor
        // of 1.
        double fs = Settings.WhoIsOnlineFontSize;
        var nameText = new TextBlock
        {
            Text = peer.Name,
            Foreground = ParseBrush(Settings.WhoIsOnlineFontColor, Colors.White),
            FontSize = fs,
            FontWeight = Settings.WhoIsOnlineBoldText ? FontWeight.Bold : FontWeight.Normal,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(nameText, 1);
        grid.Children.Add(nameText);

        var statusText = new TextBlock
        {
            Text = statusLabel,
            Foreground = new SolidColorBrush(Color.FromArgb(160, 150, 150, 150)),
            FontSize = Math.Max(1, fs - 1),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(statusText, 2);
        grid.Children.Add(statusText);

        border.Child = grid;

        var contextMenu = new ContextMenu();
        var editItem = new MenuItem { Header = "Edit Name..." };
        // The menu handlers capture this peer object from the snapshot. Because it is the same
        // object held in the address book, a rename updates the stored contact directly.
        editItem.Click += (_, _) => _ = EditPeerNameAsync(peer);
        contextMenu.Items.Add(editItem);
        contextMenu.Items.Add(new Separator());
        var deleteItem = new MenuItem { Header = "Delete Peer" };
        deleteItem.Click += (_, _) => DeletePeer(peer);
        contextMenu.Items.Add(deleteItem);
        border.ContextMenu = contextMenu;

        return border;
    }

    /// <summary>
    /// Builds a row for a discovered peer that is not yet a contact, with an add button and a
    /// context menu that do the same thing.
    /// </summary>
    private Border CreateDiscoveredPeerItem(DiscoveredPeer discovered)
    {
        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(25, 100, 150, 100)),
            Padding = new Thickness(6, 4, 6, 4),
            Margin = new Thickness(0, 0, 0, 2),
            BorderThickness = new Thickness(0, 0, 0, 1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(40, 100, 150, 100))
        };

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        var dot = new Avalonia.Controls.Shapes.Ellipse
        {
            Width = 8, Height = 8,
            Fill = new SolidColorBrush(Color.FromArgb(255, 100, 150, 200)),
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(dot, 0);
        grid.Children.Add(dot);

        var nameText = new TextBlock
        {
            Text = discovered.Name + " (" + discovered.Host + ")",
            Foreground = new SolidColorBrush(Color.FromArgb(200, 150, 200, 150)),
            FontSize = Settings.WhoIsOnlineFontSize,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(nameText, 1);
        grid.Children.Add(nameText);

        var addButton = new Button
        {
            Content = "+ Add",
            FontSize = 9,
            Padding = new Thickness(6, 2, 6, 2),
            Height = 18, MinHeight = 0,
            Background = new SolidColorBrush(Color.FromArgb(150, 100, 150, 100)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center
        };
        addButton.Click += (_, _) => AddDiscoveredPeerToAddressBook(discovered);
        Grid.SetColumn(addButton, 2);
        grid.Children.Add(addButton);

        border.Child = grid;

        var contextMenu = new ContextMenu();
        var addItem = new MenuItem { Header = "Add to Contacts" };
        addItem.Click += (_, _) => AddDiscoveredPeerToAddressBook(discovered);
        contextMenu.Items.Add(addItem);
        border.ContextMenu = contextMenu;

        return border;
    }

    private void DeletePeer(NetworkPeer peer)
    {
        lock (NetworkService.AddressBookLock)
        {
            // Removes every address-book entry with this Id. The peer's reachability cache entry
            // is left in place.
            Settings.NetworkAddressBook.RemoveAll(p => p.Id == peer.Id);
        }
        Settings.Save();
        RefreshOnlineList();
        ActionPerformed?.Invoke(this, EventArgs.Empty);
    }

    private async Task EditPeerNameAsync(NetworkPeer peer)
    {
        var newName = await NetworkDialogs.TextEntryAsync(
            "Edit Peer Name",
            "Enter new name for " + peer.Name + ":",
            peer.Name);
        // A null result ends the method without saving. Any other string is stored as the new
        // name, including an empty one.
        if (newName == null) return;
        lock (NetworkService.AddressBookLock)
        {
            peer.Name = newName;
        }
        Settings.Save();
        RefreshOnlineList();
        ActionPerformed?.Invoke(this, EventArgs.Empty);
    }

    private void AddDiscoveredPeerToAddressBook(DiscoveredPeer discovered)
    {
        lock (NetworkService.AddressBookLock)
        {
            // Matching is by Id only. An existing entry is updated in place (name, host, port,
            // last seen) and keeps its other fields; otherwise a new entry is added and marked
            // approved and user-added.
            var existing = Settings.NetworkAddressBook.FirstOrDefault(p => p.Id == discovered.PeerId);
            if (existing != null)
            {
                existing.Name = discovered.Name;
                existing.Host = discovered.Host;
                existing.Port = discovered.Port;
                existing.LastSeenUtc = DateTime.UtcNow;
            }
            else
            {
                Settings.NetworkAddressBook.Add(new NetworkPeer
                {
                    Id = discovered.PeerId,
                    Name = discovered.Name,
                    Host = discovered.Host,
                    Port = discovered.Port,
                    LastSeenUtc = DateTime.UtcNow,
                    Approved = true,
                    AddedByUser = true
                });
            }
        }

        // Saving happens after the lock is released, so the save itself does not hold the
        // address-book lock.
        Settings.Save();
        RefreshOnlineList();
        ActionPerformed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Invisible is shown to others as grey "Offline"; any status not listed here falls back to
    /// grey "Unknown".
    /// </summary>
    private static (Color, string) GetStatusVisuals(UserStatus status) => status switch
    {
        UserStatus.Online => (Green, "Online"),
        UserStatus.Away => (Yellow, "Away"),
        UserStatus.DND => (Red, "DND"),
        UserStatus.Invisible => (Grey, "Offline"),
        UserStatus.BRB => (Blue, "BRB"),
        _ => (Grey, "Unknown")
    };

    /// <summary>
    /// Any exception from parsing, including one caused by a null or malformed string, produces a
    /// brush of the fallback colour.
    /// </summary>
    internal static IBrush ParseBrush(string hex, Color fallback)
    {
        try { return new SolidColorBrush(Color.Parse(hex)); }
        catch { return new SolidColorBrush(fallback); }
    }
}
