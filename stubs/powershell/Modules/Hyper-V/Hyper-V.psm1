# Stand-in for the Windows Hyper-V PowerShell module: only the cmdlets, parameters and properties
# that the project's scripts call. VMs and switches are JSON state under the folder named by
# $env:ZENRIZA_HYPERV_STATE (vms.json, switches.json; each file names what it stands for). A VHD is
# a real file: New-VHD makes a sparse file of the virtual size, Get-VHD reads the size and the
# allocated bytes back from the file. A started VM's guest answers its heartbeat after GuestBootSeconds.
# Get-VMHost reports the processors and memory of this machine.

$script:GuestBootSeconds = 2
$script:StateFiles = @{
    vms      = 'Hyper-V virtual machines: configuration, power state, hard disk drives, network adapters and checkpoints'
    switches = 'Hyper-V virtual switches'
}

function Get-HvStateRoot {
    $root = $env:ZENRIZA_HYPERV_STATE
    if ([string]::IsNullOrWhiteSpace($root)) { throw 'ZENRIZA_HYPERV_STATE is not set; it names the folder that holds the Hyper-V stand-in state.' }
    if (-not (Test-Path -LiteralPath $root)) { New-Item -ItemType Directory -Path $root -Force | Out-Null }
    $root
}

function Read-HvState([string]$Kind) {
    $path = Join-Path (Get-HvStateRoot) "$Kind.json"
    if (-not (Test-Path -LiteralPath $path)) { return , @() }
    , @((Get-Content -LiteralPath $path -Raw | ConvertFrom-Json).items)
}

# Runs $StateChange on the item list of one state file under an exclusive lock, writes the list back
# through a rename (readers never see a half-written file) and returns what $StateChange returned.
function Update-HvState([string]$StateKind, [scriptblock]$StateChange) {
    # Locals carry an hv prefix: $StateChange runs in this scope's child and reads its caller's
    # variables ($Path, $Name, ...) by name.
    $hvRoot = Get-HvStateRoot
    $hvDeadline = [DateTime]::UtcNow.AddSeconds(30)
    while ($true) {
        try { $hvLock = [IO.File]::Open((Join-Path $hvRoot '.lock'), 'OpenOrCreate', 'ReadWrite', 'None'); break }
        catch [IO.IOException] { if ([DateTime]::UtcNow -gt $hvDeadline) { throw }; Start-Sleep -Milliseconds 50 }
    }
    try {
        $hvItems = [Collections.Generic.List[object]]::new()
        foreach ($hvItem in (Read-HvState $StateKind)) { $hvItems.Add($hvItem) }
        $hvResult = & $StateChange $hvItems
        $hvFile = Join-Path $hvRoot "$StateKind.json"
        $hvDocument = [ordered]@{ standsInFor = $script:StateFiles[$StateKind]; items = $hvItems.ToArray() }
        [IO.File]::WriteAllText("$hvFile.tmp", (ConvertTo-Json -InputObject $hvDocument -Depth 10))
        [IO.File]::Move("$hvFile.tmp", $hvFile, $true)
        $hvResult
    }
    finally { $hvLock.Dispose() }
}

