/*
 * Turns a VM's current task and its network lock state into an operation status for display.
 * Resolve drops tasks that are not queued or running, then picks a status by task action. It fills
 * in the task's id, progress and stage, an optional power label, and the execution status from
 * TaskExecutionStatus. IsDiskExpansion also decides Resolve's power label for disk tasks.
 */
using System;
using System.Linq;

namespace ZenriZa.HyperV.Agent.Contracts;

public static class VmOperationStatus
{
    public const string NetworkLocking = "network_locking";
    public const string NetworkUnlocking = "network_unlocking";
    public const string PowerStarting = "power_starting";
    public const string PowerStopping = "power_stopping";
    public const string PowerRestarting = "power_restarting";
    public const string HardwareResizing = "hardware_resizing";
    public const string DiskAdding = "disk_adding";
    public const string DiskResizing = "disk_resizing";
    public const string IpExpanding = "ip_expanding";
    public const string Provisioning = "provisioning";

    /// <summary>
    /// Matches action and status exactly, so "Running" or "Disk-Add" do not count, unlike the
    /// case-insensitive checks in IsProvisioning.
    /// </summary>
    public static bool IsDiskExpansion(TaskRecord? task) =>
        task is not null && task.Action is "disk-add" or "disk-resize" && task.Status is "queued" or "running";

    public static bool IsProvisioning(TaskRecord? task) =>
        task is not null && task.Action.Equals("create", StringComparison.OrdinalIgnoreCase) &&
        (task.Status.Equals("queued", StringComparison.OrdinalIgnoreCase) || task.Status.Equals("running", StringComparison.OrdinalIgnoreCase));

    public static VmOperationPresentation? Resolve(TaskRecord? task, NetworkLockRecord? networkLock)
    {
        // Parsed as null OR (not queued AND not running), so finished, failed or unknown tasks
        // give no presentation.
        if (task is null || !task.Status.Equals("queued", StringComparison.OrdinalIgnoreCase) && !task.Status.Equals("running", StringComparison.OrdinalIgnoreCase))
            return null;
        if (task.Action.Equals("create", StringComparison.OrdinalIgnoreCase))
            return new(Provisioning, task.Id, task.Progress, task.Stage, "Provisioning", TaskExecutionStatus.Resolve(task.Status));
        if (task.Action.Equals("power-start", StringComparison.OrdinalIgnoreCase))
            return Power(task, PowerStarting, "Starting");
        if (task.Action.Equals("power-stop", StringComparison.OrdinalIgnoreCase))
            return Power(task, PowerStopping, "Stopping");
        if (task.Action.Equals("power-restart", StringComparison.OrdinalIgnoreCase))
            return Power(task, PowerRestarting, "Restarting");
        if (task.Action.Equals("hardware-resize", StringComparison.OrdinalIgnoreCase))
            return new(HardwareResizing, task.Id, task.Progress, task.Stage, null, TaskExecutionStatus.Resolve(task.Status));
        // These matches are case-sensitive, unlike the checks above. Only disk-add and disk-resize
        // with a lowercase queued or running status get the "Executing" power label;
        // disk-reconcile and ip-expand get none.
        if (task.Action is "disk-add" or "disk-resize" or "disk-reconcile" or "ip-expand")
            return new(
                task.Action switch { "disk-add" => DiskAdding, "disk-resize" => DiskResizing, "disk-reconcile" => "disk_reconciling", _ => IpExpanding },
                task.Id,
                task.Progress,
                task.Stage,
                IsDiskExpansion(task) ? "Executing" : null,
                TaskExecutionStatus.Resolve(task.Status));
        // Any other action yields no presentation.
        if (!task.Action.Equals("network-lock-update", StringComparison.OrdinalIgnoreCase))
            return null;
        // An explicit stage wins: "network_unlock" means unlocking and "network_lock" means
        // locking. Otherwise an enabled lock implies the task is removing it. For example, stage
        // "preparing" with Enabled true gives network_unlocking, and with no lock record it gives
        // network_locking.
        var unlocking = task.Stage.Contains("network_unlock", StringComparison.OrdinalIgnoreCase) ||
            !task.Stage.Contains("network_lock", StringComparison.OrdinalIgnoreCase) && networkLock?.Enabled == true;
        return new(
            unlocking ? NetworkUnlocking : NetworkLocking,
            task.Id,
            task.Progress,
            task.Stage,
            null,
            TaskExecutionStatus.Resolve(task.Status));
    }
    private static VmOperationPresentation Power(TaskRecord task, string status, string powerStatus) => new(
        status,
        task.Id,
        task.Progress,
        task.Stage,
        powerStatus,
        TaskExecutionStatus.Resolve(task.Status));
}
