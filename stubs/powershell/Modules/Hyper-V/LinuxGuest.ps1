# Stand-in for Hyper-V's DVD drives (Add-, Get-, Set-VMDvdDrive) and for the Linux guest OS of a VM.
# A started VM that has a NoCloud seed in a DVD drive (an ISO whose volume is cidata),
# or has booted Linux before, runs its guest on this machine: LinuxGuest.sh makes the network
# namespace "zenriza-<VM Id>" (one veth an adapter: eth0, eth1, ... inside with the adapter's MAC,
# the host end zzv<VM Id digits><index> on the bridge zzb<switch Id digits> of the adapter's switch)
# and the guest's own mount, UTS and PID namespaces, whose /etc, /var and /root are the folders of
# the guest's disk, linux-guests/<VM Id> in the state folder (at the first boot a copy of this
# machine's /etc without its SSH host keys). The guest boots: its init starts its sshd, and its
# cloud-init takes a seed whose meta-data names an instance it has not run yet: hostname, root
# password (chpasswd), SSH host keys, files to write (user-data written as JSON, a form of YAML) and
# network-config (version 2, kept as /etc/netplan/50-cloud-init.yaml). Every boot applies the
# guest's /etc/netplan files in the namespace and puts each default gateway on its bridge. The VM
# record names the namespace (GuestNetns) and the guest's disk folder, init and supervisor process
# ids (LinuxGuest), each adapter the host end of its veth (HostInterface). Stop-VM ends
# the guest's processes and removes its namespace and the bridges left empty; Remove-VM removes its
# disk folder. Needs root, iproute2, util-linux (unshare, nsenter), openssh-server and isoinfo.

function Invoke-HvLinux([string]$File, [string[]]$Arguments, [string]$InputText) {
    $output = if ($PSBoundParameters.ContainsKey('InputText')) { $InputText | & $File @Arguments 2>&1 } else { & $File @Arguments 2>&1 }
    if ($LASTEXITCODE -ne 0) { throw "$File $($Arguments -join ' ') failed: $($output -join ' ')" }
    $output
}

function Get-HvDvdLocation($Vm) {
    $type = if ($Vm.Generation -eq 2) { 'SCSI' } else { 'IDE' }
    $used = @(@($Vm.HardDrives) + @($Vm.DvdDrives) | Where-Object { $_ -and $_.ControllerType -eq $type -and $_.ControllerNumber -eq 0 } | ForEach-Object { [int]$_.ControllerLocation })
    $location = 0
    while ($used -contains $location) { $location++ }
    if ($location -ge $(if ($type -eq 'IDE') { 2 } else { 64 })) { throw "$type controller 0 of '$($Vm.Name)' has no free location." }
    [PSCustomObject]@{ ControllerType = $type; ControllerNumber = 0; ControllerLocation = $location; Path = $null }
}

function Add-VMDvdDrive {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$VMName, [string]$Path)
    Invoke-HvCmdlet $PSCmdlet {
        if ($Path -and -not (Test-Path -LiteralPath $Path -PathType Leaf)) { throw "The image file '$Path' does not exist." }
        Update-HvVm $VMName {
            param($vm)
            if ($vm.Generation -ne 2 -and $vm.State -ne 'Off') { throw "An IDE DVD drive can only be added to '$($vm.Name)' while it is off." }
            $drive = Get-HvDvdLocation $vm
            $drive.Path = $Path
            $vm | Add-Member -NotePropertyName DvdDrives -NotePropertyValue (@($vm.DvdDrives | Where-Object { $_ }) + $drive) -Force
        }
    }
}

function Get-VMDvdDrive {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$VMName)
    Invoke-HvCmdlet $PSCmdlet {
        foreach ($vm in (Find-HvVm (Read-HvState vms) $VMName)) {
            foreach ($drive in @($vm.DvdDrives | Where-Object { $_ })) {
                [PSCustomObject]@{ VMName = $vm.Name; ControllerType = $drive.ControllerType; ControllerNumber = [int]$drive.ControllerNumber; ControllerLocation = [int]$drive.ControllerLocation
                    DvdMediaType = $(if ($drive.Path) { 'ISO' } else { 'None' }); Path = $drive.Path }
            }
        }
    }
}

