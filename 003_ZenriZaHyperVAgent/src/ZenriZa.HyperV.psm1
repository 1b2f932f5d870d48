# ZenriZa Hyper-V helpers shared by the agent's worker scripts: the JSON line protocol that the
# agent reads from stdout, the template hash check, folder name checks, the wait for a started
# guest, rollback of what a failed run made, error output with secrets removed, and the Windows
# Setup answer in a system disk. Written for Windows PowerShell 5.1; runs unchanged on PowerShell 7.

$script:RollbackSteps = New-Object System.Collections.ArrayList

function Write-ZenriZaLine {
    param([Parameter(Mandatory = $true)]$InputObject)
    [Console]::Out.WriteLine((ConvertTo-Json -InputObject $InputObject -Depth 8 -Compress))
    [Console]::Out.Flush()
}

# One progress line: {"type":"progress","stage":..,"progress":..,"message":..}.
function Write-ZenriZaProgress {
    param([Parameter(Mandatory = $true)][string]$Stage, [Parameter(Mandatory = $true)][int]$Progress, [string]$Message)
    $line = [ordered]@{ type = 'progress'; stage = $Stage; progress = $Progress }
    if ($Message) { $line.message = $Message }
    Write-ZenriZaLine $line
}

# The result line: {"type":"result","result":..}; the agent keeps the last one it reads.
function Write-ZenriZaResult {
    param([Parameter(Mandatory = $true)]$Result)
    Write-ZenriZaLine ([ordered]@{ type = 'result'; result = $Result })
}

function Assert-ZenriZaSha256 {
    param([Parameter(Mandatory = $true)][string]$Path, [Parameter(Mandatory = $true)][string]$ExpectedSha256)
    $actual = (Get-FileHash -LiteralPath $Path -Algorithm SHA256 -ErrorAction Stop).Hash
    if (-not $actual.Equals($ExpectedSha256.Trim(), [StringComparison]::OrdinalIgnoreCase)) {
        throw "TEMPLATE_HASH_MISMATCH: the SHA-256 of '$Path' is $($actual.ToLowerInvariant()), the template catalog expects $($ExpectedSha256.Trim().ToLowerInvariant())."
    }
}

