using Microsoft.Extensions.Options;
using ZenriZa.HyperV.Agent;
using ZenriZa.HyperV.Agent.Infrastructure;

public partial class Program
{
    /// <summary>
    /// Actions that restore a VM from a snapshot or backup. A run of one of them that a stopped
    /// process left half done cannot be repeated from the start without risking the VM, so it is
    /// failed for an operator to inspect.
    /// </summary>
    private static readonly string[] RestoreActions = ["snapshot-restore", "backup-restore-dry-run"];

    /// <summary>
    /// Runs before the queue worker recovers left-over tasks: interrupted restore tasks are failed
    /// here, so recovery only queues the actions that are safe to run again.
    /// </summary>
    private static async Task InstallRestoreCleanupBridgeAsync(AgentOptions options)
    {
        var repository = new AgentRepository(Options.Create(options));
        await repository.FailInterruptedTasksAsync(
            RestoreActions,
            "RESTORE_INTERRUPTED",
            "The agent stopped while this restore was running; inspect the VM before retrying.",
            CancellationToken.None);
    }
}
