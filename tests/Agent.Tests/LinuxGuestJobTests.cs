/*
 * Tests the Linux guest jobs end to end, and each test makes its own VM through CreateLinuxAsync.
 * That helper writes a debian-12 template and its Linux sidecar if they are absent. It then
 * rewrites the create body onto the /29 subnet with SSH remote access on port 22. The jobs run as
 * Agent tasks through RunTaskAsync, and their JSON results are compared with what SshAsync sees on
 * logging in to the guest as root with a password. SshAsync accepts any host key and reports its
 * SHA-256 fingerprint, so the tests can compare it with the one the Agent recorded. Each test
 * writes everything it gathered to the test output before asserting.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Renci.SshNet;
using Renci.SshNet.Common;
using Xunit;
using Xunit.Abstractions;

namespace Agent.Tests;

/// <summary>
/// The jobs on Linux guests of the Hyper-V stand-in (network namespaces of this machine
/// with their own /etc and sshd): a create behind the gate that ends with root SSH on the reported
/// host key, and the password, remote access, root access repair and additional IPs over SSH. Each
/// test makes its own VM on 192.0.2.112/29 (the gateway .118 on the switch's bridge) and looks into the
/// guest over SSH as a user would.
/// </summary>
[Collection("agent")]
public sealed class LinuxGuestJobTests(AgentFixture agent, ITestOutputHelper output)
{
    private const string Gateway = "192.0.2.118";
    private const string Subnet = "192.0.2.112/29";
    /// <summary>
    /// The password every change and repair job sets; SSH with it afterwards shows the change took
    /// hold.
    /// </summary>
    private const string NewPassword = "N3w-Linux-Root-Secret";

    [Fact]
    public async Task Linux_create_behind_the_gate_ends_with_root_ssh_on_the_reported_host_key()
    {
        var created = await CreateLinuxAsync("CS110001", "i11-create", "192.0.2.113");
        var result = created.Task.GetProperty("result");
        // The fingerprint in details is checked against result.sshHostKey and against the key the
        // guest actually presents.
        var reported = result.GetProperty("details").GetProperty("sshHostKey").GetProperty("fingerprintSha256").GetString();
        // One command gathers the hostname, root's password state, eth0's IPv4 with prefix and the
        // default route, compared as one string below.
        var guest = await SshAsync("192.0.2.113", AgentFixture.AdminPassword, "hostname; passwd -S root | cut -d' ' -f1,2; ip -4 -o addr show dev eth0 | awk '{print $4}'; ip route show default");
        var record = agent.HyperVVm("i11-create");
        // What Hyper-V reports of the guest is what it uses here: its processes and its adapter's bytes.
        var metrics = (await agent.SendAsync("GET", "/api/v1/vms/CS110001/metrics")).Json;
        // A host key that changed in the guest after the create is refused on the next SSH job.
        await SshAsync("192.0.2.113", AgentFixture.AdminPassword, "rm /etc/ssh/ssh_host_ed25519_key*; ssh-keygen -q -t ed25519 -N '' -f /etc/ssh/ssh_host_ed25519_key; systemctl restart ssh");
        // The password job connects over SSH and checks the recorded host key, so it fails with a
        // mismatch instead of changing anything.
        var mismatch = await agent.RunTaskAsync("POST", "/api/v1/vms/CS110001/password", $$"""{"currentAdminPassword":"{{AgentFixture.AdminPassword}}","newAdminPassword":"{{NewPassword}}"}""", "i11-create-password");
        output.WriteLine($"stages: {string.Join(" > ", created.Stages)}\ntask: {created.Task}\nssh: {guest}\nvms.json: {record}\nmetrics: {metrics}\nafter a new host key: {mismatch}");

        Assert.Equal("succeeded", created.Task.GetProperty("status").GetString());
        Assert.Equal(("linux", "root"), (result.GetProperty("details").GetProperty("guestOs").GetString(), result.GetProperty("details").GetProperty("adminUsername").GetString()));
        Assert.Equal(reported, result.GetProperty("sshHostKey").GetProperty("fingerprintSha256").GetString());
        Assert.Equal(reported, guest.HostKey);
        // "root P" is passwd -S saying root has a usable password; the space before the newline is
        // how ip route prints the line.
        Assert.Equal($"i11-create\nroot P\n192.0.2.113/29\ndefault via {Gateway} dev eth0 \n", guest.Output);
        // The seed carried the root password: it left the VM once the guest had taken it.
        Assert.Null(Assert.Single(record.GetProperty("DvdDrives").EnumerateArray()).GetProperty("Path").GetString());
        Assert.Empty(Directory.GetFiles(Path.Combine(agent.Root, "fast", "instances", "i11-create"), "*.iso"));
        Assert.Equal(("failed", "LINUX_SSH_HOST_KEY_MISMATCH"), (mismatch.GetProperty("status").GetString(), mismatch.GetProperty("errorCode").GetString()));
        Assert.True(metrics.GetProperty("memoryUsedBytes").GetInt64() > 0, metrics.ToString());
        Assert.True(metrics.GetProperty("bytesReceived").GetInt64() > 0, metrics.ToString());
    }

    [Fact]
    public async Task A18_Linux_password_changes_over_ssh_and_a_wrong_current_password_is_refused()
    {
        await CreateLinuxAsync("CS110002", "i11-passwd", "192.0.2.114");
        // The wrong current password must fail before any change, so the later login with the old
        // password still tests the real change.
        var wrong = await agent.RunTaskAsync("POST", "/api/v1/vms/CS110002/password", $$"""{"currentAdminPassword":"Not-The-Password-1","newAdminPassword":"{{NewPassword}}"}""", "i11-passwd-wrong");
        var changed = await agent.RunTaskAsync("POST", "/api/v1/vms/CS110002/password", $$"""{"currentAdminPassword":"{{AgentFixture.AdminPassword}}","newAdminPassword":"{{NewPassword}}"}""", "i11-passwd-change");
        var withNew = await SshAsync("192.0.2.114", NewPassword, "id -un; passwd -S root | cut -d' ' -f2");
        // The old password is expected to be refused once the change succeeded.
        var withOld = await SshAsync("192.0.2.114", AgentFixture.AdminPassword, "id -un");
        output.WriteLine($"wrong current password: {wrong}\nchanged: {changed}\nssh with the new password: {withNew}\nssh with the old password: {withOld}");

        Assert.Equal(("failed", "LINUX_CURRENT_PASSWORD_INVALID"), (wrong.GetProperty("status").GetString(), wrong.GetProperty("errorCode").GetString()));
        Assert.Equal("succeeded", changed.GetProperty("status").GetString());
        Assert.Equal(("ssh-password-authentication", 22), (changed.GetProperty("result").GetProperty("details").GetProperty("authenticationMethod").GetString(), changed.GetProperty("result").GetProperty("details").GetProperty("sshPort").GetInt32()));
        Assert.Equal("root\nP\n", withNew.Output);
        // ToString gives "authentication refused" when the connection opened but login failed, and
        // Refused stays false.
        Assert.Equal(("authentication refused", false), (withOld.ToString(), withOld.Refused));
    }

    [Fact]
    public async Task A19_Linux_remote_access_moves_sshd_and_its_firewall_and_a_port_sshd_does_not_take_rolls_back()
    {
        await CreateLinuxAsync("CS110003", "i11-access", "192.0.2.115");
        // Builds a remote-access body for one port, keeping the guests' own subnet and one more
        // range allowed.
        string Body(int port) => $$"""{"confirmVmId":"CS110003","currentAdminPassword":"{{AgentFixture.AdminPassword}}","protocol":"ssh","port":{{port}},"allowedSourceCidrs":["{{Subnet}}","198.51.100.0/24"]}""";
        // A guest whose sshd is held to port 22 on its command line does not take the new port.
        await SshAsync("192.0.2.115", AgentFixture.AdminPassword, "sed -i 's/^SSHD_OPTS=.*/SSHD_OPTS=\"-p 22\"/' /etc/default/ssh; systemctl restart ssh");
        // sshd never listens on 22023, so the job fails, rolls back and reconnects on port 22, as
        // its error message reports.
        var refused = await agent.RunTaskAsync("PUT", "/api/v1/vms/CS110003/remote-access", Body(22023), "i11-access-refused");
        // The VM record still shows port 22 after the failed change.
        var kept = (await agent.SendAsync("GET", "/api/v1/vms/CS110003")).Json.GetProperty("remote_access");
        // Clears the pin, prints sshd's effective port, and restarts so the next change can take
        // effect.
        var afterRollback = await SshAsync("192.0.2.115", AgentFixture.AdminPassword, "sed -i 's/^SSHD_OPTS=.*/SSHD_OPTS=/' /etc/default/ssh; sshd -T | grep '^port '; systemctl restart ssh >/dev/null");
        var moved = await agent.RunTaskAsync("PUT", "/api/v1/vms/CS110003/remote-access", Body(22022), "i11-access-moved");
        var record = (await agent.SendAsync("GET", "/api/v1/vms/CS110003")).Json.GetProperty("remote_access");
        // sshd -T prints lowercase keys; sorting fixes their order, and the grep shows the two
        // INPUT rules for the new port.
        var onNewPort = await SshAsync("192.0.2.115", AgentFixture.AdminPassword, "sshd -T | grep -E '^(port|permitrootlogin|passwordauthentication) ' | sort; iptables -S INPUT | grep 22022", port: 22022);
        var onOldPort = await SshAsync("192.0.2.115", AgentFixture.AdminPassword, "id -un");
        output.WriteLine($"port sshd does not take: {refused}\nrecord: {kept}\nguest after the rollback: {afterRollback}\nmoved: {moved}\nrecord: {record}\nssh on 22022: {onNewPort}\nssh on 22: {onOldPort}");

        Assert.Equal(("failed", "LINUX_SSH_UNAVAILABLE"), (refused.GetProperty("status").GetString(), refused.GetProperty("errorCode").GetString()));
        Assert.Contains("rollbackAttempted=true; rollbackSucceeded=true; rollbackConnectedUsingPort=22", refused.GetProperty("errorMessage").GetString());
        Assert.Equal(22, kept.GetProperty("port").GetInt32());
        Assert.Equal("port 22\n", afterRollback.Output);
        Assert.Equal("succeeded", moved.GetProperty("status").GetString());
        Assert.Equal((22022, $"[\"{Subnet}\",\"198.51.100.0/24\"]"), (record.GetProperty("port").GetInt32(), record.GetProperty("allowed_source_cidrs").GetRawText()));
        Assert.Equal($"passwordauthentication yes\npermitrootlogin yes\nport 22022\n-A INPUT -s 198.51.100.0/24 -p tcp -m tcp --dport 22022 -j ACCEPT\n-A INPUT -s {Subnet} -p tcp -m tcp --dport 22022 -j ACCEPT\n", onNewPort.Output);
        // Refused means the TCP connection failed, so nothing listens on 22 any more.
        Assert.True(onOldPort.Refused);
    }

    [Fact]
    public async Task A20_Linux_access_repair_restores_a_lost_root_password_through_transient_seed_media()
    {
        await CreateLinuxAsync("CS110004", "i11-repair", "192.0.2.116");
        // The fingerprint the Agent recorded at create, read from the VM's snake_case record.
        var recorded = (await agent.SendAsync("GET", "/api/v1/vms/CS110004")).Json.GetProperty("ssh_host_key").GetProperty("fingerprint_sha256").GetString();
        // Access that works needs no repair and no restart.
        var healthy = await agent.RunTaskAsync("POST", "/api/v1/vms/CS110004/linux/access-repair", $$"""{"confirmVmId":"CS110004","newAdminPassword":"{{AgentFixture.AdminPassword}}"}""", "i11-repair-healthy");
        // Changes root's password inside the guest, so the password the Agent knows no longer logs
        // in.
        await SshAsync("192.0.2.116", AgentFixture.AdminPassword, "echo root:Lost-Password-9 | chpasswd");
        var repaired = await agent.RunTaskAsync("POST", "/api/v1/vms/CS110004/linux/access-repair", $$"""{"confirmVmId":"CS110004","newAdminPassword":"{{NewPassword}}"}""", "i11-repair-lost");
        // The repair leaves a 36-character id file in the guest; the hostname and address show the
        // guest kept its identity.
        var guest = await SshAsync("192.0.2.116", NewPassword, "cat /var/lib/zenriza/access-repair.id; hostname; ip -4 -o addr show dev eth0 | awk '{print $4}'");
        var record = agent.HyperVVm("i11-repair");
        output.WriteLine($"healthy: {healthy}\nrepaired: {repaired}\nssh with the new password: {guest}\nvms.json DvdDrives: {record.GetProperty("DvdDrives")}");

        Assert.Equal("succeeded", healthy.GetProperty("status").GetString());
        Assert.False(healthy.GetProperty("result").GetProperty("details").GetProperty("linuxGuestAccessRepairApplied").GetBoolean());
        Assert.Equal("succeeded", repaired.GetProperty("status").GetString());
        Assert.True(repaired.GetProperty("result").GetProperty("details").GetProperty("linuxGuestAccessRepairApplied").GetBoolean());
        Assert.Matches("^[0-9a-f-]{36}\ni11-repair\n192.0.2.116/29\n$", guest.Output);
        // The repair kept the guest's host key, so it still matches the record from create.
        Assert.Equal(recorded, guest.HostKey);
        // Every DVD drive ends with a null path, so the transient seed media was removed after the
        // repair.
        Assert.All(record.GetProperty("DvdDrives").EnumerateArray(), drive => Assert.Equal(JsonValueKind.Null, drive.GetProperty("Path").ValueKind));
        Assert.Empty(Directory.GetFiles(Path.Combine(agent.Root, "fast", "instances", "i11-repair"), "*.iso"));
    }

    [Fact]
    public async Task A25_Linux_additional_ips_are_refused_at_the_gate_and_behind_it_answer_in_the_guest_across_a_restart()
    {
        await CreateLinuxAsync("CS110005", "i11-ips", "192.0.2.117");
        var body = $$"""{"confirmVmId":"CS110005","currentAdminPassword":"{{AgentFixture.AdminPassword}}","additionalIpAddresses":[{"ipAddress":"192.0.2.110","prefixLength":32},{"ipAddress":"192.0.2.111","prefixLength":32}]}""";
        // Both HTTP routes are gated; the gated add still gets its own idempotency key.
        var preview = await agent.SendAsync("POST", "/api/v1/vms/CS110005/network/ips/preview", body);
        var add = await agent.SendAsync("POST", "/api/v1/vms/CS110005/network/ips", body, idempotencyKey: "i11-ips-gated");
        // AddIpsBehindGateAsync runs the add without the licence gate and answers 202 with a
        // taskId, which is then awaited.
        var accepted = await agent.AddIpsBehindGateAsync("CS110005", body, "i11-ips-behind-gate");
        var (task, _) = await agent.WaitForTaskAsync(accepted.Json.GetProperty("taskId").GetString()!);
        var listed = await agent.SendAsync("GET", "/api/v1/vms/CS110005/network/ips");
        // Inside the guest's namespace each added address answers on sshd's port.
        const string Answers = "ip -4 -o addr show dev eth0 | awk '{print $4}'; for a in 192.0.2.110 192.0.2.111; do echo > /dev/tcp/$a/22 && echo $a answers; done";
        // The netplan file is printed after the answers, which is why the check below uses
        // StartsWith.
        var added = await SshAsync("192.0.2.117", AgentFixture.AdminPassword, Answers + "; cat /etc/netplan/90-zenriza-additional-ips-eth0.yaml");
        // A stop and start of the VM tests that the addresses persist across a restart.
        await AgentFixture.RunPowerShellAsync("Stop-VM -Name i11-ips -Force; Start-VM -Name i11-ips");
        var afterRestart = await SshAsync("192.0.2.117", AgentFixture.AdminPassword, Answers);
        output.WriteLine($"preview: {preview.Status} {preview.Body}\nadd: {add.Status} {add.Body}\nbehind the gate: {accepted.Body}\ntask: {task}\nlist: {listed.Body}\nin the guest: {added}\nafter a restart: {afterRestart}");

        Assert.Equal((403, "LICENSE_REQUIRED"), (preview.Status, preview.ErrorCode));
        Assert.Equal((403, "LICENSE_REQUIRED"), (add.Status, add.ErrorCode));
        Assert.Equal(202, accepted.Status);
        Assert.Equal("succeeded", task.GetProperty("status").GetString());
        Assert.Equal("netplan:/etc/netplan/90-zenriza-additional-ips-eth0.yaml", task.GetProperty("result").GetProperty("details").GetProperty("persistence").GetString());
        Assert.Equal("""[{"ipAddress":"192.0.2.110","prefixLength":32},{"ipAddress":"192.0.2.111","prefixLength":32}]""", listed.Json.GetProperty("persistedAdditionalIpAddresses").GetRawText());
        const string Answered = "192.0.2.117/29\n192.0.2.110/32\n192.0.2.111/32\n192.0.2.110 answers\n192.0.2.111 answers\n";
        Assert.StartsWith(Answered, added.Output);
        Assert.Equal(Answered, afterRestart.Output);
    }

    private async Task<AgentFixture.CreatedVm> CreateLinuxAsync(string orderId, string hostname, string ipAddress)
    {
        // The template is written once; later tests in the run find it and reuse it.
        var image = Path.Combine(agent.ImageRoot, "debian-12.vhdx");
        if (!File.Exists(image))
        {
            agent.WriteTemplate("debian-12", readOnly: true, sidecarMatches: true);
            // The sidecar marks the image as a Linux guest, which leads the create to the Linux
            // path and root account.
            File.WriteAllText(Path.ChangeExtension(image, ".json"), """{"guestOs":"linux","osDistribution":"debian-12"}""");
        }
        // The edits rely on the body holding these exact substrings: the /24 network with gateway
        // .1 becomes /29 with gateway .118, and a remoteAccess object is inserted before the
        // adminPassword key. If a substring is absent, Replace changes nothing.
        return await agent.CreateSucceededAsync(orderId, hostname, ipAddress, "debian-12", body => body
            .Replace("\"prefixLength\":24,\"gateway\":\"192.0.2.1\"", $"\"prefixLength\":29,\"gateway\":\"{Gateway}\"")
            .Replace("\"adminPassword\"", $"\"remoteAccess\":{{\"protocol\":\"ssh\",\"port\":22,\"allowedSourceCidrs\":[\"{Subnet}\"]}},\"adminPassword\""));
    }

    /// <summary>
    /// Refused=true means the socket failed; a null Output with Refused=false means the login was
    /// rejected, though HostKey may still be set.
    /// </summary>
    private sealed record SshAnswer(string? Output, string? HostKey, bool Refused)
    {
        public override string ToString() => Refused ? "connection refused" : Output ?? "authentication refused";
    }

    /// <summary>Root over SSH with a password, as a user logs in; any host key is taken and reported.</summary>
    private static async Task<SshAnswer> SshAsync(string host, string password, string command, int port = 22)
    {
        string? hostKey = null;
        using var client = new SshClient(new ConnectionInfo(host, port, "root", new PasswordAuthenticationMethod("root", password)) { Timeout = TimeSpan.FromSeconds(10) });
        // The fingerprint is unpadded Base64 of the key's SHA-256 with a "SHA256:" prefix, the
        // form OpenSSH prints; CanTrust=true accepts any key.
        client.HostKeyReceived += (_, key) => { hostKey = "SHA256:" + Convert.ToBase64String(SHA256.HashData(key.HostKey)).TrimEnd('='); key.CanTrust = true; };
        // A rejected login keeps whatever host key arrived, while a failed connection reports
        // none.
        try { await client.ConnectAsync(CancellationToken.None); }
        catch (SshAuthenticationException) { return new(null, hostKey, false); }
        catch (SocketException) { return new(null, null, true); }
        // Result holds the command's standard output.
        using var run = client.RunCommand(command);
        return new(run.Result, hostKey, false);
    }
}
