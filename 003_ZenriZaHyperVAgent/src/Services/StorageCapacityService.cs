/*
 * Keeps recorded VM disk allocations in line with the Hyper-V disk inventory, and checks the
 * volumes behind a storage profile for free space. Reconciliation reads the repository's targets
 * and rewrites each allocation from the sizes Hyper-V reports. The provisioning check and the
 * profile snapshot share InspectVolumes, which reads live drive sizes against the configured
 * reserves. The VM status view prefers live per-disk inventory and falls back to recorded sizes
 * when that inventory is empty or fails.
 */
using System.IO;
using System.Text.Json;
using ZenriZa.HyperV.Agent.Contracts;
using ZenriZa.HyperV.Agent.Infrastructure;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ZenriZa.HyperV.Agent.Services;

public sealed class StorageCapacityService
{
    /// <summary>
    /// Multiplier for every configured GB value; the checked multiplications that use it throw on
    /// overflow rather than wrapping.
    /// </summary>
    private const long GiB = 1024L * 1024 * 1024;
    private readonly AgentOptions options;
    private readonly AgentRepository repository;
    private readonly VmOperationsQueryService vmQueries;
    private readonly ILogger<StorageCapacityService> logger;

    public StorageCapacityService(
        AgentRepository repository,
        VmOperationsQueryService vmQueries,
        IOptions<AgentOptions> configured,
        ILogger<StorageCapacityService> logger)
    {
        this.repository = repository;
        this.vmQueries = vmQueries;
        this.logger = logger;
        options = configured.Value;
    }

    /// <summary>
    /// Returns how many VMs had their allocation rewritten. Allocations rewritten before a failure
    /// stay as written, because each target is saved inside the loop.
    /// </summary>
    public async Task<int> ReconcileCommittedAllocationsAsync(CancellationToken cancellationToken)
    {
        var targets = await repository.GetStorageReconciliationTargetsAsync(cancellationToken);
        if (targets.Count == 0) return 0;
        try
        {
            var inventory = await vmQueries.GetAllStorageDisksAsync(cancellationToken);
            // A missing vmName becomes an empty key. Two names that differ only in case make
            // ToDictionary throw, and the catch filters below handle that.
            var byName = inventory.GetProperty("items").EnumerateArray()
                .ToDictionary(x => x.GetProperty("vmName").GetString() ?? string.Empty, StringComparer.OrdinalIgnoreCase);
            int reconciled = 0;
            var missing = new List<StorageReconciliationTarget>();
            foreach (var target in targets)
            {
                // Targets absent from the inventory keep their recorded allocation and are only
                // collected here.
                if (!byName.TryGetValue(target.VmName, out var guest))
                {
                    missing.Add(target);
                    continue;
                }
                var sizes = guest.GetProperty("disks").EnumerateArray()
                    .Select(x => x.GetProperty("virtualSizeBytes").GetInt64())
                    .ToArray();
                // A VM reported with no disks is neither reconciled nor counted as missing.
                if (sizes.Length == 0) continue;
                // The first disk is taken as the system disk and the rest as data disks in
                // inventory order. For example, sizes of 40, 100 and 20 GiB give a system disk of
                // 40 GiB and data disks of 100 and 20 GiB.
                await repository.ReconcileStorageAllocationAsync(target.VmId, sizes[0], sizes.Skip(1).ToArray(), cancellationToken);
                reconciled++;
            }
            // Missing VMs block reconciliation only when their own profile has quota enabled.
            // Otherwise they just produce the warning below.
            var unavailableProfiles = missing
                .Where(x => options.FindStorageProfile(x.StorageProfileId)?.Capacity.Enabled == true)
                .ToArray();
            if (unavailableProfiles.Length > 0)
                throw new InvalidOperationException("Storage quota cannot be enabled while committed VM records are missing from Hyper-V inventory: " + string.Join(",", unavailableProfiles.Select(x => x.VmName)));
            if (missing.Count > 0) logger.LogWarning("Storage reconciliation retained {Count} conservative committed allocations because their VM records were not present in Hyper-V inventory.", missing.Count);
            logger.LogInformation("Storage allocation reconciliation completed for {Count} managed VMs.", reconciled);
            return reconciled;
        }
        catch (Exception ex) when (options.StorageProfiles.Any(x => x.Capacity.Enabled))
        {
            throw new InvalidOperationException("Storage quota is enabled but existing Hyper-V disk allocations could not be reconciled safely.", ex);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Storage allocation reconciliation was unavailable; quota remains disabled and existing logical records were retained.");
            return 0;
        }
    }

