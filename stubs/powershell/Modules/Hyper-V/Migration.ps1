# Stand-in for what Hyper-V and Windows remoting do between hosts (part of the Hyper-V stand-in,
# dot-sourced by Hyper-V.psm1): live migration with storage (Compare-VM, Move-VM), the import of an
# exported VM in place (Compare-VM -Path, Import-VM), a report VM's switch (Connect-VMNetworkAdapter),
# the host's live-migration setting (Enable-VMMigration, read back by Get-VMHost) and WinRM to another
# host (Test-WSMan, Invoke-Command -ComputerName).
# - Another host is another state folder of this stand-in. The hosts this one reaches by name are in
#   peers.json of its own state folder: {"items":[{"ComputerName":"HV-PEER","StateRoot":"/folder"}]},
#   written by whoever sets the hosts up (README). Work "on" a host runs in this process with
#   ZENRIZA_HYPERV_STATE and COMPUTERNAME of that host; the local COMPUTERNAME is this host.
# - A compatibility report holds a planned copy of the VM (VM, with its NetworkAdapters) and the
#   incompatibilities Hyper-V reports for it on the target host: 33012 for a switch the host lacks.
#   Connect-VMNetworkAdapter changes a planned adapter's switch; Move-VM and Import-VM check the
#   report again and refuse what is still incompatible.
# - Move-VM copies the VM's virtual hard disks to <DestinationStoragePath>/Virtual Hard Disks on the
#   destination, moves its record there (a running VM keeps running: live migration) and deletes the
#   source's disk files. Checkpoints are not moved (as Export-VM does not export them).
# - Import-VM registers an export where it lies (Compare-VM -Path <export>/Virtual Machines/<id>.vmcx
#   -Register); an export is portable, its disks are those in the Virtual Hard Disks folder beside.

$script:StateFiles.peers = 'Other Hyper-V hosts that this host reaches by name (WinRM, live migration) and the stand-in state folder of each'
$script:StateFiles.vmhost = 'Settings of this Hyper-V host (Enable-VMMigration)'

# Runs $HostWork with the state and computer name of host $HvComputerName, as work there would.
function Invoke-HvOnHost([string]$HvComputerName, [scriptblock]$HostWork) {
    if ($HvComputerName -eq $env:COMPUTERNAME) { return & $HostWork }
    $hvPeer = @((Read-HvState peers) | Where-Object { $_.ComputerName -eq $HvComputerName })[0]
    if (-not $hvPeer) {
        throw "WinRM cannot complete the operation. Verify that the specified computer name '$HvComputerName' is valid, that the computer is accessible over the network, and that a firewall exception for the WinRM service is enabled and allows access from this computer."
    }
    $hvSaved = $env:ZENRIZA_HYPERV_STATE, $env:COMPUTERNAME
    try {
        $env:ZENRIZA_HYPERV_STATE = $hvPeer.StateRoot
        $env:COMPUTERNAME = $hvPeer.ComputerName
        & $HostWork
    }
    finally { $env:ZENRIZA_HYPERV_STATE, $env:COMPUTERNAME = $hvSaved }
}

function Enable-VMMigration {
    [CmdletBinding()]
    param()
    Invoke-HvCmdlet $PSCmdlet { Update-HvState vmhost { param($settings) $settings.Clear(); $settings.Add([PSCustomObject]@{ VirtualMachineMigrationEnabled = $true }) } }
}

# Unauthenticated, as without -Authentication: the version stays hidden.
function Test-WSMan {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$ComputerName)
    Invoke-HvCmdlet $PSCmdlet {
        Invoke-HvOnHost $ComputerName {
            [PSCustomObject]@{ wsmid = 'http://schemas.dmtf.org/wbem/wsman/identity/1/wsmanidentity.xsd'; ProtocolVersion = 'http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd'; ProductVendor = 'Microsoft Corporation'; ProductVersion = 'OS: 0.0.0 SP: 0.0 Stack: 3.0' }
        }
    }
}

# Invoke-Command -ComputerName: the script block runs on that host as in a session of its own there.
function Invoke-HvRemoteCommand {
    [CmdletBinding()]
    param([Parameter(Mandatory)][string]$ComputerName, [Parameter(Mandatory, Position = 0)][scriptblock]$ScriptBlock, [object[]]$ArgumentList = @())
    Invoke-HvCmdlet $PSCmdlet {
        Invoke-HvOnHost $ComputerName {
            $ErrorActionPreference = 'Continue'
            & ([scriptblock]::Create($ScriptBlock.ToString())) @ArgumentList
        }
    }
}

# What Hyper-V on the report's target host finds incompatible in the planned VM.
function Get-HvIncompatibility($Report) {
    $switches = @(Invoke-HvOnHost $Report.Destination { @(Read-HvState switches) | ForEach-Object { $_.Name } })
    foreach ($adapter in @($Report.VM.NetworkAdapters | Where-Object { $_.SwitchName -and $switches -notcontains $_.SwitchName })) {
        [PSCustomObject]@{ Message = "Could not find Ethernet switch '$($adapter.SwitchName)'."; MessageId = 33012; Source = $adapter }
    }
}

function Assert-HvCompatible($Report) {
    $left = @(Get-HvIncompatibility $Report)
    if ($left.Count -gt 0) { throw "The operation cannot be performed due to configuration errors on $($Report.Destination): $($left.Message -join ' ') Use Compare-VM to repair the virtual machine." }
}

