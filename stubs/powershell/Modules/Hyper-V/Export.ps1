# Stand-in for Hyper-V's Export-VM (part of the Hyper-V stand-in module, dot-sourced by
# Hyper-V.psm1). It writes the layout Hyper-V's export writes: <Path>/<VM name>/Virtual Machines/
# <VM id>.vmcx, here the VM's record as JSON with its disk paths pointing at the exported copies, and
# a sparse copy of each virtual hard disk under <Path>/<VM name>/Virtual Hard Disks. Checkpoints are
# not exported. A running VM is exported as it is (Hyper-V's live export); the export records it off.

function Export-VM {
    [CmdletBinding()]
    param([Parameter(Mandatory, Position = 0)][string]$Name, [Parameter(Mandatory)][string]$Path)
    Invoke-HvCmdlet $PSCmdlet {
        foreach ($vm in (Find-HvVm (Read-HvState vms) $Name)) {
            $root = Join-Path $Path $vm.Name
            if (Test-Path -LiteralPath $root) { throw "Failed to export '$($vm.Name)': '$root' already exists." }
            $diskFolder = Join-Path $root 'Virtual Hard Disks'
            New-Item -ItemType Directory -Path $diskFolder, (Join-Path $root 'Virtual Machines') -Force | Out-Null
            $exported = $vm | ConvertTo-Json -Depth 10 | ConvertFrom-Json
            foreach ($drive in @($exported.HardDrives)) {
                $target = Join-Path $diskFolder ([IO.Path]::GetFileName($drive.Path))
                if (Test-Path -LiteralPath $target) { throw "Failed to export '$($vm.Name)': two of its virtual hard disks are named '$([IO.Path]::GetFileName($drive.Path))'." }
                Copy-HvVhd $drive.Path $target
                $drive.Path = $target
            }
            $exported.State = 'Off'; $exported.StartedAtUnixMs = 0
            $exported | Add-Member -NotePropertyName Snapshots -NotePropertyValue @() -Force
            [IO.File]::WriteAllText((Join-Path $root "Virtual Machines/$($vm.Id).vmcx"), (ConvertTo-Json -InputObject $exported -Depth 10))
        }
    }
}

Export-ModuleMember -Function Export-VM
