/*
 * Exercises the per-VM reading endpoints (traffic, metrics, metrics history and storage) and the
 * disk add, resize and reconcile jobs against the running Agent. The reading tests share one VM,
 * CS90001, whose create starts the first time any test asks for it and is held in a static task
 * afterwards. Disk submits and reconciles skip HTTP. The two private helpers resolve the Agent's
 * own services from a DI scope and call them in route order: preview, then the management task
 * with its reservation, the protected payload and the queue. The unlicensed HTTP routes are called
 * only to see them answer 403. Expected sizes come from the GiB constant and from the allocated
 * bytes that stat reports for each VHD file.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Xunit.Abstractions;
using ZenriZa.HyperV.Agent.Contracts;
using ZenriZa.HyperV.Agent.Infrastructure;
using ZenriZa.HyperV.Agent.Security;
using ZenriZa.HyperV.Agent.Services;

namespace Agent.Tests;

/// <summary>
/// The jobs of a VM's traffic, metrics and metrics history, its storage and its disks through
/// the running Agent, its management script and the Hyper-V stand-in. The stand-in's VMs run no
/// guest processes, so a running VM honestly reports no activity. Disk changes start right behind
/// their licence gate.
/// </summary>
[Collection("agent")]
public sealed class VmMetricsStorageDiskJobTests(AgentFixture agent, ITestOutputHelper output)
{
    /// <summary>
    /// 1 GiB = 2^30 = 1,073,741,824 bytes; every disk size below is a multiple of it.
    /// </summary>
    private const long GiB = 1L << 30;
    /// <summary>
    /// Static because xUnit builds a new class instance for each test; this keeps one create of
    /// CS90001 across all tests of the class.
    /// </summary>
    private static Task<AgentFixture.CreatedVm>? statsVm;

    /// <summary>The VM that the reading jobs read, created once behind the gate.</summary>
    private Task<AgentFixture.CreatedVm> StatsVm => statsVm ??= agent.CreateAsync(AgentFixture.CreateBody("CS90001", "i9-stats", "192.0.2.90", "good"), "create-i9-stats-0001");

    [Fact]
    public async Task A16_Traffic_metrics_and_the_collected_history_of_a_running_vm_report_its_idle_guest()
    {
        // Another running VM beside it: each VM reports its own figures.
        await agent.RunningVm;
        // Awaiting StatsVm starts the CS90001 create if no earlier test has.
        Assert.Equal("succeeded", (await StatsVm).Task.GetProperty("status").GetString());
        var traffic = await agent.SendAsync("GET", "/api/v1/vms/CS90001/traffic");
        var metrics = await agent.SendAsync("GET", "/api/v1/vms/CS90001/metrics");
        // The history is read at a one-minute interval; the loop below re-reads it until a Running
        // point shows up.
        var history = await agent.SendAsync("GET", "/api/v1/vms/CS90001/metrics/history?intervalMinutes=1");
        // The deadline is 150 seconds from now. If it passes with no Running point, the loop
        // simply ends and the First call further down throws.
        var deadline = DateTime.UtcNow.AddSeconds(150);
        // A sample taken while the VM was still being created finds no VM in Hyper-V (NotFound): the
        // test waits for one of the created VM.
        while (!history.Json.GetProperty("points").EnumerateArray().Any(x => x.GetProperty("vmState").GetString() == "Running") && DateTime.UtcNow < deadline)
        {
            // Polls once a second so the background collection has time to store a sample of the
            // finished VM.
            await Task.Delay(1000);
            history = await agent.SendAsync("GET", "/api/v1/vms/CS90001/metrics/history?intervalMinutes=1");
        }
        output.WriteLine($"traffic: {traffic.Body}\nmetrics: {metrics.Body}\nhistory: {history.Body}");

        // The MAC comes from the VM's first recorded adapter, so the traffic report must name the
        // same adapter.
        var mac = agent.HyperVVm("i9-stats").GetProperty("NetworkAdapters")[0].GetProperty("MacAddress").GetString();
        var adapter = Assert.Single(traffic.Json.GetProperty("adapters").EnumerateArray());
        // Sent and received bytes are zero because the VM runs no guest.
        Assert.Equal(("External", mac, 0L, 0L), (adapter.GetProperty("adapterName").GetString(), adapter.GetProperty("macAddress").GetString(), adapter.GetProperty("bytesSent").GetInt64(), adapter.GetProperty("bytesReceived").GetInt64()));
        Assert.Equal(0L, traffic.Json.GetProperty("bytesSent").GetInt64());

        var sample = metrics.Json;
        Assert.Equal(("Running", true), (sample.GetProperty("state").GetString(), sample.GetProperty("metricsAvailable").GetBoolean()));
        Assert.Empty(sample.GetProperty("unavailableMetrics").EnumerateArray());
        // A running VM with no guest shows 0 % CPU and 0 bytes used, while the total is still its
        // configured 2048 MiB (2,147,483,648 bytes).
        Assert.Equal((0.0, 0L, 2048L << 20), (sample.GetProperty("cpuPercent").GetDouble(), sample.GetProperty("memoryUsedBytes").GetInt64(), sample.GetProperty("memoryTotalBytes").GetInt64()));
        Assert.Equal("External", Assert.Single(sample.GetProperty("adapters").EnumerateArray()).GetProperty("adapterName").GetString());
        Assert.Equal((0L, 0L), (sample.GetProperty("bytesReceived").GetInt64(), sample.GetProperty("networkOutBytesPerSecond").GetInt64()));

        // Fails with its own message if the background collection stored nothing during the wait.
        Assert.True(history.Json.GetProperty("rawSampleCount").GetInt32() >= 1, "The background collection stored no sample within its interval.");
        // The first Running point is taken because earlier points may predate the VM.
        var point = history.Json.GetProperty("points").EnumerateArray().First(x => x.GetProperty("vmState").GetString() == "Running");
        Assert.Equal(("Running", true, 0.0), (point.GetProperty("vmState").GetString(), point.GetProperty("metricsAvailable").GetBoolean(), point.GetProperty("cpuPercent").GetDouble()));
        Assert.Equal((0L, 2048L << 20, 0L), (point.GetProperty("memoryUsedBytes").GetInt64(), point.GetProperty("memoryTotalBytes").GetInt64(), point.GetProperty("networkInTotalBytes").GetInt64()));
    }

    [Fact]
    public async Task A17_Storage_lists_the_vms_disks_with_the_sizes_of_their_vhd_files()
    {
        // Only needs the VM to exist; the storage read does not depend on the reading tests'
        // order.
        await StatsVm;
        var storage = await agent.SendAsync("GET", "/api/v1/vms/CS90001/storage");
        output.WriteLine($"storage: {storage.Body}");

        var paths = agent.HyperVVm("i9-stats").GetProperty("HardDrives").EnumerateArray().Select(x => x.GetProperty("Path").GetString()!).ToList();
        var disks = storage.Json.GetProperty("disks").EnumerateArray().ToList();
        // The index counts within each role, so the system and the data disk are both index 0.
        // Virtual sizes are 40 GiB and 10 GiB, as the create asked.
        Assert.Equal([("system", 0, 40 * GiB), ("data", 0, 10 * GiB)], disks.Select(x => (x.GetProperty("role").GetString(), x.GetProperty("index").GetInt32(), x.GetProperty("virtualSizeBytes").GetInt64())));
        // The physical size must equal what the file system allocated (blocks × block size), not
        // the logical file length.
        Assert.Equal(paths.Select(AllocatedBytes), disks.Select(x => x.GetProperty("physicalFileSizeBytes").GetInt64()));
        // After a successful create the allocation is committed at the full virtual sizes of both
        // disks.
        Assert.Equal(("committed", 40 * GiB, 10 * GiB), (storage.Json.GetProperty("allocationState").GetString(), storage.Json.GetProperty("systemDiskAllocatedBytes").GetInt64(), storage.Json.GetProperty("dataDiskAllocatedBytes").GetInt64()));
    }

    [Fact]
    public async Task A24_A_data_disk_is_added_and_the_system_disk_grown_behind_the_gate()
    {
        // A VM of its own, so the disk changes here do not alter the sizes the storage test
        // expects of CS90001.
        var created = await agent.CreateAsync(AgentFixture.CreateBody("CS90002", "i9-disks", "192.0.2.91", "good"), "create-i9-disks-0001");
        Assert.Equal("succeeded", created.Task.GetProperty("status").GetString());
        // With a null key the helper returns only the preview. The next call repeats the same
        // request with a key, so it is submitted and queued.
        var addPreview = await DiskBehindGateAsync("CS90002", "disk-add", new() { Role = "data", SizeGb = 20, ConfirmVmId = "CS90002" }, null);
        var add = await DiskBehindGateAsync("CS90002", "disk-add", new() { Role = "data", SizeGb = 20, ConfirmVmId = "CS90002" }, "i9-disk-add-0001");
        var (added, addStages) = await agent.WaitForTaskAsync(add.Json.GetProperty("taskId").GetString()!);
        // The resize confirms with the VM's name instead of its order ref; both forms are expected
        // to pass.
        var resizePreview = await DiskBehindGateAsync("CS90002", "disk-resize", new() { Role = "system", DiskIndex = 0, SizeGb = 60, ConfirmVmId = "i9-disks" }, null);
        var resize = await DiskBehindGateAsync("CS90002", "disk-resize", new() { Role = "system", DiskIndex = 0, SizeGb = 60, ConfirmVmId = "i9-disks" }, "i9-disk-resize-0001");
        var (resized, _) = await agent.WaitForTaskAsync(resize.Json.GetProperty("taskId").GetString()!);
        var status = await agent.SendAsync("GET", "/api/v1/vms/CS90002/disks/expansion-status");
        var vm = await agent.SendAsync("GET", "/api/v1/vms/CS90002");
        var record = agent.HyperVVm("i9-disks");
        var files = record.GetProperty("HardDrives").EnumerateArray().Select(x => new FileInfo(x.GetProperty("Path").GetString()!)).ToList();
        output.WriteLine($"add preview: {addPreview.Body}\nadd: {added}\nstages: {string.Join(" > ", addStages)}\nresize preview: {resizePreview.Body}\nresize: {resized}\nexpansion-status: {status.Body}\nvms.json: {record}");
        output.WriteLine("VHD files: " + string.Join(", ", files.Select(x => $"{x.FullName} {x.Length}")));

        // Adding a data disk: nothing exists yet (current 0) and the target is 20 GiB.
        Assert.Equal((true, 0L, 20 * GiB), (addPreview.Json.GetProperty("canProceed").GetBoolean(), addPreview.Json.GetProperty("currentSizeBytes").GetInt64(), addPreview.Json.GetProperty("targetSizeBytes").GetInt64()));
        // The new disk is expected to take index 1, after the existing data disk at index 0.
        Assert.Equal((1, "graceful_shutdown_expand_start"), (addPreview.Json.GetProperty("diskIndex").GetInt32(), addPreview.Json.GetProperty("powerAction").GetString()));
        // Growing the system disk from 40 to 60 GiB adds 20 GiB, that is 21,474,836,480 bytes.
        Assert.Equal((true, 40 * GiB, 20 * GiB), (resizePreview.Json.GetProperty("canProceed").GetBoolean(), resizePreview.Json.GetProperty("currentSizeBytes").GetInt64(), resizePreview.Json.GetProperty("additionalBytes").GetInt64()));
        // Both tasks must finish completed on the same Hyper-V VM, report Running both before and
        // after, and verify the power cycle and the applied size.
        foreach (var (task, operation, size) in new[] { (added, "disk-add", 20 * GiB), (resized, "disk-resize", 60 * GiB) })
        {
            Assert.Equal(("succeeded", "completed"), (task.GetProperty("status").GetString(), task.GetProperty("stage").GetString()));
            var result = task.GetProperty("result");
            Assert.Equal(("Running", operation, created.Task.GetProperty("result").GetProperty("hyperVVmId").GetString()), (result.GetProperty("state").GetString(), result.GetProperty("operation").GetString(), result.GetProperty("hyperVVmId").GetString()));
            var details = result.GetProperty("details");
            Assert.Equal((true, true, true, size), (details.GetProperty("verified").GetBoolean(), details.GetProperty("powerCycleVerified").GetBoolean(), details.GetProperty("applied").GetBoolean(), details.GetProperty("sizeBytes").GetInt64()));
            Assert.Equal("Running", details.GetProperty("previousPowerState").GetString());
        }
        // Files in attach order: system grown to 60 GiB, the original data disk unchanged at 10
        // GiB, and the new data disk of 20 GiB last.
        Assert.Equal([60 * GiB, 10 * GiB, 20 * GiB], files.Select(x => x.Length));
        Assert.StartsWith(Path.Combine(agent.Root, "fast", "datavhds", "CS90002", "expanded-"), files[2].FullName);
        // The third drive must sit on SCSI controller 0 at location 2, with the VM running again.
        Assert.Equal(("Running", "SCSI", 0, 2), (record.GetProperty("State").GetString(), record.GetProperty("HardDrives")[2].GetProperty("ControllerType").GetString(), record.GetProperty("HardDrives")[2].GetProperty("ControllerNumber").GetInt32(), record.GetProperty("HardDrives")[2].GetProperty("ControllerLocation").GetInt32()));
        // A null pending entry means no disk reservation is left once both tasks succeed.
        Assert.Equal(JsonValueKind.Null, status.Json.GetProperty("pending").ValueKind);
        // disk_gb follows the grown system disk (60), not the sum of all three disks (90).
        Assert.Equal(("Running", 60), (vm.Json.GetProperty("state").GetString(), vm.Json.GetProperty("disk_gb").GetInt32()));
    }

    [Fact]
    public async Task A24_A_failed_disk_task_keeps_its_reservation_until_reconcile_finds_the_disks_unchanged()
    {
        Assert.Equal("succeeded", (await agent.CreateAsync(AgentFixture.CreateBody("CS90003", "i9-recon", "192.0.2.92", "good"), "create-i9-recon-0001")).Task.GetProperty("status").GetString());
        // Set by the callback so the stray file can be deleted before the second reconcile.
        string? stray = null;
        // A file appears at the planned path after the submit reserved it and before the worker ran.
        var add = await DiskBehindGateAsync("CS90003", "disk-add", new() { Role = "data", SizeGb = 5, ConfirmVmId = "CS90003" }, "i9-recon-add-0001", plan =>
        {
            // The planned path of the new disk, known only once the plan exists. Placing a file
            // there before the queue makes the worker find its target taken.
            stray = plan.TargetPath;
            Directory.CreateDirectory(Path.GetDirectoryName(stray)!);
            File.WriteAllText(stray, "not a disk of this VM");
        });
        var taskId = add.Json.GetProperty("taskId").GetString()!;
        // The disk-add task must fail because its target already exists.
        var (failed, _) = await agent.WaitForTaskAsync(taskId);
        var pending = await agent.SendAsync("GET", "/api/v1/vms/CS90003/disks/expansion-status");
        // The first reconcile runs with the stray file still present and is expected to be refused
        // with 409.
        var partial = await ReconcileBehindGateAsync("CS90003", taskId, "i9-recon-0001");
        // Once the stray file is gone, the disks match the plan's starting state and a second
        // reconcile, under a new key, can release the reservation.
        File.Delete(stray!);
        var reconciled = await ReconcileBehindGateAsync("CS90003", taskId, "i9-recon-0002");
        var released = await agent.SendAsync("GET", "/api/v1/vms/CS90003/disks/expansion-status");
        // The original task is re-read after the reconcile: still failed, but its error code now
        // records that the disks were verified unchanged.
        var (original, _) = await agent.WaitForTaskAsync(taskId);
        output.WriteLine($"failed task: {failed}\nexpansion-status: {pending.Body}\nreconcile (stray file): {partial.Body}\nreconcile: {reconciled.Body}\nafter: {released.Body}\ntask: {original}");

        Assert.Equal(("failed", "MANAGEMENT_WORKER_FAILED"), (failed.GetProperty("status").GetString(), failed.GetProperty("errorCode").GetString()));
        Assert.Contains("DISK_TARGET_EXISTS", failed.GetProperty("errorMessage").GetString());
        var reservation = pending.Json.GetProperty("pending");
        // The failed task still holds its 5 GiB data reservation until a reconcile releases it.
        Assert.Equal((taskId, "failed", 5 * GiB), (reservation.GetProperty("taskId").GetString(), reservation.GetProperty("taskStatus").GetString(), reservation.GetProperty("dataBytes").GetInt64()));
        Assert.Equal((409, "DISK_RECONCILIATION_REQUIRED"), (partial.Status, partial.Json.GetProperty("error").GetString()));
        Assert.Equal((200, "unchanged_reservation_released"), (reconciled.Status, reconciled.Json.GetProperty("outcome").GetString()));
        Assert.Equal(JsonValueKind.Null, released.Json.GetProperty("pending").ValueKind);
        Assert.Equal(("failed", "DISK_UNCHANGED_VERIFIED"), (original.GetProperty("status").GetString(), original.GetProperty("errorCode").GetString()));
        // Only the system and the original data disk remain.
        Assert.Equal(2, agent.HyperVVm("i9-recon").GetProperty("HardDrives").GetArrayLength());
    }

    [Fact]
    public async Task A24_Disk_changes_refuse_a_shrink_a_size_over_the_quota_and_a_missing_licence()
    {
        await StatsVm;
        // Resizing the 40 GiB system disk to 20 GiB is a shrink, which the single failed check
        // must report.
        var shrinkPreview = await DiskBehindGateAsync("CS90001", "disk-resize", new() { Role = "system", SizeGb = 20, ConfirmVmId = "CS90001" }, null);
        var shrink = await DiskBehindGateAsync("CS90001", "disk-resize", new() { Role = "system", SizeGb = 20, ConfirmVmId = "CS90001" }, "i9-shrink-0001");
        // Sent over HTTP with no licence, so the real gate answers.
        var gatedPreview = await agent.SendAsync("POST", "/api/v1/vms/CS90001/disks/resize/preview", """{"confirmVmId":"CS90001","role":"system","sizeGb":60}""");
        // The $$ raw string interpolates only {{…}}, so single braces stay literal JSON. Any task
        // id will do, because a 403 is expected either way.
        var gatedReconcile = await agent.SendAsync("POST", "/api/v1/vms/CS90001/disks/reconcile", $$"""{"confirmVmId":"CS90001","taskId":"{{Guid.NewGuid()}}"}""", idempotencyKey: "i9-reconcile-gate-1");
        output.WriteLine($"shrink preview: {shrinkPreview.Body}\nshrink: {shrink.Body}\npreview without a licence: {gatedPreview.Body}");

        Assert.Equal(["DISK_GROWTH_REQUIRED"], FailedChecks(shrinkPreview.Json));
        Assert.Equal((409, "DISK_PRECHECK_FAILED"), (shrink.Status, shrink.Json.GetProperty("error").GetString()));
        Assert.Equal(["DISK_GROWTH_REQUIRED"], shrink.Json.GetProperty("checks").EnumerateArray().Select(x => x.GetProperty("code").GetString()));
        foreach (var gated in new[] { gatedPreview, gatedReconcile })
            Assert.Equal((403, "LICENSE_REQUIRED"), (gated.Status, gated.ErrorCode));

        // The "bulk" profile enforces a 100 GB system disk quota: growing a 40 GB system disk to 160 GB is refused.
        using var scope = agent.Factory.Services.CreateScope();
        // The profile check is done by calling the planner directly, outside any HTTP route.
        var vm = (await scope.ServiceProvider.GetRequiredService<AgentRepository>().ResolveVmAsync("CS90001", CancellationToken.None))!;
        var bulk = await scope.ServiceProvider.GetRequiredService<StorageCapacityService>().GetProfileAsync("bulk", CancellationToken.None);
        // A hand-built inventory holding only a 40 GiB system disk on SCSI 0:0 and no pending
        // changes.
        var inventory = new DiskExpansionInventory("Running", vm.HyperVVmId!, [new("system", 0, "system.vhdx", 40 * GiB, "SCSI", 0, 0)], [], DateTimeOffset.UtcNow);
        // The VM is copied with the bulk profile via `with`, so the repository record is not
        // altered. The remaining arguments are passed as they stand.
        var (overQuota, plan) = DiskExpansionService.BuildPlan(vm with { StorageProfileId = "bulk" }, new() { Role = "system", SizeGb = 160, ConfirmVmId = "CS90001" }, "disk-resize", inventory, bulk, false, 0, long.MaxValue, "data");
        // Only the quota check may fail, and no plan may be returned.
        Assert.Equal(["STORAGE_QUOTA_EXCEEDED"], overQuota.Checks.Where(x => !x.Passed).Select(x => x.Code));
        Assert.Null(plan);
    }

    /// <summary>
    /// Codes of the checks whose passed flag is false, in the preview's order.
    /// </summary>
    private static IEnumerable<string?> FailedChecks(JsonElement preview) =>
        preview.GetProperty("checks").EnumerateArray().Where(x => !x.GetProperty("passed").GetBoolean()).Select(x => x.GetProperty("code").GetString());

    /// <summary>
    /// POST …/disks/{add|resize}[/preview] as the route runs it once requireLicense lets it pass
    /// (DiskExpansionEndpoints): the preview of DiskExpansionService; for a submit (with an
    /// idempotency key) the task with its capacity reservation, the protected envelope and the queue.
    /// <paramref name="beforeQueue"/> acts between the reservation and the queue.
    /// </summary>
    private async Task<AgentFixture.Response> DiskBehindGateAsync(string vmRef, string action, DiskExpansionRequest request, string? key, Action<DiskExpansionPlan>? beforeQueue = null)
    {
        // A fresh scope, so the scoped services used here are disposed when the helper returns.
        using var scope = agent.Factory.Services.CreateScope();
        var services = scope.ServiceProvider;
        var repo = services.GetRequiredService<AgentRepository>();
        var service = services.GetRequiredService<DiskExpansionService>();
        var vm = (await repo.ResolveVmAsync(vmRef, CancellationToken.None))!;
        var (preview, plan) = await service.PreviewAsync(vm, request, action, CancellationToken.None);
        // No key means a preview only, always answered 200 whether or not it can proceed.
        if (key is null) return new(200, JsonSerializer.Serialize(preview, JsonSerializerOptions.Web));
        // A submit whose preview cannot proceed is refused with just the failed checks, before any
        // task or reservation exists.
        if (!preview.CanProceed || plan is null)
            return new(409, JsonSerializer.Serialize(new { error = "DISK_PRECHECK_FAILED", checks = preview.Checks.Where(x => !x.Passed) }, JsonSerializerOptions.Web));
        // The task and its capacity reservation are made together. A reused key with the same body
        // hash is expected to replay instead of reserving again.
        var submitted = await repo.CreateManagementTaskOrReplayAsync(vm.Id, action, key, BodyHash(request), 1, CancellationToken.None, "queued_disk_expansion", plan);
        // Runs after the reservation but before the payload is saved and queued, so whatever it
        // does is in place when the worker starts.
        beforeQueue?.Invoke(plan);
        // The envelope is stored under the task id before the enqueue so the worker can find it
        // when it picks the task up.
        await services.GetRequiredService<ProtectedPayloadStore>().SaveAsync(submitted.Task.Id, JsonSerializer.Serialize(service.Envelope(vm, action, plan), JsonSerializerOptions.Web), CancellationToken.None);
        await services.GetRequiredService<ProvisioningQueue>().EnqueueAsync(submitted.Task.Id, CancellationToken.None);
        return new(202, JsonSerializer.Serialize(new { taskId = submitted.Task.Id }, JsonSerializerOptions.Web));
    }

    /// <summary>
    /// POST …/disks/reconcile as the route runs it once requireLicense lets it pass: the failed plan,
    /// a disk-reconcile task, the worker's inventory against the plan, and the commit or release;
    /// any failure fails the reconcile task and answers 409.
    /// </summary>
    private async Task<AgentFixture.Response> ReconcileBehindGateAsync(string vmRef, string taskId, string key)
    {
        using var scope = agent.Factory.Services.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<AgentRepository>();
        var vm = (await repo.ResolveVmAsync(vmRef, CancellationToken.None))!;
        // Kept outside the try so the catch fails the reconcile task only if it was actually
        // created.
        SubmissionResult? task = null;
        try
        {
            var plan = await repo.GetFailedDiskPlanAsync(vm.Id, taskId, CancellationToken.None);
            task = await repo.CreateManagementTaskOrReplayAsync(vm.Id, "disk-reconcile", key, BodyHash(taskId), 1, CancellationToken.None, "queued", null);
            // The attempt is opened here because the helper drives the reconcile itself instead of
            // queuing it.
            await repo.BeginAttemptAsync(task.Task.Id, CancellationToken.None);
            var result = await scope.ServiceProvider.GetRequiredService<DiskExpansionService>().ReconcileAsync(vm, plan, CancellationToken.None);
            // An applied flag of false in the result details means the disks were found unchanged;
            // that decides between releasing and committing the reservation.
            var unchanged = !JsonSerializer.SerializeToElement(result.Details, JsonSerializerOptions.Web).GetProperty("applied").GetBoolean();
            // Completes the original failed task and the reconcile task together, passing whether
            // the outcome was unchanged.
            await repo.CompleteDiskExpansionAsync(taskId, result, JsonSerializer.Serialize(result, JsonSerializerOptions.Web), CancellationToken.None, task.Task.Id, unchanged);
            return new(200, JsonSerializer.Serialize(new { outcome = unchanged ? "unchanged_reservation_released" : "applied_capacity_committed" }, JsonSerializerOptions.Web));
        }
        catch (Exception exception)
        {
            output.WriteLine($"reconcile refused: {exception.Message}");
            // Any exception, including one raised before the task exists, ends in 409. Only a
            // created reconcile task is marked failed.
            if (task is not null) await repo.FailAsync(task.Task.Id, "DISK_RECONCILIATION_REQUIRED", "Actual disk state could not be reconciled safely.", CancellationToken.None);
            return new(409, JsonSerializer.Serialize(new { error = "DISK_RECONCILIATION_REQUIRED" }, JsonSerializerOptions.Web));
        }
    }

    /// <summary>
    /// The SHA-256 of the web-serialized JSON as 64 lowercase hex characters. Equal request objects
    /// serialize alike, so a resubmit under the same key gets the same hash.
    /// </summary>
    private static string BodyHash(object body) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body, JsonSerializerOptions.Web))));

    /// <summary>The bytes the file system allocated to a (sparse) VHD file.</summary>
    private static long AllocatedBytes(string path)
    {
        // GNU stat with "%b %B" prints the number of allocated blocks and the size in bytes of
        // each block.
        using var stat = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("stat", ["-c", "%b %B", path]) { RedirectStandardOutput = true })!;
        var fields = stat.StandardOutput.ReadToEnd().Split(' ');
        // For example, "81920 512" gives 81920 × 512 = 41,943,040 bytes. long.Parse accepts the
        // trailing newline on the second field.
        return long.Parse(fields[0]) * long.Parse(fields[1]);
    }
}
