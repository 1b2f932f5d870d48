/*
 * Data contracts for receiving a migrated VM. A request opens a receive session with an expiry,
 * optional source CIDRs and switch mappings. The reply returns a session id and a transfer token.
 * A manifest then describes the VM, its NICs, its policy and its files, and a per-file status
 * reports the bytes received so far.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace ZenriZa.HyperV.Agent.Contracts;

public sealed class CreateMigrationReceiveSessionRequest
{
    [Required, StringLength(80, MinimumLength = 1)] public string ConfirmVmId { get; set; } = string.Empty;
    [Required, StringLength(80, MinimumLength = 1)] public string OrderId { get; set; } = string.Empty;
    /// <summary>
    /// The pattern needs a letter or digit first, then up to 79 letters, digits, underscores or
    /// hyphens, so "vm-01" passes and "-vm" fails.
    /// </summary>
    [Required, StringLength(80, MinimumLength = 1), RegularExpression("^[A-Za-z0-9][A-Za-z0-9_-]{0,79}$")]
    public string VmName { get; set; } = string.Empty;
    [Required, StringLength(260, MinimumLength = 3)] public string DestinationStoragePath { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 120 minutes; a value outside 15 to 240 fails validation.
    /// </summary>
    [Range(15, 240)] public int ExpiresInMinutes { get; set; } = 120;
    /// <summary>
    /// MaxLength caps the number of mappings at 16, not the length of a name; source switch names
    /// are matched ignoring case. The body fills this dictionary rather than replacing it.
    /// </summary>
    [MaxLength(16), JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)] public Dictionary<string, string> SwitchMappings { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// MaxLength limits this to 16 entries; the text of each CIDR is not checked here.
    /// </summary>
    [MaxLength(16)] public string[] AllowedSourceCidrs { get; set; } = Array.Empty<string>();
}

public sealed record MigrationReceiveSessionCreated(
    string SessionId,
    string TransferToken,
    DateTimeOffset ExpiresAt,
    string State,
    string DestinationStoragePath);

public sealed class MigrationTransferManifest
{
    [Required] public VmRecord? Vm { get; set; }
    [Required, StringLength(80, MinimumLength = 1)] public string VmName { get; set; } = string.Empty;
    [Required, StringLength(80, MinimumLength = 1)] public string OrderId { get; set; } = string.Empty;
    [MaxLength(4)] public List<VmNicRecord> Nics { get; set; } = [];
    public SecurityPolicyRecord? SecurityPolicy { get; set; }
    /// <summary>
    /// A manifest must list between 1 and 4096 files.
    /// </summary>
    [Required, MinLength(1), MaxLength(4096)] public List<MigrationTransferFile> Files { get; set; } = [];
}

public sealed class MigrationTransferFile
{
    [Required, StringLength(64, MinimumLength = 1), RegularExpression("^[A-Za-z0-9_-]+$")] public string FileId { get; set; } = string.Empty;
    [Required, StringLength(512, MinimumLength = 1)] public string RelativePath { get; set; } = string.Empty;
    /// <summary>
    /// The upper bound is long.MaxValue, so only negative lengths fail.
    /// </summary>
    [Range(0, 9223372036854775807L)] public long Length { get; set; }
}

public sealed record MigrationTransferFileStatus(
    string FileId,
    long Length,
    long ReceivedBytes,
    bool Complete);
