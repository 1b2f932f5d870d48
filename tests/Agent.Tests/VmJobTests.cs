/*
 * Drives the Agent's VM endpoints end to end through the shared "agent" fixture, which supplies a
 * running web01 VM, a create submitted behind the licence gate, plain HTTP sends and the Hyper-V
 * VM records. The create tests compare the task's stages and result with the VM record and the VHD
 * files on disk. They then reuse the same idempotency key, once with the same body and once with a
 * changed one. The failure tests make the provisioning script fail, either by changing a template
 * image after the catalog has read it or by making a same-named VM first. They then call the
 * cleanup endpoint with missing, mismatched and matching confirmations. The host test checks
 * inventory and metrics against /proc/meminfo, the processor count, the root drive and the
 * recorded VMs.
 */
using System.Text.Json;
using Xunit;
using Xunit.Abstractions;

namespace Agent.Tests;

/// <summary>
/// The VM jobs (create, task status and failed-create cleanup, VM status and list, host
/// inventory and metrics) through the running Agent, its provisioning script and the Hyper-V
/// stand-in; the create starts right behind its licence gate.
/// </summary>
[Collection("agent")]
public sealed class VmJobTests(AgentFixture agent, ITestOutputHelper output)
{
    [Fact]
    public async Task A7_A_create_behind_the_gate_is_worked_through_the_script_to_a_running_vm()
    {
        // The fixture's web01 create, which the status test also awaits; its body and idempotency
        // key are reused for the two resubmissions below.
        var created = await agent.RunningVm;
        // Same key and an identical body: expected to be answered 202 as a replay that points at
        // the first task.
        var replay = await agent.CreateBehindGateAsync(created.Body, created.IdempotencyKey);
        // Same key with a body that differs only in cpu (2 becomes 4): expected to be refused with
        // 409 because the body no longer matches what the key was first used with.
        var changed = await agent.CreateBehindGateAsync(created.Body.Replace("\"cpu\":2", "\"cpu\":4"), created.IdempotencyKey);
        output.WriteLine($"stages: {string.Join(" > ", created.Stages)}\ntask: {created.Task}");

        // The first acceptance must not be flagged as a replay, or the replay assertions below
        // would prove nothing.
        Assert.False(created.Accepted.Json.GetProperty("replayed").GetBoolean());
        Assert.Equal("succeeded", created.Task.GetProperty("status").GetString());
        Assert.Equal("completed:100", created.Stages[^1]);
        Assert.Contains("guest_wait:80", created.Stages);
        // Each stage is "name:percent", so the second field after ':' is the progress (for example
        // "guest_wait:80" gives 80). Comparing the list with its sorted copy requires progress
        // never to fall: 10, 80, 100 passes and 80, 40 fails.
        var progress = created.Stages.Select(x => int.Parse(x.Split(':')[1])).ToList();
        Assert.Equal(progress.Order(), progress);
        var result = created.Task.GetProperty("result");
        Assert.Equal("Running", result.GetProperty("state").GetString());
        // The VM as the Hyper-V side recorded it; matching its Id to the task's hyperVVmId ties
        // the reported result to a real VM.
        var record = agent.HyperVVm("web01");
        output.WriteLine($"vms.json: {record}");
        Assert.Equal(record.GetProperty("Id").GetString(), result.GetProperty("hyperVVmId").GetString());
        Assert.Equal("Running", record.GetProperty("State").GetString());
        Assert.Equal(2, record.GetProperty("ProcessorCount").GetInt32());
        // 2048 MiB in bytes: 2048 × 1,048,576 = 2,147,483,648.
        Assert.Equal(2048L << 20, record.GetProperty("MemoryStartup").GetInt64());
        var adapter = Assert.Single(record.GetProperty("NetworkAdapters").EnumerateArray());
        // Exactly one adapter, on the fixture's switch, carrying the access VLAN that the create
        // body asked for.
        Assert.Equal((AgentFixture.SwitchName, 120), (adapter.GetProperty("SwitchName").GetString(), adapter.GetProperty("AccessVlanId").GetInt32()));
        var disks = record.GetProperty("HardDrives").EnumerateArray().Select(x => x.GetProperty("Path").GetString()!).ToList();
        // Disk file lengths in attach order: system 40 GiB (42,949,672,960 bytes) and then data 10
        // GiB. FileInfo.Length is the logical length, so these hold even for sparse files.
        Assert.Equal([40L << 30, 10L << 30], disks.Select(x => new FileInfo(x).Length));
        // The system disk lives under fast/systemvhds/<order ref>, which is the folder the
        // failed-create test later expects to vanish.
        Assert.StartsWith(Path.Combine(agent.Root, "fast", "systemvhds", "CS20001"), disks[0]);

        Assert.Equal(202, replay.Status);
        Assert.True(replay.Json.GetProperty("replayed").GetBoolean());
        Assert.Equal(created.Accepted.Json.GetProperty("taskId").GetString(), replay.Json.GetProperty("taskId").GetString());
        Assert.Equal(409, changed.Status);
        Assert.Equal("IDEMPOTENCY_BODY_MISMATCH", changed.ErrorCode);
    }

