# Stand-in for Hyper-V's extended port ACLs of a VM network adapter (Add-, Get- and
# Remove-VMNetworkAdapterExtendedAcl): each adapter's entries live on its record in vms.json
# (ExtendedAcls). As in Hyper-V, an entry is known by its direction and weight, which are unique on
# an adapter.

function Get-HvAdapterRecord($Vm, [string]$AdapterName) {
    $found = @($Vm.NetworkAdapters | Where-Object { $_.Name -eq $AdapterName })
    if ($found.Count -eq 0) { throw "'$($Vm.Name)' has no network adapter named `"$AdapterName`"." }
    $found
}

function Get-HvAdapterAcl($Adapter) { @($Adapter.ExtendedAcls | Where-Object { $null -ne $_ }) }

function Add-VMNetworkAdapterExtendedAcl {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory)]$VMNetworkAdapter,
        [Parameter(Mandatory)][ValidateSet('Allow', 'Deny', 'Meter')][string]$Action,
        [Parameter(Mandatory)][ValidateSet('Inbound', 'Outbound')][string]$Direction,
        [Parameter(Mandatory)][ValidateRange(1, 65535)][int]$Weight,
        [string]$RemoteIPAddress,
        [string]$LocalPort,
        [string]$RemotePort,
        [string]$Protocol,
        [bool]$Stateful = $false)
    Invoke-HvCmdlet $PSCmdlet {
        # Hyper-V reports the action and direction in their own spelling, whatever the caller wrote.
        $entry = [PSCustomObject]@{
            Action = (@('Allow', 'Deny', 'Meter') -eq $Action)[0]
            Direction = (@('Inbound', 'Outbound') -eq $Direction)[0]
            RemoteIPAddress = $RemoteIPAddress; LocalPort = $LocalPort; RemotePort = $RemotePort; Protocol = $Protocol
            Weight = $Weight; Stateful = $Stateful
        }
        foreach ($parent in @($VMNetworkAdapter)) {
            Update-HvVm $parent.VMName {
                param($vm)
                foreach ($adapter in (Get-HvAdapterRecord $vm $parent.Name)) {
                    $acls = Get-HvAdapterAcl $adapter
                    if ($acls | Where-Object { $_.Direction -eq $entry.Direction -and [int]$_.Weight -eq $Weight }) {
                        throw "Adapter `"$($adapter.Name)`" of '$($vm.Name)' already has an $($entry.Direction) ACL of weight $Weight."
                    }
                    $adapter | Add-Member -NotePropertyName ExtendedAcls -NotePropertyValue (@($acls) + $entry) -Force
                }
            }
        }
    }
}

function Get-VMNetworkAdapterExtendedAcl {
    [CmdletBinding()]
    param([Parameter(Mandatory)]$VMNetworkAdapter)
    Invoke-HvCmdlet $PSCmdlet {
        $all = Read-HvState vms
        foreach ($parent in @($VMNetworkAdapter)) {
            foreach ($vm in (Find-HvVm $all $parent.VMName)) {
                foreach ($adapter in (Get-HvAdapterRecord $vm $parent.Name)) {
                    foreach ($acl in (Get-HvAdapterAcl $adapter)) {
                        [PSCustomObject]@{
                            VMName = $vm.Name; ParentAdapter = $parent; Action = $acl.Action; Direction = $acl.Direction
                            RemoteIPAddress = $acl.RemoteIPAddress; LocalPort = $acl.LocalPort; RemotePort = $acl.RemotePort
                            Protocol = $acl.Protocol; Weight = [int]$acl.Weight; Stateful = [bool]$acl.Stateful
                        }
                    }
                }
            }
        }
    }
}

function Remove-VMNetworkAdapterExtendedAcl {
    [CmdletBinding()]
    param([Parameter(Mandatory, ValueFromPipeline)]$InputObject)
    process {
        Invoke-HvCmdlet $PSCmdlet {
            Update-HvVm $InputObject.VMName {
                param($vm)
                foreach ($adapter in (Get-HvAdapterRecord $vm $InputObject.ParentAdapter.Name)) {
                    $acls = Get-HvAdapterAcl $adapter
                    $kept = @($acls | Where-Object { $_.Direction -ne $InputObject.Direction -or [int]$_.Weight -ne [int]$InputObject.Weight })
                    if ($kept.Count -eq $acls.Count) { throw "Adapter `"$($adapter.Name)`" of '$($vm.Name)' has no $($InputObject.Direction) ACL of weight $($InputObject.Weight)." }
                    $adapter.ExtendedAcls = $kept
                }
            }
        }
    }
}

Export-ModuleMember -Function Add-VMNetworkAdapterExtendedAcl, Get-VMNetworkAdapterExtendedAcl, Remove-VMNetworkAdapterExtendedAcl
