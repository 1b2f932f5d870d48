/*
 * Exercises the agent's HTTP API for per-VM security policy, network lock and bandwidth limits,
 * checking both the responses and what ends up in the Hyper-V adapter records that the fixture
 * exposes. Each scenario creates or reuses a VM, sends requests through the shared AgentFixture,
 * waits on the returned task id, and then reads the API view and the adapter's ACL entries or
 * bandwidth settings. A write refused by its licence gate is first sent directly to show the 403.
 * It is then repeated through the BehindGateAsync helpers, which call the Program handler with
 * services resolved from the agent's container. The two policy tests share one VM, so the revision
 * check reads the current revision instead of assuming which test ran first.
 */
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
/// The jobs of a VM's security policy, network lock and bandwidth through the running
/// Agent, its queued tasks and the Hyper-V and bandwidth driver stand-ins; the gated writes start
/// right behind their licence gates. Each job works on its own VM.
/// </summary>
[Collection("agent")]
public sealed class PolicyLockBandwidthJobTests(AgentFixture agent, ITestOutputHelper output)
{
    /// <summary>
    /// A JSON fragment without its braces, so it can be wrapped as the securityPolicy field of a
    /// create order or prefixed with confirmVmId to form a PUT body. It holds revision 5, with an
    /// inbound https rule at priority 100 and an outbound dns rule at priority 200.
    /// </summary>
    private const string Policy = """
        "revision":5,"securityGroupId":"sg-web","defaultInboundAction":"deny","defaultOutboundAction":"allow","preserveRemoteAccess":true,
        "rules":[{"ruleId":"https","direction":"inbound","protocol":"tcp","portFrom":443,"portTo":443,"remoteCidr":"0.0.0.0/0","action":"allow","priority":100},
                 {"ruleId":"dns","direction":"outbound","protocol":"udp","portFrom":53,"portTo":53,"remoteCidr":"192.0.2.53","action":"allow","priority":200}]
        """;
    /// <summary>
    /// Static so that both policy tests await one creation of CS120001. Whichever test first reads
    /// PolicyVm starts the create, and the other reuses the same task.
    /// </summary>
    private static Task<AgentFixture.CreatedVm>? policyVm;

    /// <summary>
    /// Splices the policy into the create order so the VM starts with revision 5 applied, which the
    /// first test reads back before any update.
    /// </summary>
    private Task<AgentFixture.CreatedVm> PolicyVm => policyVm ??= CreateAsync("CS120001", "i12-policy", "192.0.2.120", "\"securityPolicy\":{" + Policy + "}");

