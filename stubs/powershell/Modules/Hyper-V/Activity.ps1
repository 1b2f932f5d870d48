# Stand-in for what Hyper-V reports of a VM's activity: Get-VMNetworkAdapterStatistics, and for the
# CimCmdlets stand-in the instances of Hyper-V's CIM classes that the agent's queries read
# (root/virtualization/v2 Msvm_ComputerSystem; the performance counters of virtual processors,
# dynamic memory and virtual network adapters). Every figure is what the VM's guest really used on
# this machine (Read-HvGuestCounters): a VM whose guest runs nothing here reports no activity.

# What the guest of a stand-in VM has used so far. A guest runs as the processes of the network
# namespace that its VM record names (GuestNetns) and reaches its switch through the host end of the
# veth that its adapter record names (HostInterface); a VM without them runs nothing on this machine.
function Read-HvGuestCounters($Vm) {
    $running = $Vm.State -eq 'Running'
    $cpuTicks = 0L; $rssPages = 0L; $ticksPerSecond = 100L; $pageSize = 4096L
    if ($running -and $Vm.PSObject.Properties['GuestNetns'] -and $Vm.GuestNetns) {
        $ticksPerSecond = [long](& getconf CLK_TCK); $pageSize = [long](& getconf PAGESIZE)
        foreach ($processId in @(& ip netns pids ([string]$Vm.GuestNetns) 2>$null)) {
            $stat = Get-Content -LiteralPath "/proc/$processId/stat" -Raw -ErrorAction SilentlyContinue
            if (-not $stat) { continue }
            # The fields after the command name start at field 3: utime 14, stime 15, rss 24 (proc(5)).
            $fields = $stat.Substring($stat.LastIndexOf(')') + 2).Split(' ')
            $cpuTicks += [long]$fields[11] + [long]$fields[12]
            $rssPages += [long]$fields[21]
        }
    }
    $adapters = @{}
    foreach ($adapter in @($Vm.NetworkAdapters)) {
        $sent = 0L; $received = 0L
        $statistics = if ($running -and $adapter.PSObject.Properties['HostInterface']) { "/sys/class/net/$($adapter.HostInterface)/statistics" }
        if ($statistics -and (Test-Path -LiteralPath $statistics)) {
            # What the host end of the veth receives, the guest sent; what it sends, the guest received.
            $sent = [long](Get-Content -LiteralPath "$statistics/rx_bytes")
            $received = [long](Get-Content -LiteralPath "$statistics/tx_bytes")
        }
        $adapters[$adapter.Name] = [pscustomobject]@{ BytesSent = $sent; BytesReceived = $received }
    }
    [pscustomobject]@{ CpuSeconds = $cpuTicks / $ticksPerSecond; MemoryBytes = $rssPages * $pageSize; Adapters = $adapters }
}

# Each running VM with its guest's counters; -Rates adds what they grew by per second, measured over
# one second as Windows formats its counters (the second is waited only when some guest used anything).
function Measure-HvGuests([switch]$Rates) {
    $measured = @(foreach ($vm in (Read-HvState vms)) { if ($vm.State -eq 'Running') { [pscustomobject]@{ Vm = $vm; Now = Read-HvGuestCounters $vm; PerSecond = $null } } })
    if (-not $Rates) { return $measured }
    $active = $measured | Where-Object { $_.Now.CpuSeconds -gt 0 -or @($_.Now.Adapters.Values | Where-Object { $_.BytesSent -or $_.BytesReceived }).Count -gt 0 }
    if ($active) { Start-Sleep -Seconds 1 }
    foreach ($item in $measured) {
        $later = if ($active) { Read-HvGuestCounters $item.Vm } else { $item.Now }
        $adapters = @{}
        foreach ($name in $later.Adapters.Keys) {
            $adapters[$name] = [pscustomobject]@{
                BytesSent = [Math]::Max(0L, $later.Adapters[$name].BytesSent - $item.Now.Adapters[$name].BytesSent)
                BytesReceived = [Math]::Max(0L, $later.Adapters[$name].BytesReceived - $item.Now.Adapters[$name].BytesReceived)
            }
        }
        $item.PerSecond = [pscustomobject]@{ CpuSeconds = [Math]::Max(0.0, $later.CpuSeconds - $item.Now.CpuSeconds); Adapters = $adapters }
        $item.Now = $later
    }
    $measured
}

