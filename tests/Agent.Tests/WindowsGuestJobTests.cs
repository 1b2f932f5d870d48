/*
 * Drives guest password changes, remote-access updates and additional-IP additions end to end
 * through the Agent's HTTP API, using the fixture shared by the "agent" collection. Each test then
 * reads the JSON record that the Hyper-V layer keeps for the VM to confirm the guest itself
 * changed. Every test first creates its own VM with a distinct id, name and primary address,
 * because the fixture and its VMs are shared. Tasks run under unique idempotency keys, and each
 * test compares the task result, the VM record and the guest state. Private helpers read the guest
 * record, find the system disk and the RDP firewall rule, hash passwords the way the guest record
 * stores them, and build the JSON request bodies.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;
using Xunit.Abstractions;

namespace Agent.Tests;

/// <summary>
/// The Windows guest jobs (A18 password, A19 remote access, A25 additional IPs) through
/// the running Agent, its management and IP expansion scripts and the Windows guest of the Hyper-V
/// stand-in, each on a VM created behind the gate, whose admin password reached the guest through
/// the unattend answer that the provisioning script wrote into the system disk.
/// </summary>
[Collection("agent")]
public sealed class WindowsGuestJobTests(AgentFixture agent, ITestOutputHelper output)
{
    private const string NewPassword = "N3w-Guest-Secret-77";
    /// <summary>
    /// This password is never set on any guest, so sending it as the current password must be
    /// rejected.
    /// </summary>
    private const string WrongPassword = "Wr0ng-Guest-Secret-13";

    [Fact]
    public async Task A18_The_guest_takes_the_new_password_and_the_old_one_no_longer_signs_in()
    {
        var created = await agent.CreateSucceededAsync("CS100001", "i10-pass", "192.0.2.100");
        // The answer file is read from the folder named after the first hard drive's path with
        // ".volume" appended, under Windows/Panther.
        var answer = File.ReadAllText(Path.Combine(SystemVhd("i10-pass") + ".volume", "Windows", "Panther", "unattend.xml"));
        var before = Guest("i10-pass");
        var changed = await agent.RunTaskAsync("POST", "/api/v1/vms/CS100001/password", Password(AgentFixture.AdminPassword, NewPassword), "i10-pass-0001");
        var after = Guest("i10-pass");
        // This second change sends the creation password as the current one, which the first
        // change replaced. It must fail at the guest_password stage and leave the new hash in
        // place, as checked below.
        var stale = await agent.RunTaskAsync("POST", "/api/v1/vms/CS100001/password", Password(AgentFixture.AdminPassword, WrongPassword), "i10-pass-0002");
        output.WriteLine($"guest before: {before}\npassword task: {changed}\nguest after: {after}\nold password: {stale}");

        Assert.Contains("unattend:40", created.Stages);
        Assert.DoesNotContain(AgentFixture.AdminPassword, answer);
        // The guest record holds an uppercase hex SHA-256 of the password, never the plaintext, so
        // comparisons go through Hash.
        Assert.Equal(Hash(AgentFixture.AdminPassword), before.GetProperty("AdminPasswordSha256").GetString());
        Assert.Equal("succeeded", changed.GetProperty("status").GetString());
        Assert.True(changed.GetProperty("result").GetProperty("details").GetProperty("verified").GetBoolean());
        Assert.Equal(Hash(NewPassword), after.GetProperty("AdminPasswordSha256").GetString());
        Assert.Equal(("failed", "MANAGEMENT_WORKER_FAILED"), (stale.GetProperty("status").GetString(), stale.GetProperty("errorCode").GetString()));
        Assert.Contains("failed at stage 'guest_password': The credential is invalid.", stale.GetProperty("errorMessage").GetString());
        Assert.Equal(Hash(NewPassword), Guest("i10-pass").GetProperty("AdminPasswordSha256").GetString());
        // Text from every file under the Agent's logs folder, searched recursively, is joined so
        // each secret is searched for once across all logs.
        var logs = string.Concat(Directory.EnumerateFiles(Path.Combine(agent.Root, "logs"), "*", SearchOption.AllDirectories).Select(File.ReadAllText));
        foreach (var secret in new[] { AgentFixture.AdminPassword, NewPassword, WrongPassword })
        {
            // Joining a JsonElement to a string uses its raw JSON text, so all three task
            // documents are searched as plain text.
            Assert.DoesNotContain(secret, created.Task.ToString() + changed + stale);
            Assert.DoesNotContain(secret, logs);
        }
    }

    [Fact]
    public async Task A19_Remote_access_moves_the_guests_rdp_port_and_sources_and_the_vm_record_follows()
    {
        await agent.CreateSucceededAsync("CS100002", "i10-rdp", "192.0.2.101");
        var before = Guest("i10-rdp");
        var task = await agent.RunTaskAsync("PUT", "/api/v1/vms/CS100002/remote-access", RemoteAccess("CS100002", AgentFixture.AdminPassword, "rdp", 33890, "198.51.100.0/24", "203.0.113.7"), "i10-rdp-0001");
        var after = Guest("i10-rdp");
        var record = (await agent.SendAsync("GET", "/api/v1/vms/CS100002")).Json.GetProperty("remote_access");
        output.WriteLine($"guest before: {before}\nremote-access task: {task}\nguest after: {after}\nVM record: {record}");

        // Before the change the guest listens on the default 3389, and the rule's first remote
        // address is "Any".
        Assert.Equal((3389, "Any"), (before.GetProperty("RdpListeningPort").GetInt32(), Rule(before).GetProperty("RemoteAddress")[0].GetString()));
        Assert.Equal("succeeded", task.GetProperty("status").GetString());
        // Both the configured port number and the port actually listened on must move to 33890.
        Assert.Equal((33890, 33890), (after.GetProperty("RdpPortNumber").GetInt32(), after.GetProperty("RdpListeningPort").GetInt32()));
        Assert.Equal(["33890"], Rule(after).GetProperty("LocalPort").EnumerateArray().Select(x => x.GetString()));
        string[] sources = ["198.51.100.0/24", "203.0.113.7/32"];
        Assert.Equal(sources, Rule(after).GetProperty("RemoteAddress").EnumerateArray().Select(x => x.GetString()));
        Assert.Equal(("rdp", 33890), (record.GetProperty("protocol").GetString(), record.GetProperty("port").GetInt32()));
        Assert.Equal(sources, record.GetProperty("allowed_source_cidrs").EnumerateArray().Select(x => x.GetString()));
    }

    [Fact]
    public async Task A19_A_refused_update_leaves_the_guest_and_the_vm_record_as_they_were()
    {
        await agent.CreateSucceededAsync("CS100003", "i10-keep", "192.0.2.102");
        // SendAsync is used rather than RunTaskAsync because an ssh request is expected to be
        // refused at once with 400 and a validation detail keyed "protocol", without a task.
        var ssh = await agent.SendAsync("PUT", "/api/v1/vms/CS100003/remote-access", RemoteAccess("CS100003", AgentFixture.AdminPassword, "ssh", 22), idempotencyKey: "i10-keep-0001");
        // A wrong current password makes the task fail in the worker. The check below shows that
        // neither the guest port nor the recorded port left 3389.
        var wrong = await agent.RunTaskAsync("PUT", "/api/v1/vms/CS100003/remote-access", RemoteAccess("CS100003", WrongPassword, "rdp", 40000), "i10-keep-0002");
        var record = (await agent.SendAsync("GET", "/api/v1/vms/CS100003")).Json.GetProperty("remote_access");

        Assert.Equal(400, ssh.Status);
        Assert.True(ssh.Json.GetProperty("error").GetProperty("details").TryGetProperty("protocol", out _));
        Assert.Equal(("failed", "MANAGEMENT_WORKER_FAILED"), (wrong.GetProperty("status").GetString(), wrong.GetProperty("errorCode").GetString()));
        Assert.Contains("The credential is invalid.", wrong.GetProperty("errorMessage").GetString());
        Assert.Equal((3389, 3389), (Guest("i10-keep").GetProperty("RdpPortNumber").GetInt32(), record.GetProperty("port").GetInt32()));
    }

    [Fact]
    public async Task A25_Additional_ips_are_added_in_the_guest_behind_the_gate_and_listed_and_a_conflict_is_refused()
    {
        // The fixture's running VM is awaited before any request here, and its creation task must
        // have succeeded.
        var other = await agent.RunningVm;
        await agent.CreateSucceededAsync("CS100004", "i10-ips", "192.0.2.103");
        var listedBefore = await agent.SendAsync("GET", "/api/v1/vms/CS100004/network/ips");
        var body = Ips("CS100004", "192.0.2.104", "192.0.2.105");
        // The same body goes to preview and to the plain add route, and both must be refused with
        // 403 LICENSE_REQUIRED. Only the gated call is accepted.
        var preview = await agent.SendAsync("POST", "/api/v1/vms/CS100004/network/ips/preview", body);
        var add = await agent.SendAsync("POST", "/api/v1/vms/CS100004/network/ips", body, idempotencyKey: "i10-ips-0001");
        var accepted = await agent.AddIpsBehindGateAsync("CS100004", body, "i10-ips-0002");
        // The response body serves as the failure message, so a rejection shows its reason.
        Assert.True(accepted.Status == 202, accepted.Body);
        var (task, _) = await agent.WaitForTaskAsync(accepted.Json.GetProperty("taskId").GetString()!);
        var listed = await agent.SendAsync("GET", "/api/v1/vms/CS100004/network/ips");
        var conflict = await agent.AddIpsBehindGateAsync("CS100004", Ips("CS100004", "192.0.2.10"), "i10-ips-0003");
        var guest = Guest("i10-ips");
        output.WriteLine($"listed before: {listedBefore.Body}\npreview: {preview.Body}\nadd: {add.Body}\nbehind the gate: {accepted.Body}\ntask: {task}\nlisted: {listed.Body}\nconflict: {conflict.Body}\nguest: {guest}");

        Assert.Equal("succeeded", other.Task.GetProperty("status").GetString());
        Assert.Equal(("192.0.2.103", 0), (listedBefore.Json.GetProperty("primaryIpAddress").GetString(), listedBefore.Json.GetProperty("persistedAdditionalIpAddresses").GetArrayLength()));
        foreach (var refused in new[] { preview, add })
            Assert.Equal((403, "LICENSE_REQUIRED"), (refused.Status, refused.ErrorCode));
        Assert.Equal("succeeded", task.GetProperty("status").GetString());
        Assert.Equal("PersistentStore", task.GetProperty("result").GetProperty("details").GetProperty("persistence").GetString());
        string[] added = ["192.0.2.104", "192.0.2.105"];
        Assert.Equal(added, listed.Json.GetProperty("persistedAdditionalIpAddresses").EnumerateArray().Select(x => x.GetProperty("ipAddress").GetString()));
        // Exactly one interface is expected. Its addresses list the primary first and then the
        // added ones in request order.
        var addresses = Assert.Single(guest.GetProperty("Interfaces").EnumerateArray()).GetProperty("IPAddresses").EnumerateArray().ToList();
        Assert.Equal(["192.0.2.103", .. added], addresses.Select(x => x.GetProperty("IPAddress").GetString()));
        // SkipAsSource is false only for the primary address, so Windows won't pick the added
        // addresses as the source for outgoing traffic.
        Assert.Equal([false, true, true], addresses.Select(x => x.GetProperty("SkipAsSource").GetBoolean()));
        Assert.Equal((409, "IP_EXPANSION_PRECHECK_FAILED"), (conflict.Status, conflict.Json.GetProperty("code").GetString()));
        // The 409 body carries the prechecks. The address_ownership check must appear exactly once
        // and must not have passed.
        Assert.False(conflict.Json.GetProperty("preview").GetProperty("checks").EnumerateArray().Single(x => x.GetProperty("code").GetString() == "address_ownership").GetProperty("passed").GetBoolean());
    }

    /// <summary>The Windows guest record that the Hyper-V stand-in keeps for the VM.</summary>
    private JsonElement Guest(string name) => agent.HyperVVm(name).GetProperty("Guest");

    /// <summary>
    /// The first hard drive is taken as the system disk that holds the unattend answer.
    /// </summary>
    private string SystemVhd(string name) =>
        agent.HyperVVm(name).GetProperty("HardDrives")[0].GetProperty("Path").GetString()!;

    /// <summary>
    /// Single throws if the named rule is missing or appears twice, so either case fails the test.
    /// </summary>
    private static JsonElement Rule(JsonElement guest) => guest.GetProperty("FirewallRules").EnumerateArray().Single(x => x.GetProperty("Name").GetString() == "ZenriZa-RDP-In");

    /// <summary>
    /// Convert.ToHexString gives uppercase hex of the SHA-256 over the UTF-8 bytes, the form stored
    /// in AdminPasswordSha256.
    /// </summary>
    private static string Hash(string password) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));

    private static string Password(string current, string next) => JsonSerializer.Serialize(new { currentAdminPassword = current, newAdminPassword = next });

    /// <summary>
    /// With no sources, allowedSourceCidrs serializes as an empty array, as in the refused-update
    /// test.
    /// </summary>
    private static string RemoteAccess(string vmRef, string password, string protocol, int port, params string[] sources) =>
        JsonSerializer.Serialize(new { confirmVmId = vmRef, currentAdminPassword = password, protocol, port, allowedSourceCidrs = sources });

    /// <summary>
    /// Each address is sent with prefix length 24 and always under the creation password. The
    /// anonymous property names become the JSON field names unchanged.
    /// </summary>
    private static string Ips(string vmRef, params string[] addresses) => JsonSerializer.Serialize(new
    {
        confirmVmId = vmRef,
        currentAdminPassword = AgentFixture.AdminPassword,
        additionalIpAddresses = addresses.Select(x => new { ipAddress = x, prefixLength = 24 }),
    });
}