# Fails with $Code unless $Value can name one folder (no separator, not '.' or '..').
function Assert-ZenriZaFolderName {
    param([string]$Value, [Parameter(Mandatory = $true)][string]$Code)
    if (-not $Value -or $Value -in @('.', '..') -or $Value.IndexOfAny([char[]]([IO.Path]::GetInvalidFileNameChars() + [char[]]'/\')) -ge 0) {
        throw "${Code}: '$Value' cannot name a folder."
    }
}

# Waits until the started VM's guest answers its heartbeat and returns the VM; fails when the VM
# stops running or no heartbeat comes within the timeout.
function Wait-ZenriZaGuestReady {
    param([Parameter(Mandatory = $true)][string]$VmName, [Parameter(Mandatory = $true)][int]$TimeoutMinutes)
    $deadline = (Get-Date).AddMinutes($TimeoutMinutes)
    while ($true) {
        $vm = Get-VM -Name $VmName -ErrorAction Stop
        if ([string]$vm.State -ne 'Running') { throw "GUEST_NOT_RUNNING: $VmName is $($vm.State) while waiting for the guest." }
        if ([string]$vm.Heartbeat -like 'Ok*') { return $vm }
        if ((Get-Date) -ge $deadline) { throw "GUEST_READY_TIMEOUT: the guest of $VmName sent no heartbeat within $TimeoutMinutes minutes." }
        Start-Sleep -Seconds 2
    }
}

# Remembers how to undo one thing the run made; Invoke-ZenriZaRollback undoes them last first.
function Register-ZenriZaRollback {
    param([Parameter(Mandatory = $true)][string]$Description, [Parameter(Mandatory = $true)][scriptblock]$Action, [object[]]$ArgumentList = @())
    [void]$script:RollbackSteps.Add([pscustomobject]@{ Description = $Description; Action = $Action; ArgumentList = $ArgumentList })
}

# Runs every registered step, last first; a step that fails is reported and the rest still run.
# Returns the descriptions of the failed steps.
function Invoke-ZenriZaRollback {
    param([string[]]$Secret = @())
    $failed = @()
    for ($i = $script:RollbackSteps.Count - 1; $i -ge 0; $i--) {
        $step = $script:RollbackSteps[$i]
        $stepArguments = @($step.ArgumentList)
        try { & $step.Action @stepArguments }
        catch {
            $failed += $step.Description
            Write-ZenriZaError -Message "ROLLBACK_STEP_FAILED: $($step.Description): $($_.Exception.Message)" -Secret $Secret
        }
    }
    $script:RollbackSteps.Clear()
    , $failed
}

# Writes a NoCloud seed to $Path: an ISO whose volume is "cidata" with user-data (#cloud-config
# written as JSON, a form of YAML), meta-data (instance id and hostname) and network-config
# (version 2: one ethernet a NIC, eth0 first, with its addresses, default route and DNS servers).
# $ToolPath "builtin-imapi" makes the image with Windows' IMAPI2 file system image; any other value
# names an mkisofs-compatible tool (genisoimage).
function New-ZenriZaNoCloudSeed {
    param([Parameter(Mandatory = $true)][string]$Path, [Parameter(Mandatory = $true)][string]$ToolPath, [Parameter(Mandatory = $true)][string]$InstanceId,
        [Parameter(Mandatory = $true)][string]$Hostname, [Parameter(Mandatory = $true)][System.Collections.IDictionary]$UserData, [object[]]$Nics = @())
    $ethernets = [ordered]@{}
    foreach ($nic in $Nics) {
        $ethernet = [ordered]@{ addresses = @("$($nic.ipAddress)/$($nic.prefixLength)") + @($nic.additionalIpAddresses | Where-Object { $null -ne $_ } | ForEach-Object { "$($_.ipAddress)/$($_.prefixLength)" }) }
        if ($nic.gateway) { $ethernet.routes = @([ordered]@{ to = 'default'; via = [string]$nic.gateway }) }
        $dns = @($nic.dnsServers | Where-Object { $_ })
        if ($dns.Count -gt 0) { $ethernet.nameservers = [ordered]@{ addresses = $dns } }
        $ethernets["eth$($ethernets.Count)"] = $ethernet
    }
    $UserData.hostname = $Hostname
    $files = [ordered]@{
        'user-data' = "#cloud-config`n" + (ConvertTo-Json -InputObject $UserData -Depth 8)
        'meta-data' = ConvertTo-Json -InputObject ([ordered]@{ 'instance-id' = $InstanceId; 'local-hostname' = $Hostname })
        'network-config' = ConvertTo-Json -InputObject ([ordered]@{ network = [ordered]@{ version = 2; ethernets = $ethernets } }) -Depth 8
    }
    $staging = Join-Path ([IO.Path]::GetDirectoryName($Path)) ('.seed-' + [guid]::NewGuid().ToString('N'))
    New-Item -ItemType Directory -Path $staging -Force | Out-Null
    try {
        foreach ($name in $files.Keys) { [IO.File]::WriteAllText((Join-Path $staging $name), $files[$name] + "`n", (New-Object System.Text.UTF8Encoding($false))) }
        if ($ToolPath -eq 'builtin-imapi') {
            $image = New-Object -ComObject IMAPI2FS.MsftFileSystemImage
            $image.FileSystemsToCreate = 3
            $image.VolumeName = 'cidata'
            $image.Root.AddTree($staging, $false)
            if (-not ('ZenriZaIsoWriter' -as [type])) {
                Add-Type -TypeDefinition 'public static class ZenriZaIsoWriter { public static void Save(object image, string path) {
                    var stream = (System.Runtime.InteropServices.ComTypes.IStream)image; var buffer = new byte[65536]; var read = System.Runtime.InteropServices.Marshal.AllocHGlobal(4);
                    try { using (var file = System.IO.File.Create(path)) { while (true) { stream.Read(buffer, buffer.Length, read); var count = System.Runtime.InteropServices.Marshal.ReadInt32(read); if (count == 0) break; file.Write(buffer, 0, count); } } }
                    finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(read); } } }'
            }
            [ZenriZaIsoWriter]::Save($image.CreateResultImage().ImageStream, $Path)
        }
        else {
            $output = & $ToolPath -quiet -output $Path -volid cidata -joliet -rock @($files.Keys | ForEach-Object { Join-Path $staging $_ }) 2>&1
            if ($LASTEXITCODE -ne 0) { throw "NOCLOUD_SEED_FAILED: $ToolPath exited with $LASTEXITCODE`: $($output -join ' ')" }
        }
    }
    finally { Remove-Item -LiteralPath $staging -Recurse -Force -ErrorAction SilentlyContinue }
}