    /// <summary>
    /// Does nothing when quota is disabled. Otherwise it throws for the first unhealthy volume, in
    /// the order its category first appears: instances, then system disks, then data disks.
    /// </summary>
    public void EnsureProvisioningHeadroom(StorageProfileDefinition profile)
    {
        if (!profile.Capacity.Enabled) return;
        var unhealthy = InspectVolumes(profile).FirstOrDefault(x => !x.HealthyForProvisioning);
        if (unhealthy is not null)
            throw new StorageCapacityException("STORAGE_PHYSICAL_SPACE_INSUFFICIENT", $"Storage volume {unhealthy.Volume} has reached its configured physical free-space reserve.");
    }

    public async Task<StorageCapacitySnapshot> GetProfileAsync(string storageProfileId, CancellationToken cancellationToken)
    {
        var profile = options.FindStorageProfile(storageProfileId)
            ?? throw new AgentNotFoundException("STORAGE_PROFILE_NOT_FOUND", "The requested storage profile does not exist.");
        var usage = await repository.GetStorageCapacityUsageAsync(profile.StorageProfileId, cancellationToken);
        // Unset quotas stay null. Volumes are inspected live even when capacity tracking is
        // disabled for the profile.
        return new StorageCapacitySnapshot(profile.StorageProfileId, profile.Capacity.Enabled, usage.System, usage.Data, ToBytes(profile.Capacity.SystemDiskQuotaGB), ToBytes(profile.Capacity.DataDiskQuotaGB), InspectVolumes(profile), DateTimeOffset.UtcNow);
    }

