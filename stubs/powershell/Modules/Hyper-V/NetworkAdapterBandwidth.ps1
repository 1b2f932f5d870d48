# Stand-in for Hyper-V's bandwidth setting of a VM network adapter (Set-VMNetworkAdapter
# -MaximumBandwidth, in bits per second; 0 is no limit): it lives on the adapter's record in
# vms.json as BandwidthSetting, which Get-VMNetworkAdapter reports.

function Set-VMNetworkAdapter {
    [CmdletBinding()]
    param([Parameter(Mandatory)]$VMNetworkAdapter, [Parameter(Mandatory)][ValidateRange(0, [long]::MaxValue)][long]$MaximumBandwidth)
    Invoke-HvCmdlet $PSCmdlet {
        foreach ($parent in @($VMNetworkAdapter)) {
            Update-HvVm $parent.VMName {
                param($vm)
                foreach ($adapter in (Get-HvAdapterRecord $vm $parent.Name)) {
                    $adapter | Add-Member -NotePropertyName BandwidthSetting -NotePropertyValue ([PSCustomObject]@{ MaximumBandwidth = $MaximumBandwidth }) -Force
                }
            }
        }
    }
}

Export-ModuleMember -Function Set-VMNetworkAdapter
