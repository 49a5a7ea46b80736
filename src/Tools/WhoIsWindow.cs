using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace ZaldeDor.Tools;

/// <summary>
/// "WhoIs Lookup": who holds an IP address or a name — reverse DNS, network owner, country and the
/// raw RDAP or WHOIS record. A list (one per line) becomes a table, with known crawlers and
/// scanners flagged.
/// </summary>
internal sealed class WhoIsWindow : Window
{
    private readonly TextBox _query;
    private readonly Button _lookup;
    private readonly StackPanel _results;
    private readonly TextBlock _status;

    public WhoIsWindow()
    {
        ToolUi.Dress(this, "WhoIs Lookup", 620);
        Height = 600;

        var root = new Grid { Margin = new Thickness(12), RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*") };

        _query = ToolUi.Input(13, multiline: true);
        _query.Height = 64;
        _query.FontFamily = ToolUi.Mono;
        _query.PlaceholderText = "An IP address or a name — or a list of IPs, one per line (Ctrl+Enter looks up)";
        _query.KeyDown += (_, e) =>
        {
            // Plain Enter inserts a line in this multiline box. Handled stops Ctrl+Enter from
            // adding one as well.
            if (e.Key == Key.Enter && e.KeyModifiers.HasFlag(KeyModifiers.Control)) { e.Handled = true; _ = LookupAsync(); }
        };
        root.Children.Add(_query);

        _lookup = ToolUi.Button("🔎 Look up", "Reverse DNS, then the RDAP record (or WHOIS where no RDAP server answers).");
        _lookup.Margin = new Thickness(0, 8, 0, 0);
        _lookup.Click += (_, _) => _ = LookupAsync();
        Grid.SetRow(_lookup, 1);
        root.Children.Add(_lookup);

        _status = new TextBlock { FontSize = 11, Foreground = ToolUi.Muted, Margin = new Thickness(0, 8, 0, 4), TextWrapping = TextWrapping.Wrap };
        Grid.SetRow(_status, 2);
        root.Children.Add(_status);

        _results = new StackPanel();
        var scroll = new ScrollViewer { Content = _results, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        Grid.SetRow(scroll, 3);
        root.Children.Add(scroll);

        Content = root;
        Opened += (_, _) => _query.Focus();
    }

    private async Task LookupAsync()
    {
        // Trim also drops the '\r' of pasted CRLF lines. Blank lines go, and Distinct runs after
        // trimming, so a repeated address is looked up only once.
        var queries = (_query.Text ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Distinct().ToList();
        if (queries.Count == 0) { _status.Text = "Type an IP address or a name first."; return; }
        // The button is enabled again in the finally below, also when a lookup throws.
        _lookup.IsEnabled = false;
        _results.Children.Clear();
        try
        {
            // A single query gets the full view with the raw record. A list gets one table row per
            // query instead.
            if (queries.Count == 1)
            {
                _status.Text = "Looking up " + queries[0] + "…";
                var a = await WhoIsLookup.LookupAsync(queries[0]);
                _status.Text = "Answered by " + a.Source + ".";
                ShowOne(a);
                return;
            }
            var table = Table();
            _results.Children.Add(table);
            // Lookups run one after another. Each row appears as its answer arrives, in input
            // order.
            for (int i = 0; i < queries.Count; i++)
            {
                _status.Text = $"Looking up {i + 1} of {queries.Count}…";
                AddRow(table, await WhoIsLookup.LookupAsync(queries[i]));
            }
            _status.Text = $"{queries.Count} looked up.";
        }
        finally { _lookup.IsEnabled = true; }
    }

    private void ShowOne(WhoIsAnswer a)
    {
        var facts = new Grid { ColumnDefinitions = new ColumnDefinitions("120,*"), Margin = new Thickness(0, 0, 0, 8) };
        int row = 0;
        foreach (var (label, value) in new[]
                 {
                     ("Address", a.Address), ("Reverse DNS", a.ReverseDns), ("Network owner", a.Owner),
                     ("Country", a.Country), ("Flag", a.Flag),
                 })
        {
            // The Flag row is left out when nothing matched. Other empty facts show "—".
            if (value.Length == 0 && label == "Flag") continue;
            facts.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var l = new TextBlock { Text = label, Foreground = ToolUi.Label, FontSize = 12, Margin = new Thickness(0, 2) };
            var v = new SelectableTextBlock { Text = value.Length > 0 ? value : "—", Foreground = label == "Flag" ? ToolUi.Warn : Brushes.White, FontSize = 12, Margin = new Thickness(0, 2), TextWrapping = TextWrapping.Wrap };
            Grid.SetRow(l, row); Grid.SetRow(v, row); Grid.SetColumn(v, 1);
            facts.Children.Add(l);
            facts.Children.Add(v);
            row++;
        }
        _results.Children.Add(facts);
        _results.Children.Add(ToolUi.SectionHeader("Raw " + a.Source, new Thickness(0, 4, 0, 4)));
        _results.Children.Add(new TextBox
        {
            Text = a.Raw, IsReadOnly = true, AcceptsReturn = true, FontFamily = ToolUi.Mono, FontSize = 11,
            Background = ToolUi.InputBgDeep, Foreground = ToolUi.RowText, BorderBrush = ToolUi.InputBorderDeep,
            TextWrapping = TextWrapping.Wrap, MinHeight = 200,
        });
    }

    private static Grid Table()
    {
        // Five columns. Their order must match both heads here and cells in AddRow.
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("130,*,*,50,*") };
        g.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        string[] heads = { "Address", "Reverse DNS", "Owner", "Cty", "Flag" };
        for (int c = 0; c < heads.Length; c++)
        {
            var h = ToolUi.SectionHeader(heads[c], new Thickness(0, 0, 6, 4));
            Grid.SetColumn(h, c);
            g.Children.Add(h);
        }
        return g;
    }

    private static void AddRow(Grid g, WhoIsAnswer a)
    {
        // Row 0 holds the headers, so the count before adding is the new row's index.
        int row = g.RowDefinitions.Count;
        g.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        // The first column shows the query as typed, not the resolved address.
        string[] cells = { a.Query, a.ReverseDns, a.Owner, a.Country, a.Flag };
        for (int c = 0; c < cells.Length; c++)
        {
            var t = new SelectableTextBlock
            {
                Text = cells[c], FontSize = 11, Margin = new Thickness(0, 2, 6, 2), TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = c == 4 ? ToolUi.Warn : ToolUi.RowText,
            };
            // An ellipsis may cut the cell, so the tooltip carries the full text. Empty cells get
            // no tooltip.
            ToolTip.SetTip(t, cells[c].Length > 0 ? cells[c] : null);
            Grid.SetRow(t, row); Grid.SetColumn(t, c);
            g.Children.Add(t);
        }
    }
}

/// <summary>One lookup's answer. Source names where it came from ("RDAP", "WHOIS", or "none").</summary>
internal sealed record WhoIsAnswer(string Query, string Address, string ReverseDns, string Owner, string Country,
    string Source, string Raw, string Flag);

/// <summary>
/// The lookups behind the window. The RDAP and WHOIS servers come from settings —
/// CYMEREX_RDAP_SERVER (a base URL) and CYMEREX_WHOIS_SERVER (host[:port]) — never from a built-in
/// address; RDAP is asked first, WHOIS when RDAP has no answer.
/// </summary>
internal static class WhoIsLookup
{
    /// <summary>
    /// Shared by all lookups. Hitting the 15-second timeout surfaces as TaskCanceledException,
    /// which RdapAsync catches.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>Reverse-DNS suffixes and owner names of well-known crawlers and scanners.</summary>
    private static readonly (string Match, string Label)[] Known =
    {
        ("googlebot.com", "Googlebot (crawler)"), ("search.msn.com", "Bingbot (crawler)"),
        ("crawl.yahoo.net", "Yahoo Slurp (crawler)"), ("yandex", "YandexBot (crawler)"),
        ("baidu", "Baiduspider (crawler)"), ("applebot.apple.com", "Applebot (crawler)"),
        ("censys", "Censys (scanner)"), ("shodan", "Shodan (scanner)"), ("shadowserver", "Shadowserver (scanner)"),
        ("binaryedge", "BinaryEdge (scanner)"), ("internet-measurement.com", "Internet measurement (scanner)"),
        ("stretchoid", "Stretchoid (scanner)"),
    };

    /// <summary>
    /// Order matters: the first key that has a value supplies the owner.
    /// </summary>
    private static readonly string[] OwnerKeys =
        { "OrgName", "org-name", "Organization", "Registrant Organization", "owner", "descr", "Registrar", "NetName" };
    private static readonly string[] CountryKeys = { "Country", "Registrant Country" };

    public static async Task<WhoIsAnswer> LookupAsync(string query)
    {
        query = query.Trim();
        // For a name, ip stays null until resolution succeeds.
        bool isIp = IPAddress.TryParse(query, out var ip);
        string rdns = "";
        try
        {
            // Only the first resolved address is used, both for reverse DNS and for the Address
            // shown.
            if (!isIp) ip = (await Dns.GetHostAddressesAsync(query)).FirstOrDefault();
            if (ip != null) rdns = (await Dns.GetHostEntryAsync(ip)).HostName;
        }
        catch (SocketException) { }   // no such name, or no reverse record

        // An address is looked up as its network, a name as its domain registration.
        var found = await RdapAsync(isIp ? "ip/" + ip : "domain/" + query) ?? await WhoisAsync(query);
        // Even a failed lookup returns an answer. Source is then "none", and Raw names the
        // settings to set.
        var (owner, country, source, raw) = found
            ?? ("", "", "none", "No RDAP or WHOIS server answered. They are set with CYMEREX_RDAP_SERVER (a base URL) and CYMEREX_WHOIS_SERVER (host[:port]).");
        // The first Known entry whose Match occurs, as a plain substring, in the reverse name or
        // the owner wins. With no match, the default tuple's null Label becomes "".
        var flag = Known.FirstOrDefault(k => rdns.Contains(k.Match, StringComparison.OrdinalIgnoreCase)
                                             || owner.Contains(k.Match, StringComparison.OrdinalIgnoreCase)).Label ?? "";
        return new WhoIsAnswer(query, ip?.ToString() ?? "", rdns, owner, country, source, raw, flag);
    }

    /// <summary>The RDAP record at {server}/{path}, or null when there is no server or no answer.</summary>
    private static async Task<(string, string, string, string)?> RdapAsync(string path)
    {
        // The trailing slash is trimmed so that joining with "/" never doubles it.
        var server = Environment.GetEnvironmentVariable("CYMEREX_RDAP_SERVER")?.Trim().TrimEnd('/');
        if (string.IsNullOrEmpty(server)) return null;
        try
        {
            using var resp = await Http.GetAsync($"{server}/{path}");
            // A non-success status such as 404 counts as no answer, so WHOIS is asked next.
            if (!resp.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var r = doc.RootElement;
            // Registrant first, then registrar, then the record's own top-level "name".
            var owner = EntityName(r, "registrant") ?? EntityName(r, "registrar") ?? Str(r, "name") ?? "";
            // The whole record is re-serialized with indentation for the raw view.
            var raw = JsonSerializer.Serialize(r, new JsonSerializerOptions { WriteIndented = true });
            return (owner, Str(r, "country") ?? "", "RDAP", raw);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            Console.WriteLine("[whois] RDAP: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Yields null for a non-object element and for a property that is not a string.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>The vCard "fn" of the first entity holding the role.</summary>
    private static string? EntityName(JsonElement r, string role)
    {
        // A record without an entities array yields no name rather than an error.
        if (!r.TryGetProperty("entities", out var entities) || entities.ValueKind != JsonValueKind.Array) return null;
        foreach (var ent in entities.EnumerateArray())
        {
            if (!ent.TryGetProperty("roles", out var roles) || roles.ValueKind != JsonValueKind.Array
                || !roles.EnumerateArray().Any(x => x.GetString() == role)) continue;
            // vcardArray is ["vcard", [[name, params, type, value], …]].
            if (ent.TryGetProperty("vcardArray", out var vc) && vc.ValueKind == JsonValueKind.Array && vc.GetArrayLength() > 1)
                foreach (var prop in vc[1].EnumerateArray())
                    if (prop.GetArrayLength() > 3 && prop[0].GetString() == "fn") return prop[3].GetString();
        }
        return null;
    }

    /// <summary>The WHOIS answer, following one referral (IANA's "refer:", ARIN's
    /// "ReferralServer:"), or null when there is no server or no answer.</summary>
    private static async Task<(string, string, string, string)?> WhoisAsync(string query)
    {
        var server = Environment.GetEnvironmentVariable("CYMEREX_WHOIS_SERVER")?.Trim();
        if (string.IsNullOrEmpty(server)) return null;
        try
        {
            var text = await QueryAsync(server, query);
            var refer = Field(text, "refer") ?? Field(text, "ReferralServer");
            if (refer != null && refer.StartsWith("whois://", StringComparison.OrdinalIgnoreCase)) refer = refer[8..];
            // Only one referral is followed, so at most two servers are asked. A referral naming
            // the configured server is not asked again.
            if (refer != null && !refer.Contains("://") && !refer.Equals(server, StringComparison.OrdinalIgnoreCase))
                text += "\n\n# " + refer + "\n\n" + await QueryAsync(refer, query);
            // The referred server's answer comes last and is the more specific one.
            string Last(string[] keys) => keys.Select(k => Field(text, k, last: true)).FirstOrDefault(v => v != null) ?? "";
            return (Last(OwnerKeys), Last(CountryKeys), "WHOIS", text);
        }
        catch (Exception ex) when (ex is SocketException or IOException or OperationCanceledException)
        {
            Console.WriteLine("[whois] WHOIS: " + ex.Message);
            return null;
        }
    }

    /// <summary>Port 43 unless the setting names another.</summary>
    private static async Task<string> QueryAsync(string server, string query)
    {
        int colon = server.LastIndexOf(':');
        // The string is split only when it has exactly one colon. "whois.example:4343" gives port
        // 4343, while "2001:db8::1" stays a whole host on port 43. A non-numeric port also leaves
        // the whole string as the host.
        var (host, port) = colon > 0 && server.IndexOf(':') == colon && int.TryParse(server[(colon + 1)..], out var p)
            ? (server[..colon], p) : (server, 43);
        // One 15-second budget covers connecting, sending and reading together.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(host, port, cts.Token);
        var stream = tcp.GetStream();
        // WHOIS takes one query line ending in CRLF. The server closes the connection when done,
        // which ends ReadToEndAsync.
        await stream.WriteAsync(Encoding.ASCII.GetBytes(query + "\r\n"), cts.Token);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return await reader.ReadToEndAsync(cts.Token);
    }

    /// <summary>The value of a "Key: value" line, matched without regard to case.</summary>
    private static string? Field(string text, string key, bool last = false)
    {
        string? found = null;
        // Splitting on '\n' leaves a trailing '\r' on each line. The Trim on key and value removes
        // it.
        foreach (var line in text.Split('\n'))
        {
            int colon = line.IndexOf(':');
            // colon <= 0 skips lines that have no colon or start with one.
            if (colon <= 0 || !line[..colon].Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) continue;
            var value = line[(colon + 1)..].Trim();
            // An empty "Key:" line does not count, so a later filled-in one can still match.
            if (value.Length == 0) continue;
            found = value;
            if (!last) break;
        }
        return found;
    }
}
