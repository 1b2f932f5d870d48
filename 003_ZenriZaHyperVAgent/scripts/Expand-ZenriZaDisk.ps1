# Disk actions of the ZenriZa management worker (Invoke-ZenriZaManagement.ps1 dot-sources this file):
# disk-inventory, disk-add, disk-resize and disk-reconcile-inventory on the envelope's VM. They use
# the worker's $vmName, $action, Step and Complete-Action. The VM's disks, as these actions see
# them: the boot disk (first by controller) is the system disk, the others are data disks in
# controller order, each with its VHD's virtual size. Written for Windows PowerShell 5.1.

# The VM and its disks. A disk without its VHD file, or on a differencing disk (a checkpoint's),
# blocks disk changes.
function Get-DiskState {
    $current = Get-VM -Name $vmName -ErrorAction Stop | Select-Object -First 1
    $drives = @(Get-VMHardDiskDrive -VMName $vmName -ErrorAction Stop | Sort-Object ControllerType, ControllerNumber, ControllerLocation)
    $blockers = @()
    $disks = @(for ($i = 0; $i -lt $drives.Count; $i++) {
        $drive = $drives[$i]
        $vhd = if ($drive.Path -and (Test-Path -LiteralPath $drive.Path -PathType Leaf)) { Get-VHD -Path $drive.Path -ErrorAction Stop }
        if (-not $vhd) { $blockers += "Disk $($drive.ControllerType) $($drive.ControllerNumber):$($drive.ControllerLocation) has no VHD file at '$($drive.Path)'." }
        elseif ([string]$vhd.VhdType -eq 'Differencing') { $blockers += "Disk '$($drive.Path)' is a differencing disk; remove the VM's checkpoints first." }
        [pscustomobject][ordered]@{
            role = $(if ($i -eq 0) { 'system' } else { 'data' }); diskIndex = [Math]::Max(0, $i - 1); path = [string]$drive.Path
            sizeBytes = $(if ($vhd) { [int64]$vhd.Size } else { 0L })
            controllerType = [string]$drive.ControllerType; controllerNumber = [int]$drive.ControllerNumber; controllerLocation = [int]$drive.ControllerLocation
        }
    })
    if ($disks.Count -eq 0) { $blockers += 'The VM has no system disk.' }
    [pscustomobject]@{ Vm = $current; Disks = $disks; Blockers = $blockers }
}

# The disks as comparable text: each disk's path and virtual size, in path order.
function Get-DiskSignature($Disks) { (@($Disks | ForEach-Object { "$($_.path)|$([int64]$_.sizeBytes)" }) | Sort-Object) -join ';' }

# The disks a plan leaves: the expected disks with its target added (disk-add) or grown (disk-resize).
function Get-PlannedDisks($Plan) {
    @($Plan.expectedDisks | Where-Object { $_.path -ne $Plan.targetPath }) + [pscustomobject]@{ path = [string]$Plan.targetPath; sizeBytes = [int64]$Plan.targetSizeBytes }
}

# Waits up to $Seconds for the VM to be $State; Running counts once the guest's heartbeat answers.
function Wait-DiskVmState([string]$State, [int]$Seconds) {
    $deadline = (Get-Date).AddSeconds($Seconds)
    while ($true) {
        $current = Get-VM -Name $vmName -ErrorAction Stop | Select-Object -First 1
        if ([string]$current.State -eq $State -and ($State -ne 'Running' -or [string]$current.Heartbeat -like 'Ok*')) { return }
        if ((Get-Date) -ge $deadline) { throw "VM_POWER_TIMEOUT: $vmName did not reach $State within $Seconds seconds; it is $($current.State)." }
        Start-Sleep -Seconds 1
    }
}

# disk-inventory: details are a DiskExpansionInventory.
function Invoke-DiskInventory {
    Step 'disk_inventory' 50 'Reading the disks of the VM.'
    $inventory = Get-DiskState
    Complete-Action ([ordered]@{ powerState = [string]$inventory.Vm.State; hyperVVmId = [string]$inventory.Vm.Id; disks = $inventory.Disks; blockers = $inventory.Blockers; observedAt = (Get-Date).ToUniversalTime().ToString('o') })
}

