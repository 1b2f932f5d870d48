# Stand-in for Hyper-V's checkpoints (Get-VMSnapshot, Checkpoint-VM, Restore-VMSnapshot,
# Remove-VMSnapshot; part of the Hyper-V stand-in module, dot-sourced by Hyper-V.psm1). A checkpoint
# lives in its VM's record in vms.json (Snapshots: id, name, creation time, the VM's configuration at
# that moment) with a sparse copy of each of the VM's virtual hard disks under
# <VM folder>/Snapshots/<checkpoint id>. Restoring puts the configuration and the disk contents back
# and leaves the VM off, as a production checkpoint does (the stand-in keeps no memory state).

# Copies a virtual hard disk file, keeping a sparse file sparse.
function Copy-HvVhd([string]$Source, [string]$Destination) {
    $output = & cp --sparse=always -- $Source $Destination 2>&1
    if ($LASTEXITCODE -ne 0) { throw "Copying the virtual hard disk '$Source' to '$Destination' failed: $output" }
}

# The folder that holds a VM's files: <Path>/<Name>, or under the host's default VM folder.
function Get-HvVmFolder($Vm) {
    $parent = if ($Vm.Path) { $Vm.Path } else { (Get-VMHost -ErrorAction Stop).VirtualMachinePath }
    Join-Path $parent $Vm.Name
}

function Find-HvSnapshot($Vm, $Snapshot) {
    $found = @($Vm.Snapshots | Where-Object { $_.Id -eq [string]$Snapshot.Id })
    if ($found.Count -eq 0) { throw "'$($Vm.Name)' has no checkpoint with id $($Snapshot.Id)." }
    $found[0]
}

function Get-VMSnapshot {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$VMName)
    Invoke-HvCmdlet $PSCmdlet {
        foreach ($vm in (Find-HvVm (Read-HvState vms) $VMName)) {
            foreach ($snapshot in @($vm.Snapshots | Where-Object { $null -ne $_ })) {
                [PSCustomObject]@{
                    VMName = $vm.Name; Name = $snapshot.Name; Id = [guid]$snapshot.Id; SnapshotType = $snapshot.SnapshotType
                    CreationTime = [DateTimeOffset]::FromUnixTimeMilliseconds([long]$snapshot.CreatedAtUnixMs).LocalDateTime
                }
            }
        }
    }
}

function Checkpoint-VM {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$Name, [Parameter(Mandatory)][string]$SnapshotName, [switch]$Passthru)
    Invoke-HvCmdlet $PSCmdlet {
        $id = [guid]::NewGuid().ToString()
        Update-HvVm $Name {
            param($vm)
            $folder = Join-Path (Get-HvVmFolder $vm) "Snapshots/$id"
            New-Item -ItemType Directory -Path $folder -Force | Out-Null
            $configuration = [ordered]@{}
            foreach ($property in $vm.PSObject.Properties) {
                if ($property.Name -notin @('Name', 'Id', 'Path', 'State', 'StartedAtUnixMs', 'Snapshots')) { $configuration[$property.Name] = $property.Value }
            }
            $disks = @()
            $index = 0
            foreach ($drive in @($vm.HardDrives)) {
                $index++
                $copy = Join-Path $folder ('{0}-{1}' -f $index, [IO.Path]::GetFileName($drive.Path))
                Copy-HvVhd $drive.Path $copy
                $disks += [PSCustomObject]@{ Path = $drive.Path; Copy = $copy }
            }
            $snapshot = [PSCustomObject]@{ Id = $id; Name = $SnapshotName; SnapshotType = 'Standard'; CreatedAtUnixMs = [DateTimeOffset]::UtcNow.ToUnixTimeMilliseconds(); Configuration = $configuration; Disks = $disks }
            $vm | Add-Member -NotePropertyName Snapshots -NotePropertyValue (@($vm.Snapshots | Where-Object { $null -ne $_ }) + $snapshot) -Force
        }
        if ($Passthru) { Get-VMSnapshot -VMName $Name -ErrorAction Stop | Where-Object { [string]$_.Id -eq $id } }
    }
}

function Restore-VMSnapshot {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory)]$VMSnapshot)
    Invoke-HvCmdlet $PSCmdlet {
        if ([string](Get-VM -Name $VMSnapshot.VMName -ErrorAction Stop).State -ne 'Off') { Stop-VM -Name $VMSnapshot.VMName -TurnOff -Force -ErrorAction Stop }
        Update-HvVm $VMSnapshot.VMName {
            param($vm)
            $snapshot = Find-HvSnapshot $vm $VMSnapshot
            foreach ($property in $snapshot.Configuration.PSObject.Properties) { $vm | Add-Member -NotePropertyName $property.Name -NotePropertyValue $property.Value -Force }
            foreach ($disk in @($snapshot.Disks)) { Copy-HvVhd $disk.Copy $disk.Path }
        }
    }
}

function Remove-VMSnapshot {
    [CmdletBinding(SupportsShouldProcess)]
    param([Parameter(Mandatory)]$VMSnapshot)
    Invoke-HvCmdlet $PSCmdlet {
        Update-HvVm $VMSnapshot.VMName {
            param($vm)
            $snapshot = Find-HvSnapshot $vm $VMSnapshot
            $folder = Join-Path (Get-HvVmFolder $vm) "Snapshots/$($snapshot.Id)"
            if (Test-Path -LiteralPath $folder) { Remove-Item -LiteralPath $folder -Recurse -Force }
            $vm.Snapshots = @($vm.Snapshots | Where-Object { $_.Id -ne $snapshot.Id })
        }
    }
}

Export-ModuleMember -Function Get-VMSnapshot, Checkpoint-VM, Restore-VMSnapshot, Remove-VMSnapshot
