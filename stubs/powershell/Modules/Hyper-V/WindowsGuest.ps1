# Stand-in for a VM's Windows guest and the host's ways into it (part of the Hyper-V stand-in):
# - Mount-VHD/Dismount-VHD attach a VHD to this host; the disk's Windows volume is the folder
#   "<vhd>.volume" beside the VHD file, reported by Get-Partition (Windows' Storage module) as the
#   access path of the disk's one Basic partition. Attached disks and their numbers: disks.json.
# - The guest: at the first start of its system disk (a VM's first start, or a start after a reinstall
#   swapped the disk file), Windows Setup takes the answer in that disk
#   (Windows\Panther\unattend.xml): computer name, admin account and password, and the specialize
#   pass's "powershell.exe ... -File C:\..." commands, which run in the guest. The guest record
#   (admin user and the SHA-256 of its password, RDP port, firewall rules, network interfaces with
#   their addresses) is the VM's Guest in vms.json; at each start TermService listens on the RDP
#   port of the registry. The guest's heartbeat is the VM's.
# - PowerShell Direct: Invoke-Command -VMId -Credential runs a script block in a running guest whose
#   admin credential it matches, with guest stand-ins of just the cmdlets that the project's script
#   blocks call there. Invoke-Command -ComputerName runs on another stand-in host (Migration.ps1).
#   Every other form of Invoke-Command goes on to the core cmdlet unchanged.

$script:StateFiles.disks = 'Virtual hard disks attached to this host (Mount-VHD) and their disk numbers'
$script:RdpKey = 'HKLM:\SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp'

function Mount-VHD {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$Path, [switch]$NoDriveLetter, [switch]$PassThru)
    Invoke-HvCmdlet $PSCmdlet {
        if (-not (Test-Path -LiteralPath $Path -PathType Leaf)) { throw "The virtual hard disk '$Path' does not exist." }
        $full = (Get-Item -LiteralPath $Path).FullName
        $disk = Update-HvState disks {
            param($diskItems)
            if ($diskItems | Where-Object { $_.Path -eq $full }) { throw "The virtual hard disk '$full' is already attached." }
            # Disk 0 is this host's own.
            $number = 1
            while (@($diskItems.DiskNumber) -contains $number) { $number++ }
            $diskItems.Add([PSCustomObject]@{ Path = $full; DiskNumber = $number })
            $number
        }
        New-Item -ItemType Directory -Path "$full.volume" -Force | Out-Null
        if ($PassThru) { [PSCustomObject]@{ Path = $full; DiskNumber = [uint32]$disk } }
    }
}

function Dismount-VHD {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$Path)
    Invoke-HvCmdlet $PSCmdlet {
        $full = [IO.Path]::GetFullPath($Path)
        Update-HvState disks {
            param($diskItems)
            $attached = @($diskItems | Where-Object { $_.Path -eq $full })
            if ($attached.Count -eq 0) { throw "The virtual hard disk '$full' is not attached." }
            foreach ($item in $attached) { [void]$diskItems.Remove($item) }
        }
    }
}

function Get-Partition {
    [CmdletBinding()]
    param([Parameter(Mandatory)][uint32]$DiskNumber)
    Invoke-HvCmdlet $PSCmdlet {
        $disk = @((Read-HvState disks) | Where-Object { $_.DiskNumber -eq $DiskNumber })[0]
        if (-not $disk) { throw "No MSFT_Disk objects found with property 'Number' equal to '$DiskNumber'." }
        [PSCustomObject]@{ Type = 'Basic'; AccessPaths = @("$($disk.Path).volume") }
    }
}

function Get-HvPasswordHash([string]$Password) { [Convert]::ToHexString([Security.Cryptography.SHA256]::HashData([Text.Encoding]::UTF8.GetBytes($Password))) }

# The guest record of the VM whose id the caller holds in $HvGuestVmId.
function Get-HvGuest { @((Read-HvState vms) | Where-Object { $_.Id -eq $HvGuestVmId })[0].Guest }