    [Fact]
    public async Task A21_A_security_policy_becomes_port_acl_entries_and_a_change_behind_the_agent_shows_as_drift()
    {
        var capabilities = await agent.SendAsync("GET", "/api/v1/security-groups/capabilities");
        var created = await PolicyVm;
        // Sent straight to the API rather than through PutPolicyBehindGateAsync, so the licence
        // gate answers and no update is made.
        var gated = await agent.SendAsync("PUT", "/api/v1/vms/CS120001/security-policy", "{\"confirmVmId\":\"CS120001\"," + Policy + "}", idempotencyKey: "policy-i12-gated");
        var fromCreate = await agent.SendAsync("GET", "/api/v1/vms/CS120001/security-policy");
        // Snapshot of the ACL as created from revision 5, taken before the update replaces it.
        var aclFromCreate = Acl("i12-policy");
        var update = await PutPolicyBehindGateAsync("CS120001", """
            {"confirmVmId":"CS120001","revision":6,"securityGroupId":"sg-web","defaultInboundAction":"deny","defaultOutboundAction":"deny","preserveRemoteAccess":false,
             "rules":[{"ruleId":"web","direction":"inbound","protocol":"tcp","portFrom":8000,"portTo":8080,"remoteCidr":"10.1.2.3/8","action":"allow","priority":1}]}
            """, "policy-i12-0006");
        // Waits on the update's task and returns its final JSON plus the list of stage strings it
        // passed through.
        var (task, stages) = await agent.WaitForTaskAsync(update.Json.GetProperty("taskId").GetString()!);
        var applied = await agent.SendAsync("GET", "/api/v1/vms/CS120001/security-policy");
        var acl = Acl("i12-policy");
        // Replaces the entry at weight 29999 with an inbound allow for port 22 at the same weight.
        // The entry count stays the same and only its content differs, so the next GET must detect
        // the change by comparing content.
        await AgentFixture.RunPowerShellAsync("$acl = Get-VMNetworkAdapterExtendedAcl -VMNetworkAdapter (Get-VMNetworkAdapter -VMName i12-policy -Name External) | Where-Object Weight -eq 29999; " +
            "$acl | Remove-VMNetworkAdapterExtendedAcl; Add-VMNetworkAdapterExtendedAcl -VMNetworkAdapter $acl.ParentAdapter -Action Allow -Direction Inbound -Weight 29999 -LocalPort 22 -Protocol tcp");
        var drifted = await agent.SendAsync("GET", "/api/v1/vms/CS120001/security-policy");
        output.WriteLine($"capabilities: {capabilities.Body}\nPUT: {gated.Body}\nafter create: {fromCreate.Body}\nstand-in: {aclFromCreate}\n" +
            $"stages: {string.Join(" > ", stages)}\ntask: {task}\nafter update: {applied.Body}\nstand-in: {acl}\nafter the change: {drifted.Body}");

        Assert.True(capabilities.Json.GetProperty("hostEnforcementAvailable").GetBoolean());
        Assert.Equal("succeeded", created.Task.GetProperty("status").GetString());
        // The ungated PUT must be refused even though CreateAsync already applied the same policy.
        Assert.Equal((403, "LICENSE_REQUIRED"), (gated.Status, gated.ErrorCode));
        Assert.Equal("applied", fromCreate.Json.GetProperty("attachment_status").GetString());
        Assert.Equal(5, fromCreate.Json.GetProperty("desired").GetProperty("revision").GetInt32());
        // Defaults at 10001/10002, rules at 20000 + (10000 - priority), the preserved remote access at 40000.
        Assert.Equal([10001, 10002, 29800, 29900, 40000], aclFromCreate.EnumerateArray().Select(x => x.GetProperty("Weight").GetInt32()));
        // The outbound rule is described by RemotePort, since port 53 is the remote end for
        // outbound dns.
        Assert.Equal("Outbound Allow 192.0.2.53 53 udp", Describe(aclFromCreate[2], "RemotePort"));
        Assert.Equal(202, update.Status);
        Assert.Equal("succeeded", task.GetProperty("status").GetString());
        // The update must have passed through the policy-applying stage, not just ended as
        // succeeded.
        Assert.Contains("applying_security_policy:55", stages);
        Assert.Equal("applied", applied.Json.GetProperty("attachment_status").GetString());
        Assert.Equal(6, applied.Json.GetProperty("desired").GetProperty("revision").GetInt32());
        // Priority 1 gives 20000 + 9999 = 29999. No 40000 entry remains because revision 6 sets
        // preserveRemoteAccess to false.
        Assert.Equal([10001, 10002, 29999], acl.EnumerateArray().Select(x => x.GetProperty("Weight").GetInt32()));
        Assert.Equal("Inbound Allow 10.0.0.0/8 8000-8080 tcp", Describe(acl[2], "LocalPort"));
        // After the PowerShell change, the GET reports drifted rather than applied.
        Assert.Equal("drifted", drifted.Json.GetProperty("attachment_status").GetString());
    }