# -Path $null ejects the media.
function Set-VMDvdDrive {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$VMName, [Parameter(Mandatory)][int]$ControllerNumber, [Parameter(Mandatory)][int]$ControllerLocation, [AllowNull()][AllowEmptyString()][string]$Path)
    Invoke-HvCmdlet $PSCmdlet {
        if ($Path -and -not (Test-Path -LiteralPath $Path -PathType Leaf)) { throw "The image file '$Path' does not exist." }
        Update-HvVm $VMName {
            param($vm)
            $drive = @($vm.DvdDrives | Where-Object { $_ -and $_.ControllerNumber -eq $ControllerNumber -and $_.ControllerLocation -eq $ControllerLocation }) | Select-Object -First 1
            if (-not $drive) { throw "'$($vm.Name)' has no DVD drive at $ControllerNumber`:$ControllerLocation." }
            $drive.Path = $(if ($Path) { $Path } else { $null })
        }
    }
}

# The guest's names, all derived from the VM's Id.
function Get-HvLinuxGuest($Vm) {
    $digits = ([string]$Vm.Id).Replace('-', '')
    [PSCustomObject]@{ Namespace = "zenriza-$($Vm.Id)"; Root = Join-Path (Join-Path (Get-HvStateRoot) 'linux-guests') $Vm.Id; HostPrefix = 'zzv' + $digits.Substring(0, 11) }
}

function Read-HvSeedFile([string]$Iso, [string]$Name) {
    $text = (Invoke-HvLinux isoinfo @('-J', '-i', $Iso, '-x', "/$Name")) -join "`n"
    if ($text.Trim()) { ($text -replace '^#cloud-config\s*', '') | ConvertFrom-Json }
}

# A folder of the guest's disk for a path in the guest; only /etc, /var and /root are the guest's own.
function Get-HvGuestFile([string]$Root, [string]$GuestPath) {
    if ($GuestPath -notmatch '^/(etc|var|root)/[^\0]+$' -or $GuestPath -match '/\.\.?(/|$)') { throw "The guest writes no file at '$GuestPath': only /etc, /var and /root are its own." }
    $file = Join-Path $Root $GuestPath.TrimStart('/')
    New-Item -ItemType Directory -Path (Split-Path $file) -Force | Out-Null
    $file
}

function Write-HvGuestFile([string]$Root, [string]$GuestPath, [string]$Content, [string]$Permissions) {
    $file = Get-HvGuestFile $Root $GuestPath
    [IO.File]::WriteAllText($file, $Content)
    Invoke-HvLinux chmod @($Permissions, $file) | Out-Null
}

