/*
 * Record reporting what security-policy enforcement the host can provide, together with the
 * accepted value sets, rule limit, default actions and managed weight bounds that describe valid
 * policies.
 */
using System.Collections.Generic;

namespace ZenriZa.HyperV.Agent.Services;

public sealed record SecurityPolicyCapabilitiesResult(
    bool HostEnforcementAvailable,
    string Provider,
    IReadOnlyList<string> MissingCommands,
    string AddressFamily,
    IReadOnlyList<string> Directions,
    IReadOnlyList<string> Protocols,
    IReadOnlyList<string> Actions,
    int MaxRules,
    bool PreserveRemoteAccessSupported,
    bool OutboundRulesSupported,
    string DefaultInboundAction,
    string DefaultOutboundAction,
    int ManagedWeightMinimum,
    int ManagedWeightMaximum);
