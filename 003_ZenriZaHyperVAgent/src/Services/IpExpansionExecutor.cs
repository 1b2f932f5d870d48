/*
 * Carries out an online IP expansion on one external NIC of a running Hyper-V VM and returns the
 * outcome as a ManagementResult. RunAsync first asks a PowerShell worker, which is fed a JSON
 * request on stdin, for the live inventory of the VM and adapter. It then checks that the VM
 * identity matches and that the VM is running. Windows guests get the extra addresses through that
 * same worker, and Linux guests through an SSH session that runs a Python script. Both paths must
 * print a JSON object with a success flag, which decides between the result and a
 * ProvisioningException.
 */
namespace ZenriZa.HyperV.Agent.Services;
using ZenriZa.HyperV.Agent.Contracts;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;

public sealed class IpExpansionExecutor(IOptions<AgentOptions> configured)
{
    private readonly AgentOptions options = configured.Value;
    /// <summary>
    /// Web defaults write camelCase names in worker requests, and case-insensitive reading accepts
    /// responses in any casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Sends the "inspect" command and deserializes the worker's trimmed stdout. A literal JSON
    /// null becomes IP_EXPANSION_QUERY_FAILED, while malformed JSON surfaces as a JsonException.
    /// </summary>
    public async Task<IpExpansionInventory> InspectAsync(VmRecord vm, VmNicRecord nic, CancellationToken ct)
        => JsonSerializer.Deserialize<IpExpansionInventory>(await RunWindowsWorkerAsync(new { command="inspect", vm=vm.Name, vmId=vm.HyperVVmId, nic=nic.AdapterName }, ct), JsonOptions)
            ?? throw new ProvisioningException("IP_EXPANSION_QUERY_FAILED", "Invalid Hyper-V network inventory response.");
    public async Task<ManagementResult> RunAsync(ManagementTaskEnvelope envelope, Func<ProvisionProgress,Task> progress, CancellationToken ct)
    {
        var parameters = JsonSerializer.Deserialize<IpExpansionParameters>(envelope.ParametersJson, JsonOptions) ?? throw new ProvisioningException("PAYLOAD_INVALID", "Invalid IP expansion payload.");
        // Single throws unless exactly one NIC has the requested index and the external role, so a
        // missing or duplicated NIC stops the task before anything is inspected.
        var nic = envelope.Nics.Single(x => x.NicIndex == parameters.NicIndex && x.NetworkRole.Equals("external", StringComparison.OrdinalIgnoreCase));
        var actual = await InspectAsync(envelope.Vm,nic,ct);
        // An empty recorded id is rejected outright, so the check can never pass by matching two
        // blank values.
        if(string.IsNullOrWhiteSpace(envelope.Vm.HyperVVmId) || !actual.HyperVVmId.Equals(envelope.Vm.HyperVVmId,StringComparison.OrdinalIgnoreCase)) throw new ProvisioningException("IP_EXPANSION_IDENTITY_MISMATCH","The recorded VM identity must match the live VM.");
        // The comparison is exact and case-sensitive, so any state text other than "Running"
        // aborts before the guest is touched.
        if(actual.State != "Running") throw new ProvisioningException("IP_EXPANSION_VM_NOT_RUNNING","VM must remain running for IP expansion.");
        await progress(new("validating_ip_expansion_guest",20));
        string response;
        // Besides the addresses to add, the Windows worker gets the live MAC, the NIC's recorded
        // primary IP and the guest credentials.
        if(envelope.Vm.GuestOs.Equals("windows",StringComparison.OrdinalIgnoreCase)) response=await RunWindowsWorkerAsync(new{command="apply",vm=envelope.Vm.Name,vmId=envelope.Vm.HyperVVmId,nic=nic.AdapterName,actual=actual.MacAddress,expected=nic.IpAddress,username=envelope.Vm.AdminUsername,password=parameters.CurrentAdminPassword,desired=parameters.AdditionalIpAddresses},ct);
        else if(envelope.Vm.GuestOs.Equals("linux",StringComparison.OrdinalIgnoreCase)) response=await ApplyLinuxAsync(envelope.Vm,nic,actual,parameters,ct);
        else throw new ProvisioningException("IP_EXPANSION_GUEST_UNSUPPORTED","The guest does not support online IP expansion.");
        using(var document=JsonDocument.Parse(response))
        {
            // A missing success property counts as failure, while a present but non-boolean value
            // makes GetBoolean throw.
            if(!document.RootElement.TryGetProperty("success",out var success) || !success.GetBoolean())
            {
                // Only a literal true counts. A missing, false or other value is reported as
                // rollback not confirmed, which the message below turns into
                // manualReviewRequired=true.
                var rollback=document.RootElement.TryGetProperty("rollbackSucceeded",out var r)&&r.ValueKind==JsonValueKind.True;
                var code=document.RootElement.TryGetProperty("code",out var c)?c.GetString():null;
                // Guest codes in this list pass through unchanged. Any other code, or none,
                // collapses to IP_EXPANSION_GUEST_FAILED.
                var error=code is "IP_EXPANSION_GUEST_UNSUPPORTED" or "IP_EXPANSION_PRIMARY_MISMATCH" or "IP_EXPANSION_PREFIX_CONFLICT" or "IP_EXPANSION_PERSISTENCE_CONFLICT" or "IP_EXPANSION_GUEST_BUSY" or "IP_EXPANSION_STATIC_IP_REQUIRED"?code!:"IP_EXPANSION_GUEST_FAILED";
                throw new ProvisioningException(error,$"Guest IP expansion did not complete; rollbackSucceeded={rollback.ToString().ToLowerInvariant()}; manualReviewRequired={(!rollback).ToString().ToLowerInvariant()}.");
            }
            await progress(new("ip_expansion_verified",95));
            // GetProperty throws if a successful reply lacks a persistence field, so every guest
            // success reply must include it.
            return new ManagementResult("Running","ip-expand",actual.HyperVVmId,new{nic=nic.AdapterName,primary=nic.IpAddress,additional=parameters.AdditionalIpAddresses,idempotent=true,online=true,guestVerified=true,persistenceVerified=true,persistence=document.RootElement.GetProperty("persistence").GetString()});
        }
    }
    private async Task<string> RunWindowsWorkerAsync(object request,CancellationToken ct)
    {
        // The linked source fires on either the caller's token or a 90-second deadline. The catch
        // filter below tells the two apart by checking the caller's token.
        using var cancellation=CancellationTokenSource.CreateLinkedTokenSource(ct); cancellation.CancelAfter(TimeSpan.FromSeconds(90));
        var startInfo=new ProcessStartInfo("powershell.exe"){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardInputEncoding=new UTF8Encoding(false),StandardOutputEncoding=new UTF8Encoding(false),StandardErrorEncoding=new UTF8Encoding(false)};
        // The worker script is looked up in the same directory as the configured management
        // script.
        foreach(var a in new[]{"-NoProfile","-NonInteractive","-ExecutionPolicy","Bypass","-File",Path.Combine(Path.GetDirectoryName(options.ManagementScriptPath)!,"Invoke-ZenriZaIpExpansion.ps1")}) startInfo.ArgumentList.Add(a);
        using var process=Process.Start(startInfo) ?? throw new ProvisioningException("IP_EXPANSION_WORKER_START_FAILED","Unable to start the IP expansion worker.");
        // On cancellation or timeout, the whole process tree is killed. Errors from a process that
        // exits concurrently are swallowed.
        using var register=cancellation.Token.Register(()=>{try{if(!process.HasExited)process.Kill(true);}catch{}});
        try
        {
            await process.StandardInput.WriteAsync(JsonSerializer.Serialize(request,JsonOptions).AsMemory(), cancellation.Token);
            process.StandardInput.Close();
            // Both streams are read concurrently before waiting for exit, so a worker that fills
            // one pipe cannot stall while the other is undrained.
            var stdout=process.StandardOutput.ReadToEndAsync(cancellation.Token); var stderr=process.StandardError.ReadToEndAsync(cancellation.Token);
            await process.WaitForExitAsync(cancellation.Token);
            await stderr;
            // Stderr is drained but never reported, and any nonzero exit maps to one generic
            // error.
            if(process.ExitCode != 0) throw new ProvisioningException("IP_EXPANSION_WORKER_FAILED","Hyper-V network inspection or guest IP expansion failed; details suppressed. Reserved IPs require review.");
            return (await stdout).Trim();
        }
        catch(OperationCanceledException) when(!ct.IsCancellationRequested){throw new ProvisioningException("IP_EXPANSION_TIMEOUT","The IP expansion worker timed out after 90 seconds; guest state may require manual review.");}
    }
    private async Task<string> ApplyLinuxAsync(VmRecord vm,VmNicRecord nic,IpExpansionInventory actual,IpExpansionParameters parameters,CancellationToken ct)
    {
        // Only root over SSH with a recorded host-key fingerprint qualifies, and the string checks
        // are exact and case-sensitive.
        if(vm.AdminUsername != "root" || vm.RemoteProtocol != "ssh" || string.IsNullOrWhiteSpace(vm.SshHostKeyFingerprintSha256)) throw new ProvisioningException("IP_EXPANSION_GUEST_UNSUPPORTED","Linux expansion requires root SSH and a recorded SSH host key.");
        var script=await File.ReadAllTextAsync(Path.Combine(Path.GetDirectoryName(options.ManagementScriptPath)!,"Invoke-ZenriZaLinuxIpExpansion.py"),ct);
        var payload=JsonSerializer.Serialize(new { actual=actual.MacAddress, expected=nic.IpAddress, desired=parameters.AdditionalIpAddresses }, JsonOptions);
        // Connects to the NIC's primary address, so the guest must already answer there. The
        // 15-second timeout applies to the connection.
        var connection=new Renci.SshNet.ConnectionInfo(nic.IpAddress,vm.RemotePort,"root",new Renci.SshNet.PasswordAuthenticationMethod("root",parameters.CurrentAdminPassword)){Timeout=TimeSpan.FromSeconds(15)};
        using var client=new Renci.SshNet.SshClient(connection);
        // Lets the catch filters know whether the guest script may already have run.
        var started=false;
        // Builds the fingerprint as "SHA256:" plus the unpadded base64 of the key hash. The key is
        // trusted only if that text equals the recorded fingerprint byte for byte.
        client.HostKeyReceived += (_,args)=>{var observed="SHA256:"+Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(args.HostKey)).TrimEnd('=');args.CanTrust=System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(observed),Encoding.ASCII.GetBytes(vm.SshHostKeyFingerprintSha256));};
        try
        {
            await client.ConnectAsync(ct);
            // If neither interpreter exists, the shell prints a failure JSON and exits with status
            // 0, which RunAsync turns into IP_EXPANSION_GUEST_UNSUPPORTED. Otherwise the payload
            // travels base64-encoded on stdin, and the script is base64-decoded and executed by
            // Python.
            var command="p=$(command -v python3 || command -v /usr/libexec/platform-python || true); [ -n \"$p\" ] || { printf '%s' '{\"success\":false,\"code\":\"IP_EXPANSION_GUEST_UNSUPPORTED\",\"rollbackSucceeded\":true}'; exit 0; }; printf '%s' '"+Convert.ToBase64String(Encoding.UTF8.GetBytes(payload))+"' | \"$p\" -c \"import base64;exec(base64.b64decode('"+Convert.ToBase64String(Encoding.UTF8.GetBytes(script))+"'))\"";
            using var executed=client.CreateCommand(command);
            executed.CommandTimeout=TimeSpan.FromSeconds(90);
            // Set just before execution, so any later failure counts as an unknown guest outcome
            // rather than an SSH failure.
            started=true;
            // Execute is synchronous, and ct only keeps it from being scheduled. Once it is
            // running, CommandTimeout bounds the command.
            var output=await Task.Run(executed.Execute,ct);
            // A nonzero exit means the guest state is unconfirmed, not that the change failed
            // cleanly.
            if(executed.ExitStatus != 0) throw new ProvisioningException("IP_EXPANSION_MANUAL_REVIEW_REQUIRED","The Linux guest response could not be confirmed; guest IP state requires review.");
            return output.Trim();
        }
        // Once the script has started, a timeout, cancellation or dropped session leaves the guest
        // result unknown, so manual review is required.
        catch(ProvisioningException){throw;}catch when(started){throw new ProvisioningException("IP_EXPANSION_MANUAL_REVIEW_REQUIRED","The Linux guest response could not be confirmed; guest IP state requires review.");}catch{throw new ProvisioningException("IP_EXPANSION_SSH_FAILED","SSH authentication, host-key verification or IP expansion verification failed; credentials and guest output were suppressed.");}
    }
}