# The instances of one of Hyper-V's CIM classes, for the CimCmdlets stand-in's Get-CimInstance.
function Get-HvCimInstance {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$Namespace, [Parameter(Mandatory)][string]$ClassName)
    $classNamespace = if ($ClassName -like 'Msvm_*') { 'root/virtualization/v2' } else { 'root/cimv2' }
    if ($Namespace.Replace('\', '/') -ne $classNamespace) { throw "Invalid class: $ClassName is not in namespace $Namespace." }
    switch ($ClassName) {
        'Msvm_ComputerSystem' {
            foreach ($vm in (Read-HvState vms)) {
                $enabledState = switch ($vm.State) { 'Running' { 2 } 'Off' { 3 } 'Paused' { 32768 } 'Saved' { 32769 } default { 0 } }
                [PSCustomObject]@{ ElementName = $vm.Name; Name = ([string]$vm.Id).ToUpperInvariant(); EnabledState = [uint16]$enabledState }
            }
        }
        'Win32_PerfFormattedData_HvStats_HyperVHypervisorVirtualProcessor' {
            # The guest's processes are not bound to a virtual processor; each shows the average load.
            foreach ($item in (Measure-HvGuests -Rates)) {
                $count = [Math]::Max(1, [int]$item.Vm.ProcessorCount)
                $percent = [uint64][Math]::Min(100, [Math]::Round(100 * $item.PerSecond.CpuSeconds / $count))
                foreach ($index in 0..($count - 1)) { [PSCustomObject]@{ Name = "$($item.Vm.Name):Hv VP $index"; PercentTotalRunTime = $percent } }
            }
        }
        'Win32_PerfFormattedData_BalancerStats_HyperVDynamicMemoryVM' {
            # Memory in MB; what the guest's processes hold resident is in use, the rest available.
            foreach ($item in (Measure-HvGuests)) {
                $visible = [long][Math]::Floor([long]$item.Vm.MemoryStartup / 1MB)
                $used = [long][Math]::Ceiling($item.Now.MemoryBytes / 1MB)
                [PSCustomObject]@{ Name = $item.Vm.Name; GuestVisiblePhysicalMemory = [uint64]$visible; GuestAvailableMemory = [uint64][Math]::Max(0L, $visible - $used) }
            }
        }
        { $_ -in 'Win32_PerfRawData_NvspNicStats_HyperVVirtualNetworkAdapter', 'Win32_PerfFormattedData_NvspNicStats_HyperVVirtualNetworkAdapter' } {
            # Raw counters are the bytes so far, formatted ones the bytes of the last second.
            $formatted = $ClassName -like 'Win32_PerfFormattedData_*'
            foreach ($item in (Measure-HvGuests -Rates:$formatted)) {
                $counters = if ($formatted) { $item.PerSecond.Adapters } else { $item.Now.Adapters }
                $index = 0
                foreach ($adapter in @($item.Vm.NetworkAdapters)) {
                    [PSCustomObject]@{
                        Name = '{0}_{1}_{2}--{3}' -f $item.Vm.Name, $adapter.Name, ([string]$item.Vm.Id).ToUpperInvariant(), $index++
                        BytesSentPersec = [uint64]$counters[$adapter.Name].BytesSent
                        BytesReceivedPersec = [uint64]$counters[$adapter.Name].BytesReceived
                    }
                }
            }
        }
        default { throw "Invalid class: $ClassName" }
    }
}

function Get-VMNetworkAdapterStatistics {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$VMName, [Parameter(Mandatory)][string]$VMNetworkAdapterName)
    Invoke-HvCmdlet $PSCmdlet {
        foreach ($vm in (Find-HvVm (Read-HvState vms) $VMName)) {
            $counters = (Read-HvGuestCounters $vm).Adapters[$VMNetworkAdapterName]
            if (-not $counters) { throw "'$($vm.Name)' has no network adapter named `"$VMNetworkAdapterName`"." }
            [PSCustomObject]@{ VMName = $vm.Name; Name = $VMNetworkAdapterName; BytesSent = $counters.BytesSent; BytesReceived = $counters.BytesReceived }
        }
    }
}

Export-ModuleMember -Function Get-HvCimInstance, Get-VMNetworkAdapterStatistics
