# ZenriZa management worker (Agent:ManagementScriptPath), run by PowerShellManagementExecutor.
# stdin: one ManagementTaskEnvelope {action, vm, nics, runtimeNics, parametersJson, runtime} as
# camelCase JSON; parametersJson is a JSON string of the action's own parameters. It does the one
# action on the envelope's VM with the Hyper-V cmdlets. stdout: {"type":"progress",...} lines and one
# {"type":"result","result":{state, operation, hyperVVmId, details, sshHostKey}} line. On failure it
# writes the error, with the stage it stopped at and no secret, to stderr and exits 1.
# Written for Windows PowerShell 5.1.

$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
$utf8 = New-Object System.Text.UTF8Encoding($false)
[Console]::InputEncoding = $utf8
[Console]::OutputEncoding = $utf8

$secrets = @()
$moduleLoaded = $false
$action = ''
$stage = 'reading_request'
$progress = 0

function Step([string]$Name, [int]$Percent, [string]$Message) {
    $script:stage = $Name
    $script:progress = $Percent
    Write-ZenriZaProgress -Stage $Name -Progress $Percent -Message $Message
}

# The result line of an action on this VM: its power state as Hyper-V reports it now.
function Complete-Action($Details) {
    $current = Get-VM -Name $vmName -ErrorAction Stop | Select-Object -First 1
    Write-ZenriZaResult ([ordered]@{ state = [string]$current.State; operation = $action; hyperVVmId = [string]$current.Id; details = $Details })
}

# A PowerShell Direct credential of the guest's admin account; an empty password stays empty.
function New-GuestCredential([string]$User, [string]$Password) {
    $secure = New-Object System.Security.SecureString
    foreach ($character in $Password.ToCharArray()) { $secure.AppendChar($character) }
    New-Object System.Management.Automation.PSCredential($User, $secure)
}

# True when $Value names this VM as the agent's confirmations do: its internal id, order id or name.
function Test-VmReference([string]$Value) {
    $Value -and (@([string]$vm.id, [string]$vm.orderId, [string]$vm.name) -contains $Value.Trim())
}

function Assert-Confirmation([string]$Value, [string]$Field) {
    if (-not (Test-VmReference $Value)) { throw "CONFIRMATION_MISMATCH: $Field '$Value' does not name $vmName." }
}

# Asks the guest to shut down and waits until the VM is off; fails when the timeout passes first.
function Stop-Guest([int]$TimeoutSeconds) {
    if ([string](Get-VM -Name $vmName -ErrorAction Stop).State -eq 'Off') { return }
    Stop-VM -Name $vmName -Force -ErrorAction Stop
    $deadline = (Get-Date).AddSeconds($TimeoutSeconds)
    while ([string](Get-VM -Name $vmName -ErrorAction Stop).State -ne 'Off') {
        if ((Get-Date) -ge $deadline) { throw "SHUTDOWN_TIMEOUT: $vmName did not shut down within $TimeoutSeconds seconds." }
        Start-Sleep -Seconds 2
    }
}

# Starts the VM unless it runs already and waits for its guest's heartbeat, as a create does.
function Start-Guest([int]$Percent) {
    Step 'vm_start' $Percent "Starting $vmName."
    if ([string](Get-VM -Name $vmName -ErrorAction Stop).State -ne 'Running') { Start-VM -Name $vmName -ErrorAction Stop }
    $timeoutMinutes = [int]$runtime.guestReadyTimeoutMinutes
    Step 'guest_wait' ($Percent + 10) "Waiting up to $timeoutMinutes minutes for the guest's heartbeat."
    Wait-ZenriZaGuestReady -VmName $vmName -TimeoutMinutes $timeoutMinutes | Out-Null
}

# The one checkpoint of this VM with exactly this name.
function Get-NamedSnapshot([string]$Name) {
    $found = @(Get-VMSnapshot -VMName $vmName -ErrorAction Stop | Where-Object { $_.Name -eq $Name })
    if ($found.Count -ne 1) { throw "SNAPSHOT_NOT_FOUND: $vmName has $($found.Count) checkpoints named '$Name', not one." }
    $found[0]
}