function Find-HvVm($Items, [string]$Name) {
    $found = @($Items | Where-Object { $_.Name -eq $Name })
    if ($found.Count -eq 0) { throw "Hyper-V was unable to find a virtual machine with name `"$Name`"." }
    $found
}

# Runs one VM change under the state lock; each VM that carries the name gets it, as with -VMName.
function Update-HvVm([string]$TargetVmName, [scriptblock]$VmChange) {
    Update-HvState vms { param($vmItems) foreach ($vmItem in (Find-HvVm $vmItems $TargetVmName)) { & $VmChange $vmItem } }
}

function Get-HvHeartbeat($Vm) {
    if ($Vm.State -ne 'Running') { return $null }
    $upMs = [DateTimeOffset]::UtcNow.ToUnixTimeMilliseconds() - [long]$Vm.StartedAtUnixMs
    if ($upMs -ge $script:GuestBootSeconds * 1000) { 'OkApplicationsUnknown' } else { 'NoContact' }
}

function New-HvDynamicMac {
    $bytes = [byte[]]::new(3)
    [Security.Cryptography.RandomNumberGenerator]::Fill($bytes)
    '00155D' + [BitConverter]::ToString($bytes).Replace('-', '')
}

# Real cmdlets report failures as errors that -ErrorAction decides on; so do these.
function Invoke-HvCmdlet($Cmdlet, [scriptblock]$Body) {
    try { & $Body } catch { $Cmdlet.WriteError($_) }
}

function Get-VM {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string[]]$Name, [string]$Id)
    Invoke-HvCmdlet $PSCmdlet {
        $all = Read-HvState vms
        $selected = if ($Name) { foreach ($n in $Name) { Find-HvVm $all $n } } elseif ($Id) { @($all | Where-Object { $_.Id -eq $Id }) } else { $all }
        if ($Id -and -not $selected) { throw "Hyper-V was unable to find a virtual machine with id `"$Id`"." }
        foreach ($vm in $selected) {
            [PSCustomObject]@{ Name = $vm.Name; Id = [guid]$vm.Id; State = $vm.State; Heartbeat = Get-HvHeartbeat $vm; Generation = [int]$vm.Generation; ProcessorCount = [long]$vm.ProcessorCount; MemoryAssigned = [long]$(if ($vm.State -eq 'Running') { $vm.MemoryStartup } else { 0 }) }
        }
    }
}

function New-VM {
    [CmdletBinding()]
    param(
        [Parameter(Mandatory, Position = 0)][string]$Name,
        [string]$Path,
        [ValidateSet(1, 2)][int16]$Generation = 1,
        [long]$MemoryStartupBytes = 1GB,
        [string]$VHDPath)
    Invoke-HvCmdlet $PSCmdlet {
        if ($VHDPath -and -not (Test-Path -LiteralPath $VHDPath -PathType Leaf)) { throw "The virtual hard disk '$VHDPath' does not exist." }
        if ($Path) { New-Item -ItemType Directory -Path (Join-Path $Path $Name) -Force | Out-Null }
        $drives = @()
        if ($VHDPath) {
            # A generation 2 VM boots from SCSI 0:0, a generation 1 VM from IDE 0:0.
            $drives = @([PSCustomObject]@{ ControllerType = $(if ($Generation -eq 2) { 'SCSI' } else { 'IDE' }); ControllerNumber = 0; ControllerLocation = 0; Path = $VHDPath })
        }
        $vm = [PSCustomObject]@{
            Name = $Name; Id = [guid]::NewGuid().ToString(); Path = $Path; Generation = $Generation; State = 'Off'; StartedAtUnixMs = 0
            ProcessorCount = 1; MemoryStartup = $MemoryStartupBytes; DynamicMemoryEnabled = $false; MemoryMinimum = 512MB; MemoryMaximum = 1TB
            SecureBoot = $(if ($Generation -eq 2) { 'On' } else { $null }); SecureBootTemplate = $(if ($Generation -eq 2) { 'MicrosoftWindows' } else { $null })
            AutomaticStartDelay = 0
            HardDrives = $drives
            NetworkAdapters = @([PSCustomObject]@{ Name = 'Network Adapter'; SwitchName = $null; MacAddress = '000000000000'; VlanMode = 'Untagged'; AccessVlanId = 0 })
        }
        Update-HvState vms { param($vmItems) $vmItems.Add($vm) }
        [PSCustomObject]@{ Name = $vm.Name; Id = [guid]$vm.Id; State = $vm.State; Heartbeat = $null }
    }
}

function Set-VM {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$Name, [Parameter(Mandatory)][int]$AutomaticStartDelay)
    Invoke-HvCmdlet $PSCmdlet { Update-HvVm $Name { param($vm) $vm.AutomaticStartDelay = $AutomaticStartDelay } }
}