    [Fact]
    public async Task A21_A_policy_update_is_refused_when_invalid_or_older_than_the_applied_revision()
    {
        await PolicyVm;
        // Read rather than assumed, since the first test may already have raised the revision to
        // 6.
        var revision = (await agent.SendAsync("GET", "/api/v1/vms/CS120001/security-policy")).Json.GetProperty("desired").GetProperty("revision").GetInt32();
        var body = "{\"confirmVmId\":\"CS120001\"," + Policy + "}";
        // Changing the dns rule to icmp while it keeps its port fields is rejected at that rule's
        // portFrom.
        var invalid = await PutPolicyBehindGateAsync("CS120001", body.Replace("\"protocol\":\"udp\"", "\"protocol\":\"icmp\""), "policy-i12-invalid");
        // A revision below the applied one is refused as stale.
        var stale = await PutPolicyBehindGateAsync("CS120001", body.Replace("\"revision\":5", "\"revision\":4"), "policy-i12-stale");
        // The current revision with different content (another securityGroupId) is refused as a
        // conflict, not accepted as a replay.
        var reused = await PutPolicyBehindGateAsync("CS120001", body.Replace("\"revision\":5", $"\"revision\":{revision}").Replace("sg-web", "sg-other"), "policy-i12-reused");
        var unconfirmed = await PutPolicyBehindGateAsync("CS120001", body.Replace("\"confirmVmId\":\"CS120001\"", "\"confirmVmId\":\"CS120002\""), "policy-i12-other");
        // A zero-padded octet in remoteCidr is rejected at that field.
        var padded = await PutPolicyBehindGateAsync("CS120001", body.Replace("\"192.0.2.53\"", "\"192.0.2.053\""), "policy-i21-padded");

        Assert.Equal((400, "REQUEST_INVALID"), (invalid.Status, invalid.ErrorCode));
        Assert.True(invalid.Json.GetProperty("error").GetProperty("details").TryGetProperty("securityPolicy.rules[1].portFrom", out _));
        Assert.Equal((409, "SECURITY_POLICY_REVISION_STALE"), (stale.Status, stale.ErrorCode));
        Assert.Equal((409, "SECURITY_POLICY_REVISION_CONFLICT"), (reused.Status, reused.ErrorCode));
        Assert.True(unconfirmed.Json.GetProperty("error").GetProperty("details").TryGetProperty("confirmVmId", out _));
        Assert.True(padded.Json.GetProperty("error").GetProperty("details").TryGetProperty("securityPolicy.rules[1].remoteCidr", out _));
    }

    [Fact]
    public async Task A22_A_network_lock_adds_its_deny_entries_reconciliation_puts_back_a_removed_lock_and_unlock_takes_them_away()
    {
        var created = await CreateAsync("CS120002", "i12-lock", "192.0.2.121", null);
        var before = await agent.SendAsync("GET", "/api/v1/vms/CS120002/network-lock");
        // The lock reason "expired" is accepted here; "renewed" with enabled true is refused in
        // the next test.
        var lockBody = """{"confirmVmId":"CS120002","enabled":true,"reason":"expired"}""";
        var locking = await agent.SendAsync("PUT", "/api/v1/vms/CS120002/network-lock", lockBody, idempotencyKey: "lock-i12-0001");
        var (locked, stages) = await agent.WaitForTaskAsync(locking.Json.GetProperty("taskId").GetString()!);
        var aclLocked = Acl("i12-lock");
        // A new idempotency key with the same body still returns the first task's id with replayed
        // set, so an identical lock request does not queue a second task.
        var replay = await agent.SendAsync("PUT", "/api/v1/vms/CS120002/network-lock", lockBody, idempotencyKey: "lock-i12-0002");
        var afterLock = await agent.SendAsync("GET", "/api/v1/vms/CS120002/network-lock");
        // Strips every ACL entry from the adapter, behind the agent's back.
        await AgentFixture.RunPowerShellAsync("Get-VMNetworkAdapterExtendedAcl -VMNetworkAdapter (Get-VMNetworkAdapter -VMName i12-lock -Name External) | Remove-VMNetworkAdapterExtendedAcl");
        // Read before reconciliation has run, so drift must already show.
        var removed = await agent.SendAsync("GET", "/api/v1/vms/CS120002/network-lock");
        // Polls every 200 ms, for up to 60 seconds, until at least the two lock entries reappear.
        // A timeout is caught by the repaired assertion rather than here.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (Acl("i12-lock").GetArrayLength() < 2 && DateTime.UtcNow < deadline) await Task.Delay(200);
        var repaired = await agent.SendAsync("GET", "/api/v1/vms/CS120002/network-lock");
        var unlocking = await agent.SendAsync("PUT", "/api/v1/vms/CS120002/network-lock", """{"confirmVmId":"CS120002","enabled":false,"reason":"renewed"}""", idempotencyKey: "unlock-i12-0001");
        var (unlocked, _) = await agent.WaitForTaskAsync(unlocking.Json.GetProperty("taskId").GetString()!);
        var afterUnlock = await agent.SendAsync("GET", "/api/v1/vms/CS120002/network-lock");
        output.WriteLine($"before: {before.Body}\nlock: {locking.Body}\nstages: {string.Join(" > ", stages)}\ntask: {locked}\nstand-in: {aclLocked}\n" +
            $"after lock: {afterLock.Body}\nremoved: {removed.Body}\nrepaired: {repaired.Body}\nunlock task: {unlocked}\nstand-in: {Acl("i12-lock")}\nafter unlock: {afterUnlock.Body}");

        Assert.Equal("succeeded", created.Task.GetProperty("status").GetString());
        Assert.Equal(("unlocked", "not_configured"), (before.Json.GetProperty("drift").GetString(), before.Json.GetProperty("status").GetString()));
        Assert.Equal(202, locking.Status);
        Assert.Equal("succeeded", locked.GetProperty("status").GetString());
        Assert.Contains("network_lock_verifying:80", stages);
        // The lock adds exactly one inbound and one outbound deny, at weights 64900 and 64901.
        Assert.Equal(["Inbound Deny 64900", "Outbound Deny 64901"], aclLocked.EnumerateArray().Select(x => $"{x.GetProperty("Direction")} {x.GetProperty("Action")} {x.GetProperty("Weight")}"));
        Assert.Equal((202, true), (replay.Status, replay.Json.GetProperty("replayed").GetBoolean()));
        Assert.Equal(locking.Json.GetProperty("taskId").GetString(), replay.Json.GetProperty("taskId").GetString());
        Assert.Equal(("locked", "applied", "expired"), (afterLock.Json.GetProperty("drift").GetString(), afterLock.Json.GetProperty("status").GetString(), afterLock.Json.GetProperty("reason").GetString()));
        Assert.Equal("drifted", removed.Json.GetProperty("drift").GetString());
        Assert.Equal(("locked", "applied"), (repaired.Json.GetProperty("drift").GetString(), repaired.Json.GetProperty("status").GetString()));
        Assert.Equal("succeeded", unlocked.GetProperty("status").GetString());
        // Unlock leaves the adapter with no ACL entries at all.
        Assert.Equal(0, Acl("i12-lock").GetArrayLength());
        Assert.Equal(("unlocked", false, "renewed"), (afterUnlock.Json.GetProperty("drift").GetString(), afterUnlock.Json.GetProperty("enabled").GetBoolean(), afterUnlock.Json.GetProperty("reason").GetString()));
    }

