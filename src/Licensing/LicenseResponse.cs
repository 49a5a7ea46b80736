using System.Net.Http;
using System.Text.Json;

namespace ZaldeDor.Licensing;

/// <summary>Result of one activate/deactivate call against the licence server.</summary>
public class LicenseResponse
{
    public string Status { get; set; } = "";
    public string Message { get; set; } = "";
    public string? LicensedTo { get; set; }
    public string? EditionLabel { get; set; }

    /// <summary>
    /// Only an exact, case-sensitive "ok" counts as success; any other value, including the empty
    /// default, is a failure.
    /// </summary>
    public bool Success => Status == "ok";
}
