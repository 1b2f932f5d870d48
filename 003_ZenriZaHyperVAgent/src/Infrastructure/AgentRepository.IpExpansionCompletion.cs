/*
 * Records the completion of an ip-expand task in one SQLite transaction. It loads the NIC the task
 * targets, merges the requested additional addresses into that NIC's stored list, writes the list
 * back, updates the VM's timestamp and marks the task succeeded with the given result. It then
 * checks the NIC's non-primary rows in vm_nic_ip_addresses against the merged list. Only if every
 * row matches does it mark the VM's earlier failed ip-expand tasks as reconciled.
 */
using System.Data;
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Text.Json;
using ZenriZa.HyperV.Agent.Contracts;
using Microsoft.Data.Sqlite;

namespace ZenriZa.HyperV.Agent.Infrastructure;

public sealed partial class AgentRepository
{
    public async Task AttachIpExpansionAsync(string taskId, IpExpansionParameters parameters, string resultJson, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction(false);
        VmNicRecord nic;
        var nicCommand = connection.CreateCommand();
        nicCommand.Transaction = transaction;
        // The join matches only a task whose action is 'ip-expand'. A wrong task id, another
        // action or a missing NIC index returns no row, and the throw below aborts before anything
        // is written.
        nicCommand.CommandText = "SELECT n.* FROM vm_nics n JOIN tasks t ON t.vm_id=n.vm_id WHERE t.id=$task AND t.action='ip-expand' AND n.nic_index=$nic";
        nicCommand.Parameters.AddWithValue("$task", taskId);
        nicCommand.Parameters.AddWithValue("$nic", parameters.NicIndex);
        await using(var nicReader = await nicCommand.ExecuteReaderAsync(cancellationToken))
        {
            if(!await nicReader.ReadAsync(cancellationToken))
            {
                throw new InvalidOperationException("IP expansion target NIC is missing.");
            }
            nic = ReadVmNic(nicReader);
        }
        var merged = nic.AdditionalIpAddresses.Concat(parameters.AdditionalIpAddresses)
            .GroupBy(item => item.IpAddress)
            .Select(item => item.First())
            .ToArray();
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
UPDATE vm_nics SET additional_ip_addresses_json=$ips WHERE vm_id=$vm AND nic_index=$nic;
UPDATE vms SET updated_at=$now WHERE id=$vm;
UPDATE tasks SET status='succeeded',stage='completed',progress=100,result_json=$result,error_code=NULL,error_message=NULL,updated_at=$now WHERE id=$task;
""";
        command.Parameters.AddWithValue("$ips", JsonSerializer.Serialize(merged));
        command.Parameters.AddWithValue("$vm", nic.VmId);
        command.Parameters.AddWithValue("$nic", nic.NicIndex);
        command.Parameters.AddWithValue("$task", taskId);
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$result", resultJson);
        await command.ExecuteNonQueryAsync(cancellationToken);
        var addressCommand = connection.CreateCommand();
        addressCommand.Transaction = transaction;
        addressCommand.CommandText = "SELECT ip_address,prefix_length FROM vm_nic_ip_addresses WHERE vm_id=$vm AND nic_index=$nic AND is_primary=0";
        addressCommand.Parameters.AddWithValue("$vm", nic.VmId);
        addressCommand.Parameters.AddWithValue("$nic", nic.NicIndex);
        var consistent = true;
        await using(var reader = await addressCommand.ExecuteReaderAsync(cancellationToken))
        {
            while(await reader.ReadAsync(cancellationToken))
            {
                // A row passes only if both address and prefix length match a merged entry. When
                // there are no rows, consistent stays true.
                if(!(merged.Any(item => item.IpAddress == reader.GetString(0) && item.PrefixLength == reader.GetInt32(1))))
                {
                    consistent = false;
                }
            }
        }
        if(consistent)
        {
            var pendingCommand = connection.CreateCommand();
            pendingCommand.Transaction = transaction;
            // This touches every failed ip-expand task of the VM, not only the current one. The
            // stage filter skips tasks already reconciled.
            pendingCommand.CommandText = "UPDATE tasks SET stage='failed_reconciled' WHERE vm_id=$vm AND action='ip-expand' AND status='failed' AND stage<>'failed_reconciled'";
            pendingCommand.Parameters.AddWithValue("$vm", nic.VmId);
            await pendingCommand.ExecuteNonQueryAsync(cancellationToken);
        }
        // If an exception or cancellation stops execution before this point, disposing the
        // uncommitted transaction discards every update above.
        await transaction.CommitAsync(cancellationToken);
    }
}
