using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace ZaldeDor.Net;

/// <summary>
/// "Check Public IP": asks a lookup service, only when the button is pressed, which address this
/// machine's requests come from. The service's URL comes from CYMEREX_PUBLIC_IP_SERVICE; with
/// none set there is nothing to ask.
/// </summary>
public static class PublicIp
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>The address the service answers with; null when none is configured, it fails, or the answer is no address.</summary>
    public static async Task<string?> GetPublicIpAsync()
    {
        var url = Environment.GetEnvironmentVariable("CYMEREX_PUBLIC_IP_SERVICE")?.Trim();
        if (string.IsNullOrEmpty(url)) return null;
        try
        {
            var text = (await Http.GetStringAsync(url)).Trim();
            return IPAddress.TryParse(text, out _) ? text : null;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[net] public IP lookup failed: {ex.Message}");
            return null;
        }
    }
}