    [Fact]
    public async Task A22_A_lock_change_is_refused_without_an_allowed_reason_its_vm_or_an_idempotency_key()
    {
        await agent.RunningVm;
        // "renewed" is not accepted as a reason for enabling a lock.
        var renewed = await agent.SendAsync("PUT", "/api/v1/vms/CS20001/network-lock", """{"confirmVmId":"CS20001","enabled":true,"reason":"renewed"}""", idempotencyKey: "lock-i12-rules1");
        var other = await agent.SendAsync("PUT", "/api/v1/vms/CS20001/network-lock", """{"confirmVmId":"CS120002","enabled":true,"reason":"manual"}""", idempotencyKey: "lock-i12-rules2");
        // Missing its idempotency key, the request is refused with IDEMPOTENCY_KEY_REQUIRED, even
        // though its confirmVmId and padded reason are also odd.
        var unkeyed = await agent.SendAsync("PUT", "/api/v1/vms/CS20001/network-lock", """{"confirmVmId":"web01","enabled":true,"reason":" Billing_Hold "}""");
        var unknown = await agent.SendAsync("PUT", "/api/v1/vms/CS129999/network-lock", """{"confirmVmId":"CS129999","enabled":true,"reason":"manual"}""", idempotencyKey: "lock-i12-rules3");

        Assert.Equal((400, "REQUEST_INVALID"), (renewed.Status, renewed.ErrorCode));
        Assert.True(renewed.Json.GetProperty("error").GetProperty("details").TryGetProperty("reason", out _));
        Assert.True(other.Json.GetProperty("error").GetProperty("details").TryGetProperty("confirmVmId", out _));
        Assert.Equal((400, "IDEMPOTENCY_KEY_REQUIRED"), (unkeyed.Status, unkeyed.ErrorCode));
        Assert.Equal((404, "VM_NOT_FOUND"), (unknown.Status, unknown.ErrorCode));
        // None of the refused requests changed the lock on CS20001.
        Assert.Equal("not_configured", (await agent.SendAsync("GET", "/api/v1/vms/CS20001/network-lock")).Json.GetProperty("status").GetString());
    }

