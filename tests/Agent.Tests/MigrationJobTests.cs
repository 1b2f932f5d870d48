/*
 * Exercises VM migration through the running Agent in three ways. Live migration and its precheck
 * target a second Hyper-V state folder that the Agent's host finds by name in peers.json. Offline
 * send targets a second Agent process started from the built executable. Offline receive has this
 * test act as the source Agent, calling the transfer routes with a session token. Licence-gated
 * routes run through agent.BehindGateAsync with the matching Program handler. The peer host is set
 * up once and shared through the static peerHost task, and the receive tests build their export by
 * scripting a third Hyper-V state folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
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
/// The migration jobs (A27 precheck and live migration, A28 offline send, A29 offline receive)
/// through the running Agent; the gated work starts right behind the licence gate. Live migration's
/// destination is a second Hyper-V stand-in host that the Agent's host reaches by name (peers.json);
/// offline migration's peer is a second Agent process, the built exe started as the README starts it.
/// </summary>
[Collection("agent")]
public sealed class MigrationJobTests(AgentFixture agent, ITestOutputHelper output)
{
    /// <summary>
    /// This name is how peers.json lists the live-migration destination. PeerSwitch is the only
    /// switch that destination has.
    /// </summary>
    private const string PeerHost = "HV-PEER";
    private const string PeerSwitch = "i14_peer_vmswitch";
    /// <summary>
    /// The field is static because xUnit creates a new instance of the class for every test.
    /// Keeping one task makes the PowerShell setup run only once, and later tests await the same
    /// task.
    /// </summary>
    private static Task? peerHost;

    /// <summary>
    /// The peer host's Hyper-V state lives in a folder under the fixture's root.
    /// </summary>
    private string PeerState => Path.Combine(agent.Root, "i14-peer", "hyperv");

    [Fact]
    public async Task A27_Precheck_checks_the_destination_host_and_the_live_migration_moves_the_vm_there()
    {
        await PeerHostAsync();
        // The Hyper-V VM id is kept because a successful live migration must report the same id
        // and leave it on the destination record.
        var hyperVVmId = (await agent.CreateSucceededAsync("CS140001", "i14-live", "192.0.2.140")).Task.GetProperty("result").GetProperty("hyperVVmId").GetString()!;
        // The source disk paths are captured before the move, for two checks afterwards: these
        // files must be gone, and the destination must hold disks with the same file names.
        var disks = Disks(agent.HyperVVm("i14-live"));
        var storage = Path.Combine(PeerState, "store", "i14-live");
        // The request is left without its closing brace so each precheck can append its own
        // ending: probeDestination=true, nothing at all, or mode=offline.
        var request = $$"""{"destinationHost":"{{PeerHost}}","destinationStorageRoot":"{{storage}}","switchMappings":{"{{AgentFixture.SwitchName}}":"{{PeerSwitch}}"}""";
        var probed = await PrecheckAsync("CS140001", request + ""","probeDestination":true}""");
        var unprobed = await PrecheckAsync("CS140001", request + "}");
        var offline = await PrecheckAsync("CS140001", request + ""","mode":"offline"}""");
        // The $$$ raw string interpolates only {{{...}}}, so the nested JSON objects keep their
        // literal braces.
        var (moved, stages) = await MigrateAsync("CS140001", $$$"""{"confirmVmId":"CS140001","destinationHost":"{{{PeerHost}}}","destinationStoragePath":"{{{storage}}}","mode":"live","switchMappings":{"{{{AgentFixture.SwitchName}}}":"{{{PeerSwitch}}}"}}""", "i14-live-0001");
        var vm = (await agent.SendAsync("GET", "/api/v1/vms/CS140001")).Json;
        // Assert.Single requires exactly one record named i14-live in the peer's vms.json.
        var record = Assert.Single(Vms(PeerState), x => x.GetProperty("Name").GetString() == "i14-live");
        output.WriteLine($"precheck (probe): {probed.Body}\nprecheck (no probe): {unprobed.Body}\nprecheck (offline): {offline.Body}\n" +
            $"stages: {string.Join(" > ", stages)}\ntask: {moved}\nGET: {vm}\ndestination vms.json: {record}");

        var checks = Checks(probed);
        Assert.Equal((200, true), (probed.Status, probed.Json.GetProperty("canProceed").GetBoolean()));
        Assert.Empty(probed.Json.GetProperty("blockingReasons").EnumerateArray());
        // Every named check must pass, and each check's code is given as the failure message.
        Assert.All(["vm_state", "vmhost_migration_enabled", "network_switch_mappings", "destination_wsman", "destination_hyperv_module", "destination_move_vm_command",
            "destination_vmhost_migration_enabled", "destination_switches", "destination_storage_exists", "destination_storage_space"], code => Assert.True(checks[code], code));
        var remote = probed.Json.GetProperty("destination").GetProperty("remote");
        Assert.Equal(PeerHost, remote.GetProperty("computerName").GetString());
        Assert.Equal([PeerSwitch], remote.GetProperty("switches").EnumerateArray().Select(x => x.GetString()));
        // The destination storage folder does not exist yet, but the probe reports that it can be
        // created.
        Assert.Equal((false, true), (remote.GetProperty("storage").GetProperty("exists").GetBoolean(), remote.GetProperty("storage").GetProperty("canCreate").GetBoolean()));
        // Without probeDestination, destination_probe_skipped passes and no destination_wsman
        // check is produced at all.
        Assert.Equal((true, false), (Checks(unprobed)["destination_probe_skipped"], Checks(unprobed).ContainsKey("destination_wsman")));
        // The offline mode adds the destination_agent_receive_session check and reports vm_state
        // only at severity info.
        Assert.Equal(("offline", true), (offline.Json.GetProperty("mode").GetString(), Checks(offline)["destination_agent_receive_session"]));
        Assert.Equal("info", Check(offline, "vm_state").GetProperty("severity").GetString());
        Assert.Equal(("succeeded", "Migrated", hyperVVmId), (moved.GetProperty("status").GetString(), moved.GetProperty("result").GetProperty("state").GetString(), moved.GetProperty("result").GetProperty("hyperVVmId").GetString()));
        Assert.Equal("Running", moved.GetProperty("result").GetProperty("details").GetProperty("destinationState").GetString());
        Assert.Equal("Migrated", vm.GetProperty("state").GetString());
        Assert.DoesNotContain(agent.HyperVVms(), x => x.GetProperty("Name").GetString() == "i14-live");
        Assert.All(disks, x => Assert.False(File.Exists(x)));
        Assert.Equal((hyperVVmId, "Running"), (record.GetProperty("Id").GetString(), record.GetProperty("State").GetString()));
        // On the peer, each moved disk must sit under the storage path's "Virtual Hard Disks"
        // folder with its source file name, in the source order.
        Assert.Equal(disks.Select(x => Path.Combine(storage, "Virtual Hard Disks", Path.GetFileName(x))), Disks(record));
        Assert.All(Disks(record), x => Assert.True(File.Exists(x)));
        // The VM's External adapter must now be connected to the switch that the mapping named on
        // the peer.
        Assert.Equal(PeerSwitch, record.GetProperty("NetworkAdapters").EnumerateArray().Single(x => x.GetProperty("Name").GetString() == "External").GetProperty("SwitchName").GetString());
    }

    [Fact]
    public async Task A27_A_missing_switch_mapping_or_an_unreachable_destination_blocks_and_the_vm_stays()
    {
        await PeerHostAsync();
        await agent.CreateSucceededAsync("CS140002", "i14-blocked", "192.0.2.141");
        var storage = Path.Combine(PeerState, "store", "i14-blocked");
        // Without switchMappings, network_switch_mappings is the only blocking reason, and it
        // lists the source switch as missing.
        var unmapped = await PrecheckAsync("CS140002", $$"""{"destinationHost":"{{PeerHost}}","destinationStorageRoot":"{{storage}}","probeDestination":true}""");
        // The host name i14-nowhere is not in peers.json, so only destination_wsman blocks, with
        // the destination marked unreachable.
        var unreachable = await PrecheckAsync("CS140002", $$$"""{"destinationHost":"i14-nowhere","probeDestination":true,"switchMappings":{"{{{AgentFixture.SwitchName}}}":"{{{PeerSwitch}}}"}}""");
        var execute = $$"""{"confirmVmId":"CS140002","destinationHost":"{{PeerHost}}","destinationStoragePath":"{{storage}}","mode":"live"}""";
        // A confirmVmId naming another VM is refused at queue time with 400, and
        // details.confirmVmId names the field.
        var unconfirmed = await QueueMigrationAsync("CS140002", execute.Replace("\"confirmVmId\":\"CS140002\"", "\"confirmVmId\":\"CS140001\""), "i14-blocked-0001");
        // The destinationStoragePath is replaced with another folder under the peer store. It is
        // expected to be refused at queue time, with the error details naming that field.
        var elsewhere = await QueueMigrationAsync("CS140002", execute.Replace(storage, Path.Combine(PeerState, "store", "other")), "i14-blocked-0002");
        // The unchanged body is queued, but it has no switch mapping, so the task fails with
        // SWITCH_MAPPING_MISSING for adapter 'External'. The VM must stay Running on the source,
        // and the peer must gain no record.
        var (failed, _) = await MigrateAsync("CS140002", execute, "i14-blocked-0003");
        output.WriteLine($"unmapped: {unmapped.Body}\nunreachable: {unreachable.Body}\nunconfirmed: {unconfirmed.Body}\nelsewhere: {elsewhere.Body}\ntask: {failed}");

        Assert.False(unmapped.Json.GetProperty("canProceed").GetBoolean());
        Assert.Equal(["network_switch_mappings"], unmapped.Json.GetProperty("blockingReasons").EnumerateArray().Select(x => x.GetString()));
        Assert.Equal([AgentFixture.SwitchName], Check(unmapped, "network_switch_mappings").GetProperty("details").GetProperty("missing").EnumerateArray().Select(x => x.GetString()));
        Assert.Equal(["destination_wsman"], unreachable.Json.GetProperty("blockingReasons").EnumerateArray().Select(x => x.GetString()));
        Assert.False(unreachable.Json.GetProperty("destination").GetProperty("wsman").GetProperty("reachable").GetBoolean());
        Assert.Equal((400, "REQUEST_INVALID", 400, "REQUEST_INVALID"), (unconfirmed.Status, unconfirmed.ErrorCode, elsewhere.Status, elsewhere.ErrorCode));
        Assert.True(unconfirmed.Json.GetProperty("error").GetProperty("details").TryGetProperty("confirmVmId", out _));
        Assert.True(elsewhere.Json.GetProperty("error").GetProperty("details").TryGetProperty("destinationStoragePath", out _));
        Assert.Equal("failed", failed.GetProperty("status").GetString());
        Assert.Contains("SWITCH_MAPPING_MISSING: adapter 'External'", failed.GetProperty("errorMessage").GetString());
        Assert.Equal("Running", agent.HyperVVm("i14-blocked").GetProperty("State").GetString());
        Assert.DoesNotContain(Vms(PeerState), x => x.GetProperty("Name").GetString() == "i14-blocked");
        Assert.Equal("Running", (await agent.SendAsync("GET", "/api/v1/vms/CS140002")).Json.GetProperty("state").GetString());
    }

    [Fact]
    public async Task A28_Offline_send_reaches_a_second_agent_whose_receive_stays_gated_and_the_vm_keeps_running()
    {
        await agent.CreateSucceededAsync("CS140003", "i14-offline", "192.0.2.142");
        // The start time is kept so the test can show the VM was never stopped or restarted during
        // the failed send.
        var startedAt = agent.HyperVVm("i14-offline").GetProperty("StartedAtUnixMs").GetInt64();
        // await using makes DisposeAsync kill the peer process when the test ends, whether it
        // passes or fails.
        await using var peer = await PeerAgent.StartAsync(Path.Combine(agent.Root, "i14-peer-agent"));
        var sessionPath = Path.Combine(peer.Root, "received", "i14-offline");
        // The peer runs with a licence key that its licence check refuses, so this signed
        // create-session request is expected to be answered 403 LICENSE_REQUIRED.
        var session = await peer.SendAsync(HttpMethod.Post, "/api/v1/migration-receive-sessions",
            $$"""{"confirmVmId":"CS140003","orderId":"CS140003","vmName":"i14-offline","destinationStoragePath":"{{sessionPath}}"}""", "i14-offline-session-1");
        // The session and its one-time token the caller would have had from the peer.
        var sessionId = Guid.NewGuid().ToString();
        // The token is 32 random bytes written as 64 lower-case hex characters. The peer has no
        // session under this id, so the send's first step fails with HTTP 404
        // MIGRATION_SESSION_NOT_FOUND.
        var (sent, stages) = await MigrateAsync("CS140003", $$"""
            {"confirmVmId":"CS140003","destinationHost":"i14-peer","destinationStoragePath":"{{sessionPath}}","mode":"offline","destinationAgentBaseUrl":"{{peer.BaseUrl}}",
             "destinationSessionId":"{{sessionId}}","destinationTransferToken":"{{Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32))}}","shutdownTimeoutSeconds":60}
            """, "i14-offline-0001");
        var vm = (await agent.SendAsync("GET", "/api/v1/vms/CS140003")).Json;
        output.WriteLine($"peer session create: {session.Status} {session.Body}\nstages: {string.Join(" > ", stages)}\ntask: {sent}\nsource vms.json: {agent.HyperVVm("i14-offline")}");

        Assert.Equal((403, "LICENSE_REQUIRED"), (session.Status, session.ErrorCode));
        Assert.Equal(("failed", "MIGRATION_DESTINATION_HTTP_FAILED"), (sent.GetProperty("status").GetString(), sent.GetProperty("errorCode").GetString()));
        Assert.Contains("Destination Agent returned HTTP 404", sent.GetProperty("errorMessage").GetString());
        Assert.Contains("MIGRATION_SESSION_NOT_FOUND", sent.GetProperty("errorMessage").GetString());
        // 8 is the progress of its first step, the check of the destination's receive session.
        Assert.Equal("failed:8", stages[^1]);
        // The same StartedAtUnixMs and state Running show that no shutdown was attempted.
        Assert.Equal(("Running", startedAt), (agent.HyperVVm("i14-offline").GetProperty("State").GetString(), agent.HyperVVm("i14-offline").GetProperty("StartedAtUnixMs").GetInt64()));
        Assert.Equal("Running", vm.GetProperty("state").GetString());
        // No export folder named after the VM and the session id may be left in the source Agent's
        // state.
        Assert.False(Directory.Exists(Path.Combine(agent.Root, "state", "migration-export", "i14-offline-" + sessionId)));
        Assert.Empty(Vms(peer.HyperVState));
        // The peer must have gained neither a VM record nor the session folder.
        Assert.False(Directory.Exists(sessionPath));
    }

    [Fact]
    public async Task A29_Receive_takes_the_manifest_and_chunks_with_a_resume_then_commits_imports_and_activates_the_vm()
    {
        // The export comes from a third Hyper-V state folder. Its files are sent to this Agent as
        // if from another host.
        var (manifest, files) = await ExportFromAnotherHostAsync("CS140004", "i14-receive", "192.0.2.143");
        var destination = Path.Combine(agent.Root, "i14-received", "i14-receive");
        // The mapping connects the sender's switch to this fixture's switch, and the commit is
        // expected to apply it to the External adapter.
        var created = await CreateSessionAsync($$$"""
            {"confirmVmId":"CS140004","orderId":"CS140004","vmName":"i14-receive","destinationStoragePath":"{{{destination}}}","switchMappings":{"i14_sender_vmswitch":"{{{AgentFixture.SwitchName}}}"}}
            """, "i14-receive-session-1");
        // The session id and the transfer token come from the create response, and every transfer
        // call below uses that token.
        var (id, token) = (created.Json.GetProperty("sessionId").GetString()!, created.Json.GetProperty("transferToken").GetString()!);
        using var client = TransferClient();
        var session = "/api/v1/migration-receive-sessions/" + id;
        var accepted = await TransferAsync(client, HttpMethod.Put, session + "/manifest", token, manifest);
        var answers = new List<string>();
        // Each file is sent in two chunks, the first half and then the rest from the offset the
        // session reports as received. For a 4096-byte file, half = 2048, so the second chunk
        // starts at 2048 and is 2048 long. For a 5-byte file, half = 2, so it resumes at 2 with 3
        // bytes.
        foreach (var (fileId, path) in files)
        {
            var bytes = File.ReadAllBytes(path);
            var half = bytes.Length / 2;
            answers.Add((await ChunkAsync(client, session, fileId, token, bytes, 0, half)).Body);
            var resumeAt = (await TransferAsync(client, HttpMethod.Get, $"{session}/files/{fileId}", token)).Json.GetProperty("receivedBytes").GetInt64();
            // The offset is cast to int. The files here are small, which keeps them within the
            // byte array's range.
            answers.Add((await ChunkAsync(client, session, fileId, token, bytes, (int)resumeAt, bytes.Length - (int)resumeAt)).Body);
        }
        var status = await TransferAsync(client, HttpMethod.Get, session, token);
        // The commit imports the VM, which GET must then show Off with the returned Hyper-V id.
        // The activate step that follows must bring it to Running.
        var committed = await TransferAsync(client, HttpMethod.Post, session + "/commit", token, "{}");
        var imported = (await agent.SendAsync("GET", "/api/v1/vms/CS140004")).Json;
        var importedRecord = agent.HyperVVm("i14-receive");
        var activated = await TransferAsync(client, HttpMethod.Post, session + "/activate", token, "{}");
        var running = (await agent.SendAsync("GET", "/api/v1/vms/CS140004")).Json;
        output.WriteLine($"create: {created.Body}\nmanifest: {accepted.Body}\nchunks: {string.Join("\n  ", answers)}\nstatus: {status.Body}\ncommit: {committed.Body}\n" +
            $"GET after commit: {imported}\nvms.json after commit: {importedRecord}\nactivate: {activated.Body}\nGET after activate: {running}");

        Assert.Equal((200, "receiving", 2), (accepted.Status, accepted.Json.GetProperty("state").GetString(), accepted.Json.GetProperty("fileCount").GetInt32()));
        // The session's totalBytes and receivedBytes must both equal the summed length of the
        // exported files.
        var total = files.Sum(x => new FileInfo(x.Path).Length);
        Assert.Equal((total, total), (status.Json.GetProperty("totalBytes").GetInt64(), status.Json.GetProperty("receivedBytes").GetInt64()));
        // Each received file must match its exported original byte for byte, at the same relative
        // path under the destination as under the sender's export folder.
        Assert.All(files, x => Assert.Equal(File.ReadAllBytes(x.Path), File.ReadAllBytes(Path.Combine(destination, Path.GetRelativePath(Path.Combine(agent.Root, "i14-sender", "export"), x.Path)))));
        var hyperVVmId = committed.Json.GetProperty("hyperVVmId").GetString();
        Assert.Equal((200, "imported", true), (committed.Status, committed.Json.GetProperty("state").GetString(), committed.Json.GetProperty("imported").GetBoolean()));
        Assert.Equal((hyperVVmId, "Off"), (imported.GetProperty("hyper_v_vm_id").GetString(), imported.GetProperty("state").GetString()));
        Assert.Equal(AgentFixture.SwitchName, importedRecord.GetProperty("NetworkAdapters").EnumerateArray().Single(x => x.GetProperty("Name").GetString() == "External").GetProperty("SwitchName").GetString());
        // The "/" separator matches the paths this suite runs with, where the Agent is also
        // started through unshare.
        Assert.All(Disks(importedRecord), x => Assert.StartsWith(destination + "/", x));
        Assert.Equal((200, "activated", true), (activated.Status, activated.Json.GetProperty("state").GetString(), activated.Json.GetProperty("activated").GetBoolean()));
        Assert.Equal(("Running", "Running"), (running.GetProperty("state").GetString(), agent.HyperVVm("i14-receive").GetProperty("State").GetString()));
    }

    [Fact]
    public async Task A29_A_wrong_token_a_chunk_past_the_file_or_an_early_commit_is_refused_and_an_abort_removes_the_session()
    {
        var (manifest, files) = await ExportFromAnotherHostAsync("CS140005", "i14-abort", "192.0.2.144");
        var destination = Path.Combine(agent.Root, "i14-received", "i14-abort");
        var created = await CreateSessionAsync($$"""{"confirmVmId":"CS140005","orderId":"CS140005","vmName":"i14-abort","destinationStoragePath":"{{destination}}"}""", "i14-abort-session-1");
        var (id, token) = (created.Json.GetProperty("sessionId").GetString()!, created.Json.GetProperty("transferToken").GetString()!);
        using var client = TransferClient();
        var session = "/api/v1/migration-receive-sessions/" + id;
        // A token other than the session's own is refused with 401 before the manifest is read.
        var wrongToken = await TransferAsync(client, HttpMethod.Put, session + "/manifest", new string('0', 64), manifest);
        await TransferAsync(client, HttpMethod.Put, session + "/manifest", token, manifest);
        var (fileId, path) = files[0];
        // The file is sent with one byte appended, so a chunk of the whole array at offset 0 runs
        // 1 byte past the length declared in the manifest.
        var bytes = File.ReadAllBytes(path).Concat(new byte[] { 1 }).ToArray();
        var pastTheEnd = await ChunkAsync(client, session, fileId, token, bytes, 0, bytes.Length);
        // Nothing has been accepted yet, so a chunk at offset 1 does not continue the file and is
        // refused as an offset mismatch.
        var skipped = await ChunkAsync(client, session, fileId, token, bytes, 1, 1);
        // Committing before any file is complete is refused as MIGRATION_TRANSFER_INCOMPLETE.
        var early = await TransferAsync(client, HttpMethod.Post, session + "/commit", token, "{}");
        var received = await TransferAsync(client, HttpMethod.Get, $"{session}/files/{fileId}", token);
        // DELETE aborts the session. It answers 204, the session then reads 404, and the
        // destination folder is removed.
        var aborted = await TransferAsync(client, HttpMethod.Delete, session, token);
        var gone = await TransferAsync(client, HttpMethod.Get, session, token);
        output.WriteLine($"wrong token: {wrongToken.Body}\npast the end: {pastTheEnd.Body}\nskipped: {skipped.Body}\nearly commit: {early.Body}\nfile: {received.Body}\nabort: {aborted.Status}\nafter: {gone.Body}");

        Assert.Equal((401, "MIGRATION_TRANSFER_TOKEN_INVALID"), (wrongToken.Status, wrongToken.ErrorCode));
        Assert.Equal((409, "MIGRATION_CHUNK_LENGTH_EXCEEDED"), (pastTheEnd.Status, pastTheEnd.ErrorCode));
        Assert.Equal((409, "MIGRATION_CHUNK_OFFSET_MISMATCH"), (skipped.Status, skipped.ErrorCode));
        Assert.Equal((409, "MIGRATION_TRANSFER_INCOMPLETE"), (early.Status, early.ErrorCode));
        // None of the refused chunks stored any bytes.
        Assert.Equal(0, received.Json.GetProperty("receivedBytes").GetInt64());
        Assert.Equal(204, aborted.Status);
        Assert.Equal((404, "MIGRATION_SESSION_NOT_FOUND"), (gone.Status, gone.ErrorCode));
        Assert.False(Directory.Exists(destination));
        Assert.DoesNotContain(agent.HyperVVms(), x => x.GetProperty("Name").GetString() == "i14-abort");
    }

    /// <summary>
    /// The destination host of live migration: a second Hyper-V stand-in state folder, named to the
    /// Agent's host in its peers.json, with its own switch; both hosts allow live migration.
    /// </summary>
    private Task PeerHostAsync() => peerHost ??= SetUpPeerHostAsync();

    /// <summary>
    /// The first script sets the state-folder environment variable to the peer folder so the module
    /// acts on the peer, then creates the peer switch and enables migration there. The second
    /// script, without that variable, enables migration on the Agent's own host. peers.json then
    /// maps HV-PEER to the peer folder.
    /// </summary>
    private async Task SetUpPeerHostAsync()
    {
        await AgentFixture.RunPowerShellAsync($"$env:ZENRIZA_HYPERV_STATE='{PeerState}'; Import-Module Hyper-V; New-VMSwitch -Name {PeerSwitch} -SwitchType Internal | Out-Null; Enable-VMMigration");
        await AgentFixture.RunPowerShellAsync("Import-Module Hyper-V; Enable-VMMigration");
        File.WriteAllText(Path.Combine(agent.HyperVState, "peers.json"), JsonSerializer.Serialize(new { items = new[] { new { ComputerName = PeerHost, StateRoot = PeerState } } }));
    }

    /// <summary>
    /// A VM of another Hyper-V host (its own stand-in state folder and switch) exported there, and
    /// the manifest its Agent would send: its record and NIC, and each exported file.
    /// </summary>
    private async Task<(string Manifest, List<(string FileId, string Path)> Files)> ExportFromAnotherHostAsync(string orderId, string name, string ipAddress)
    {
        // The sender gets its own Hyper-V state folder under "hyperv", with the exported VM under
        // "export".
        var sender = Path.Combine(agent.Root, "i14-sender");
        var export = Path.Combine(sender, "export");
        // The switch is created only if the sender has none yet. Then a 3 MB dynamic disk is made,
        // along with a generation-2 VM on it that has an External adapter, and the VM is exported.
        await AgentFixture.RunPowerShellAsync($"$env:ZENRIZA_HYPERV_STATE='{sender}/hyperv'; Import-Module Hyper-V; if (-not (Get-VMSwitch)) {{ New-VMSwitch -Name i14_sender_vmswitch -SwitchType Internal | Out-Null }}; " +
            $"New-VHD -Path '{sender}/{name}.vhdx' -SizeBytes 3MB -Dynamic | Out-Null; New-VM -Name {name} -Path '{sender}/vms' -Generation 2 -VHDPath '{sender}/{name}.vhdx' | Out-Null; " +
            $"Add-VMNetworkAdapter -VMName {name} -Name External -SwitchName i14_sender_vmswitch; Export-VM -Name {name} -Path '{export}'");
        // The files are sorted so their order, and with it the file ids and chunk order, is the
        // same on every run.
        var files = Directory.EnumerateFiles(Path.Combine(export, name), "*", SearchOption.AllDirectories).Order().ToList();
        // 4096 random bytes are written at the start of the exported disk, so a byte-for-byte
        // comparison after transfer checks real content.
        using (var disk = File.OpenWrite(files.Single(x => x.EndsWith(".vhdx"))))
            disk.Write(RandomNumberGenerator.GetBytes(4096));
        var vmId = Guid.NewGuid().ToString();
        var now = DateTimeOffset.UtcNow;
        // The record and NIC describe the VM as the sending Agent would hold them, built from the
        // given order id, name and address.
        var vm = new VmRecord(vmId, orderId, 7, name, "std", "good", "fast", "windows", "Administrator", "windows-unattend", 1, 1024, 1, "extranet", ipAddress, "rdp", 3389, [], "Running", null, now, now);
        var nic = new VmNicRecord(vmId, 0, "External", "extranet", "external", ipAddress, 24, "192.0.2.1", ["192.0.2.53"], []);
        // Each FileId is the first 32 of the 64 lower-case hex characters of the SHA-256 of the
        // file's relative path, that is, 16 bytes of the hash.
        var entries = files.Select(path => Path.GetRelativePath(export, path))
            .Select(relative => (FileId: Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(relative)))[..32], Path: Path.Combine(export, relative), Relative: relative)).ToList();
        // The Web serializer options give camelCase names, and each file entry declares the length
        // the session will enforce.
        var manifest = JsonSerializer.Serialize(new
        {
            vm, vmName = name, orderId, nics = new[] { nic },
            files = entries.Select(x => new { fileId = x.FileId, relativePath = x.Relative, length = new FileInfo(x.Path).Length }),
        }, JsonSerializerOptions.Web);
        return (manifest, entries.Select(x => (x.FileId, x.Path)).ToList());
    }

    /// <summary>POST …/migration/precheck as the route runs it once RequireForMutation lets it pass.</summary>
    private Task<AgentFixture.Response> PrecheckAsync(string vmRef, string body) =>
        agent.BehindGateAsync("POST", $"/api/v1/vms/{vmRef}/migration/precheck", body, null, (_, services) => Program.MigrationPrecheckAsync(
            vmRef, JsonSerializer.Deserialize<MigrationPrecheckRequest>(body, JsonSerializerOptions.Web)!, services.GetRequiredService<AgentRepository>(),
            services.GetRequiredService<LiveMigrationPrecheckService>(), CancellationToken.None));

    /// <summary>POST …/migration as the route runs it once RequireForMutation lets it pass.</summary>
    private Task<AgentFixture.Response> QueueMigrationAsync(string vmRef, string body, string idempotencyKey) =>
        agent.BehindGateAsync("POST", $"/api/v1/vms/{vmRef}/migration", body, idempotencyKey, (http, services) => Program.QueueMigrationAsync(
            vmRef, http, JsonSerializer.Deserialize<MigrationExecuteRequest>(body, JsonSerializerOptions.Web)!, services.GetRequiredService<IOptions<AgentOptions>>(),
            services.GetRequiredService<AgentRepository>(), services.GetRequiredService<ProtectedPayloadStore>(), services.GetRequiredService<ProvisioningQueue>(), CancellationToken.None));

    /// <summary>
    /// Queues the migration past the gate and requires a 202, failing with the response body
    /// otherwise. It then waits for the task and returns its final JSON and the stages
    /// WaitForTaskAsync saw, whose last entry reads like "failed:8".
    /// </summary>
    private async Task<(JsonElement Task, IReadOnlyList<string> Stages)> MigrateAsync(string vmRef, string body, string idempotencyKey)
    {
        var accepted = await QueueMigrationAsync(vmRef, body, idempotencyKey);
        Assert.True(accepted.Status == 202, accepted.Body);
        return await agent.WaitForTaskAsync(accepted.Json.GetProperty("taskId").GetString()!);
    }

    /// <summary>POST /api/v1/migration-receive-sessions as the route runs it once RequireForMutation lets it pass.</summary>
    private async Task<AgentFixture.Response> CreateSessionAsync(string body, string idempotencyKey)
    {
        // A 200 is required here, so later transfer calls can count on a session id and a token
        // being present.
        var created = await agent.BehindGateAsync("POST", "/api/v1/migration-receive-sessions", body, idempotencyKey, (http, services) => Program.CreateMigrationReceiveSessionAsync(
            JsonSerializer.Deserialize<CreateMigrationReceiveSessionRequest>(body, JsonSerializerOptions.Web)!, http, services.GetRequiredService<OfflineMigrationReceiveService>(), CancellationToken.None));
        Assert.True(created.Status == 200, created.Body);
        return created;
    }

    /// <summary>A client of this app's pipeline that calls from the loopback address, as the source Agent of the README run does.</summary>
    private HttpClient TransferClient() =>
        new(agent.Factory.Server.CreateHandler(http => http.Connection.RemoteIpAddress = AgentFixture.Loopback)) { BaseAddress = agent.Factory.Server.BaseAddress };

    /// <summary>A transfer call as the source Agent makes it: no HMAC, the session's transfer token.</summary>
    private static async Task<AgentFixture.Response> TransferAsync(HttpClient client, HttpMethod method, string path, string token, string? json = null, HttpContent? content = null)
    {
        // The request carries either the given content, the JSON as UTF-8 application/json, or no
        // body when both are null.
        using var message = new HttpRequestMessage(method, path) { Content = content ?? (json is null ? null : new StringContent(json, Encoding.UTF8, "application/json")) };
        // Transfer routes take the session token in X-Transfer-Token. No API key or signature
        // headers are added.
        message.Headers.Add("X-Transfer-Token", token);
        using var response = await client.SendAsync(message);
        return new AgentFixture.Response((int)response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    private static Task<AgentFixture.Response> ChunkAsync(HttpClient client, string session, string fileId, string token, byte[] bytes, int offset, int count)
    {
        // Only the slice bytes[offset..offset+count] is sent, with no copy of the array.
        var content = new ByteArrayContent(bytes, offset, count);
        content.Headers.ContentType = new("application/octet-stream");
        // The chunk's SHA-256 covers exactly the bytes being sent, so the receiver can check it
        // against the slice.
        content.Headers.Add("X-Chunk-SHA256", Convert.ToHexStringLower(SHA256.HashData(bytes.AsSpan(offset, count))));
        // The offset goes in the query string, and the receiver compares it with the bytes it
        // already holds.
        return TransferAsync(client, HttpMethod.Put, $"{session}/files/{fileId}?offset={offset}", token, content: content);
    }

    /// <summary>
    /// The result maps each check code to whether it passed. ToDictionary throws if two checks
    /// share a code.
    /// </summary>
    private static Dictionary<string, bool> Checks(AgentFixture.Response precheck) =>
        precheck.Json.GetProperty("checks").EnumerateArray().ToDictionary(x => x.GetProperty("code").GetString()!, x => x.GetProperty("passed").GetBoolean());

    /// <summary>
    /// Single throws when the code is absent or appears more than once.
    /// </summary>
    private static JsonElement Check(AgentFixture.Response precheck, string code) =>
        precheck.Json.GetProperty("checks").EnumerateArray().Single(x => x.GetProperty("code").GetString() == code);

    /// <summary>
    /// Lists the disk paths of a Hyper-V VM record, in record order.
    /// </summary>
    private static List<string> Disks(JsonElement record) => record.GetProperty("HardDrives").EnumerateArray().Select(x => x.GetProperty("Path").GetString()!).ToList();

    /// <summary>The VM records of a Hyper-V stand-in host (vms.json of its state folder).</summary>
    private static JsonElement[] Vms(string state)
    {
        // A state folder with no vms.json, such as a host that never created a VM, yields an empty
        // array.
        var path = Path.Combine(state, "vms.json");
        return File.Exists(path) ? JsonDocument.Parse(File.ReadAllText(path)).RootElement.GetProperty("items").EnumerateArray().ToArray() : [];
    }

    /// <summary>
    /// A second Agent: the built exe, started as the README starts the peer agent, with its own
    /// settings (environment), port, state folders and Hyper-V stand-in state, and the same licence
    /// server stand-in (its licence check in force). The Agent's machine-wide single-instance mutex
    /// lives under /tmp/.dotnet, which this test's own Agent holds; the peer gets a private
    /// /tmp/.dotnet in a mount namespace of its own (unshare, needs root).
    /// </summary>
    private sealed class PeerAgent : IAsyncDisposable
    {
        private readonly Process process;
        /// <summary>
        /// Output and error lines arrive on separate threads, so every append is locked. The text
        /// is used in start-up failure messages.
        /// </summary>
        private readonly StringBuilder log = new();
        private readonly HttpClient http = new();

        private PeerAgent(string root, int port)
        {
            Root = root;
            BaseUrl = $"http://127.0.0.1:{port}";
            // Walks up from the test's output folder until it reaches the repository folder
            // holding stubs/powershell/powershell.exe.
            var repository = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(repository, "stubs", "powershell", "powershell.exe")))
                repository = Path.GetDirectoryName(repository.TrimEnd('/'))!;
            var build = Path.Combine(repository, "003_ZenriZaHyperVAgent", "bin", "Debug", "net10.0");
            // A private folder tree of dotnet/shm/global is created with mode 0b111_111_111, read,
            // write and execute for owner, group and others. It will be bound over /tmp/.dotnet
            // for the peer.
            var dotnet = Path.Combine(root, "dotnet");
            Directory.CreateDirectory(Path.Combine(dotnet, "shm", "global"));
            foreach (var folder in new[] { dotnet, Path.Combine(dotnet, "shm"), Path.Combine(dotnet, "shm", "global") })
                File.SetUnixFileMode(folder, (UnixFileMode)0b111_111_111);
            // unshare -m gives the shell its own mount namespace with private propagation. In sh
            // -c, "$0" is the first argument after the script, here the dotnet folder. exec
            // replaces the shell with the Agent, so the process started here ends up running the
            // Agent itself.
            var start = new ProcessStartInfo("unshare", ["-m", "--propagation", "private", "sh", "-c", "mount --bind \"$0\" /tmp/.dotnet && exec ./ZenriZa-HyperV-Agent", dotnet])
            {
                WorkingDirectory = build,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // Agent__ settings inherited from this test process are removed so that none of them
            // reach the peer's configuration.
            foreach (var key in start.Environment.Keys.Where(x => x.StartsWith("Agent__", StringComparison.Ordinal)).ToList())
                start.Environment.Remove(key);
            start.Environment["ZENRIZA_HYPERV_STATE"] = HyperVState;
            start.Environment["Agent__BindUrl"] = BaseUrl;
            start.Environment["Agent__License__ServerUrl"] = Environment.GetEnvironmentVariable("Agent__License__ServerUrl");
            start.Environment["Agent__License__LicenseKey"] = "UNLICENSED-LOCAL-NODE";
            // Every state, database, payload, key, log, VM and VHD path points under the peer's
            // own root.
            foreach (var (key, value) in new[] { ("StateRoot", "state"), ("DatabasePath", "state/agent.db"), ("PayloadRoot", "state/payloads"),
                ("DataProtectionKeyRoot", "state/keys"), ("LogRoot", "logs"), ("VmRoot", "vms"), ("VhdRoot", "vhd") })
                start.Environment["Agent__" + key] = Path.Combine(root, value);
            process = Process.Start(start)!;
            // Both output streams are read asynchronously and gathered into the one log.
            process.OutputDataReceived += (_, line) => { lock (log) log.AppendLine(line.Data); };
            process.ErrorDataReceived += (_, line) => { lock (log) log.AppendLine(line.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public string Root { get; }
        public string BaseUrl { get; }
        public string HyperVState => Path.Combine(Root, "hyperv");

        /// <summary>Starts the peer and waits until its first licence check has finished.</summary>
        public static async Task<PeerAgent> StartAsync(string root)
        {
            // Binding to port 0 lets the OS pick a free loopback port, which is read and then
            // released for the peer to bind.
            using var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var peer = new PeerAgent(root, port);
            // Polls for up to 90 seconds, failing early with the collected log if the process
            // exits.
            var deadline = DateTime.UtcNow.AddSeconds(90);
            while (true)
            {
                if (peer.process.HasExited) throw new InvalidOperationException("The peer Agent exited: " + peer.log);
                try
                {
                    // The peer counts as ready once license/status answers 200 with a status other
                    // than "starting".
                    var status = await peer.SendAsync(HttpMethod.Get, "/api/v1/license/status");
                    if (status.Status == 200 && status.Json.GetProperty("status").GetString() != "starting") return peer;
                }
                catch (HttpRequestException) { }
                if (DateTime.UtcNow > deadline) throw new TimeoutException("The peer Agent did not answer: " + peer.log);
                await Task.Delay(250);
            }
        }

        /// <summary>A request signed as the README's agent() signs it.</summary>
        public async Task<AgentFixture.Response> SendAsync(HttpMethod method, string path, string? body = null, string? idempotencyKey = null)
        {
            var bytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            var nonce = Guid.NewGuid().ToString("N");
            // The signed text is the method, path, Unix-second timestamp, a 32-hex-digit nonce and
            // the hex SHA-256 of the body, joined by "\n". A null body is hashed as zero bytes,
            // for example "GET\n/api/v1/license/status\n<seconds>\n<nonce>\n<hash of empty>".
            var canonical = string.Join('\n', method.Method, path, timestamp, nonce, Convert.ToHexStringLower(SHA256.HashData(bytes)));
            using var message = new HttpRequestMessage(method, BaseUrl + path);
            // Content is attached only when a body is given. GET requests go out without content.
            if (body is not null) message.Content = new StringContent(body, Encoding.UTF8, "application/json");
            message.Headers.Add("X-Api-Key", AgentFixture.ApiKey);
            message.Headers.Add("X-Timestamp", timestamp);
            message.Headers.Add("X-Nonce", nonce);
            // The signature is HMAC-SHA256 over the signed text, keyed with the fixture's API
            // secret and written in lower-case hex.
            message.Headers.Add("X-Signature", Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(AgentFixture.ApiSecret), Encoding.UTF8.GetBytes(canonical))));
            if (idempotencyKey is not null) message.Headers.Add("Idempotency-Key", idempotencyKey);
            using var response = await http.SendAsync(message);
            return new AgentFixture.Response((int)response.StatusCode, await response.Content.ReadAsStringAsync());
        }

        public async ValueTask DisposeAsync()
        {
            // The whole process tree is killed so nothing started under unshare outlives the test,
            // and the exit is awaited before anything is disposed.
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync();
            process.Dispose();
            http.Dispose();
        }
    }
}