function Start-VM {
    [CmdletBinding(DefaultParameterSetName = 'Name')]
    param([Parameter(Mandatory, Position = 0, ParameterSetName = 'Name')][string]$Name, [Parameter(Mandatory, ParameterSetName = 'VM')]$VM)
    if ($VM) { $Name = $VM.Name }
    Invoke-HvCmdlet $PSCmdlet {
        Update-HvVm $Name {
            param($vm)
            if ($vm.State -eq 'Running') { throw "'$($vm.Name)' is already running." }
            $vm.State = 'Running'
            $vm.StartedAtUnixMs = [DateTimeOffset]::UtcNow.ToUnixTimeMilliseconds()
            # Hyper-V hands out dynamic MAC addresses from its own range at the first start.
            foreach ($adapter in @($vm.NetworkAdapters)) { if ($adapter.MacAddress -eq '000000000000') { $adapter.MacAddress = New-HvDynamicMac } }
        }
        Start-HvWindowsGuest $Name
        Start-HvLinuxGuest $Name
    }
}

function Stop-VM {
    [CmdletBinding(DefaultParameterSetName = 'Name')]
    param([Parameter(Mandatory, Position = 0, ParameterSetName = 'Name')][string]$Name, [Parameter(Mandatory, ParameterSetName = 'VM')]$VM, [switch]$TurnOff, [switch]$Shutdown, [switch]$Force)
    if ($VM) { $Name = $VM.Name }
    Invoke-HvCmdlet $PSCmdlet {
        Update-HvVm $Name {
            param($vm)
            # Without -TurnOff the guest is asked to shut down, which only a guest that answers its heartbeat does.
            if (-not $TurnOff -and $vm.State -eq 'Running' -and (Get-HvHeartbeat $vm) -notlike 'Ok*') { throw "'$($vm.Name)' could not shut down: its guest does not answer the shutdown integration service." }
            $vm.State = 'Off'; $vm.StartedAtUnixMs = 0
        }
        Stop-HvLinuxGuest $Name
    }
}

function Remove-VM {
    [CmdletBinding(DefaultParameterSetName = 'Name')]
    param([Parameter(Mandatory, Position = 0, ParameterSetName = 'Name')][string]$Name, [Parameter(Mandatory, ParameterSetName = 'VM')]$VM, [switch]$Force)
    if ($VM) { $Name = $VM.Name }
    Invoke-HvCmdlet $PSCmdlet {
        Update-HvState vms {
            param($vmItems)
            foreach ($vm in (Find-HvVm $vmItems $Name)) {
                if ($vm.State -ne 'Off') { throw "'$($vm.Name)' must be turned off before it is removed." }
                Remove-HvLinuxGuest $vm
                [void]$vmItems.Remove($vm)
            }
        }
    }
}

function Get-VMProcessor {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$VMName)
    Invoke-HvCmdlet $PSCmdlet { foreach ($vm in (Find-HvVm (Read-HvState vms) $VMName)) { [PSCustomObject]@{ VMName = $vm.Name; Count = [long]$vm.ProcessorCount } } }
}

function Set-VMProcessor {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$VMName, [Parameter(Mandatory)][long]$Count)
    Invoke-HvCmdlet $PSCmdlet {
        Update-HvVm $VMName { param($vm) if ($vm.State -ne 'Off') { throw "The processor count of '$($vm.Name)' can only change while it is off." }; $vm.ProcessorCount = $Count }
    }
}

function Get-VMMemory {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$VMName)
    Invoke-HvCmdlet $PSCmdlet {
        foreach ($vm in (Find-HvVm (Read-HvState vms) $VMName)) {
            [PSCustomObject]@{ VMName = $vm.Name; Startup = [long]$vm.MemoryStartup; DynamicMemoryEnabled = [bool]$vm.DynamicMemoryEnabled; Minimum = [long]$vm.MemoryMinimum; Maximum = [long]$vm.MemoryMaximum }
        }
    }
}

