/*
 * Declares immutable records for handing a management task to the agent and for previewing a VM
 * CPU and memory resize with its checks.
 */
namespace ZenriZa.HyperV.Agent.Contracts;

public sealed record ManagementTaskEnvelope(
    string Action,
    VmRecord Vm,
    IReadOnlyList<VmNicRecord> Nics,
    IReadOnlyList<ProvisionNicRuntime> RuntimeNics,
    string ParametersJson,
    ManagementRuntime Runtime);

public sealed record HardwareResizeCheck(
    string Code,
    string Level,
    bool Passed,
    string Message);

/// <summary>
/// CanProceed, RequiresPowerOff and WillRestart are stored as given, not derived from the checks or
/// the memory figures.
/// </summary>
public sealed record HardwareResizePreview(
    string VmId,
    string InternalVmId,
    string VmName,
    string PowerState,
    int CurrentCpu,
    int TargetCpu,
    int CurrentMemoryMb,
    int TargetMemoryMb,
    bool RequiresPowerOff,
    bool WillRestart,
    bool CanProceed,
    IReadOnlyList<HardwareResizeCheck> Checks,
    long HostFreeMemoryBytes,
    long RequiredAdditionalMemoryBytes,
    DateTimeOffset ObservedAt);
