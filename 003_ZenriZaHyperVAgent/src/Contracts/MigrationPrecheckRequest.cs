using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace ZenriZa.HyperV.Agent.Contracts;

/// <summary>
/// Validated through DataAnnotations before a migration precheck runs.
/// </summary>
public sealed class MigrationPrecheckRequest
{
    /// <summary>
    /// The pattern allows at most 120 characters, the first alphanumeric, matching StringLength; it
    /// excludes spaces, colons and slashes.
    /// </summary>
    [Required]
    [StringLength(120, MinimumLength = 1)]
    [RegularExpression("^[A-Za-z0-9][A-Za-z0-9_.-]{0,119}$", ErrorMessage = "DestinationHost must be a host name, FQDN, or IP address.")]
    public string DestinationHost { get; set; } = string.Empty;

    [StringLength(260)]
    public string DestinationStorageRoot { get; set; } = string.Empty;

    /// <summary>
    /// Case-sensitive match, so only "live" or "offline" in lower case pass.
    /// </summary>
    [Required]
    [RegularExpression("^(live|offline)$", ErrorMessage = "Mode must be live or offline.")]
    public string Mode { get; set; } = "live";

    public bool ProbeDestination { get; set; }

    /// <summary>
    /// MaxLength on a dictionary limits the entry count to 16. Keys compare ignoring case, so "Ext"
    /// and "ext" are one entry; the body fills this dictionary rather than replacing it.
    /// </summary>
    [MaxLength(16)]
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, string> SwitchMappings { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
