/*
 * Turns a palette query into ready-made values. Build splits the query at the first space into a
 * lowercase keyword and an argument, and uses the clipboard text when the argument is empty. It
 * returns rows that pair a display label with the value to copy. The epoch and JWT keywords hand
 * off to helpers that add several rows. Any exception thrown while building becomes one error row
 * with an empty value.
 */
using System.Security.Cryptography;
using System.Text;

namespace ZaldeDor.Tools;

// Offline dev transforms surfaced at the top of the palette when the query
// starts with a keyword ("uuid", "b64enc <text>", "sha256 <text>", "epoch
// 1700000000", "jwt <token>", …). Everything works fully offline. Each
// produced value carries itself as the clipboard payload, so Enter copies
// the result.
internal static class DevTransforms
{
    public static List<(string Label, string Value)> Build(string query, string clipboardText)
    {
        var rows = new List<(string Label, string Value)>();
        if (string.IsNullOrWhiteSpace(query)) return rows;

        int sp = query.IndexOf(' ');
        string cmd = (sp < 0 ? query : query[..sp]).Trim().ToLowerInvariant();
        // The argument is taken verbatim after the first space, so extra spaces become part of it:
        // "sha256  a" hashes " a".
        string arg = sp < 0 ? "" : query[(sp + 1)..];

        // Operand: the explicit argument if given, else the clipboard contents.
        string? Operand() => arg.Length > 0 ? arg : clipboardText;

        try
        {
            switch (cmd)
            {
                case "uuid" or "guid":
                    // A new random GUID needs no operand, so it appears whenever the keyword
                    // matches.
                    Add("New GUID", Guid.NewGuid().ToString());
                    break;
                case "b64enc" or "base64enc":
                    if (Operand() is { Length: > 0 } enc)
                        Add("Base64", Convert.ToBase64String(Encoding.UTF8.GetBytes(enc)));
                    break;
                case "b64dec" or "base64dec":
                    if (Operand() is { Length: > 0 } dec)
                        Add("Decoded", Encoding.UTF8.GetString(Convert.FromBase64String(dec.Trim())));
                    break;
                case "urlenc":
                    if (Operand() is { Length: > 0 } ue)
                        Add("URL-encoded", Uri.EscapeDataString(ue));
                    break;
                case "urldec":
                    if (Operand() is { Length: > 0 } ud)
                        Add("URL-decoded", Uri.UnescapeDataString(ud));
                    break;
                case "md5":
                    if (Operand() is { Length: > 0 } m5)
                        Add("MD5", Hex(MD5.HashData(Encoding.UTF8.GetBytes(m5))));
                    break;
                case "sha1":
                    if (Operand() is { Length: > 0 } s1)
                        Add("SHA-1", Hex(SHA1.HashData(Encoding.UTF8.GetBytes(s1))));
                    break;
                case "sha256":
                    if (Operand() is { Length: > 0 } s2)
                        Add("SHA-256", Hex(SHA256.HashData(Encoding.UTF8.GetBytes(s2))));
                    break;
                case "upper":
                    if (Operand() is { Length: > 0 } up) Add("UPPER", up.ToUpperInvariant());
                    break;
                case "lower":
                    if (Operand() is { Length: > 0 } lo) Add("lower", lo.ToLowerInvariant());
                    break;
                case "title":
                    if (Operand() is { Length: > 0 } ti)
                        Add("Title Case", System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(ti.ToLowerInvariant()));
                    break;
                case "epoch":
                    AddEpoch(Operand(), rows);
                    break;
                case "jwt":
                    AddJwt(Operand(), rows);
                    break;
            }
        }
        catch (Exception ex)
        {
            rows.Add(($"{cmd}: error — {ex.Message}", ""));
        }
        return rows;

        // The label reads "name: value", while the copied payload is just the value.
        void Add(string label, string value) => rows.Add(($"{label}: {value}", value));
    }

    /// <summary>
    /// Writes two lowercase hex digits per byte, so a 32-byte SHA-256 digest gives 64 characters.
    /// </summary>
    private static string Hex(byte[] b) => string.Concat(b.Select(x => x.ToString("x2")));

    private static void AddEpoch(string? input, List<(string Label, string Value)> rows)
    {
        // Non-numeric input adds nothing. Magnitudes of 100,000,000,000 and up are read as
        // milliseconds, so 1700000000 and 1700000000000 give the same instant. Out-of-range values
        // throw into Build's catch.
        if (!long.TryParse(input!.Trim(), out long n)) return;
        // 12+ digits ⇒ milliseconds.
        DateTimeOffset t = Math.Abs(n) >= 100_000_000_000L
            ? DateTimeOffset.FromUnixTimeMilliseconds(n)
            : DateTimeOffset.FromUnixTimeSeconds(n);
        // Local uses the machine's time zone; UTC is marked with a literal Z.
        string local = t.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss");
        string utc = t.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss'Z'");
        rows.Add(($"Local: {local}", local));
        rows.Add(($"UTC: {utc}", utc));
    }

    private static void AddJwt(string? token, List<(string Label, string Value)> rows)
    {
        var parts = token!.Trim().Split('.');
        // Only the first two segments are decoded and any third is ignored; the payload row is
        // added before the header row.
        if (parts.Length < 2) return;
        string headerRaw = B64UrlDecode(parts[0]);
        string payloadRaw = B64UrlDecode(parts[1]);
        // Trunc shortens only the label; the value keeps the full decoded text.
        if (payloadRaw.Length > 0) rows.Add(($"JWT payload: {Trunc(payloadRaw)}", payloadRaw));
        if (headerRaw.Length > 0)  rows.Add(($"JWT header: {Trunc(headerRaw)}",  headerRaw));
    }

    // URL-safe base64 without padding → bytes → text; "" on any failure.
    private static string B64UrlDecode(string s)
    {
        try
        {
            s = s.Replace('-', '+').Replace('_', '/');
            // Restores the padding that URL-safe encoding strips: a remainder of 3 gets one "="
            // and a remainder of 2 gets two. A remainder of 1 is invalid; it throws and yields "".
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
            }
            return Encoding.UTF8.GetString(Convert.FromBase64String(s));
        }
        catch { return ""; }
    }

    private static string Trunc(string s) => s.Length <= 70 ? s : s[..70] + "…";
}