function Compare-VM {
    [CmdletBinding(DefaultParameterSetName = 'Move')]
    param(
        [Parameter(Mandatory, Position = 0, ParameterSetName = 'Move')][string]$Name,
        [Parameter(Mandatory, Position = 1, ParameterSetName = 'Move')][string]$DestinationHost,
        [Parameter(Mandatory, ParameterSetName = 'Move')][switch]$IncludeStorage,
        [Parameter(Mandatory, ParameterSetName = 'Move')][string]$DestinationStoragePath,
        [Parameter(Mandatory, ParameterSetName = 'Import')][string]$Path,
        [Parameter(Mandatory, ParameterSetName = 'Import')][switch]$Register)
    Invoke-HvCmdlet $PSCmdlet {
        if ($Path) {
            $planned = Get-Content -LiteralPath $Path -Raw -ErrorAction Stop | ConvertFrom-Json
            $root = Split-Path (Split-Path $Path -Parent) -Parent
            foreach ($drive in @($planned.HardDrives)) { $drive.Path = Join-Path $root "Virtual Hard Disks/$([IO.Path]::GetFileName($drive.Path))" }
            $planned.Path = Split-Path $root -Parent
            $report = [PSCustomObject]@{ OperationType = 'ImportVirtualMachine'; Destination = $env:COMPUTERNAME; Path = $Path; VM = $planned }
        }
        else {
            $planned = (Find-HvVm (Read-HvState vms) $Name)[0] | ConvertTo-Json -Depth 10 | ConvertFrom-Json
            $report = [PSCustomObject]@{ OperationType = 'MoveVirtualMachineAndStorage'; Destination = $DestinationHost; Path = $DestinationStoragePath; VM = $planned }
        }
        $report | Add-Member -NotePropertyName Incompatibilities -NotePropertyValue @(Get-HvIncompatibility $report) -PassThru
    }
}

function Connect-VMNetworkAdapter {
    [CmdletBinding()]
    param([Parameter(Mandatory)]$VMNetworkAdapter, [Parameter(Mandatory)][string]$SwitchName)
    Invoke-HvCmdlet $PSCmdlet { foreach ($adapter in @($VMNetworkAdapter)) { $adapter.SwitchName = $SwitchName } }
}

function Move-VM {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)]$CompatibilityReport)
    Invoke-HvCmdlet $PSCmdlet {
        $moved = $CompatibilityReport.VM
        $destination = $CompatibilityReport.Destination
        Assert-HvCompatible $CompatibilityReport
        foreach ($computer in @($env:COMPUTERNAME, $destination)) {
            if (-not (Invoke-HvOnHost $computer { (Get-VMHost -ErrorAction Stop).VirtualMachineMigrationEnabled })) {
                throw "Virtual machine migration operation for '$($moved.Name)' failed: $computer is not configured for virtual machine migration."
            }
        }
        if (Invoke-HvOnHost $destination { @(Read-HvState vms) | Where-Object { $_.Id -eq $moved.Id } }) {
            throw "Virtual machine migration operation for '$($moved.Name)' failed: a virtual machine with the identifier $($moved.Id) already exists on $destination."
        }
        $diskFolder = Join-Path $CompatibilityReport.Path 'Virtual Hard Disks'
        New-Item -ItemType Directory -Path $diskFolder -Force | Out-Null
        $sources = @()
        foreach ($drive in @($moved.HardDrives)) {
            $target = Join-Path $diskFolder ([IO.Path]::GetFileName($drive.Path))
            if (Test-Path -LiteralPath $target) { throw "Virtual machine migration operation for '$($moved.Name)' failed: '$target' already exists." }
            Copy-HvVhd $drive.Path $target
            $sources += $drive.Path
            $drive.Path = $target
        }
        $moved.Path = Split-Path $CompatibilityReport.Path -Parent
        $moved | Add-Member -NotePropertyName Snapshots -NotePropertyValue @() -Force
        Invoke-HvOnHost $destination { Update-HvState vms { param($vmItems) $vmItems.Add($moved) } }
        Update-HvState vms { param($vmItems) foreach ($vm in @($vmItems | Where-Object { $_.Id -eq $moved.Id })) { [void]$vmItems.Remove($vm) } }
        foreach ($source in $sources) { Remove-Item -LiteralPath $source -Force }
    }
}

function Import-VM {
    [CmdletBinding()]
    param([Parameter(Mandatory)]$CompatibilityReport)
    Invoke-HvCmdlet $PSCmdlet {
        $imported = $CompatibilityReport.VM
        Assert-HvCompatible $CompatibilityReport
        foreach ($drive in @($imported.HardDrives)) {
            if (-not (Test-Path -LiteralPath $drive.Path -PathType Leaf)) { throw "The virtual hard disk '$($drive.Path)' of '$($imported.Name)' does not exist." }
        }
        Update-HvState vms {
            param($vmItems)
            if ($vmItems | Where-Object { $_.Id -eq $imported.Id }) { throw "Failed to import '$($imported.Name)': the identifier $($imported.Id) is already in use." }
            $vmItems.Add($imported)
        }
        Get-VM -Id $imported.Id
    }
}

Export-ModuleMember -Function Enable-VMMigration, Test-WSMan, Compare-VM, Connect-VMNetworkAdapter, Move-VM, Import-VM