    [Fact]
    public async Task A23_Bandwidth_limits_go_through_hyperv_and_the_driver_and_are_read_back()
    {
        var capabilities = await agent.SendAsync("GET", "/api/v1/bandwidth/capabilities");
        var created = await CreateAsync("CS120003", "i12-bandwidth", "192.0.2.122", "\"bandwidth\":{\"uploadMbps\":100,\"downloadMbps\":200}");
        // Sent directly, so the licence gate refuses it and the limit from the create order stays
        // in place.
        var gated = await agent.SendAsync("POST", "/api/v1/vms/CS120003/bandwidth", """{"uploadMbps":50,"downloadMbps":80}""", idempotencyKey: "bandwidth-i12-gated");
        var fromCreate = await agent.SendAsync("GET", "/api/v1/vms/CS120003/bandwidth");
        var limit = await SetBandwidthBehindGateAsync("CS120003", """{"uploadMbps":50,"downloadMbps":80}""", "bandwidth-i12-0001");
        var (task, stages) = await agent.WaitForTaskAsync(limit.Json.GetProperty("taskId").GetString()!);
        var after = await agent.SendAsync("GET", "/api/v1/vms/CS120003/bandwidth");
        var adapter = Adapter("i12-bandwidth");
        // Download limits are read from trafficguard.json under the fixture's Hyper-V state
        // directory, its items array holding one entry per VM.
        var driver = JsonDocument.Parse(File.ReadAllText(Path.Combine(agent.HyperVState, "trafficguard.json"))).RootElement.GetProperty("items");
        output.WriteLine($"capabilities: {capabilities.Body}\nPOST: {gated.Body}\nafter create: {fromCreate.Body}\nstages: {string.Join(" > ", stages)}\ntask: {task}\n" +
            $"after the limit: {after.Body}\nstand-in adapter: {adapter}\ndriver stand-in: {driver}");

        Assert.True(capabilities.Json.GetProperty("downloadLimitSupported").GetBoolean());
        Assert.Equal("succeeded", created.Task.GetProperty("status").GetString());
        Assert.Equal((403, "LICENSE_REQUIRED"), (gated.Status, gated.ErrorCode));
        // Values from the create order's bandwidth field are reported back unchanged.
        Assert.Equal((100, 200), Limits(fromCreate));
        Assert.Equal(202, limit.Status);
        Assert.Equal("succeeded", task.GetProperty("status").GetString());
        Assert.Contains("applying_bandwidth_limit:40", stages);
        Assert.Equal((50, 80), Limits(after));
        // The upload limit lands on the adapter in bits per second: 50 Mbps is 50 × 1,000,000 =
        // 50,000,000.
        Assert.Equal(50_000_000, adapter.GetProperty("BandwidthSetting").GetProperty("MaximumBandwidth").GetInt64());
        // The download limit is held by the driver record for this VM, not by the adapter.
        Assert.Equal(80, Assert.Single(driver.EnumerateArray(), x => x.GetProperty("vmName").GetString() == "i12-bandwidth").GetProperty("downloadMbps").GetInt32());
    }

    [Fact]
    public async Task A23_A_limit_over_the_node_maximum_is_refused()
    {
        // 1001 exceeds the node maximum. The other direction is 0 and is not reported.
        var upload = await SetBandwidthBehindGateAsync("CS20001", """{"uploadMbps":1001,"downloadMbps":0}""", "bandwidth-i12-over1");
        var download = await SetBandwidthBehindGateAsync("CS20001", """{"uploadMbps":0,"downloadMbps":1001}""", "bandwidth-i12-over2");

        Assert.Equal((400, "REQUEST_INVALID"), (upload.Status, upload.ErrorCode));
        // Exactly one detail, naming only the field that is over the limit.
        Assert.Equal(["bandwidth.uploadMbps"], upload.Json.GetProperty("error").GetProperty("details").EnumerateObject().Select(x => x.Name));
        Assert.Equal(["bandwidth.downloadMbps"], download.Json.GetProperty("error").GetProperty("details").EnumerateObject().Select(x => x.Name));
    }