# disk-add and disk-resize: the plan's VM with the disks it was previewed with, a graceful shutdown
# (180 s), the new VHD attached or the VHD grown, the disks verified, then the VM started and its
# guest up (120 s), an initially Off VM too.
function Invoke-DiskChange($Plan) {
    Step 'disk_precheck' 10 'Checking the VM and its disks against the plan.'
    $before = Get-DiskState
    if (-not ([string]$before.Vm.Id).Equals([string]$Plan.hyperVVmId, [StringComparison]::OrdinalIgnoreCase)) { throw "DISK_VM_MISMATCH: $vmName is Hyper-V VM $($before.Vm.Id), the plan names $($Plan.hyperVVmId)." }
    if ($before.Blockers.Count -gt 0) { throw "DISK_INVENTORY_UNSAFE: $($before.Blockers -join ' ')" }
    if ((Get-DiskSignature $before.Disks) -ne (Get-DiskSignature $Plan.expectedDisks)) { throw 'DISK_INVENTORY_CHANGED: the disks of the VM changed since the preview.' }
    $target = [string]$Plan.targetPath
    $adding = $action -eq 'disk-add'
    if ($adding -and (Test-Path -LiteralPath $target)) { throw "DISK_TARGET_EXISTS: '$target' already exists." }
    if (-not $adding -and -not ($before.Disks | Where-Object { $_.path -eq $target -and $_.role -eq $Plan.role -and $_.diskIndex -eq $Plan.diskIndex })) { throw "DISK_TARGET_INVALID: '$target' is not the $($Plan.role) disk $($Plan.diskIndex) of $vmName." }
    $powerState = [string]$before.Vm.State
    if ($powerState -eq 'Running') {
        Step 'vm_shutdown' 20 'Shutting the guest down (up to 180 seconds).'
        Stop-VM -Name $vmName -Force -ErrorAction Stop
        Wait-DiskVmState 'Off' 180
    }
    elseif ($powerState -ne 'Off') { throw "VM_POWER_STATE_UNSUPPORTED: $vmName is $powerState." }
    if ($adding) {
        Step 'disk_create' 40 "Creating the data disk of $($Plan.targetSizeBytes) bytes."
        New-Item -ItemType Directory -Path (Split-Path -Parent $target) -Force | Out-Null
        New-VHD -Path $target -SizeBytes ([uint64]$Plan.targetSizeBytes) -Dynamic -ErrorAction Stop | Out-Null
        Step 'disk_attach' 50 'Attaching the data disk.'
        Add-VMHardDiskDrive -VMName $vmName -ControllerType SCSI -Path $target -ErrorAction Stop
    }
    else {
        Step 'disk_expand' 45 "Growing the $($Plan.role) disk to $($Plan.targetSizeBytes) bytes."
        Resize-VHD -Path $target -SizeBytes ([uint64]$Plan.targetSizeBytes) -ErrorAction Stop
    }
    Step 'disk_verify' 60 'Verifying the disks.'
    $after = Get-DiskState
    if ((Get-DiskSignature $after.Disks) -ne (Get-DiskSignature (Get-PlannedDisks $Plan))) { throw "DISK_VERIFY_FAILED: the disks of $vmName are not those the plan leaves." }
    Step 'vm_start' 75 'Starting the VM (up to 120 seconds).'
    Start-VM -Name $vmName -ErrorAction Stop
    Wait-DiskVmState 'Running' 120
    $disk = $after.Disks | Where-Object { $_.path -eq $target } | Select-Object -First 1
    Complete-Action ([ordered]@{
        applied = $true; verified = $true; powerCycleVerified = $true; sizeBytes = $disk.sizeBytes; previousPowerState = $powerState
        role = $disk.role; diskIndex = $disk.diskIndex; path = $target; controllerType = $disk.controllerType; controllerNumber = $disk.controllerNumber; controllerLocation = $disk.controllerLocation
    })
}

# disk-reconcile-inventory reads only: applied when the disks are those the failed plan leaves,
# unchanged when they are still those it expected and no new disk file is left, verified when
# either holds. The operation is the plan's action.
function Invoke-DiskReconcileInventory($Plan) {
    Step 'disk_reconcile' 50 'Comparing the disks with the failed plan.'
    $inventory = Get-DiskState
    $signature = Get-DiskSignature $inventory.Disks
    $applied = $signature -eq (Get-DiskSignature (Get-PlannedDisks $Plan))
    $unchanged = $signature -eq (Get-DiskSignature $Plan.expectedDisks) -and ($Plan.action -eq 'disk-resize' -or -not (Test-Path -LiteralPath $Plan.targetPath))
    $disk = $inventory.Disks | Where-Object { $_.path -eq $Plan.targetPath } | Select-Object -First 1
    Write-ZenriZaResult ([ordered]@{ state = [string]$inventory.Vm.State; operation = [string]$Plan.action; hyperVVmId = [string]$inventory.Vm.Id; details = [ordered]@{
        applied = $applied; verified = ($applied -or $unchanged); sizeBytes = $(if ($disk) { $disk.sizeBytes } else { 0L }); disks = $inventory.Disks } })
}