    [Fact]
    public async Task A7_Creates_that_cannot_run_are_answered_before_a_task_is_queued()
    {
        // Three submissions that must each be refused before a task exists: a hostname starting
        // with '-' together with cpu 0, a body sent with no idempotency key, and a body naming the
        // "badhash" template.
        var invalid = await agent.CreateBehindGateAsync(AgentFixture.CreateBody("CS20009", "-bad-", "192.0.2.19", "good", cpu: 0), "create-invalid-0001");
        var unkeyed = await agent.CreateBehindGateAsync(AgentFixture.CreateBody("CS20009", "web09", "192.0.2.19", "good"), null);
        var unverified = await agent.CreateBehindGateAsync(AgentFixture.CreateBody("CS20009", "web09", "192.0.2.19", "badhash"), "create-badhash-0001");

        Assert.Equal(400, invalid.Status);
        Assert.Equal("REQUEST_INVALID", invalid.ErrorCode);
        var details = invalid.Json.GetProperty("error").GetProperty("details");
        // Validation details are keyed per field, and the two keys are checked with the casing
        // they have ("hostname" and "Cpu").
        Assert.True(details.TryGetProperty("hostname", out _));
        Assert.True(details.TryGetProperty("Cpu", out _));
        Assert.Equal("IDEMPOTENCY_KEY_REQUIRED", unkeyed.ErrorCode);
        Assert.Equal("TEMPLATE_INVALID", unverified.ErrorCode);
        // Nothing is registered for CS20009 after all three refusals, so none of them got as far
        // as recording a VM.
        Assert.Equal(404, (await agent.SendAsync("GET", "/api/v1/vms/CS20009")).Status);
    }

    [Fact]
    public async Task A9_Vm_status_resolves_each_kind_of_ref_and_the_list_holds_the_vm()
    {
        var created = await agent.RunningVm;
        var internalId = created.Accepted.Json.GetProperty("internalVmId").GetString()!;
        var byOrder = await agent.SendAsync("GET", "/api/v1/vms/CS20001");
        // The upper-case WEB01 must find the VM created as web01, so the lookup by name is
        // expected to ignore case.
        var byName = await agent.SendAsync("GET", "/api/v1/vms/WEB01");
        var byId = await agent.SendAsync("GET", "/api/v1/vms/" + internalId);
        var list = await agent.SendAsync("GET", "/api/v1/vms");
        output.WriteLine($"GET /api/v1/vms/CS20001: {byOrder.Body}");

        Assert.Equal(200, byOrder.Status);
        // Order ref, name and internal id must all resolve to the same VM and produce
        // byte-identical bodies.
        Assert.Equal(byOrder.Body, byName.Body);
        Assert.Equal(byOrder.Body, byId.Body);
        var vm = byOrder.Json;
        Assert.Equal(("CS20001", internalId, "web01"), (vm.GetProperty("vm_ref").GetString(), vm.GetProperty("vm_id").GetString(), vm.GetProperty("name").GetString()));
        // The power state is expected to come from a live Hyper-V reading, as power_status_source
        // says, and to agree with the stored state.
        Assert.Equal(("Running", "Running", "hyperv"), (vm.GetProperty("state").GetString(), vm.GetProperty("power_status").GetString(), vm.GetProperty("power_status_source").GetString()));
        Assert.Equal(created.Task.GetProperty("result").GetProperty("hyperVVmId").GetString(), vm.GetProperty("hyper_v_vm_id").GetString());
        Assert.Equal("External", Assert.Single(vm.GetProperty("nics").EnumerateArray()).GetProperty("adapterName").GetString());
        // The list entry is matched on its internal id and must also show the VM as Running.
        Assert.Contains(list.Json.GetProperty("vms").EnumerateArray(), x => x.GetProperty("id").GetString() == internalId && x.GetProperty("state").GetString() == "Running");
    }