function Start-HvLinuxGuest([string]$VMName) {
    foreach ($vm in (Find-HvVm (Read-HvState vms) $VMName)) {
        $guest = Get-HvLinuxGuest $vm
        $root = $guest.Root
        $seed = @($vm.DvdDrives | Where-Object { $_ -and $_.Path -and (Test-Path -LiteralPath $_.Path) -and ((& isoinfo -d -i $_.Path 2>$null) -match '^Volume id: cidata$') }) | Select-Object -First 1
        if (-not $seed -and -not (Test-Path -LiteralPath (Join-Path $root 'etc'))) { continue }
        if (-not (Test-Path -LiteralPath (Join-Path $root 'etc'))) {
            # The first boot: the image's /etc is this machine's, without its SSH host keys.
            foreach ($folder in 'var/lib', 'var/log', 'var/tmp', 'root', 'host') { New-Item -ItemType Directory -Path (Join-Path $root $folder) -Force | Out-Null }
            # Links are relative, so that from outside the guest they lead nowhere on this machine.
            Invoke-HvLinux ln @('-s', '../run', (Join-Path $root 'var/run')) | Out-Null
            Invoke-HvLinux ln @('-s', '../run/lock', (Join-Path $root 'var/lock')) | Out-Null
            Invoke-HvLinux cp @('-a', '/etc', $root) | Out-Null
            Remove-Item -Path (Join-Path $root 'etc/ssh/ssh_host_*') -Force
            foreach ($link in @(Get-ChildItem -LiteralPath (Join-Path $root 'etc') -Recurse -Force | Where-Object { $_.LinkTarget -like '/*' })) {
                $depth = $link.FullName.Substring($root.Length).Trim('/').Split('/').Count - 1
                [IO.File]::Delete($link.FullName)
                [void][IO.File]::CreateSymbolicLink($link.FullName, ('../' * $depth) + $link.LinkTarget.TrimStart('/'))
            }
        }
        # cloud-init, local stage: a seed of a new instance writes the guest's files and network.
        $userData = $null
        if ($seed) {
            $metaData = Read-HvSeedFile $seed.Path 'meta-data'
            $instanceFile = Get-HvGuestFile $root '/var/lib/cloud/data/instance-id'
            $lastInstance = if (Test-Path -LiteralPath $instanceFile) { (Get-Content -LiteralPath $instanceFile -Raw).Trim() }
            if ($metaData.'instance-id' -and $metaData.'instance-id' -ne $lastInstance) {
                $userData = Read-HvSeedFile $seed.Path 'user-data'
                $network = Read-HvSeedFile $seed.Path 'network-config'
                if ($network) { Write-HvGuestFile $root '/etc/netplan/50-cloud-init.yaml' (ConvertTo-Json $network -Depth 10) '600' }
                if ($userData.hostname) { Write-HvGuestFile $root '/etc/hostname' "$($userData.hostname)`n" '644' }
                if ($userData.ssh_deletekeys) { Remove-Item -Path (Join-Path $root 'etc/ssh/ssh_host_*') -Force }
                foreach ($key in @($userData.ssh_keys.PSObject.Properties | Where-Object { $_.Name -match '^([a-z0-9]+)_(private|public)$' })) {
                    $type, $part = $key.Name -split '_'
                    Write-HvGuestFile $root "/etc/ssh/ssh_host_$($type)_key$(if ($part -eq 'public') { '.pub' })" "$($key.Value.TrimEnd())`n" $(if ($part -eq 'public') { '644' } else { '600' })
                }
                foreach ($file in @($userData.write_files | Where-Object { $_ })) {
                    Write-HvGuestFile $root ([string]$file.path) ([string]$file.content) $(if ($file.permissions) { [string]$file.permissions } else { '644' })
                }
                [IO.File]::WriteAllText($instanceFile, "$($metaData.'instance-id')`n")
            }
        }
        # The boot: the guest's adapters, namespaces and init.
        $switches = @(Read-HvState switches)
        $nics = @()
        $bridges = @{}
        $index = 0
        foreach ($adapter in @($vm.NetworkAdapters | Where-Object { $_.SwitchName })) {
            $switch = $switches | Where-Object { $_.Name -eq $adapter.SwitchName } | Select-Object -First 1
            $bridge = 'zzb' + ([string]$switch.Id).Replace('-', '').Substring(0, 12)
            if (-not (Test-Path -LiteralPath "/sys/class/net/$bridge")) { Invoke-HvLinux ip @('link', 'add', $bridge, 'type', 'bridge') | Out-Null }
            Invoke-HvLinux ip @('link', 'set', $bridge, 'up') | Out-Null
            $mac = ([string]$adapter.MacAddress).ToLowerInvariant() -replace '(..)(?!$)', '$1:'
            $nics += "$($guest.HostPrefix)$index,eth$index,$mac,$bridge"
            $bridges["eth$index"] = $bridge
            $index++
        }
        $processIds = (Invoke-HvLinux bash (@((Join-Path $PSScriptRoot 'LinuxGuest.sh'), 'start', $guest.Namespace, $root) + $nics)) -split ' '
        $record = [PSCustomObject]@{ Root = $root; SupervisorPid = [int]$processIds[0]; InitPid = [int]$processIds[1] }
        Update-HvVm $VMName {
            param($item)
            $item | Add-Member -NotePropertyName GuestNetns -NotePropertyValue $guest.Namespace -Force
            $item | Add-Member -NotePropertyName LinuxGuest -NotePropertyValue $record -Force
            $hostIndex = 0
            foreach ($adapter in @($item.NetworkAdapters | Where-Object { $_.SwitchName })) { $adapter | Add-Member -NotePropertyName HostInterface -NotePropertyValue "$($guest.HostPrefix)$(($hostIndex++))" -Force }
        }
        $enter = @('-t', [string]$record.InitPid, '-m', '-u', '-n', '-p', '--', 'env', '-i', 'PATH=/usr/sbin:/usr/bin:/sbin:/bin')
        # Every boot: the guest's netplan files, in name order, each adding its addresses and routes.
        $resolvers = @()
        foreach ($file in @(Get-ChildItem -Path (Join-Path $root 'etc/netplan') -Filter '*.yaml' -ErrorAction SilentlyContinue | Sort-Object Name)) {
            $plan = Get-Content -LiteralPath $file.FullName -Raw | ConvertFrom-Json
            foreach ($ethernet in @($plan.network.ethernets.PSObject.Properties)) {
                $name = $ethernet.Name
                if (-not $bridges.ContainsKey($name)) { continue }
                foreach ($address in @($ethernet.Value.addresses | Where-Object { $_ })) {
                    if (-not (Invoke-HvLinux ip @('-n', $guest.Namespace, '-o', 'addr', 'show', 'dev', $name, 'to', ($address -split '/')[0]))) { Invoke-HvLinux ip @('-n', $guest.Namespace, 'addr', 'add', $address, 'dev', $name) | Out-Null }
                }
                foreach ($route in @($ethernet.Value.routes | Where-Object { $_ -and $_.to -in 'default', '0.0.0.0/0' })) {
                    # The switch is the guest's way out: its bridge holds the gateway, with the prefix
                    # of the guest's address in that network. A gateway that is this machine's own
                    # address elsewhere, or its own gateway, is refused.
                    $prefix = @($ethernet.Value.addresses | Where-Object { [Net.IPNetwork]::Parse($_).Contains([Net.IPAddress]::Parse($route.via)) } | ForEach-Object { ($_ -split '/')[1] }) | Select-Object -First 1
                    $bridge = $bridges[$name]
                    $holder = Invoke-HvLinux ip @('-o', '-4', 'addr', 'show', 'to', $route.via)
                    if ($holder -and $holder -notmatch "^\d+:\s+$bridge\s") { throw "The gateway $($route.via) of '$($vm.Name)' is an address of this machine already: $holder" }
                    if (Invoke-HvLinux ip @('-4', 'route', 'show', 'default', 'via', $route.via)) { throw "The gateway $($route.via) of '$($vm.Name)' is this machine's own gateway." }
                    if (-not $holder) { Invoke-HvLinux ip @('addr', 'add', "$($route.via)/$prefix", 'dev', $bridge) | Out-Null }
                    Invoke-HvLinux ip @('-n', $guest.Namespace, 'route', 'replace', 'default', 'via', $route.via, 'dev', $name) | Out-Null
                }
                $resolvers += @($ethernet.Value.nameservers.addresses | Where-Object { $_ })
            }
        }
        if ($resolvers) { [IO.File]::WriteAllText((Join-Path $root 'etc/resolv.conf'), (($resolvers | Select-Object -Unique | ForEach-Object { "nameserver $_" }) -join "`n") + "`n") }
        # cloud-init, config stage: the passwords, set by the guest's own chpasswd.
        $passwords = @($userData.chpasswd.users | Where-Object { $_ -and $_.password } | ForEach-Object { "$($_.name):$($_.password)" })
        if ($passwords) { Invoke-HvLinux nsenter ($enter + 'chpasswd') ($passwords -join "`n") | Out-Null }
    }
}