# The folder of one backup, <backupRoot>/<orderId>/<name>, where the agent's backup queries look.
function Get-BackupPath([string]$Name) {
    if (-not $runtime.backupRoot) { throw 'BACKUP_ROOT_MISSING: runtime.backupRoot names no folder.' }
    Assert-ZenriZaFolderName -Value ([string]$vm.orderId) -Code 'ORDER_ID_INVALID'
    Assert-ZenriZaFolderName -Value $Name -Code 'BACKUP_NAME_INVALID'
    Join-Path (Join-Path ([string]$runtime.backupRoot) ([string]$vm.orderId)) $Name
}

function Get-UtcStamp { (Get-Date).ToUniversalTime().ToString('yyyyMMdd-HHmmss') }

# The transient seed media of a Linux access repair, in the VM's folder and named by the repair.
function Get-AccessRepairSeed { Join-Path (Join-Path $runtime.instanceRoot $vmName) "access-repair-$([guid]$parameters.repairId).iso" }

try {
    $envelope = [Console]::In.ReadToEnd() | ConvertFrom-Json
    $runtime = $envelope.runtime
    if (-not $envelope.action -or -not $envelope.vm -or -not $runtime) { throw 'MANAGEMENT_ENVELOPE_INVALID: stdin must hold a ManagementTaskEnvelope with action, vm and runtime.' }
    $action = [string]$envelope.action
    $parameters = if ($envelope.parametersJson) { $envelope.parametersJson | ConvertFrom-Json } else { [pscustomobject]@{} }
    foreach ($name in @('adminPassword', 'currentAdminPassword', 'newAdminPassword', 'password')) {
        if ($parameters.PSObject.Properties[$name] -and $parameters.$name) { $secrets += [string]$parameters.$name }
    }
    $vm = $envelope.vm
    $vmName = [string]$vm.name
    # A relative module path names a file under the agent's working directory, as the agent checks it.
    Import-Module -Name ([IO.Path]::GetFullPath([string]$runtime.powerShellModulePath)) -Force -DisableNameChecking -ErrorAction Stop
    $moduleLoaded = $true
    Import-Module Hyper-V -ErrorAction Stop
    . (Join-Path $PSScriptRoot 'Expand-ZenriZaDisk.ps1')

    switch ($action) {
        # Windows guests (Linux guests go over SSH): the guest's own account and remote desktop,
        # changed over PowerShell Direct, signed in with the current admin password.
        'change-password' {
            $user = [string]$vm.adminUsername
            Step 'guest_password' 30 "Setting the new password of $user in the guest."
            Invoke-Command -VMId $vm.hyperVVmId -Credential (New-GuestCredential $user $parameters.currentAdminPassword) -ErrorAction Stop -ArgumentList $user, ([string]$parameters.newAdminPassword) -ScriptBlock {
                param($name, $password)
                $ErrorActionPreference = 'Stop'
                Set-LocalUser -Name $name -Password (ConvertTo-SecureString -String $password -AsPlainText -Force)
            }
            Step 'guest_verify' 70 'Signing in to the guest with the new password.'
            Invoke-Command -VMId $vm.hyperVVmId -Credential (New-GuestCredential $user $parameters.newAdminPassword) -ErrorAction Stop -ScriptBlock { $true } | Out-Null
            Complete-Action ([ordered]@{ adminUsername = $user; verified = $true })
        }
        'remote-access-update' {
            $port = [int]$parameters.port
            $sources = @($parameters.allowedSourceCidrs | Where-Object { $_ })
            Step 'guest_remote_access' 30 "Moving the guest's remote desktop to port $port."
            Invoke-Command -VMId $vm.hyperVVmId -Credential (New-GuestCredential $vm.adminUsername $parameters.currentAdminPassword) -ErrorAction Stop -ArgumentList $port, $sources -ScriptBlock {
                param($port, $sources)
                $ErrorActionPreference = 'Stop'
                Set-ItemProperty -Path 'HKLM:\SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp' -Name PortNumber -Value $port
                Set-NetFirewallRule -Name 'ZenriZa-RDP-In' -LocalPort $port -RemoteAddress $(if ($sources.Count -gt 0) { $sources } else { 'Any' })
                Restart-Service -Name TermService -Force
            }
            Complete-Action ([ordered]@{ protocol = 'rdp'; port = $port; allowedSourceCidrs = $sources })
        }
        'disk-inventory' { Invoke-DiskInventory }
        { $_ -in 'disk-add', 'disk-resize' } { Invoke-DiskChange $parameters }
        'disk-reconcile-inventory' { Invoke-DiskReconcileInventory $parameters }
        'power-start' {
            Start-Guest 30
            Complete-Action $null
        }
        'power-stop' {
            Step 'vm_stop' 30 "Shutting down $vmName."
            Stop-Guest 300
            Complete-Action $null
        }
        'power-restart' {
            Step 'vm_restart' 20 "Restarting $vmName."
            $state = [string](Get-VM -Name $vmName -ErrorAction Stop).State
            if ($state -ne 'Running') { throw "VM_NOT_RUNNING: $vmName is $state; only a running VM restarts." }
            Restart-VM -Name $vmName -Force -ErrorAction Stop
            Start-Guest 40
            Complete-Action $null
        }
        'delete' {
            Step 'validating' 10 'Checking the confirmation.'
            Assert-Confirmation ([string]$parameters.confirmVmId) 'confirmVmId'
            Assert-ZenriZaFolderName -Value ([string]$vm.orderId) -Code 'ORDER_ID_INVALID'
            Assert-ZenriZaFolderName -Value $vmName -Code 'VM_NAME_INVALID'
            # A retried delete finds the VM gone already and removes what files are left.
            $existing = Get-VM -Name $vmName -ErrorAction SilentlyContinue | Select-Object -First 1
            $paths = @()
            if ($existing) {
                Step 'vm_stop' 20 "Turning off $vmName."
                if ([string]$existing.State -ne 'Off') { Stop-VM -Name $vmName -TurnOff -Force -ErrorAction Stop }
                $paths = @(Get-VMHardDiskDrive -VMName $vmName -ErrorAction Stop | ForEach-Object { [string]$_.Path })
                Step 'vm_remove' 40 "Removing $vmName from Hyper-V."
                Remove-VM -Name $vmName -Force -ErrorAction Stop
            }
            Step 'files_remove' 70 "Removing the disks and folders of $vmName."
            $paths += @((Join-Path $runtime.instanceRoot $vmName), (Join-Path $runtime.systemVhdRoot $vm.orderId), (Join-Path $runtime.dataVhdRoot $vm.orderId))
            $removed = @()
            foreach ($path in $paths) {
                if (Test-Path -LiteralPath $path) { Remove-Item -LiteralPath $path -Recurse -Force -ErrorAction Stop; $removed += $path }
            }
            Write-ZenriZaResult ([ordered]@{ state = 'Deleted'; operation = $action; hyperVVmId = $(if ($existing) { [string]$existing.Id }); details = [ordered]@{ removed = $removed } })
        }
        'hardware-resize' {
            Step 'validating' 10 'Comparing the hardware with what the precheck saw.'
            Assert-Confirmation ([string]$parameters.confirm_vm_id) 'confirm_vm_id'
            $cpu = [int]$parameters.cpu
            $memoryMb = [int]$parameters.memory_mb
            $currentCpu = [int](Get-VMProcessor -VMName $vmName -ErrorAction Stop).Count
            $currentMemoryMb = [int][Math]::Round([double](Get-VMMemory -VMName $vmName -ErrorAction Stop).Startup / 1MB)
            if ($currentCpu -ne [int]$parameters.current_cpu -or $currentMemoryMb -ne [int]$parameters.current_memory_mb) {
                throw "HARDWARE_CHANGED: $vmName has $currentCpu CPUs and $currentMemoryMb MB; the precheck saw $($parameters.current_cpu) and $($parameters.current_memory_mb)."
            }
            $wasRunning = [string](Get-VM -Name $vmName -ErrorAction Stop).State -eq 'Running'
            $timeout = if ($parameters.shutdown_timeout_seconds) { [int]$parameters.shutdown_timeout_seconds } else { 300 }
            Step 'vm_stop' 25 "Shutting down $vmName (up to $timeout seconds)."
            Stop-Guest $timeout
            Step 'hardware_apply' 50 "Setting $cpu CPUs and $memoryMb MB."
            Set-VMProcessor -VMName $vmName -Count $cpu -ErrorAction Stop
            Set-VMMemory -VMName $vmName -StartupBytes ([int64]$memoryMb * 1MB) -ErrorAction Stop
            $restart = $wasRunning -and [bool]$parameters.restore_power_state
            if ($restart) { Start-Guest 70 }
            Complete-Action ([ordered]@{ cpu = $cpu; memoryMb = $memoryMb; previousCpu = $currentCpu; previousMemoryMb = $currentMemoryMb; restarted = $restart })
        }
        'reinstall' {
            Step 'validating' 5 'Checking the template and the VM.'
            if ([string]$parameters.guestOs -ne 'windows') { throw "GUEST_OS_UNSUPPORTED: this worker reinstalls Windows guests; the template's guest OS is '$($parameters.guestOs)'." }
            $templatePath = [string]$parameters.templatePath
            if (-not $templatePath -or -not (Test-Path -LiteralPath $templatePath -PathType Leaf)) { throw "TEMPLATE_MISSING: the template of image '$($parameters.imageCode)' is not at '$templatePath'." }
            if (@(Get-VMSnapshot -VMName $vmName -ErrorAction Stop).Count -gt 0) { throw "CHECKPOINTS_PRESENT: delete the checkpoints of $vmName before reinstalling it." }
            # Hyper-V lists the boot disk first: IDE 0:0 of a generation 1 VM, SCSI 0:0 of a generation 2 VM.
            $drives = @(Get-VMHardDiskDrive -VMName $vmName -ErrorAction Stop)
            if ($drives.Count -eq 0) { throw "SYSTEM_DISK_MISSING: $vmName has no hard disk drive." }
            $systemVhd = [string]$drives[0].Path
            $systemBytes = [int64](Get-VHD -Path $systemVhd -ErrorAction Stop).Size

            # The new disk is made and checked beside the old one first, so a failed check leaves the VM as it was.
            Step 'system_disk_copy' 25 'Copying the template to a new system disk.'
            $newVhd = Join-Path (Split-Path -Parent $systemVhd) ('reinstall-' + [IO.Path]::GetFileName($systemVhd))
            try {
                Copy-Item -LiteralPath $templatePath -Destination $newVhd -Force -ErrorAction Stop
                # The template is kept read-only and the copy inherits that; the VM writes to its disk.
                (Get-Item -LiteralPath $newVhd).IsReadOnly = $false
                Step 'template_verify' 35 'Checking the SHA-256 of the new system disk against the template catalog.'
                Assert-ZenriZaSha256 -Path $newVhd -ExpectedSha256 ([string]$parameters.templateSha256)
                Step 'system_disk_resize' 45 "Sizing the new system disk to the $systemBytes bytes of the old one."
                $templateBytes = [int64](Get-VHD -Path $newVhd -ErrorAction Stop).Size
                if ($templateBytes -gt $systemBytes) { throw "SYSTEM_DISK_TOO_SMALL: the template's disk is $templateBytes bytes, more than the $systemBytes bytes of the system disk." }
                if ($templateBytes -lt $systemBytes) { Resize-VHD -Path $newVhd -SizeBytes $systemBytes -ErrorAction Stop }
            }
            catch {
                Remove-Item -LiteralPath $newVhd -Force -ErrorAction SilentlyContinue
                throw
            }
            Step 'vm_stop' 50 "Turning off $vmName."
            if ([string](Get-VM -Name $vmName -ErrorAction Stop).State -ne 'Off') { Stop-VM -Name $vmName -TurnOff -Force -ErrorAction Stop }
            Step 'system_disk_replace' 55 'Replacing the system disk.'
            Move-Item -LiteralPath $newVhd -Destination $systemVhd -Force -ErrorAction Stop

            $preserve = [bool]$parameters.preserveDataDisks
            Step 'data_disks' 60 $(if ($preserve) { 'Keeping the data disks.' } else { 'Replacing the data disks with empty ones.' })
            $dataDisks = @()
            foreach ($drive in @($drives | Select-Object -Skip 1)) {
                $path = [string]$drive.Path
                if (-not $preserve) {
                    $bytes = [int64](Get-VHD -Path $path -ErrorAction Stop).Size
                    Remove-Item -LiteralPath $path -Force -ErrorAction Stop
                    New-VHD -Path $path -SizeBytes $bytes -Dynamic -ErrorAction Stop | Out-Null
                }
                $dataDisks += [ordered]@{ vhdPath = $path; preserved = $preserve }
            }
            if ([string]$parameters.provisioningMode -eq 'windows-unattend') {
                # The new Windows takes the order's admin password and remote access from its answer, as at create.
                Step 'unattend' 70 'Writing the Windows Setup answer into the new system disk.'
                $access = if ($parameters.remoteAccess) { $parameters.remoteAccess } else { [pscustomobject]@{ port = $vm.remotePort; allowedSourceCidrs = $vm.remoteAllowedSourceCidrs } }
                Write-ZenriZaUnattend -VhdPath $systemVhd -ComputerName $vmName -AdminUsername ([string]$parameters.adminUsername) -AdminPassword ([string]$parameters.adminPassword) `
                    -RdpPort ([int]$access.port) -AllowedSourceCidrs @($access.allowedSourceCidrs) -Nics @($envelope.nics | Where-Object { $null -ne $_ })
            }
            Start-Guest 75
            Complete-Action ([ordered]@{ imageCode = [string]$parameters.imageCode; systemVhdPath = $systemVhd; dataDisks = $dataDisks })
        }
        'snapshot-create' {
            $name = 'snapshot-' + (Get-UtcStamp)
            Step 'snapshot_create' 30 "Creating checkpoint $name."
            $snapshot = Checkpoint-VM -Name $vmName -SnapshotName $name -Passthru -ErrorAction Stop
            Complete-Action ([ordered]@{ name = $name; id = [string]$snapshot.Id; creationTime = $snapshot.CreationTime.ToUniversalTime().ToString('o') })
        }
        'snapshot-restore' {
            Step 'validating' 10 'Checking the confirmation and the checkpoint.'
            Assert-Confirmation ([string]$parameters.confirmVmId) 'confirmVmId'
            $snapshot = Get-NamedSnapshot ([string]$parameters.name)
            $wasRunning = [string](Get-VM -Name $vmName -ErrorAction Stop).State -eq 'Running'
            Step 'snapshot_restore' 30 "Restoring checkpoint $($snapshot.Name)."
            Restore-VMSnapshot -VMSnapshot $snapshot -Confirm:$false -ErrorAction Stop
            # The VM comes back in the power state it had before the restore.
            if ($wasRunning) { Start-Guest 60 }
            Complete-Action ([ordered]@{ name = $snapshot.Name; id = [string]$snapshot.Id; restarted = $wasRunning })
        }
        'snapshot-delete' {
            $snapshot = Get-NamedSnapshot ([string]$parameters.name)
            Step 'snapshot_delete' 30 "Deleting checkpoint $($snapshot.Name)."
            Remove-VMSnapshot -VMSnapshot $snapshot -Confirm:$false -ErrorAction Stop
            Complete-Action ([ordered]@{ name = $snapshot.Name; id = [string]$snapshot.Id; deleted = $true })
        }
        'backup-create' {
            $name = 'backup-' + (Get-UtcStamp)
            Step 'backup_export' 20 "Exporting $vmName to backup $name."
            $target = Get-BackupPath $name
            if (Test-Path -LiteralPath $target) { throw "BACKUP_EXISTS: '$target' already exists." }
            New-Item -ItemType Directory -Path $target -Force | Out-Null
            try { Export-VM -Name $vmName -Path $target -ErrorAction Stop }
            catch {
                Remove-Item -LiteralPath $target -Recurse -Force -ErrorAction SilentlyContinue
                throw
            }
            $files = @(Get-ChildItem -LiteralPath $target -Recurse -File)
            Complete-Action ([ordered]@{ name = $name; path = $target; fileCount = $files.Count; sizeBytes = [int64](($files | Measure-Object -Property Length -Sum).Sum) })
        }
        'backup-delete' {
            $name = [string]$parameters.name
            Step 'backup_delete' 30 "Deleting backup $name."
            $target = Get-BackupPath $name
            if (-not (Test-Path -LiteralPath $target -PathType Container)) { throw "BACKUP_NOT_FOUND: $vmName has no backup named '$name'." }
            Remove-Item -LiteralPath $target -Recurse -Force -ErrorAction Stop
            Complete-Action ([ordered]@{ name = $name; path = $target; deleted = $true })
        }
        'backup-restore-dry-run' {
            # Checks what a restore of the backup would need and changes nothing.
            $request = $parameters.request
            $name = [string]$parameters.name
            Step 'validating' 10 'Checking the confirmations.'
            Assert-Confirmation ([string]$request.confirmVmId) 'confirmVmId'
            if ([string]$request.confirmBackupName -ne $name) { throw "CONFIRMATION_MISMATCH: confirmBackupName '$($request.confirmBackupName)' does not name backup '$name'." }
            if ($request.confirmOrderId) { Assert-Confirmation ([string]$request.confirmOrderId) 'confirmOrderId' }
            $target = Get-BackupPath $name
            Step 'backup_inspect' 40 "Inspecting backup $name."
            if (-not (Test-Path -LiteralPath $target -PathType Container)) { throw "BACKUP_NOT_FOUND: $vmName has no backup named '$name'." }
            $files = @(Get-ChildItem -LiteralPath $target -Recurse -File)
            $configurations = @($files | Where-Object { $_.Extension -eq '.vmcx' -and $_.FullName -match '[\\/]Virtual Machines[\\/]' })
            $disks = @($files | Where-Object { $_.Extension -in @('.vhd', '.vhdx') })
            $state = [string](Get-VM -Name $vmName -ErrorAction Stop).State
            $checks = [ordered]@{
                backup_has_single_vm_configuration = $configurations.Count -eq 1
                backup_has_virtual_disks = $disks.Count -gt 0
                current_vm_powered_off = $state -eq 'Off' -or -not $request.requirePoweredOff
            }
            Complete-Action ([ordered]@{
                backupName = $name; backupPath = $target; dryRun = $true; restored = $false
                vmConfigurationCount = $configurations.Count; virtualDiskCount = $disks.Count
                sizeBytes = [int64](($files | Measure-Object -Property Length -Sum).Sum); currentState = $state
                checks = $checks; readyForRestore = -not ($checks.Values -contains $false)
            })
        }
        'migration' {
            # Live migration with storage (offline migration has its own executor). As the precheck
            # maps them, each adapter on a switch goes to the destination switch mapped from its
            # source switch, else from its own name (keys trimmed, case ignored); one without a
            # mapping stops the move before anything moves.
            Step 'validating' 5 'Checking the confirmation and the switch mappings.'
            Assert-Confirmation ([string]$parameters.confirmVmId) 'confirmVmId'
            $destination = [string]$parameters.destinationHost
            $storagePath = [string]$parameters.destinationStoragePath
            $mappings = @{}
            foreach ($mapping in @($parameters.switchMappings.PSObject.Properties | Where-Object { $_ })) { $mappings[$mapping.Name.Trim().ToLowerInvariant()] = [string]$mapping.Value }
            Step 'compatibility' 15 "Comparing $vmName with $destination."
            $report = Compare-VM -Name $vmName -DestinationHost $destination -IncludeStorage -DestinationStoragePath $storagePath -ErrorAction Stop
            $connected = [ordered]@{}
            foreach ($adapter in @($report.VM.NetworkAdapters | Where-Object { $_.SwitchName })) {
                $target = @($mappings[([string]$adapter.SwitchName).Trim().ToLowerInvariant()], $mappings[([string]$adapter.Name).Trim().ToLowerInvariant()]) | Where-Object { $_ } | Select-Object -First 1
                if (-not $target) { throw "SWITCH_MAPPING_MISSING: adapter '$($adapter.Name)' on switch '$($adapter.SwitchName)' has no destination switch mapping." }
                Connect-VMNetworkAdapter -VMNetworkAdapter $adapter -SwitchName $target -ErrorAction Stop
                $connected[[string]$adapter.Name] = $target
            }
            Step 'live_migration' 30 "Moving $vmName and its storage to $storagePath on $destination."
            Move-VM -CompatibilityReport $report -ErrorAction Stop
            Step 'destination_verify' 90 "Reading $vmName back on $destination."
            $moved = Invoke-Command -ComputerName $destination -ErrorAction Stop -ArgumentList $vmName -ScriptBlock {
                param($name)
                $found = Get-VM -Name $name -ErrorAction Stop
                [pscustomobject]@{ Id = [string]$found.Id; State = [string]$found.State }
            }
            Write-ZenriZaResult ([ordered]@{ state = 'Migrated'; operation = $action; hyperVVmId = $moved.Id; details = [ordered]@{ destinationHost = $destination; destinationStoragePath = $storagePath; destinationState = $moved.State; switchMappings = $connected } })
        }
        'linux-access-repair-prepare' {
            # A NoCloud seed of a new instance (the repair id) that sets root's password, sshd's
            # password and root login on the VM's port, the repair marker, and the VM's network and
            # host key as they are; the guest takes it at the restart.
            Step 'access_repair_seed' 30 'Making the transient seed media of the repair.'
            $seed = Get-AccessRepairSeed
            New-ZenriZaNoCloudSeed -Path $seed -ToolPath ([string]$runtime.noCloudIsoToolPath) -InstanceId ([string]$parameters.repairId) -Hostname $vmName -Nics @($envelope.nics | Sort-Object nicIndex) -UserData ([ordered]@{
                chpasswd = [ordered]@{ expire = $false; users = @([ordered]@{ name = [string]$parameters.defaultLoginUser; password = [string]$parameters.newAdminPassword; type = 'text' }) }
                ssh_deletekeys = $false
                ssh_genkeytypes = @()
                write_files = @(
                    [ordered]@{ path = '/etc/ssh/sshd_config.d/00-zenriza-access.conf'; permissions = '0644'; content = "Port $([int]$parameters.defaultLoginPort)`nPasswordAuthentication yes`nPermitRootLogin yes`n" },
                    [ordered]@{ path = '/var/lib/zenriza/access-repair.id'; permissions = '0600'; content = "$([guid]$parameters.repairId)`n" })
            })
            Step 'access_repair_restart' 45 "Restarting $vmName with the seed media."
            Stop-VM -Name $vmName -Force -ErrorAction Stop
            $drive = @(Get-VMDvdDrive -VMName $vmName -ErrorAction Stop) | Select-Object -First 1
            if ($drive) { Set-VMDvdDrive -VMName $vmName -ControllerNumber $drive.ControllerNumber -ControllerLocation $drive.ControllerLocation -Path $seed -ErrorAction Stop }
            else { Add-VMDvdDrive -VMName $vmName -Path $seed -ErrorAction Stop }
            Start-VM -Name $vmName -ErrorAction Stop
            Complete-Action ([ordered]@{ repairId = [string]$parameters.repairId; seedMedia = $seed })
        }
        'linux-access-repair-cleanup' {
            Step 'access_repair_cleanup' 50 'Removing the transient seed media of the repair.'
            $seed = Get-AccessRepairSeed
            foreach ($drive in @(Get-VMDvdDrive -VMName $vmName -ErrorAction Stop | Where-Object { $_.Path -eq $seed })) {
                Set-VMDvdDrive -VMName $vmName -ControllerNumber $drive.ControllerNumber -ControllerLocation $drive.ControllerLocation -Path $null -ErrorAction Stop
            }
            if (Test-Path -LiteralPath $seed) { Remove-Item -LiteralPath $seed -Force -ErrorAction Stop }
            Complete-Action ([ordered]@{ repairId = [string]$parameters.repairId; seedMediaRemoved = $true })
        }
        default { throw "MANAGEMENT_ACTION_UNSUPPORTED: this worker has no action '$action'." }
    }
}
catch {
    $message = "Management action '$action' failed at stage '$stage': $($_.Exception.Message)"
    if (-not $moduleLoaded) {
        foreach ($value in $secrets) { if ($value) { $message = $message.Replace($value, '[REDACTED]') } }
        [Console]::Error.WriteLine($message)
        exit 1
    }
    Write-ZenriZaError -Message $message -Secret $secrets
    exit 1
}