    [Fact]
    public async Task A8_A_failed_create_ends_with_the_scripts_error_and_cleanup_needs_its_confirmations()
    {
        // The catalog verified the template and keeps its hash while length and write time stay;
        // the image then changes under it, so the script's own check finds the mismatch.
        agent.WriteTemplate("tampered", readOnly: true, sidecarMatches: true);
        // Listing the templates here makes the catalog read the new image before the bytes below
        // change it.
        Assert.Equal(200, (await agent.SendAsync("GET", "/api/v1/templates")).Status);
        var image = new FileInfo(Path.Combine(agent.ImageRoot, "tampered.vhdx"));
        var writtenAt = image.LastWriteTimeUtc;
        // The image is cleared of read-only so it can be overwritten with zeros of the same
        // length. Its write time is then restored and read-only set again, so the catalog's length
        // and timestamp comparison sees no change.
        image.IsReadOnly = false;
        File.WriteAllBytes(image.FullName, new byte[image.Length]);
        File.SetLastWriteTimeUtc(image.FullName, writtenAt);
        image.IsReadOnly = true;

        var accepted = await agent.CreateBehindGateAsync(AgentFixture.CreateBody("CS20002", "web02", "192.0.2.11", "tampered"), "create-web02-0001");
        var taskId = accepted.Json.GetProperty("taskId").GetString()!;
        var internalId = accepted.Json.GetProperty("internalVmId").GetString()!;
        var (task, _) = await agent.WaitForTaskAsync(taskId);
        var failedVm = await agent.SendAsync("GET", "/api/v1/vms/CS20002");
        // The protected payload for this task, stored as state/payloads/<taskId>.payload, must
        // survive the failed run and be removed only by cleanup.
        var payload = Path.Combine(agent.Root, "state", "payloads", taskId + ".payload");
        var payloadKept = File.Exists(payload);
        var systemFolder = Path.Combine(agent.Root, "fast", "systemvhds", "CS20002");
        // Read now, before the lines below recreate the folder and the VM, so the script's own
        // rollback is checked separately from the cleanup's removal.
        var rolledBack = !Directory.Exists(systemFolder) && !agent.HyperVVms().Any(x => x.GetProperty("Name").GetString() == "web02");
        // What a run whose rollback failed leaves: its VM, booting from its system disk, in its folder.
        Directory.CreateDirectory(systemFolder);
        await AgentFixture.RunPowerShellAsync($"New-VHD -Path '{systemFolder}/system.vhdx' -SizeBytes 1GB -Dynamic | Out-Null; " +
            $"New-VM -Name web02 -Path '{agent.Root}/fast/instances' -Generation 2 -VHDPath '{systemFolder}/system.vhdx' | Out-Null");
        // Four cleanup calls in this order: an empty body (400), the right task id with a random
        // VM id (409), both ids matching (200), and the same matching call again, expected as a
        // replay.
        var unconfirmed = await agent.SendAsync("POST", $"/api/v1/tasks/{taskId}/cleanup", "{}");
        var mismatched = await agent.SendAsync("POST", $"/api/v1/tasks/{taskId}/cleanup", Confirmation(taskId, Guid.NewGuid().ToString()));
        var cleaned = await agent.SendAsync("POST", $"/api/v1/tasks/{taskId}/cleanup", Confirmation(taskId, internalId));
        var repeated = await agent.SendAsync("POST", $"/api/v1/tasks/{taskId}/cleanup", Confirmation(taskId, internalId));
        output.WriteLine($"task: {task}\ncleanup: {cleaned.Body}");

        // The task must end failed in the failed stage with attempt 3, as recorded.
        Assert.Equal(("failed", "failed", 3), (task.GetProperty("status").GetString(), task.GetProperty("stage").GetString(), task.GetProperty("attempt").GetInt32()));
        Assert.Equal("PROVISIONING_WORKER_FAILED", task.GetProperty("errorCode").GetString());
        var message = task.GetProperty("errorMessage").GetString()!;
        Assert.Contains("stage 'template_verify': TEMPLATE_HASH_MISMATCH", message);
        Assert.Contains("Everything this run made was removed.", message);
        // The admin password text must appear nowhere in the serialized task, including its error
        // message.
        Assert.DoesNotContain(AgentFixture.AdminPassword, task.ToString());
        Assert.True(rolledBack);
        // Before cleanup, the failed create still shows as a VM in the Failed state.
        Assert.Equal("Failed", failedVm.Json.GetProperty("state").GetString());
        Assert.True(payloadKept);

        Assert.Equal(400, unconfirmed.Status);
        Assert.Equal("REQUEST_INVALID", unconfirmed.ErrorCode);
        Assert.Equal(409, mismatched.Status);
        Assert.Equal("CLEANUP_CONFIRMATION_MISMATCH", mismatched.ErrorCode);
        Assert.Equal(200, cleaned.Status);
        Assert.False(cleaned.Json.GetProperty("replayed").GetBoolean());
        Assert.False(File.Exists(payload));
        Assert.DoesNotContain(agent.HyperVVms(), x => x.GetProperty("Name").GetString() == "web02");
        Assert.False(Directory.Exists(systemFolder));
        Assert.False(Directory.Exists(Path.Combine(agent.Root, "fast", "instances", "web02")));
        // After cleanup the VM ref no longer resolves at all.
        Assert.Equal(404, (await agent.SendAsync("GET", "/api/v1/vms/CS20002")).Status);
        Assert.True(repeated.Json.GetProperty("replayed").GetBoolean());
    }

