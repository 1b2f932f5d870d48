/*
 * Define the JSON shapes sent to and read back from the license validation endpoint. Every string
 * defaults to empty and every collection to an empty instance, so a property missing from the JSON
 * leaves an empty value rather than null.
 */
using System.Text.Json.Serialization;

namespace ZenriZa.HyperV.Agent.Services;

public sealed class LicenseValidationRequest
{
    public string LicenseKey { get; set; } = string.Empty;
    public string LicenseKeyPrefix { get; set; } = string.Empty;
    public string AgentVersion { get; set; } = string.Empty;
    public string NodeName { get; set; } = string.Empty;
    public string MachineFingerprintHash { get; set; } = string.Empty;
    public List<string> RequestedFeatures { get; set; } = [];
}

public sealed class LicenseValidationResponse
{
    public bool Valid { get; set; }
    public string Status { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string LicenseId { get; set; } = string.Empty;
    public string LicenseKeyPrefix { get; set; } = string.Empty;
    public string NodeId { get; set; } = string.Empty;
    public string NodeStatus { get; set; } = string.Empty;
    public int NodeCount { get; set; }
    public DateTimeOffset? IssuedAt { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public int MaxNodes { get; set; }
    public int MaxVms { get; set; }
    /// <summary>
    /// The case-insensitive comparer applies only when the JSON omits Features. System.Text.Json
    /// replaces a settable dictionary with a new one by default.
    /// </summary>
    public Dictionary<string, bool> Features { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}
