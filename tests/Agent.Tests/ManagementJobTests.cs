/*
 * Drives each VM management endpoint end to end against the running Agent shared through the
 * "agent" collection fixture. Each test first creates its own VM with a distinct order id, name
 * and address, so tests that share the fixture never touch one another's VM. It then sends
 * requests, waits for the queued tasks and checks three views side by side: the task result, the
 * Agent's GET view of the VM, and the Hyper-V record and files on disk. ResizeBehindGateAsync runs
 * the licence-gated resize through its route handler directly, and Head reads the leading bytes of
 * a disk file for content checks.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Xunit;
using Xunit.Abstractions;
using ZenriZa.HyperV.Agent;
using ZenriZa.HyperV.Agent.Contracts;
using ZenriZa.HyperV.Agent.Infrastructure;
using ZenriZa.HyperV.Agent.Security;
using ZenriZa.HyperV.Agent.Services;

namespace Agent.Tests;

/// <summary>
/// The management jobs (power, delete, hardware, reinstall, snapshots, backups) through the running
/// Agent, its management script and the Hyper-V stand-in, each on its own VM created behind the gate.
/// </summary>
[Collection("agent")]
public sealed class ManagementJobTests(AgentFixture agent, ITestOutputHelper output)
{
    /// <summary>
    /// The second stop reuses the first stop's idempotency key, so it must be answered 202 with
    /// replayed=true and the same taskId. The start under a fresh key is sent before the stop task
    /// is awaited, while that stop still holds the VM, so it must be refused with 409
    /// POWER_OPERATION_IN_PROGRESS.
    /// </summary>
    [Fact]
    public async Task A10_Power_stop_start_and_restart_follow_in_the_vm_record_and_the_stand_in()
    {
        await agent.CreateSucceededAsync("CS80001", "i8-power", "192.0.2.80");
        const string path = "/api/v1/vms/CS80001/power";
        var stop = await agent.SendAsync("POST", path, """{"action":"stop"}""", idempotencyKey: "i8-power-stop-1");
        var repeated = await agent.SendAsync("POST", path, """{"action":"stop"}""", idempotencyKey: "i8-power-stop-1");
        var other = await agent.SendAsync("POST", path, """{"action":"start"}""", idempotencyKey: "i8-power-start-1");
        // TaskOfAsync waits for the task behind the first stop's 202 answer. The GET and the
        // Hyper-V record are read only after it finishes, so both must already show Off.
        var stopped = await agent.TaskOfAsync(stop);
        var stoppedVm = (await agent.SendAsync("GET", "/api/v1/vms/CS80001")).Json;
        var stoppedRecord = agent.HyperVVm("i8-power");
        // RunTaskAsync both queues the start and waits for its task. The StartedAtUnixMs read
        // right after it is the baseline that the restart must move past.
        var started = await agent.RunTaskAsync("POST", path, """{"action":"start"}""", "i8-power-start-2");
        var bootedAt = agent.HyperVVm("i8-power").GetProperty("StartedAtUnixMs").GetInt64();
        var restarted = await agent.RunTaskAsync("POST", path, """{"action":"restart"}""", "i8-power-restart-1");
        var restartedVm = (await agent.SendAsync("GET", "/api/v1/vms/CS80001")).Json;
        output.WriteLine($"stop: {stopped}\nrestart: {restarted}\nvms.json: {agent.HyperVVm("i8-power")}");

        Assert.Equal(202, repeated.Status);
        Assert.True(repeated.Json.GetProperty("replayed").GetBoolean());
        Assert.Equal(stop.Json.GetProperty("taskId").GetString(), repeated.Json.GetProperty("taskId").GetString());
        Assert.Equal(409, other.Status);
        Assert.Equal("POWER_OPERATION_IN_PROGRESS", other.ErrorCode);
        Assert.Equal(("succeeded", "Off"), (stopped.GetProperty("status").GetString(), stopped.GetProperty("result").GetProperty("state").GetString()));
        Assert.Equal(("Off", "Off", "hyperv"), (stoppedVm.GetProperty("state").GetString(), stoppedVm.GetProperty("power_status").GetString(), stoppedVm.GetProperty("power_status_source").GetString()));
        Assert.Equal("Off", stoppedRecord.GetProperty("State").GetString());
        Assert.Equal(("succeeded", "Running"), (started.GetProperty("status").GetString(), started.GetProperty("result").GetProperty("state").GetString()));
        Assert.Equal(("succeeded", "Running"), (restarted.GetProperty("status").GetString(), restarted.GetProperty("result").GetProperty("state").GetString()));
        Assert.Equal("Running", restartedVm.GetProperty("state").GetString());
        // A restart has to boot the VM again, so its start time must now be strictly later than
        // the value read after the plain start.
        Assert.True(agent.HyperVVm("i8-power").GetProperty("StartedAtUnixMs").GetInt64() > bootedAt);
    }

    [Fact]
    public async Task A11_Delete_removes_the_vm_its_disks_and_folder_and_keeps_a_tombstone()
    {
        // The internal id is kept because the tombstone left after deletion is renamed to
        // "deleted-" followed by this id.
        var internalId = (await agent.CreateSucceededAsync("CS80002", "i8-delete", "192.0.2.81")).Accepted.Json.GetProperty("internalVmId").GetString()!;
        // The disk paths are captured while the Hyper-V record still exists, since the record goes
        // away with the VM. The test expects exactly two of them.
        var disks = agent.HyperVVm("i8-delete").GetProperty("HardDrives").EnumerateArray().Select(x => x.GetProperty("Path").GetString()!).ToList();
        var unconfirmed = await agent.SendAsync("POST", "/api/v1/vms/CS80002/delete", "{}", idempotencyKey: "i8-delete-0");
        // This reuses key i8-delete-0 from the unconfirmed request. It must still be judged on its
        // own body and answered REQUEST_INVALID, which means the confirmation naming another VM is
        // refused, not replayed.
        var mismatched = await agent.SendAsync("POST", "/api/v1/vms/CS80002/delete", """{"confirmVmId":"CS80001"}""", idempotencyKey: "i8-delete-0");
        var deleted = await agent.RunTaskAsync("POST", "/api/v1/vms/CS80002/delete", """{"confirmVmId":"CS80002"}""", "i8-delete-1");
        // GET on the order id still answers 200 after the delete because a tombstone record stays
        // behind. The VM list, read next, must leave that internal id out.
        var tombstone = await agent.SendAsync("GET", "/api/v1/vms/CS80002");
        var list = await agent.SendAsync("GET", "/api/v1/vms");
        output.WriteLine($"delete: {deleted}\nGET: {tombstone.Body}");

        Assert.Equal(("REQUEST_INVALID", "REQUEST_INVALID"), (unconfirmed.ErrorCode, mismatched.ErrorCode));
        Assert.Equal(("succeeded", "Deleted"), (deleted.GetProperty("status").GetString(), deleted.GetProperty("result").GetProperty("state").GetString()));
        Assert.DoesNotContain(agent.HyperVVms(), x => x.GetProperty("Name").GetString() == "i8-delete");
        Assert.Equal(2, disks.Count);
        Assert.All(disks, x => Assert.False(File.Exists(x)));
        // Both the instance folder (named after the VM) and the system-VHD folder (named after the
        // order id) under the fast tier must be gone.
        Assert.False(Directory.Exists(Path.Combine(agent.Root, "fast", "instances", "i8-delete")));
        Assert.False(Directory.Exists(Path.Combine(agent.Root, "fast", "systemvhds", "CS80002")));
        Assert.Equal(200, tombstone.Status);
        var vm = tombstone.Json;
        Assert.Equal(("Deleted", "deleted-" + internalId), (vm.GetProperty("state").GetString(), vm.GetProperty("name").GetString()));
        // The tombstone no longer points at any Hyper-V VM and keeps no NICs.
        Assert.Equal(JsonValueKind.Null, vm.GetProperty("hyper_v_vm_id").ValueKind);
        Assert.Empty(vm.GetProperty("nics").EnumerateArray());
        Assert.DoesNotContain(list.Json.GetProperty("vms").EnumerateArray(), x => x.GetProperty("id").GetString() == internalId);
    }

    [Fact]
    public async Task A12_Hardware_view_preview_and_a_resize_behind_the_gate_give_the_vm_its_new_cpu_and_memory()
    {
        await agent.CreateSucceededAsync("CS80003", "i8-resize", "192.0.2.82");
        const string body = """{"cpu":4,"memoryMb":3072,"confirmVmId":"CS80003"}""";
        // The hardware view is read before any change, so "actual" still holds the created size of
        // 2 CPUs and 2048 MB.
        var hardware = await agent.SendAsync("GET", "/api/v1/vms/CS80003/hardware");
        // The preview takes the same body but no idempotency key. It must report canProceed and
        // willRestart and echo the targets, 4 CPUs and 3072 MB.
        var preview = await agent.SendAsync("POST", "/api/v1/vms/CS80003/hardware/resize/preview", body);
        // Through the real route, the licence gate refuses the resize with 403 LICENSE_REQUIRED.
        // The same body and key are then run past the gate by ResizeBehindGateAsync.
        var gated = await agent.SendAsync("POST", "/api/v1/vms/CS80003/hardware/resize", body, idempotencyKey: "i8-resize-1");
        var resized = await agent.TaskOfAsync(await ResizeBehindGateAsync("CS80003", body, "i8-resize-1"));
        var vm = (await agent.SendAsync("GET", "/api/v1/vms/CS80003")).Json;
        var record = agent.HyperVVm("i8-resize");
        output.WriteLine($"hardware: {hardware.Body}\npreview: {preview.Body}\nresize: {resized}\nvms.json: {record}");

        var actual = hardware.Json.GetProperty("actual");
        Assert.Equal((2, 2048, "Running"), (actual.GetProperty("cpu").GetInt32(), actual.GetProperty("memoryMb").GetInt32(), actual.GetProperty("state").GetString()));
        // The Agent runs on the same machine as this test process, so the host logical processor
        // count it reports must equal Environment.ProcessorCount here.
        Assert.Equal(Environment.ProcessorCount, actual.GetProperty("hostLogicalProcessorCount").GetInt32());
        Assert.False(hardware.Json.GetProperty("drift").GetProperty("cpu").GetBoolean());
        Assert.Equal((true, true, 4, 3072), (preview.Json.GetProperty("canProceed").GetBoolean(), preview.Json.GetProperty("willRestart").GetBoolean(),
            preview.Json.GetProperty("targetCpu").GetInt32(), preview.Json.GetProperty("targetMemoryMb").GetInt32()));
        Assert.Equal(403, gated.Status);
        Assert.Equal("LICENSE_REQUIRED", gated.ErrorCode);
        Assert.Equal(("succeeded", "Running"), (resized.GetProperty("status").GetString(), resized.GetProperty("result").GetProperty("state").GetString()));
        Assert.Equal((4, 3072, "Running"), (vm.GetProperty("cpu").GetInt32(), vm.GetProperty("memory_mb").GetInt32(), vm.GetProperty("state").GetString()));
        // MemoryStartup is stored in bytes: 3072L << 20 = 3072 × 1,048,576 = 3,221,225,472.
        Assert.Equal((4, 3072L << 20, "Running"), (record.GetProperty("ProcessorCount").GetInt32(), record.GetProperty("MemoryStartup").GetInt64(), record.GetProperty("State").GetString()));
    }

    [Fact]
    public async Task A13_Reinstall_replaces_the_system_disk_from_the_template_keeps_the_data_disk_and_updates_the_image()
    {
        // Writes the image "i8-next" into the fixture's image root before the VM is created, so
        // that the reinstall below can find it.
        agent.WriteTemplate("i8-next", readOnly: true, sidecarMatches: true);
        await agent.CreateSucceededAsync("CS80004", "i8-reinstall", "192.0.2.83");
        var disks = agent.HyperVVm("i8-reinstall").GetProperty("HardDrives").EnumerateArray().Select(x => x.GetProperty("Path").GetString()!).ToList();
        // The marker is written at offset 0 of the second disk. Reading the same number of bytes
        // back afterwards shows whether preserveDataDisks kept that disk.
        var marker = "i8-data-disk-content"u8.ToArray();
        using (var data = File.OpenWrite(disks[1])) data.Write(marker);
        const string newPassword = "Reinstalled-Secret-Value-7";
        // The $$$ raw string interpolates only {{{...}}}, so the JSON braces stay literal while
        // the password goes into the body.
        var reinstalled = await agent.RunTaskAsync("POST", "/api/v1/vms/CS80004/reinstall",
            $$$"""{"imageCode":"i8-next","adminPassword":"{{{newPassword}}}","preserveDataDisks":true,"remoteAccess":{"protocol":"rdp","port":43390,"allowedSourceCidrs":["10.20.30.0/24"]}}""", "i8-reinstall-1");
        var vm = (await agent.SendAsync("GET", "/api/v1/vms/CS80004")).Json;
        output.WriteLine($"reinstall: {reinstalled}");

        Assert.Equal(("succeeded", "Running"), (reinstalled.GetProperty("status").GetString(), reinstalled.GetProperty("result").GetProperty("state").GetString()));
        // The task's JSON must not contain the new password anywhere.
        Assert.DoesNotContain(newPassword, reinstalled.ToString());
        var guest = agent.HyperVVm("i8-reinstall").GetProperty("Guest");
        // The guest record keeps only the upper-case hex SHA-256 of the UTF-8 password, as
        // Convert.ToHexString produces it, so the expected value is computed the same way.
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(newPassword))), guest.GetProperty("AdminPasswordSha256").GetString());
        Assert.Equal((43390, 43390), (guest.GetProperty("RdpPortNumber").GetInt32(), vm.GetProperty("remote_access").GetProperty("port").GetInt32()));
        var template = File.ReadAllBytes(Path.Combine(agent.ImageRoot, "i8-next.vhdx"));
        // The system disk must begin with the template's bytes exactly.
        Assert.Equal(template, Head(disks[0], template.Length));
        // The system disk must be 40 GiB long, 40L << 30 = 42,949,672,960 bytes, whatever the
        // template's length.
        Assert.Equal(40L << 30, new FileInfo(disks[0]).Length);
        Assert.Equal(marker, Head(disks[1], marker.Length));
        Assert.Equal(("i8-next", "Running"), (vm.GetProperty("image_code").GetString(), vm.GetProperty("state").GetString()));
        Assert.Equal("Running", agent.HyperVVm("i8-reinstall").GetProperty("State").GetString());
    }

    [Fact]
    public async Task A14_Snapshots_are_created_listed_restored_and_deleted()
    {
        await agent.CreateSucceededAsync("CS80005", "i8-snapshots", "192.0.2.84");
        // The disk at index 1 is taken as the data disk, the same position the reinstall test
        // treats as data.
        var dataDisk = agent.HyperVVm("i8-snapshots").GetProperty("HardDrives")[1].GetProperty("Path").GetString()!;
        var created = await agent.RunTaskAsync("POST", "/api/v1/vms/CS80005/snapshots", "{}", "i8-snapshot-create-1");
        var name = created.GetProperty("result").GetProperty("details").GetProperty("name").GetString()!;
        var listed = await agent.SendAsync("GET", "/api/v1/vms/CS80005/snapshots");
        // These bytes are written after the checkpoint, so the restore can be seen undoing them:
        // the first 64 bytes must read back as zeros afterwards.
        using (var data = File.OpenWrite(dataDisk)) data.Write("written-after-the-checkpoint"u8);
        // The checkpoint name comes from the create task's result and is escaped before it is put
        // into the route path.
        var restored = await agent.RunTaskAsync("POST", $"/api/v1/vms/CS80005/snapshots/{Uri.EscapeDataString(name)}/restore", """{"confirmVmId":"CS80005"}""", "i8-snapshot-restore-1");
        var deleted = await agent.RunTaskAsync("DELETE", $"/api/v1/vms/CS80005/snapshots/{Uri.EscapeDataString(name)}", null, "i8-snapshot-delete-1");
        var after = await agent.SendAsync("GET", "/api/v1/vms/CS80005/snapshots");
        output.WriteLine($"create: {created}\nlist: {listed.Body}\nrestore: {restored}\ndelete: {deleted}");

        Assert.Equal("succeeded", created.GetProperty("status").GetString());
        var item = Assert.Single(listed.Json.GetProperty("items").EnumerateArray());
        Assert.Equal((name, "Standard"), (item.GetProperty("name").GetString(), item.GetProperty("snapshotType").GetString()));
        Assert.Equal(("succeeded", "Running"), (restored.GetProperty("status").GetString(), restored.GetProperty("result").GetProperty("state").GetString()));
        Assert.All(Head(dataDisk, 64), x => Assert.Equal(0, x));
        Assert.Equal("succeeded", deleted.GetProperty("status").GetString());
        Assert.Empty(after.Json.GetProperty("items").EnumerateArray());
        // After the checkpoint is deleted, the VM's Snapshots folder must be left empty.
        Assert.Empty(Directory.EnumerateFileSystemEntries(Path.Combine(agent.Root, "fast", "instances", "i8-snapshots", "Snapshots")));
    }

    [Fact]
    public async Task A15_Backups_are_created_listed_read_previewed_dry_run_and_deleted()
    {
        await agent.CreateSucceededAsync("CS80006", "i8-backups", "192.0.2.85");
        var created = await agent.RunTaskAsync("POST", "/api/v1/vms/CS80006/backups", "{}", "i8-backup-create-1");
        // The backup name comes from the create task's result and is reused as it stands in every
        // backup route below.
        var name = created.GetProperty("result").GetProperty("details").GetProperty("name").GetString()!;
        var listed = await agent.SendAsync("GET", "/api/v1/vms/CS80006/backups");
        var detail = await agent.SendAsync("GET", $"/api/v1/vms/CS80006/backups/{name}");
        // The restore preview is posted without a body.
        var preview = await agent.SendAsync("POST", $"/api/v1/vms/CS80006/backups/{name}/restore/preview");
        // The dry run must confirm both the VM and the backup name. The $$ raw string interpolates
        // {{name}} and leaves the single JSON braces literal.
        var dryRun = await agent.RunTaskAsync("POST", $"/api/v1/vms/CS80006/backups/{name}/restore/dry-run",
            $$"""{"confirmVmId":"CS80006","confirmBackupName":"{{name}}"}""", "i8-backup-dry-run-1");
        var deleted = await agent.RunTaskAsync("DELETE", $"/api/v1/vms/CS80006/backups/{name}", null, "i8-backup-delete-1");
        var after = await agent.SendAsync("GET", "/api/v1/vms/CS80006/backups");
        output.WriteLine($"create: {created}\ndetail: {detail.Body}\npreview: {preview.Body}\ndry-run: {dryRun}\ndelete: {deleted}");

        Assert.Equal("succeeded", created.GetProperty("status").GetString());
        Assert.Equal(name, Assert.Single(listed.Json.GetProperty("items").EnumerateArray()).GetProperty("name").GetString());
        Assert.Equal((true, 1, 2), (detail.Json.GetProperty("hasVmConfiguration").GetBoolean(), detail.Json.GetProperty("vmConfigurationCount").GetInt32(), detail.Json.GetProperty("virtualDiskCount").GetInt32()));
        // The VM is still running, so the preview finds the backup but reports it not ready. Its
        // current_vm_powered_off check is expected to fail.
        Assert.Equal((true, "Running", false), (preview.Json.GetProperty("backupExists").GetBoolean(), preview.Json.GetProperty("currentVmState").GetString(), preview.Json.GetProperty("readyForFutureRestore").GetBoolean()));
        Assert.Contains(preview.Json.GetProperty("checks").EnumerateArray(), x => x.GetProperty("code").GetString() == "current_vm_powered_off" && x.GetProperty("status").GetString() == "fail");
        var details = dryRun.GetProperty("result").GetProperty("details");
        // The dry-run task itself succeeds but restores nothing. It reports readyForRestore=false
        // for the same powered-off check the preview failed.
        Assert.Equal(("succeeded", false, false), (dryRun.GetProperty("status").GetString(), details.GetProperty("restored").GetBoolean(), details.GetProperty("readyForRestore").GetBoolean()));
        Assert.True(details.GetProperty("checks").GetProperty("backup_has_single_vm_configuration").GetBoolean());
        Assert.False(details.GetProperty("checks").GetProperty("current_vm_powered_off").GetBoolean());
        Assert.Equal("succeeded", deleted.GetProperty("status").GetString());
        Assert.Empty(after.Json.GetProperty("items").EnumerateArray());
        // The backupPath reported by the dry run must be gone once the delete task has finished.
        Assert.False(Directory.Exists(details.GetProperty("backupPath").GetString()));
    }

    [Fact]
    public async Task Management_requests_the_code_refuses_queue_no_task_and_the_script_refuses_a_wrong_confirmation()
    {
        await agent.CreateSucceededAsync("CS80007", "i8-refusals", "192.0.2.86");
        const string vm = "/api/v1/vms/CS80007";
        // "hibernate" is not one of the power actions the route accepts.
        var badAction = await agent.SendAsync("POST", vm + "/power", """{"action":"hibernate"}""", idempotencyKey: "i8-refusal-1");
        // Sent without an idempotency key, so it is refused with IDEMPOTENCY_KEY_REQUIRED.
        var unkeyed = await agent.SendAsync("POST", vm + "/power", """{"action":"stop"}""");
        // A resize naming neither cpu nor memoryMb is refused as REQUEST_INVALID.
        var noHardware = await ResizeBehindGateAsync("CS80007", """{"confirmVmId":"CS80007"}""", "i8-refusal-2");
        // The VM was created with 2 CPUs, so asking for 1 fails the precheck with the
        // cpu_no_downgrade check.
        var downgrade = await ResizeBehindGateAsync("CS80007", """{"cpu":1,"confirmVmId":"CS80007"}""", "i8-refusal-3");
        var unknownImage = await agent.SendAsync("POST", vm + "/reinstall", $$"""{"imageCode":"none","adminPassword":"{{AgentFixture.AdminPassword}}"}""", idempotencyKey: "i8-refusal-4");
        var missingBackup = await agent.SendAsync("GET", vm + "/backups/none");
        // "..%2Fx" decodes to "../x", a backup name that contains a path separator, and it must be
        // refused with 400.
        var unsafeBackup = await agent.SendAsync("GET", vm + "/backups/..%2Fx");
        var state = (await agent.SendAsync("GET", vm)).Json;
        var dryRun = await agent.RunTaskAsync("POST", vm + "/backups/none/restore/dry-run", """{"confirmVmId":"CS80007","confirmBackupName":"other"}""", "i8-refusal-5");
        output.WriteLine($"downgrade: {downgrade.Body}\ndry-run: {dryRun}");

        Assert.Equal(("REQUEST_INVALID", "IDEMPOTENCY_KEY_REQUIRED"), (badAction.ErrorCode, unkeyed.ErrorCode));
        Assert.Equal((400, "REQUEST_INVALID"), (noHardware.Status, noHardware.ErrorCode));
        Assert.Equal((409, "HARDWARE_PRECHECK_FAILED"), (downgrade.Status, downgrade.ErrorCode));
        Assert.Contains(downgrade.Json.GetProperty("error").GetProperty("checks").EnumerateArray(), x => x.GetProperty("code").GetString() == "cpu_no_downgrade");
        Assert.Equal((400, "REQUEST_INVALID"), (unknownImage.Status, unknownImage.ErrorCode));
        Assert.Equal((404, "BACKUP_NOT_FOUND"), (missingBackup.Status, missingBackup.ErrorCode));
        Assert.Equal(400, unsafeBackup.Status);
        Assert.Equal(JsonValueKind.Null, state.GetProperty("operation_task_id").ValueKind);
        Assert.Equal(("failed", "MANAGEMENT_WORKER_FAILED"), (dryRun.GetProperty("status").GetString(), dryRun.GetProperty("errorCode").GetString()));
        Assert.Contains("stage 'validating': CONFIRMATION_MISMATCH", dryRun.GetProperty("errorMessage").GetString());
        // None of the refusals touched the VM, so Hyper-V still reports it Running.
        Assert.Equal("Running", agent.HyperVVm("i8-refusals").GetProperty("State").GetString());
    }

    /// <summary>POST …/hardware/resize as the route runs it once RequireForMutation lets it pass.</summary>
    private Task<AgentFixture.Response> ResizeBehindGateAsync(string vmRef, string body, string idempotencyKey) =>
        agent.BehindGateAsync("POST", $"/api/v1/vms/{vmRef}/hardware/resize", body, idempotencyKey, (http, services) => Program.QueueHardwareResizeAsync(
            vmRef, http, JsonSerializer.Deserialize<HardwareResizeRequest>(body, JsonSerializerOptions.Web)!,
            services.GetRequiredService<IOptions<AgentOptions>>(), services.GetRequiredService<AgentRepository>(),
            services.GetRequiredService<VmOperationsQueryService>(), services.GetRequiredService<ProtectedPayloadStore>(),
            services.GetRequiredService<ProvisioningQueue>(), services.GetRequiredService<ILoggerFactory>(), CancellationToken.None));

    /// <summary>
    /// Reads exactly the first count bytes of the file. ReadExactly throws EndOfStreamException if
    /// the file is shorter than count.
    /// </summary>
    private static byte[] Head(string path, int count)
    {
        using var file = File.OpenRead(path);
        var head = new byte[count];
        file.ReadExactly(head);
        return head;
    }

}
