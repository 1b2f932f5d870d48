# Stand-in for the Windows Storage module: Get-Volume with the properties the project's scripts
# read, filled from this machine's mounted fixed file systems. The one mounted at / is the system
# volume C:, the others take D: onwards in mount order; the label is the mount point.

function Get-Volume {
    [CmdletBinding()]
    param()
    try {
        $drives = @([IO.DriveInfo]::GetDrives() | Where-Object { $_.DriveType -eq 'Fixed' -and (Test-Path -LiteralPath $_.Name -PathType Container) })
        $letters = [Collections.Generic.Queue[char]]::new([char[]]'DEFGHIJKLMNOPQRSTUVWXYZ')
        foreach ($drive in @($drives | Where-Object { $_.Name -eq '/' }) + @($drives | Where-Object { $_.Name -ne '/' })) {
            $ready = $drive.IsReady
            [PSCustomObject]@{
                DriveLetter = $(if ($drive.Name -eq '/') { [char]'C' } elseif ($letters.Count -gt 0) { $letters.Dequeue() } else { $null })
                FileSystemLabel = $drive.VolumeLabel
                Size = [uint64]$(if ($ready) { $drive.TotalSize } else { 0 })
                SizeRemaining = [uint64]$(if ($ready) { $drive.AvailableFreeSpace } else { 0 })
                HealthStatus = $(if ($ready) { 'Healthy' } else { 'Unknown' })
                OperationalStatus = $(if ($ready) { 'OK' } else { 'Unknown' })
            }
        }
    }
    catch { $PSCmdlet.WriteError($_) }
}

Export-ModuleMember -Function Get-Volume