function Update-HvGuest([scriptblock]$GuestChange) {
    Update-HvState vms { param($vmItems) & $GuestChange @($vmItems | Where-Object { $_.Id -eq $HvGuestVmId })[0].Guest }
}

function Find-HvGuestInterface($Guest, [string]$Alias) {
    $found = @($Guest.Interfaces | Where-Object { $_.Name -eq $Alias })[0]
    if (-not $found) { throw "No MSFT_NetAdapter objects found with property 'Name' equal to '$Alias'." }
    $found
}

# The guest's own cmdlets, defined only inside a guest session.
$script:GuestCmdlets = {
    function Set-LocalUser {
        param([Parameter(Mandatory, Position = 0)][string]$Name, [Parameter(Mandatory)][securestring]$Password)
        Update-HvGuest {
            param($guest)
            if ($guest.AdminUser -ne $Name) { throw "User $Name was not found." }
            $guest.AdminPasswordSha256 = Get-HvPasswordHash ([Net.NetworkCredential]::new('', $Password).Password)
        }
    }

    function Set-ItemProperty {
        param([Parameter(Mandatory)][string]$Path, [Parameter(Mandatory)][string]$Name, [Parameter(Mandatory)]$Value)
        if ($Path -ne $script:RdpKey -or $Name -ne 'PortNumber') { throw "The guest keeps only PortNumber of $($script:RdpKey)." }
        Update-HvGuest { param($guest) $guest.RdpPortNumber = [int]$Value }
    }

    function Restart-Service {
        param([Parameter(Mandatory, Position = 0)][string]$Name, [switch]$Force)
        if ($Name -ne 'TermService') { throw "Cannot find any service with service name '$Name'." }
        Update-HvGuest { param($guest) $guest.RdpListeningPort = $guest.RdpPortNumber }
    }

    function New-NetFirewallRule {
        param([Parameter(Mandatory)][string]$Name, [string]$DisplayName, [string]$Direction, [string]$Protocol, [string[]]$LocalPort, [string[]]$RemoteAddress, [string]$Action)
        $rule = [PSCustomObject]@{ Name = $Name; DisplayName = $DisplayName; Direction = $Direction; Protocol = $Protocol; LocalPort = $LocalPort; RemoteAddress = $RemoteAddress; Action = $Action }
        Update-HvGuest {
            param($guest)
            if (@($guest.FirewallRules | Where-Object { $_.Name -eq $Name })) { throw "Cannot create a file when that file already exists: firewall rule '$Name'." }
            $guest.FirewallRules = @($guest.FirewallRules) + $rule
        }
    }

    function Set-NetFirewallRule {
        param([Parameter(Mandatory)][string]$Name, [string[]]$LocalPort, [string[]]$RemoteAddress)
        Update-HvGuest {
            param($guest)
            $rule = @($guest.FirewallRules | Where-Object { $_.Name -eq $Name })[0]
            if (-not $rule) { throw "No MSFT_NetFirewallRule objects found with property 'Name' equal to '$Name'." }
            if ($LocalPort) { $rule.LocalPort = $LocalPort }
            if ($RemoteAddress) { $rule.RemoteAddress = $RemoteAddress }
        }
    }

    function Get-NetAdapter { foreach ($interface in @((Get-HvGuest).Interfaces)) { [PSCustomObject]@{ Name = $interface.Name; MacAddress = $interface.MacAddress } } }

    # Every address of the guest is one that New-NetIPAddress set: PrefixOrigin Manual.
    function Get-NetIPAddress {
        param([Parameter(Mandatory)][string]$InterfaceAlias)
        foreach ($address in @((Find-HvGuestInterface (Get-HvGuest) $InterfaceAlias).IPAddresses)) {
            [PSCustomObject]@{ IPAddress = $address.IPAddress; PrefixLength = [byte]$address.PrefixLength; PrefixOrigin = 'Manual' }
        }
    }

    function New-NetIPAddress {
        param([Parameter(Mandatory)][string]$InterfaceAlias, [Parameter(Mandatory)][string]$IPAddress, [Parameter(Mandatory)][byte]$PrefixLength, [string]$DefaultGateway, [bool]$SkipAsSource)
        Update-HvGuest {
            param($guest)
            $interface = Find-HvGuestInterface $guest $InterfaceAlias
            if (@($guest.Interfaces.IPAddresses | Where-Object { $_.IPAddress -eq $IPAddress })) { throw "Instance MSFT_NetIPAddress already exists: $IPAddress." }
            $interface.IPAddresses = @($interface.IPAddresses) + [PSCustomObject]@{ IPAddress = $IPAddress; PrefixLength = $PrefixLength; SkipAsSource = $SkipAsSource }
            if ($DefaultGateway) { $interface.DefaultGateway = $DefaultGateway }
        }
    }

    function Remove-NetIPAddress {
        [CmdletBinding(SupportsShouldProcess)]
        param([Parameter(Mandatory)][string]$InterfaceAlias, [Parameter(Mandatory)][string]$IPAddress)
        Update-HvGuest {
            param($guest)
            $interface = Find-HvGuestInterface $guest $InterfaceAlias
            if (-not @($interface.IPAddresses | Where-Object { $_.IPAddress -eq $IPAddress })) { throw "No MSFT_NetIPAddress objects found with property 'IPAddress' equal to '$IPAddress'." }
            $interface.IPAddresses = @($interface.IPAddresses | Where-Object { $_.IPAddress -ne $IPAddress })
        }
    }

    function Set-DnsClientServerAddress {
        param([Parameter(Mandatory)][string]$InterfaceAlias, [Parameter(Mandatory)][string[]]$ServerAddresses)
        Update-HvGuest { param($guest) (Find-HvGuestInterface $guest $InterfaceAlias).DnsServers = $ServerAddresses }
    }
}

