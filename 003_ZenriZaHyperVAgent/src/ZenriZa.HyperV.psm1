# ZenriZa Hyper-V helpers shared by the agent's worker scripts: the JSON line protocol that the
# agent reads from stdout, the template hash check, rollback of what a failed run made, and error
# output with secrets removed. Written for Windows PowerShell 5.1; runs unchanged on PowerShell 7.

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

Export-ModuleMember -Function Write-ZenriZaProgress, Write-ZenriZaResult, Assert-ZenriZaSha256, Register-ZenriZaRollback, Invoke-ZenriZaRollback, Write-ZenriZaError