    public async Task<VmStorageStatus> GetVmAsync(VmRecord vm, CancellationToken cancellationToken)
    {
        var allocation = await repository.GetStorageAllocationAsync(vm.Id, cancellationToken);
        var dataDisks = await repository.GetStorageAllocationDisksAsync(vm.Id, cancellationToken);
        // Without a stored allocation, the system size falls back to the VM's configured disk
        // size. For example, DiskGb 60 gives 64,424,509,440 bytes. Data falls back to 0.
        long system = allocation?.SystemBytes ?? checked(vm.DiskGb * GiB);
        long dataAggregate = allocation?.DataBytes ?? 0;
        var disks = new List<VmDiskUsageStatus>();
        try
        {
            var inventory = await vmQueries.GetStorageDisksAsync(vm.Name, cancellationToken);
            if (inventory.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            {
                int index = 0;
                foreach (var item in items.EnumerateArray())
                {
                    // The first inventory item is reported as system disk 0. Later items are data
                    // disks numbered from 0, so the third item becomes data disk 1.
                    string disk = index == 0 ? "system" : "data";
                    disks.Add(new VmDiskUsageStatus(disk, disk == "system" ? 0 : index - 1, item.GetProperty("virtualSizeBytes").GetInt64(), item.GetProperty("physicalFileSizeBytes").GetInt64(), null, "guest_usage_not_collected"));
                    index++;
                }
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A partly read inventory is dropped, so the recorded sizes below stand in for all of it.
            disks.Clear();
        }
        // Recorded per-disk data sizes are preferred; the aggregate is used only when no per-disk
        // records exist.
        if (disks.Count == 0)
        {
            disks.Add(new VmDiskUsageStatus("system", 0, system, null, null, "hyperv_disk_telemetry_unavailable"));
            if (dataDisks.Count > 0)
                disks.AddRange(dataDisks.Select(x => new VmDiskUsageStatus("data", x.DiskIndex, x.SizeBytes, null, null, "hyperv_disk_telemetry_unavailable")));
            else if (dataAggregate > 0)
                disks.Add(new VmDiskUsageStatus("data", 0, dataAggregate, null, null, "legacy_aggregate_allocation"));
        }
        // Totals always come from the recorded or fallback sizes, never from the inventory sizes.
        // The state reads "legacy_committed" when no allocation row exists.
        return new VmStorageStatus(vm.Id, vm.StorageProfileId, system, dataAggregate, checked(system + dataAggregate), allocation?.State ?? "legacy_committed", disks, DateTimeOffset.UtcNow);
    }

    private static IReadOnlyList<StoragePhysicalVolumeStatus> InspectVolumes(StorageProfileDefinition profile)
    {
        var paths = new[]
        {
            (Categories: "instances", Path: profile.InstanceRoot),
            (Categories: "systemDisks", Path: profile.SystemVhdRoot),
            (Categories: "dataDisks", Path: profile.DataVhdRoot),
        };
        var result = new List<StoragePhysicalVolumeStatus>();
        // Roots that share a volume, compared case-insensitively, collapse into one status that
        // lists all of their categories. For example, D:\VMs and d:\vhd give a single D:\ entry.
        foreach (var group in paths.GroupBy(x => NormalizeVolume(x.Path), StringComparer.OrdinalIgnoreCase))
        {
            var drive = new DriveInfo(group.Key);
            // A drive that is not ready has no sizes to read; it counts as empty.
            bool ready = drive.IsReady;
            long totalSize = ready ? drive.TotalSize : 0;
            long availableFreeSpace = ready ? drive.AvailableFreeSpace : 0;
            // Worked example: total 1,000 GiB at 10% gives 100 GiB. With MinimumPhysicalFreeGB 50,
            // the minimum is 100 GiB. Headroom 20 then makes required 120 GiB.
            long percentage = checked(totalSize * profile.Capacity.MinimumPhysicalFreePercent) / 100;
            long minimum = Math.Max(checked(profile.Capacity.MinimumPhysicalFreeGB * GiB), percentage);
            long required = checked(minimum + (profile.Capacity.ProvisioningHeadroomGB * GiB));
            // A drive that is not ready is always unhealthy, whatever the required amount.
            bool healthy = ready && availableFreeSpace >= required;
            // The reported minimum leaves out the provisioning headroom, so a volume can show free
            // space above the minimum and still be unhealthy.
            result.Add(new StoragePhysicalVolumeStatus(group.Key, group.Select(x => x.Categories).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(), totalSize, availableFreeSpace, minimum, healthy));
        }
        return result;
    }

    private static string NormalizeVolume(string path)
    {
        // Relative paths are resolved against the process's current directory before the root is
        // taken.
        string? root = Path.GetPathRoot(Path.GetFullPath(path));
        if (string.IsNullOrWhiteSpace(root)) throw new StorageCapacityException("STORAGE_PROFILE_UNAVAILABLE", "A storage profile path has no valid volume root.");
        return root;
    }

    /// <summary>
    /// A null value passes through as null; any other value is converted to bytes with overflow
    /// checking.
    /// </summary>
    private static long? ToBytes(long? valueGb) => valueGb is null ? null : checked(valueGb.Value * GiB);
}

/// <summary>
/// Carries a machine-readable code alongside the message, for example
/// STORAGE_PHYSICAL_SPACE_INSUFFICIENT.
/// </summary>
public sealed class StorageCapacityException : Exception
{
    public StorageCapacityException(string code, string message) : base(message) => Code = code;
    public string Code { get; }
}
