/*
 * Defines the data shapes for per-VM security policies: a stored policy record, an update request,
 * single firewall rules, an enforcement result and an inspection of what is applied. Rule and
 * request classes carry data-annotation attributes, so validation runs wherever those attributes
 * are evaluated.
 */
using System.ComponentModel.DataAnnotations;

namespace ZenriZa.HyperV.Agent.Contracts;

public sealed record SecurityPolicyRecord(
    string VmId,
    string? SecurityGroupId,
    int Revision,
    string DefaultInboundAction,
    string DefaultOutboundAction,
    bool PreserveRemoteAccess,
    IReadOnlyList<SecurityPolicyRuleDefinition> Rules,
    string? PolicyHash,
    string? ManagedAclHash,
    int AppliedRuleCount,
    string Status,
    string? LastTaskId,
    DateTimeOffset? AppliedAt,
    DateTimeOffset UpdatedAt);

public sealed class SecurityPolicyUpdateRequest : SecurityPolicyDefinition
{
    /// <summary>
    /// Must be a non-empty value of at most 80 characters, sent alongside the inherited policy
    /// fields.
    /// </summary>
    [Required, StringLength(80, MinimumLength = 1)]
    public string ConfirmVmId { get; set; } = string.Empty;
}

public sealed class SecurityPolicyRuleDefinition
{
    [Required, StringLength(64, MinimumLength = 1)]
    public string RuleId { get; set; } = string.Empty;

    /// <summary>
    /// The pattern is case-sensitive, so Inbound fails; Protocol and Action match the same way.
    /// </summary>
    [Required, RegularExpression("^(inbound|outbound)$", ErrorMessage = "Direction must be inbound or outbound.")]
    public string Direction { get; set; } = "inbound";

    [Required, RegularExpression("^(tcp|udp|icmp|all)$", ErrorMessage = "Protocol must be tcp, udp, icmp, or all.")]
    public string Protocol { get; set; } = "tcp";

    /// <summary>
    /// Nullable so a rule may omit ports; Range passes a null value and checks only a present one.
    /// </summary>
    [Range(1, 65535)]
    public int? PortFrom { get; set; }

    [Range(1, 65535)]
    public int? PortTo { get; set; }

    [Required, StringLength(18, MinimumLength = 7)]
    public string RemoteCidr { get; set; } = "0.0.0.0/0";

    [Required, RegularExpression("^(allow|deny)$", ErrorMessage = "Action must be allow or deny.")]
    public string Action { get; set; } = "allow";

    [Range(1, 10000)]
    public int Priority { get; set; } = 100;

    public bool Enabled { get; set; } = true;

    [StringLength(200)]
    public string Description { get; set; } = string.Empty;
}

public sealed record SecurityPolicyEnforcementResult(
    string SecurityGroupId,
    int Revision,
    string PolicyHash,
    string ManagedAclHash,
    int AppliedRuleCount,
    string AdapterName,
    string NetworkRole,
    bool Verified,
    bool PreserveRemoteAccess);

public sealed record SecurityPolicyInspection(
    string? ManagedAclHash,
    int AppliedRuleCount,
    IReadOnlyList<SecurityPolicyAclEntry> Entries,
    bool TemporaryDenyPresent = false);