function Stop-HvLinuxGuest([string]$VMName) {
    foreach ($vm in (Find-HvVm (Read-HvState vms) $VMName)) {
        if (-not $vm.LinuxGuest) { continue }
        $supervisor = [int]$vm.LinuxGuest.SupervisorPid
        if ((Get-Content -LiteralPath "/proc/$supervisor/cmdline" -Raw -ErrorAction SilentlyContinue) -like '*LinuxGuest.sh*supervise*') {
            Invoke-HvLinux kill @('-TERM', [string]$supervisor) | Out-Null
            $deadline = [DateTime]::UtcNow.AddSeconds(15)
            while (Test-Path -LiteralPath (Join-Path $vm.LinuxGuest.Root 'host/pids')) {
                if ([DateTime]::UtcNow -gt $deadline) { throw "The guest of '$($vm.Name)' did not stop." }
                Start-Sleep -Milliseconds 100
            }
        }
        Update-HvVm $VMName { param($item) $item.LinuxGuest = $null; $item.GuestNetns = $null }
    }
}

function Remove-HvLinuxGuest($Vm) {
    $root = (Get-HvLinuxGuest $Vm).Root
    Invoke-HvLinux rm @('-rf', '--', $root) | Out-Null
}

Export-ModuleMember -Function Add-VMDvdDrive, Get-VMDvdDrive, Set-VMDvdDrive
