/*
 * Builds the Network, Menus and Privacy/Data tabs of the settings window. Every control is made
 * through shared helpers (Tab, Sec, Row, Note, Chk, Num, Str) that bind it to a named setting on N
 * or S, so these methods mostly pick labels, order and ranges. The Network tab stores three
 * controls in fields (_lanText, _peerList, _entryList) so that UpdateLanDisplay, ReloadPeers and
 * ReloadEntries can refill them later. It also subscribes to the discovery service's PeersChanged
 * event and removes that subscription when the window closes.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ZaldeDor.Net;

namespace ZaldeDor.Settings
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Sections appear in the order they are added to content. Each field-backed control must
        /// be assigned before the method that fills it is first called.
        /// </summary>
        private void BuildNetworkTab()
        {
            var content = Tab("Network", "#7E57C2");

            // --- Your ID ---
            var sec = Sec(content, "Your CymeRex Address", "#7E57C2");
            Note(sec, "Give this address to someone for them to add you to their address book and send you messages or files.");
            // Assigning _lanText before the UpdateLanDisplay call below gives that method a target
            // to write into; otherwise the first refresh would have nothing to update.
            var lan = _lanText = new TextBlock { FontFamily = new FontFamily("monospace"), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
            UpdateLanDisplay();
            // Ties UpdateLanDisplay to the NetworkListenPort key, so the displayed address can be
            // refreshed when the port setting changes.
            Track(N, new[] { "NetworkListenPort" }, UpdateLanDisplay);
            var lanCopyBtn = new Button { Content = "Copy", Margin = new Avalonia.Thickness(6, 0, 0, 0) };
            lanCopyBtn.Click += (_, _) => CopyText($"mailto:{N.LocalDisplayName}@{LocalNetworkDiscovery.TryGetLocalIpv4() ?? "localaddress"}:{N.NetworkListenPort}");
            Row(sec, "LAN Address:", null, TextAndButton(lan, lanCopyBtn), 160);

            var ip = new TextBlock { FontFamily = new FontFamily("monospace"), VerticalAlignment = VerticalAlignment.Center, Text = "(not checked)" };
            var check = new Button { Content = "Check Public IP", Margin = new Avalonia.Thickness(6, 0, 0, 0) };
            // The placeholder text stays visible while the lookup is awaited. A null result shows
            // "(unavailable)" instead of an empty box.
            check.Click += async (_, _) =>
            {
                ip.Text = "(checking...)";
                var found = await PublicIp.GetPublicIpAsync();
                ip.Text = found ?? "(unavailable)";
                // The LAN display is refreshed after every check, whether or not a public IP was
                // found.
                UpdateLanDisplay();
            };
            Row(sec, "Public IP:", null, TextAndButton(ip, check), 160);
            Note(sec, "For someone outside your LAN/the internet to reach you, you must also port-forward this port on your router. CymeRex cannot do this automatically.", 10, new Avalonia.Thickness(0, 2, 0, 8));
            // Shown at the same 160 label width as the other rows so the section's labels line up.
            Row(sec, "Your Display Name:", null, TxtF(() => N.LocalDisplayName,
                v => { N.LocalDisplayName = v.Trim(); N.Save(); LocalNetworkDiscovery.Instance.RequestReAnnounce(); return true; },
                N, new[] { "LocalDisplayName" }), 160);
            // 1 to 65535 is the usable TCP/UDP port range; 0 is excluded.
            Row(sec, "Listening Port:", null, Num(N, "NetworkListenPort", 1, 65535), 160);

            // --- Discovery ---
            var discovery = Sec(content, "Discovery", "#7E57C2", top: 10);
            Row(discovery, "Discoverable on this Network:",
                "Lets other CymeRex instances on the same local network find you automatically (and lets you find them) " +
                "so neither of you has to type an IP address. Turning this off makes you invisible to discovery and stops " +
                "you from seeing others, too.",
                Chk(N, "NetworkDiscoveryEnabled"), 160);

            // --- Where received files go ---
            var downloads = Sec(content, "Downloads", "#7E57C2", top: 10);
            // With folder mode and createIfMissing set, the picker selects a directory rather than
            // a file, and a missing directory is allowed. Each pick is saved immediately.
            Row(downloads, "Save Files To:", null, PathPick(() => N.NetworkDownloadFolder,
                v => { N.NetworkDownloadFolder = v; N.Save(); },
                N, new[] { "NetworkDownloadFolder" },
                "Choose the folder received files are saved to", folder: true, createIfMissing: true), 160);
            // This note only points to per-contact approval in the Address Book; this section has
            // no approval setting of its own.
            Note(downloads, "Whether a sender's messages/files save instantly or need your approval each time is now per-contact — see Approved/Pending/Locked Out status in the Address Book below.", 10, new Avalonia.Thickness(0, 2, 0, 0));

            // --- Renderer: received images/videos pop up a viewer, or just notify ---
            var renderer = Sec(content, "Images & Videos", "#7E57C2", top: 10);
            Row(renderer, "Pop Up Received Images:", "When off, you'll get a notification instead of an image popup.", Chk(N, "NetworkPopupImages"), 160);
            Row(renderer, "Pop Up Received Videos:", "When off, you'll get a notification instead of a video player popup.", Chk(N, "NetworkPopupVideos"), 160);
            // The help text is the only description here of the 30-second auto-delete behaviour
            // behind this setting.
            Row(renderer, "Auto-Delete Received Files:",
                "When on, received files are automatically deleted after 30 seconds unless you save them. When off, files stay permanently.",
                Chk(N, "NetworkAutoDeleteReceivedFiles"), 160);
            Row(renderer, "Copy Received File Path:",
                "When on, receiving a file automatically overwrites YOUR clipboard with its path. This only affects your own " +
                "clipboard on your own machine — a sender can't turn it on or off for you. Turn this off if you don't want " +
                "incoming files silently overwriting whatever you last copied.",
                Chk(N, "NetworkAutoCopyReceivedFilePath"), 160);

            // --- Email relay (Chat Channel's last-resort fallback) ---
            var email = Sec(content, "Email", "#7E57C2", top: 10);
            Note(email, "Optional — lets the Chat Channel reach contacts who aren't running CymeRex or aren't reachable peer-to-peer, by relaying through your own outgoing mail server (e.g. a Gmail address with an app password). CymeRex never operates a mail server itself; these credentials stay on this computer, and the password is kept in a file only your user account can read.");
            // Unlike the fields above, the email and FTP fields bind to S rather than N.
            Row(email, "SMTP Server:", null, Str(S, "EmailSmtpHost"), 160);
            Row(email, "SMTP Port:", null, Num(S, "EmailSmtpPort", 1, 65535), 160);
            Row(email, "Username:", null, Str(S, "EmailSmtpUsername"), 160);
            // The third argument is long help text attached to the field. The returned control is
            // kept in a variable so it can be masked before it is placed in a row.
            var emailPassword = Str(S, "EmailSmtpPassword",
                "Gmail users: Use an App Password, not your regular login password. Steps: " +
                "1. Enable 2-Step Verification: myaccount.google.com/security  " +
                "2. Generate App Password: myaccount.google.com/apppasswords → choose Mail  " +
                "3. Google gives you a 16-character password  " +
                "4. Paste it here (no spaces), then click \"Send Test Email\"");
            // Masking changes only how the characters are drawn; the bound value is unchanged.
            emailPassword.PasswordChar = '•';
            Row(email, "Password / App Password:", null, emailPassword, 160);
            Row(email, "Your Email Address:", null, Str(S, "EmailFromAddress"), 160);
            Row(email, "Use SSL/TLS:", null, Chk(S, "EmailEnableSsl"), 160);
            // Added after all the fields so the test controls sit below the values they test.
            email.Children.Add(EmailTestRow());

            // --- Large external files (Chat Channel's last-resort fallback for oversized attachments) ---
            var ftp = Sec(content, "FTP", "#7E57C2", top: 10);
            // Per the note, FTP takes over when an email would exceed 25 MB.
            Note(ftp, "Optional — large-file fallback for the Chat Channel. When an attachment is too big to email (the email would be over 25 MB)" +
                " and this is filled in, CymeRex uploads it here automatically instead of failing; there's no size limit on this path." +
                " Both you and a contact running CymeRex get a progress window with a Cancel button while a transfer is in flight.");
            Row(ftp, "FTP Server:", null, Str(S, "FtpHost"), 160);
            Row(ftp, "Port:", null, Num(S, "FtpPort", 1, 65535), 160);
            Row(ftp, "Username:", null, Str(S, "FtpUsername"), 160);
            var ftpPassword = Str(S, "FtpPassword");
            // Masked the same way as the email password.
            ftpPassword.PasswordChar = '•';
            Row(ftp, "Password:", null, ftpPassword, 160);
            Row(ftp, "Remote Directory:", null, Str(S, "FtpRemoteDirectory"), 160);
            Row(ftp, "Use FTPS (encrypted):", null, Chk(S, "FtpUseSsl"), 160);
            // Placed last in the FTP section, below the fields it tests, as in the email section.
            ftp.Children.Add(FtpTestRow());

            // --- Peers visible right now, from local-network discovery ---
            var discovered = Sec(content, "Discovered Nearby", "#7E57C2", top: 10);
            Note(discovered, "Other CymeRex instances currently visible on this network. Pairing requires them to accept on their end before you can message each other — nothing connects automatically without that authorization.");
            // Kept in _peerList so ReloadPeers and OnPeersChanged can replace its children. The
            // scroll viewer caps the list at 120 pixels tall.
            var peers = _peerList = new StackPanel();
            discovered.Children.Add(new Border
            {
                Background = Brush("#252526"), BorderBrush = Brush("#3E3E42"), BorderThickness = new Avalonia.Thickness(1),
                MinHeight = 30, Margin = new Avalonia.Thickness(0, 3, 0, 5),
                Child = new ScrollViewer { MaxHeight = 120, Content = peers, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto }
            });

            // --- Address book ---
            var book = Sec(content, "Address Book", "#7E57C2", top: 10);
            Note(book, "Anyone who has contacted you shows up here automatically (Pending Approval) even if you never added them — approve them to skip the prompt on everything they send in future, or unlock them if they got locked out.");
            // Kept in _entryList for ReloadEntries. This list is capped at 180 pixels, taller than
            // the peer list.
            var entries = _entryList = new StackPanel();
            book.Children.Add(new Border
            {
                Background = Brush("#252526"), BorderBrush = Brush("#3E3E42"), BorderThickness = new Avalonia.Thickness(1),
                MinHeight = 40, Margin = new Avalonia.Thickness(0, 3, 0, 5),
                Child = new ScrollViewer { MaxHeight = 180, Content = entries, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto }
            });
            var addBtn = new Button
            {
                Content = "Add Peer", HorizontalAlignment = HorizontalAlignment.Left, Padding = new Avalonia.Thickness(10, 4),
                Background = Brush("#333333"), Foreground = Avalonia.Media.Brushes.White, BorderBrush = Brush("#555555")
            };
            // Passing null instead of an existing entry opens the editor with no peer preselected.
            addBtn.Click += (_, _) => ShowPeerEditor(null);
            book.Children.Add(addBtn);

            // Both reloads run only after _peerList and _entryList are assigned above. Running
            // them earlier would leave them no panel to fill.
            ReloadPeers();
            ReloadEntries();
            // The discovery service is a shared Instance, so this subscription would outlive the
            // window. The Closed handler below detaches it, so a closed window no longer receives
            // peer updates.
            NetworkDiscoveryService.Instance.PeersChanged += OnPeersChanged;
            Closed += (_, _) => NetworkDiscoveryService.Instance.PeersChanged -= OnPeersChanged;
        }

        /// <summary>
        /// Lays out a value with a trailing button: the text fills the star column and the button
        /// takes only the width it needs.
        /// </summary>
        private static Control TextAndButton(Control text, Button button)
        {
            var g = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            // The text is given no column, so it stays in column 0 by default.
            g.Children.Add(text);
            Grid.SetColumn(button, 1);
            g.Children.Add(button);
            return g;
        }

        /// <summary>
        /// The Menus tab body is built entirely by BuildMenusTabBody, which fills the tab returned
        /// by Tab.
        /// </summary>
        private void BuildMenusTab()
        {
            var content = Tab("Menus", "#FF7043");
            BuildMenusTabBody(content);
        }

        /// <summary>
        /// Apart from the single P2P checkbox, this tab is explanatory notes only.
        /// </summary>
        private void BuildPrivacyTab()
        {
            var content = Tab("Privacy/Data", "#26A69A");

            var sent = Sec(content, "What CymeRex Sends Automatically", "#26A69A");
            Note(sent, "CymeRex collects no usage analytics and keeps no record of what you do in it. On this " +
                "Linux build only one thing happens on its own, and it is on your terms: a tiny local-network " +
                "discovery notice so other FloDees on your own network can find you for the Chat Channel " +
                "(it never leaves your network; Network tab › Discovery switches it off). There is no install " +
                "count, no license check and no update check on this build. That is the complete list; nothing " +
                "else happens without you taking an action.", 11, new Avalonia.Thickness(0, 0, 0, 10));

            // --- Chat Channel P2P master switch ---
            var p2pSec = Sec(content, "Peer-to-Peer Networking (Chat Channel)", "#26A69A", top: 10);
            // This row passes a TT tooltip object instead of a plain string and uses a 180 label
            // width, wider than the 160 used on the Network tab. The checkbox itself carries a
            // separate short hint.
            Row(p2pSec, "Enable P2P Networking:", new TT("Master P2P Switch",
                    "Turning this off means CymeRex never opens its network listening socket at all, not just that " +
                    "the Messenger panel is hidden. Chat Channel messaging and file transfer stop working entirely " +
                    "until this is turned back on. Nothing here is routed through any server of ours — it's direct " +
                    "CymeRex-to-CymeRex only."), Chk(N, "P2PNetworkingEnabled",
                "Off = no P2P networking socket is ever opened. On = Chat Channel messaging/file transfer works normally."), 180);
            // States that the discovery toggle lives on the Network tab and depends on the
            // listener this switch controls.
            Note(p2pSec, "LAN auto-discovery (letting other CymeRex instances on your network find you automatically) is its own separate toggle in the " +
                "Network tab — turning P2P Networking off here also makes discovery irrelevant, since there's no listener left to discover.", 11, new Avalonia.Thickness(0, 4, 0, 10));

            // Holds a note only; no setting in this section is bound to a control.
            var obsSec = Sec(content, "Optional Panels That Connect Elsewhere", "#26A69A", top: 10);
            Note(obsSec, "The OBS Control panel is fully opt-in: it only exists if you add it, and it only ever talks to the OBS Studio " +
                "WebSocket address you configure (your own PC by default) — never to us. There is no analytics call of any kind anywhere in CymeRex, " +
                "and no background update check on this build.", 11);
        }
    }
}