# Runs a script in the guest of VM $HvGuestVmId as a session of its own would: from its text, with
# its own preferences, where the guest's cmdlets stand in for this host's.
function Invoke-HvGuestScript([string]$HvGuestVmId, [string]$GuestScript, [object[]]$GuestArguments) {
    $ErrorActionPreference = 'Continue'
    . $script:GuestCmdlets
    & ([scriptblock]::Create($GuestScript)) @GuestArguments
}

# A start of the VM: at its first, Windows Setup takes the answer from the system disk (the VM's
# first hard disk) into a new guest record and runs the specialize commands in the guest; at each,
# TermService starts listening on the registry's RDP port. A VM without an answer has no guest.
function Start-HvWindowsGuest([string]$VmName) {
    foreach ($vm in (Find-HvVm (Read-HvState vms) $VmName)) {
        $HvGuestVmId = $vm.Id
        $systemPath = @($vm.HardDrives)[0].Path
        if (-not $systemPath -or -not (Test-Path -LiteralPath $systemPath)) { continue }
        # Setup runs at the first start of a system disk: a disk file swapped in (a reinstall) is a new Windows.
        $systemDisk = [string](& stat -c '%i' -- $systemPath)
        if (-not $vm.Guest -or $vm.Guest.SystemDisk -ne $systemDisk) {
            $volume = "$systemPath.volume"
            $answerPath = [IO.Path]::Combine($volume, 'Windows', 'Panther', 'unattend.xml')
            if (-not (Test-Path -LiteralPath $answerPath)) { continue }
            $answer = [xml](Get-Content -LiteralPath $answerPath -Raw)
            $components = @($answer.unattend.settings | ForEach-Object { $pass = $_.pass; $_.component | Add-Member -NotePropertyName Pass -NotePropertyValue $pass -PassThru })
            $setup = $components | Where-Object { $_.Pass -eq 'specialize' -and $_.name -eq 'Microsoft-Windows-Shell-Setup' }
            $accounts = ($components | Where-Object { $_.Pass -eq 'oobeSystem' -and $_.name -eq 'Microsoft-Windows-Shell-Setup' }).UserAccounts
            # Passwords are encoded as Windows System Image Manager writes them: Base64 of the
            # UTF-16 password followed by the name of its element.
            if ($accounts.AdministratorPassword) { $user = 'Administrator'; $secret = $accounts.AdministratorPassword; $suffix = 'AdministratorPassword' }
            else { $account = @($accounts.LocalAccounts.LocalAccount | Where-Object { $_.Group -eq 'Administrators' })[0]; $user = $account.Name; $secret = $account.Password; $suffix = 'Password' }
            $plain = [Text.Encoding]::Unicode.GetString([Convert]::FromBase64String($secret.Value))
            # Windows names its adapters in the order of the VM's: Ethernet, Ethernet 2, ...
            $index = 0
            $interfaces = @(foreach ($adapter in @($vm.NetworkAdapters)) {
                $index++
                [PSCustomObject]@{ Name = $(if ($index -eq 1) { 'Ethernet' } else { "Ethernet $index" }); MacAddress = $adapter.MacAddress -replace '(..)(?!$)', '$1-'; IPAddresses = @(); DefaultGateway = $null; DnsServers = @() }
            })
            $guest = [PSCustomObject]@{
                ComputerName = $setup.ComputerName; AdminUser = $user; AdminPasswordSha256 = Get-HvPasswordHash $plain.Substring(0, $plain.Length - $suffix.Length)
                RdpPortNumber = 3389; RdpListeningPort = $null; FirewallRules = @(); Interfaces = $interfaces; SystemDisk = $systemDisk
            }
            Update-HvState vms { param($vmItems) $vmItems | Where-Object { $_.Id -eq $HvGuestVmId } | Add-Member -NotePropertyName Guest -NotePropertyValue $guest -Force }
            $deployment = $components | Where-Object { $_.Pass -eq 'specialize' -and $_.name -eq 'Microsoft-Windows-Deployment' }
            foreach ($command in @($deployment.RunSynchronous.RunSynchronousCommand | Sort-Object { [int]$_.Order })) {
                if ($command.Path -notmatch '^powershell(\.exe)?\s.*-File\s+"?C:\\(?<file>[^"]+)"?$') { throw "The guest runs only 'powershell.exe ... -File C:\...' commands: $($command.Path)" }
                $file = [IO.Path]::Combine([string[]](@($volume) + $Matches.file.Split('\')))
                Invoke-HvGuestScript $HvGuestVmId (Get-Content -LiteralPath $file -Raw) @()
            }
        }
        Update-HvGuest { param($guest) $guest.RdpListeningPort = $guest.RdpPortNumber }
    }
}

# PowerShell Direct into the guest of a running VM, signed in with its admin account.
function Invoke-HvGuestCommand {
    [CmdletBinding()]
    param([Parameter(Mandatory)][guid]$VMId, [Parameter(Mandatory)][pscredential]$Credential, [Parameter(Mandatory, Position = 0)][scriptblock]$ScriptBlock, [object[]]$ArgumentList = @())
    Invoke-HvCmdlet $PSCmdlet {
        $vm = @((Read-HvState vms) | Where-Object { $_.Id -eq [string]$VMId })[0]
        if (-not $vm) { throw "Hyper-V was unable to find a virtual machine with id `"$VMId`"." }
        if (-not $vm.Guest -or (Get-HvHeartbeat $vm) -notlike 'Ok*') { throw "The virtual machine '$($vm.Name)' has no running Windows guest to connect to." }
        $user = ($Credential.UserName -split '\\')[-1]
        if ($user -ne $vm.Guest.AdminUser -or (Get-HvPasswordHash $Credential.GetNetworkCredential().Password) -ne $vm.Guest.AdminPasswordSha256) { throw 'The credential is invalid.' }
        Invoke-HvGuestScript $vm.Id $ScriptBlock.ToString() $ArgumentList
    }
}

function Invoke-Command {
    if ($args -match '^-VMId:?$') { Invoke-HvGuestCommand @args }
    elseif ($args -match '^-ComputerName:?$') { Invoke-HvRemoteCommand @args }
    elseif ($MyInvocation.ExpectingInput) { $input | Microsoft.PowerShell.Core\Invoke-Command @args }
    else { Microsoft.PowerShell.Core\Invoke-Command @args }
}

Export-ModuleMember -Function Mount-VHD, Dismount-VHD, Get-Partition, Invoke-Command