    private async Task<AgentFixture.CreatedVm> CreateAsync(string orderId, string hostname, string ipAddress, string? orderField)
    {
        // TrimStart makes sure body[0] is the opening brace, so the order field can be spliced in
        // right after it. For example, a bandwidth field gives {"bandwidth":{...},<rest of body>.
        var body = AgentFixture.CreateBody(orderId, hostname, ipAddress, "good").TrimStart();
        // The idempotency key is derived from the hostname, so each VM's create has its own key.
        return await agent.CreateAsync(orderField is null ? body : "{" + orderField + "," + body[1..], "create-" + hostname);
    }

    /// <summary>
    /// Hands BehindGateAsync a delegate that deserializes the same body with web defaults and calls
    /// the policy handler directly, resolving each dependency from the agent's service provider.
    /// </summary>
    private Task<AgentFixture.Response> PutPolicyBehindGateAsync(string vmRef, string body, string key) =>
        agent.BehindGateAsync("PUT", $"/api/v1/vms/{vmRef}/security-policy", body, key, (http, services) => Program.UpdateSecurityPolicyBehindGateAsync(vmRef, http,
            JsonSerializer.Deserialize<SecurityPolicyUpdateRequest>(body, JsonSerializerOptions.Web)!, services.GetRequiredService<AgentRepository>(),
            services.GetRequiredService<ProtectedPayloadStore>(), services.GetRequiredService<ProvisioningQueue>(),
            services.GetRequiredService<IOptions<AgentOptions>>(), services.GetRequiredService<SecurityPolicyService>(), CancellationToken.None));

    /// <summary>
    /// The bandwidth counterpart of PutPolicyBehindGateAsync, calling SetVmBandwidthAsync with
    /// BandwidthControlService.
    /// </summary>
    private Task<AgentFixture.Response> SetBandwidthBehindGateAsync(string vmRef, string body, string key) =>
        agent.BehindGateAsync("POST", $"/api/v1/vms/{vmRef}/bandwidth", body, key, (http, services) => Program.SetVmBandwidthAsync(vmRef, http,
            JsonSerializer.Deserialize<BandwidthLimitRequest>(body, JsonSerializerOptions.Web)!, services.GetRequiredService<AgentRepository>(),
            services.GetRequiredService<ProtectedPayloadStore>(), services.GetRequiredService<ProvisioningQueue>(),
            services.GetRequiredService<IOptions<AgentOptions>>(), services.GetRequiredService<BandwidthControlService>(), CancellationToken.None));

    /// <summary>The stand-in's record of the VM's External adapter.</summary>
    private JsonElement Adapter(string vmName) => Assert.Single(
        agent.HyperVVm(vmName).GetProperty("NetworkAdapters").EnumerateArray(),
        x => x.GetProperty("Name").GetString() == "External");

    /// <summary>The adapter's extended port ACL entries in the stand-in's record, by weight.</summary>
    private JsonElement Acl(string vmName) => JsonSerializer.SerializeToElement(
        Adapter(vmName).TryGetProperty("ExtendedAcls", out var acl) ? acl.EnumerateArray().OrderBy(x => x.GetProperty("Weight").GetInt32()).ToArray() : []);

    /// <summary>
    /// The caller picks the port property: RemotePort for outbound entries and LocalPort for
    /// inbound ones.
    /// </summary>
    private static string Describe(JsonElement entry, string port) =>
        $"{entry.GetProperty("Direction")} {entry.GetProperty("Action")} {entry.GetProperty("RemoteIPAddress")} {entry.GetProperty(port)} {entry.GetProperty("Protocol")}";

    /// <summary>
    /// Reads the limits from the response's status object, which holds the applied values.
    /// </summary>
    private static (int Upload, int Download) Limits(AgentFixture.Response response) =>
        (response.Json.GetProperty("status").GetProperty("uploadMbps").GetInt32(), response.Json.GetProperty("status").GetProperty("downloadMbps").GetInt32());
}