function Set-VMFirmware {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$VMName, [ValidateSet('On', 'Off')][string]$EnableSecureBoot, [string]$SecureBootTemplate)
    Invoke-HvCmdlet $PSCmdlet {
        Update-HvVm $VMName {
            param($vm)
            if ($vm.Generation -ne 2) { throw "'$($vm.Name)' is a generation 1 virtual machine and has no UEFI firmware settings." }
            if ($EnableSecureBoot) { $vm.SecureBoot = $EnableSecureBoot }
            if ($SecureBootTemplate) { $vm.SecureBootTemplate = $SecureBootTemplate }
        }
    }
}

function Get-VMNetworkAdapter {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$VMName, [string]$Name)
    Invoke-HvCmdlet $PSCmdlet {
        foreach ($vm in (Find-HvVm (Read-HvState vms) $VMName)) {
            foreach ($adapter in @($vm.NetworkAdapters | Where-Object { -not $Name -or $_.Name -eq $Name })) {
                [PSCustomObject]@{ VMName = $vm.Name; Name = $adapter.Name; SwitchName = $adapter.SwitchName; MacAddress = $adapter.MacAddress; BandwidthSetting = $adapter.BandwidthSetting; Status = @(if ($vm.State -eq 'Running') { 'Ok' }); IsManagementOs = $false }
            }
        }
    }
}

function Add-VMNetworkAdapter {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$VMName, [Parameter(Mandatory)][string]$Name, [string]$SwitchName)
    Invoke-HvCmdlet $PSCmdlet {
        if ($SwitchName -and -not (@(Read-HvState switches) | Where-Object { $_.Name -eq $SwitchName })) {
            throw "Hyper-V was unable to find a virtual switch with name `"$SwitchName`"."
        }
        Update-HvVm $VMName {
            param($vm)
            $vm.NetworkAdapters = @($vm.NetworkAdapters) + [PSCustomObject]@{ Name = $Name; SwitchName = $SwitchName; MacAddress = $(if ($vm.State -eq 'Running') { New-HvDynamicMac } else { '000000000000' }); VlanMode = 'Untagged'; AccessVlanId = 0 }
        }
    }
}

function Remove-VMNetworkAdapter {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$VMName, [Parameter(Mandatory)][string]$Name)
    Invoke-HvCmdlet $PSCmdlet {
        Update-HvVm $VMName {
            param($vm)
            if (-not (@($vm.NetworkAdapters) | Where-Object { $_.Name -eq $Name })) { throw "'$($vm.Name)' has no network adapter named `"$Name`"." }
            $vm.NetworkAdapters = @($vm.NetworkAdapters | Where-Object { $_.Name -ne $Name })
        }
    }
}

