/*
 * Security policy input model checked through data annotations: a positive revision, a group id of
 * 1 to 80 characters, an allow or deny default for each direction, and a list of at most 64 rules.
 */
using System.ComponentModel.DataAnnotations;

namespace ZenriZa.HyperV.Agent.Contracts;

public class SecurityPolicyDefinition
{
    [Range(1, int.MaxValue)]
    public int Revision { get; set; }

    [Required]
    [StringLength(80, MinimumLength = 1)]
    public string SecurityGroupId { get; set; } = string.Empty;

    /// <summary>
    /// The pattern is case-sensitive, so a value such as "Allow" fails validation.
    /// </summary>
    [Required]
    [RegularExpression(
        "^(allow|deny)$",
        ErrorMessage = "DefaultInboundAction must be allow or deny.")]
    public string DefaultInboundAction { get; set; } = "allow";

    [Required]
    [RegularExpression(
        "^(allow|deny)$",
        ErrorMessage = "DefaultOutboundAction must be allow or deny.")]
    public string DefaultOutboundAction { get; set; } = "allow";

    /// <summary>
    /// Defaults to true when the caller omits it.
    /// </summary>
    public bool PreserveRemoteAccess { get; set; } = true;

    [MaxLength(64)]
    public List<SecurityPolicyRuleDefinition> Rules { get; set; } = [];
}