Export-ModuleMember -Function New-ZenriZaNoCloudSeed

# Writes one line to stderr with every secret value replaced.
function Write-ZenriZaError {
    param([Parameter(Mandatory = $true)][string]$Message, [string[]]$Secret = @())
    foreach ($value in $Secret) {
        if (-not [string]::IsNullOrEmpty($value)) { $Message = $Message.Replace($value, '[REDACTED]') }
    }
    [Console]::Error.WriteLine($Message)
    [Console]::Error.Flush()
}

function ConvertTo-ZenriZaLiteral([string]$Value) { "'" + $Value.Replace("'", "''") + "'" }

# Writes the Windows Setup answer of provisioningMode windows-unattend into the Windows volume of a
# system disk: Windows\Panther\unattend.xml (computer name, the admin account's password encoded as
# Windows System Image Manager writes it, remote desktop on, and the specialize pass's first-boot
# script) and that script, Windows\Setup\Scripts\ZenriZa-FirstBoot.ps1: the static addresses and
# DNS servers of each NIC on the guest's adapters (Ethernet, Ethernet 2, ... in the NICs' order)
# and the RDP port, opened to the allowed sources only. The disk is attached to this host only while
# the files are written.
function Write-ZenriZaUnattend {
    param(
        [Parameter(Mandatory = $true)][string]$VhdPath,
        [Parameter(Mandatory = $true)][string]$ComputerName,
        [Parameter(Mandatory = $true)][string]$AdminUsername,
        [Parameter(Mandatory = $true)][string]$AdminPassword,
        [Parameter(Mandatory = $true)][int]$RdpPort,
        [string[]]$AllowedSourceCidrs = @(),
        [object[]]$Nics = @())
    $firstBoot = @('$ErrorActionPreference = ''Stop''')
    $index = 0
    foreach ($nic in $Nics) {
        $index++
        $alias = ConvertTo-ZenriZaLiteral $(if ($index -eq 1) { 'Ethernet' } else { "Ethernet $index" })
        if (-not $nic.ipAddress) { continue }
        $line = "New-NetIPAddress -InterfaceAlias $alias -IPAddress $(ConvertTo-ZenriZaLiteral $nic.ipAddress) -PrefixLength $([int]$nic.prefixLength)"
        if ($nic.gateway) { $line += " -DefaultGateway $(ConvertTo-ZenriZaLiteral $nic.gateway)" }
        $firstBoot += "$line | Out-Null"
        foreach ($extra in @($nic.additionalIpAddresses | Where-Object { $null -ne $_ })) {
            $firstBoot += "New-NetIPAddress -InterfaceAlias $alias -IPAddress $(ConvertTo-ZenriZaLiteral $extra.ipAddress) -PrefixLength $([int]$extra.prefixLength) -SkipAsSource `$true | Out-Null"
        }
        $dns = @($nic.dnsServers | Where-Object { $_ } | ForEach-Object { ConvertTo-ZenriZaLiteral $_ })
        if ($dns.Count -gt 0) { $firstBoot += "Set-DnsClientServerAddress -InterfaceAlias $alias -ServerAddresses $($dns -join ',')" }
    }
    $sources = @($AllowedSourceCidrs | Where-Object { $_ } | ForEach-Object { ConvertTo-ZenriZaLiteral $_ })
    if ($sources.Count -eq 0) { $sources = @("'Any'") }
    $firstBoot += "Set-ItemProperty -Path 'HKLM:\SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp' -Name PortNumber -Value $RdpPort"
    $firstBoot += "New-NetFirewallRule -Name 'ZenriZa-RDP-In' -DisplayName 'ZenriZa remote desktop' -Direction Inbound -Protocol TCP -LocalPort $RdpPort -RemoteAddress $($sources -join ',') -Action Allow | Out-Null"

    $suffix = if ($AdminUsername -eq 'Administrator') { 'AdministratorPassword' } else { 'Password' }
    $password = '<Value>{0}</Value><PlainText>false</PlainText>' -f [Convert]::ToBase64String([Text.Encoding]::Unicode.GetBytes($AdminPassword + $suffix))
    $account = if ($AdminUsername -eq 'Administrator') { "<AdministratorPassword>$password</AdministratorPassword>" }
        else { "<LocalAccounts><LocalAccount wcm:action=""add""><Name>$([Security.SecurityElement]::Escape($AdminUsername))</Name><Group>Administrators</Group><Password>$password</Password></LocalAccount></LocalAccounts>" }
    $component = 'processorArchitecture="amd64" publicKeyToken="31bf3856ad364e35" language="neutral" versionScope="nonSxS"'
    $answer = @"
<?xml version="1.0" encoding="utf-8"?>
<unattend xmlns="urn:schemas-microsoft-com:unattend" xmlns:wcm="http://schemas.microsoft.com/WMIConfig/2002/State">
  <settings pass="specialize">
    <component name="Microsoft-Windows-Shell-Setup" $component>
      <ComputerName>$([Security.SecurityElement]::Escape($ComputerName))</ComputerName>
    </component>
    <component name="Microsoft-Windows-TerminalServices-LocalSessionManager" $component>
      <fDenyTSConnections>false</fDenyTSConnections>
    </component>
    <component name="Microsoft-Windows-Deployment" $component>
      <RunSynchronous>
        <RunSynchronousCommand wcm:action="add"><Order>1</Order><Path>powershell.exe -NoProfile -ExecutionPolicy Bypass -File C:\Windows\Setup\Scripts\ZenriZa-FirstBoot.ps1</Path></RunSynchronousCommand>
      </RunSynchronous>
    </component>
  </settings>
  <settings pass="oobeSystem">
    <component name="Microsoft-Windows-Shell-Setup" $component>
      <OOBE><HideEULAPage>true</HideEULAPage><ProtectYourPC>3</ProtectYourPC></OOBE>
      <UserAccounts>$account</UserAccounts>
    </component>
  </settings>
</unattend>
"@

    $disk = Mount-VHD -Path $VhdPath -NoDriveLetter -PassThru -ErrorAction Stop
    try {
        $volume = Get-Partition -DiskNumber $disk.DiskNumber -ErrorAction Stop | Where-Object { $_.Type -eq 'Basic' -and $_.AccessPaths } | Select-Object -First 1
        if (-not $volume) { throw "UNATTEND_VOLUME_MISSING: the system disk '$VhdPath' has no Windows volume." }
        $root = @($volume.AccessPaths)[0]
        $utf8 = New-Object System.Text.UTF8Encoding($false)
        $scripts = [IO.Directory]::CreateDirectory([IO.Path]::Combine($root, 'Windows', 'Setup', 'Scripts')).FullName
        [IO.File]::WriteAllText([IO.Path]::Combine($scripts, 'ZenriZa-FirstBoot.ps1'), ($firstBoot -join "`r`n"), $utf8)
        $panther = [IO.Directory]::CreateDirectory([IO.Path]::Combine($root, 'Windows', 'Panther')).FullName
        [IO.File]::WriteAllText([IO.Path]::Combine($panther, 'unattend.xml'), $answer, $utf8)
    }
    finally { Dismount-VHD -Path $VhdPath -ErrorAction Stop }
}

Export-ModuleMember -Function Write-ZenriZaProgress, Write-ZenriZaResult, Assert-ZenriZaSha256, Assert-ZenriZaFolderName, Wait-ZenriZaGuestReady,
    Register-ZenriZaRollback, Invoke-ZenriZaRollback, Write-ZenriZaError, Write-ZenriZaUnattend