function Set-VMNetworkAdapterVlan {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$VMName, [Parameter(Mandatory)][string]$VMNetworkAdapterName, [switch]$Access, [int]$VlanId)
    Invoke-HvCmdlet $PSCmdlet {
        if (-not $Access) { throw 'Only -Access VLAN mode is available.' }
        if ($VlanId -lt 1 -or $VlanId -gt 4094) { throw "VLAN id $VlanId is outside 1-4094." }
        Update-HvVm $VMName {
            param($vm)
            $adapters = @($vm.NetworkAdapters | Where-Object { $_.Name -eq $VMNetworkAdapterName })
            if ($adapters.Count -eq 0) { throw "'$($vm.Name)' has no network adapter named `"$VMNetworkAdapterName`"." }
            foreach ($adapter in $adapters) { $adapter.VlanMode = 'Access'; $adapter.AccessVlanId = $VlanId }
        }
    }
}

function Get-VMHardDiskDrive {
    [CmdletBinding(DefaultParameterSetName = 'Name')]
    param([Parameter(Mandatory, Position = 0, ParameterSetName = 'Name')][string]$VMName, [Parameter(Mandatory, ParameterSetName = 'VM')]$VM)
    if ($VM) { $VMName = $VM.Name }
    Invoke-HvCmdlet $PSCmdlet {
        foreach ($vm in (Find-HvVm (Read-HvState vms) $VMName)) {
            foreach ($drive in @($vm.HardDrives)) {
                [PSCustomObject]@{ VMName = $vm.Name; ControllerType = $drive.ControllerType; ControllerNumber = [int]$drive.ControllerNumber; ControllerLocation = [int]$drive.ControllerLocation; Path = $drive.Path }
            }
        }
    }
}

function Add-VMHardDiskDrive {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$VMName, [ValidateSet('IDE', 'SCSI')][string]$ControllerType = 'IDE', [Parameter(Mandatory)][string]$Path)
    Invoke-HvCmdlet $PSCmdlet {
        if (-not (Test-Path -LiteralPath $Path -PathType Leaf)) { throw "The virtual hard disk '$Path' does not exist." }
        Update-HvVm $VMName {
            param($vm)
            if ($ControllerType -eq 'IDE' -and $vm.Generation -eq 2) { throw "'$($vm.Name)' is a generation 2 virtual machine and has no IDE controller." }
            # The disk takes the first free location of controller 0 (IDE 0-1, SCSI 0-63).
            $used = @(@($vm.HardDrives) + @($vm.DvdDrives) | Where-Object { $_ } | Where-Object { $_.ControllerType -eq $ControllerType -and $_.ControllerNumber -eq 0 } | ForEach-Object { [int]$_.ControllerLocation })
            $location = 0
            while ($used -contains $location) { $location++ }
            if ($location -ge $(if ($ControllerType -eq 'IDE') { 2 } else { 64 })) { throw "$ControllerType controller 0 of '$($vm.Name)' has no free location." }
            $vm.HardDrives = @($vm.HardDrives) + [PSCustomObject]@{ ControllerType = $ControllerType; ControllerNumber = 0; ControllerLocation = $location; Path = $Path }
        }
    }
}

function Get-VHD {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$Path)
    Invoke-HvCmdlet $PSCmdlet {
        if (-not (Test-Path -LiteralPath $Path -PathType Leaf)) { throw "The virtual hard disk '$Path' does not exist." }
        $file = Get-Item -LiteralPath $Path
        # The allocated bytes of the sparse file stand for the physical size of a dynamic VHD.
        $blocks = (& stat -c '%b %B' -- $file.FullName) -split ' '
        [PSCustomObject]@{ Path = $file.FullName; VhdType = 'Dynamic'; Size = [long]$file.Length; FileSize = [long]$blocks[0] * [long]$blocks[1] }
    }
}

function New-VHD {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$Path, [Parameter(Mandatory)][uint64]$SizeBytes, [switch]$Dynamic)
    Invoke-HvCmdlet $PSCmdlet {
        if (-not $Dynamic) { throw 'Only -Dynamic virtual hard disks are available.' }
        $stream = [IO.File]::Open($Path, 'CreateNew', 'Write', 'None')
        try { $stream.SetLength([long]$SizeBytes) } finally { $stream.Dispose() }
        Get-VHD -Path $Path -ErrorAction Stop
    }
}

function Resize-VHD {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$Path, [Parameter(Mandatory)][uint64]$SizeBytes)
    Invoke-HvCmdlet $PSCmdlet {
        if (-not (Test-Path -LiteralPath $Path -PathType Leaf)) { throw "The virtual hard disk '$Path' does not exist." }
        $stream = [IO.File]::Open($Path, 'Open', 'Write', 'None')
        try {
            if ([long]$SizeBytes -lt $stream.Length) { throw "The virtual hard disk '$Path' cannot shrink below its current size." }
            $stream.SetLength([long]$SizeBytes)
        }
        finally { $stream.Dispose() }
    }
}

function Get-VMSwitch {
    [CmdletBinding()]
    param([Parameter(Position = 0)][string]$Name)
    Invoke-HvCmdlet $PSCmdlet {
        $found = @((Read-HvState switches) | Where-Object { -not $Name -or $_.Name -eq $Name })
        if ($Name -and $found.Count -eq 0) { throw "Hyper-V was unable to find a virtual switch with name `"$Name`"." }
        foreach ($item in $found) { [PSCustomObject]@{ Name = $item.Name; SwitchType = $item.SwitchType; NetAdapterInterfaceDescription = $item.NetAdapterInterfaceDescription } }
    }
}

# This machine's processors and memory; the default folders of VMs and VHDs lie in the state folder.
function Get-VMHost {
    [CmdletBinding()]
    param()
    Invoke-HvCmdlet $PSCmdlet {
        $root = Get-HvStateRoot
        [PSCustomObject]@{
            LogicalProcessorCount = [Environment]::ProcessorCount
            MemoryCapacity = [long](Get-CimInstance -ClassName Win32_ComputerSystem -ErrorAction Stop).TotalPhysicalMemory
            VirtualMachinePath = Join-Path $root 'Virtual Machines'
            VirtualHardDiskPath = Join-Path $root 'Virtual Hard Disks'
            # Off until Enable-VMMigration (Migration.ps1); authentication and performance keep Hyper-V's defaults.
            VirtualMachineMigrationEnabled = [bool]@(Read-HvState vmhost)[0].VirtualMachineMigrationEnabled
            VirtualMachineMigrationAuthenticationType = 'CredSSP'
            VirtualMachineMigrationPerformanceOption = 'Compression'
        }
    }
}

# An external switch (-NetAdapterName) records the adapter it binds (its description, from
# Get-NetAdapter) and whether the host shares it; this machine's own adapter is left as it is.
function New-VMSwitch {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$Name, [Parameter(Mandatory, ParameterSetName = 'SwitchType')][ValidateSet('Internal', 'Private')][string]$SwitchType,
        [Parameter(Mandatory, ParameterSetName = 'NetAdapterName')][string]$NetAdapterName, [Parameter(ParameterSetName = 'NetAdapterName')][bool]$AllowManagementOS = $true)
    Invoke-HvCmdlet $PSCmdlet {
        $newSwitch = [PSCustomObject]@{ Name = $Name; Id = [guid]::NewGuid().ToString(); SwitchType = $SwitchType }
        if ($NetAdapterName) {
            $newSwitch.SwitchType = 'External'
            $newSwitch | Add-Member NetAdapterInterfaceDescription (Get-NetAdapter -Name $NetAdapterName -ErrorAction Stop).InterfaceDescription
            $newSwitch | Add-Member AllowManagementOS $AllowManagementOS
        }
        Update-HvState switches {
            param($switchItems)
            if ($switchItems | Where-Object { $_.Name -eq $Name }) { throw "A virtual switch named `"$Name`" already exists." }
            $switchItems.Add($newSwitch)
        }
        $newSwitch
    }
}

# The other parts of the stand-in lie beside this file, one area a file, each exporting its own cmdlets.
foreach ($part in Get-ChildItem -LiteralPath $PSScriptRoot -Filter '*.ps1') { . $part.FullName }

Export-ModuleMember -Function Get-VM, New-VM, Set-VM, Start-VM, Stop-VM, Remove-VM, Get-VMProcessor, Set-VMProcessor, Get-VMMemory,
    Set-VMFirmware, Get-VMNetworkAdapter, Add-VMNetworkAdapter, Remove-VMNetworkAdapter, Set-VMNetworkAdapterVlan,
    Get-VMHardDiskDrive, Add-VMHardDiskDrive, Get-VHD, New-VHD, Resize-VHD, Get-VMSwitch, New-VMSwitch, Get-VMHost