    [Fact]
    public async Task A8_Cleanup_leaves_a_vm_of_the_same_name_that_the_failed_run_did_not_make()
    {
        var instances = Path.Combine(agent.Root, "fast", "instances");
        // A VM named i16-app05 is made outside the Agent before the create, so the script finds
        // the name already taken.
        await AgentFixture.RunPowerShellAsync($"New-VM -Name i16-app05 -Path '{instances}' | Out-Null");
        var accepted = await agent.CreateBehindGateAsync(AgentFixture.CreateBody("CS160001", "i16-app05", "192.0.2.160", "good"), "create-i16-app05-0001");
        var taskId = accepted.Json.GetProperty("taskId").GetString()!;
        var (task, _) = await agent.WaitForTaskAsync(taskId);
        var cleaned = await agent.SendAsync("POST", $"/api/v1/tasks/{taskId}/cleanup", Confirmation(taskId, accepted.Json.GetProperty("internalVmId").GetString()!));
        output.WriteLine($"task: {task}\ncleanup: {cleaned.Body}");

        Assert.Contains("VM_ALREADY_EXISTS", task.GetProperty("errorMessage").GetString());
        Assert.Equal(200, cleaned.Status);
        // Read after the cleanup and logged so the surviving record can be inspected.
        var foreign = agent.HyperVVm("i16-app05");
        output.WriteLine($"vms.json after the cleanup: {foreign}");
        // The instance folder of the VM that was made outside the Agent must remain: cleanup
        // removes only what the failed run made.
        Assert.True(Directory.Exists(Path.Combine(instances, "i16-app05")));
    }

    [Fact]
    public async Task A3_Host_inventory_and_metrics_report_this_machine_and_the_stand_ins_vms()
    {
        // An extra VM made directly, which the off count below must include.
        await AgentFixture.RunPowerShellAsync("New-VM -Name a3-probe | Out-Null");
        var inventory = await agent.SendAsync("GET", "/api/v1/host");
        var metrics = await agent.SendAsync("GET", "/api/v1/host/metrics");
        var vms = agent.HyperVVms();
        output.WriteLine($"host: {inventory.Body}\nmetrics: {metrics.Body}");

        // The first line of /proc/meminfo is "MemTotal: N kB", so the second whitespace-split
        // field is in KiB. For example, 16384000 × 1024 gives 16,777,216,000 bytes.
        var memTotal = long.Parse(File.ReadLines("/proc/meminfo").First().Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
        var host = inventory.Json.GetProperty("data").GetProperty("host");
        Assert.Equal(Environment.ProcessorCount, host.GetProperty("logicalProcessorCount").GetInt32());
        Assert.Equal(memTotal, host.GetProperty("totalMemoryBytes").GetInt64());
        Assert.Equal(memTotal, host.GetProperty("hyperV").GetProperty("memoryCapacityBytes").GetInt64());
        Assert.Equal(Environment.MachineName, host.GetProperty("computerName").GetString(), ignoreCase: true);
        Assert.Equal(AgentFixture.SwitchName, Assert.Single(host.GetProperty("switches").EnumerateArray()).GetProperty("name").GetString());
        // vmCount must equal the number of VM records read just before.
        Assert.Equal(vms.Length, host.GetProperty("vmCount").GetInt32());

        var sample = metrics.Json.GetProperty("data");
        Assert.Equal(memTotal, sample.GetProperty("memory").GetProperty("totalBytes").GetInt64());
        Assert.Equal(Environment.ProcessorCount, sample.GetProperty("cpu").GetProperty("processorCount").GetInt32());
        // The disk the Agent reports as "C:" must match the root file system of this machine in
        // total size.
        var system = Assert.Single(sample.GetProperty("disks").EnumerateArray(), x => x.GetProperty("name").GetString() == "C:");
        Assert.Equal(new DriveInfo("/").TotalSize, system.GetProperty("totalBytes").GetInt64());
        var counts = sample.GetProperty("vms");
        Assert.Equal(vms.Length, counts.GetProperty("total").GetInt32());
        Assert.Equal(vms.Count(x => x.GetProperty("State").GetString() == "Off"), counts.GetProperty("off").GetInt32());
        // At least one VM must count as off, such as the a3-probe made above.
        Assert.True(counts.GetProperty("off").GetInt32() >= 1);
    }

    /// <summary>
    /// The cleanup body carries both ids, and the endpoint requires each to match the failed task
    /// and its VM.
    /// </summary>
    private static string Confirmation(string taskId, string internalVmId) =>
        JsonSerializer.Serialize(new { confirmTaskId = taskId, confirmInternalVmId = internalVmId });
}
