/*
 * Runs queued provisioning tasks as a hosted background service and keeps timing logs for each
 * task. On start it puts task ids left in a queued state back on the queue, then hands them to a
 * dispatcher that runs ProcessAsync under a concurrency limit taken from AgentOptions. Progress
 * updates go through a per-task TaskStageTiming, which logs how long each stage took, before the
 * repository stores the new stage. The helpers mask secret-looking key=value pairs in error text
 * and choose the single external NIC needed for security policy work.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using ZenriZa.HyperV.Agent.Contracts;
using ZenriZa.HyperV.Agent.Infrastructure;
using ZenriZa.HyperV.Agent.Security;
using Microsoft.Extensions.Options;

namespace ZenriZa.HyperV.Agent.Services;

public sealed partial class ProvisioningWorker : BackgroundService
{
    private readonly ProvisioningQueue queue;
    private readonly AgentRepository repository;
    private readonly ProtectedPayloadStore payloadStore;
    private readonly PowerShellProvisioner provisioner;
    private readonly PowerShellManagementExecutor managementExecutor;
    private readonly OfflineMigrationExecutor offlineMigrationExecutor;
    private readonly LinuxSshAccessVerifier linuxSshAccessVerifier;
    private readonly LinuxPasswordChangeExecutor linuxPasswordChangeExecutor;
    private readonly LinuxRemoteAccessUpdateExecutor linuxRemoteAccessUpdateExecutor;
    private readonly LinuxAccessRepairExecutor linuxAccessRepairExecutor;
    private readonly IpExpansionExecutor ipExpansionExecutor;
    private readonly BandwidthControlService bandwidthControlService;
    private readonly SecurityPolicyService securityPolicyService;
    private readonly NetworkLockService networkLockService;
    private readonly ILogger<ProvisioningWorker> logger;
    /// <summary>
    /// Read once from IOptions at construction, so later changes to the configuration do not reach
    /// a running worker.
    /// </summary>
    private readonly AgentOptions options;
    /// <summary>
    /// Web defaults give camelCase names, and case-insensitive matching also accepts payloads
    /// written in other casings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };

    public ProvisioningWorker(
        ProvisioningQueue queue,
        AgentRepository repository,
        ProtectedPayloadStore payloadStore,
        PowerShellProvisioner provisioner,
        PowerShellManagementExecutor managementExecutor,
        OfflineMigrationExecutor offlineMigrationExecutor,
        LinuxSshAccessVerifier linuxSshAccessVerifier,
        LinuxPasswordChangeExecutor linuxPasswordChangeExecutor,
        LinuxRemoteAccessUpdateExecutor linuxRemoteAccessUpdateExecutor,
        LinuxAccessRepairExecutor linuxAccessRepairExecutor,
        IpExpansionExecutor ipExpansionExecutor,
        BandwidthControlService bandwidthControlService,
        SecurityPolicyService securityPolicyService,
        NetworkLockService networkLockService,
        IOptions<AgentOptions> configuredOptions,
        ILogger<ProvisioningWorker> logger)
    {
        this.queue = queue;
        this.repository = repository;
        this.payloadStore = payloadStore;
        this.provisioner = provisioner;
        this.managementExecutor = managementExecutor;
        this.offlineMigrationExecutor = offlineMigrationExecutor;
        this.linuxSshAccessVerifier = linuxSshAccessVerifier;
        this.linuxPasswordChangeExecutor = linuxPasswordChangeExecutor;
        this.linuxRemoteAccessUpdateExecutor = linuxRemoteAccessUpdateExecutor;
        this.linuxAccessRepairExecutor = linuxAccessRepairExecutor;
        this.ipExpansionExecutor = ipExpansionExecutor;
        this.bandwidthControlService = bandwidthControlService;
        this.securityPolicyService = securityPolicyService;
        this.networkLockService = networkLockService;
        this.logger = logger;
        options = configuredOptions.Value;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Task ids are recovered before dispatch starts, so tasks that were queued when the agent
        // last stopped are queued again rather than left behind.
        var recovered = await repository.RecoverQueuedTaskIdsAsync(stoppingToken);
        foreach (var taskId in recovered)
        {
            await queue.EnqueueAsync(taskId, stoppingToken);
        }

        logger.LogInformation(
            "Task worker concurrency {Concurrency}; distinct-VM create, delete and power actions may overlap up to this limit; other host mutations remain exclusive",
            options.MaxConcurrentTasks);
        // Each task id taken from the queue is passed to this callback, and up to
        // MaxConcurrentTasks callbacks may run at the same time.
        await ProvisioningDispatcher.RunAsync(queue, options.MaxConcurrentTasks, async (taskId, token) =>
        {
            try
            {
                await ProcessAsync(taskId, token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Unhandled failure processing task {TaskId}", taskId);
            }
        }, stoppingToken);
    }

    private async Task UpdateTimedProgressAsync(
        string taskId,
        TaskStageTiming timing,
        ProvisionProgress progress,
        CancellationToken cancellationToken)
    {
        // Timing is recorded before the store is updated, so the stage duration is measured up to
        // the moment the new stage starts. The repository receives the raw progress value, while
        // the timing log clamps it to 0–100.
        timing.Record(progress);
        await repository.UpdateProgressAsync(
            taskId,
            progress.Stage,
            progress.Progress,
            cancellationToken);
    }

    private static string SafeError(string message)
    {
        // Replaces the value after a known secret key with a marker and rewrites the separator as
        // "=". For example, "transferToken: abc123; x" becomes "transferToken=[REDACTED]; x". A
        // null message becomes an empty string.
        var sanitized = Regex.Replace(
            message ?? string.Empty,
            @"(?i)\b(currentAdminPassword|newAdminPassword|adminPassword|password|destinationTransferToken|transferToken|x-transfer-token)\b\s*[=:]\s*[^,;\s]+",
            "$1=[REDACTED]");
        // The result is capped at 1000 characters, and this cap is applied after redaction.
        return sanitized.Length <= 1000 ? sanitized : sanitized[..1000];
    }

    /// <summary>
    /// Measures time between progress updates for one task attempt, adds it up per stage, and ends
    /// by logging a sorted summary. Record is called for each progress change, and Complete is
    /// called once at the end.
    /// </summary>
    private sealed class TaskStageTiming
    {
        private readonly string taskId;
        private readonly string vmId;
        private readonly string action;
        private readonly int attempt;
        private readonly ILogger logger;
        private readonly System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>
        /// Keys ignore case, so "Copy" and "copy" add into the same total.
        /// </summary>
        private readonly Dictionary<string, long> stageDurationsMs =
            new(StringComparer.OrdinalIgnoreCase);
        private TimeSpan lastElapsed = TimeSpan.Zero;
        /// <summary>
        /// The time before the first progress update is counted under "started".
        /// </summary>
        private string currentStage = "started";
        private int currentProgress;

        public TaskStageTiming(
            string taskId,
            string vmId,
            string action,
            int attempt,
            ILogger logger)
        {
            this.taskId = taskId;
            this.vmId = vmId;
            this.action = action;
            this.attempt = attempt;
            this.logger = logger;
            logger.LogInformation(
                "event=task_timing_start taskId={TaskId} vmId={VmId} action={Action} attempt={Attempt}",
                taskId,
                vmId,
                action,
                attempt);
        }

        public void Record(ZenriZa.HyperV.Agent.Contracts.ProvisionProgress progress)
        {
            var elapsed = stopwatch.Elapsed;
            // The negative check keeps a stage from ever getting a negative duration.
            var delta = elapsed - lastElapsed;
            if (delta < TimeSpan.Zero)
            {
                delta = TimeSpan.Zero;
            }
            // The time since the last update belongs to the stage that was running, not to the new
            // one. For example, at 1200 ms, Record("copy", 40) adds 1200 to "started"; a later
            // call at 5000 ms adds 3800 to "copy".
            AddStageDuration(currentStage, delta);
            var nextStage = SafeStage(progress.Stage);
            logger.LogInformation(
                "event=task_stage_timing taskId={TaskId} vmId={VmId} action={Action} attempt={Attempt} from_stage={FromStage} from_progress={FromProgress} stage={Stage} progress={Progress} delta_ms={DeltaMs} total_ms={TotalMs} message={Message}",
                taskId,
                vmId,
                action,
                attempt,
                currentStage,
                currentProgress,
                nextStage,
                Math.Clamp(progress.Progress, 0, 100),
                (long)delta.TotalMilliseconds,
                (long)elapsed.TotalMilliseconds,
                SafeMessage(progress.Message));
            currentStage = nextStage;
            // Progress is clamped, so 150 is stored and logged as 100, and -5 as 0.
            currentProgress = Math.Clamp(progress.Progress, 0, 100);
            lastElapsed = elapsed;
        }

        public void Complete(string status, string finalStage, int finalProgress, string? code)
        {
            var elapsed = stopwatch.Elapsed;
            var delta = elapsed - lastElapsed;
            if (delta < TimeSpan.Zero)
            {
                delta = TimeSpan.Zero;
            }
            // The time since the last Record call goes to the last running stage, so the summary
            // covers the whole elapsed time.
            AddStageDuration(currentStage, delta);
            currentStage = SafeStage(finalStage);
            currentProgress = Math.Clamp(finalProgress, 0, 100);
            lastElapsed = elapsed;
            // Entries are sorted by stage name, so the earlier example gives
            // "copy:3800,started:1200" whatever the order in which the stages ran.
            var breakdown = string.Join(
                ',',
                stageDurationsMs
                    .OrderBy(static item => item.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(static item => item.Key + ":" + item.Value.ToString()));
            logger.LogInformation(
                "event=task_timing_summary taskId={TaskId} vmId={VmId} action={Action} attempt={Attempt} status={Status} final_stage={FinalStage} final_progress={FinalProgress} total_ms={TotalMs} stage_durations_ms={StageDurations} code={Code}",
                taskId,
                vmId,
                action,
                attempt,
                SafeStage(status),
                currentStage,
                currentProgress,
                (long)elapsed.TotalMilliseconds,
                breakdown,
                SafeMessage(code));
        }

        private void AddStageDuration(string stage, TimeSpan duration)
        {
            var key = SafeStage(stage);
            // The first duration for a stage creates its entry, and later ones add to it. A stage
            // that is entered more than once therefore reports its total time.
            if (!stageDurationsMs.TryAdd(key, (long)duration.TotalMilliseconds))
            {
                stageDurationsMs[key] += (long)duration.TotalMilliseconds;
            }
        }

        private static string SafeStage(string value)
        {
            // Every character outside letters, digits, "_", "." and "-" becomes "_", so "copy
            // disk" becomes "copy_disk".
            var safe = Regex.Replace(value ?? string.Empty, "[^A-Za-z0-9_.-]", "_");
            // Only null or empty input gives "unknown". Whitespace-only input has already been
            // turned into underscores, so "  " comes back as "__".
            return string.IsNullOrWhiteSpace(safe)
                ? "unknown"
                : safe.Length <= 80 ? safe : safe[..80];
        }

        private static string SafeMessage(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            // This redacts only the password keys, not the transfer-token keys that SafeError
            // handles.
            var safe = Regex.Replace(
                value,
                @"(?i)\b(currentAdminPassword|newAdminPassword|adminPassword|password)\b\s*[=:]\s*[^,;\s]+",
                "$1=[REDACTED]");
            // Messages in log lines are capped at 200 characters.
            return safe.Length <= 200 ? safe : safe[..200];
        }
    }

    private static string ResolveExternalAdapter(
        IReadOnlyList<ZenriZa.HyperV.Agent.Contracts.VmNicRequest> nics,
        IReadOnlyList<ProvisionNicRuntime> runtimeNics)
    {
        // Pairs each requested NIC with the runtime NIC on the same NetworkId, ignoring case, and
        // keeps the adapter names whose role is "external". Distinct merges duplicate pairs, so
        // two matches that name the same adapter count once.
        var externalAdapters = nics
            .Join(
                runtimeNics,
                nic => nic.NetworkId,
                runtime => runtime.NetworkId,
                (nic, runtime) => new { nic.AdapterName, runtime.NetworkRole },
                StringComparer.OrdinalIgnoreCase)
            .Where(item => item.NetworkRole.Equals("external", StringComparison.OrdinalIgnoreCase))
            .Select(item => item.AdapterName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Zero external adapters fails here, and so do two or more different ones; for example,
        // adapters "eth0" and "eth1" that are both external would throw.
        if (externalAdapters.Length != 1)
        {
            throw new ProvisioningException(
                "EXTERNAL_NIC_CONFIGURATION_INVALID",
                "Exactly one external NIC is required for security policy enforcement.",
                false);
        }

        return externalAdapters[0];
    }

    /// <summary>
    /// Works like the overload above, but reads the role straight from stored NIC records instead
    /// of joining with runtime data.
    /// </summary>
    private static string ResolveExternalAdapter(IReadOnlyList<ZenriZa.HyperV.Agent.Contracts.VmNicRecord> nics)
    {
        var externalAdapters = nics
            .Where(item => item.NetworkRole.Equals("external", StringComparison.OrdinalIgnoreCase))
            .Select(item => item.AdapterName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // As above, this needs exactly one distinct external adapter name and throws the same
        // error code otherwise.
        if (externalAdapters.Length != 1)
        {
            throw new ProvisioningException(
                "EXTERNAL_NIC_CONFIGURATION_INVALID",
                "Exactly one external NIC is required for security policy enforcement.",
                false);
        }

        return externalAdapters[0];
    }
}
