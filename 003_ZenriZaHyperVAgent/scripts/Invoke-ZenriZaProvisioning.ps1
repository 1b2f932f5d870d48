# ZenriZa provisioning worker (Agent:ProvisionScriptPath), run by PowerShellProvisioner.
# stdin: one ProvisionEnvelope {order, runtime} as camelCase JSON. It creates the order's Windows or
# Linux VM on this Hyper-V host: the system VHD copied from the template and checked against
# runtime.templateSha256, the VM with its CPU, memory, generation and secure boot, one network
# adapter per NIC on its mapped switch and VLAN, the order's bandwidth limits on the external
# adapter, the data disks; for windows-unattend the Windows Setup answer in the system disk (admin
# password, static addresses, remote desktop port and sources); for a Linux guest (cloud-init) an
# SSH host key made with runtime.sshKeygenPath and a NoCloud seed in a DVD drive (hostname, root
# password, sshd password login and port, host key, network) made with runtime.noCloudIsoToolPath;
# then it starts the VM and waits for the guest's heartbeat (and a Linux guest's sshd, after which
# the seed leaves the VM). stdout: {"type":"progress",...} lines and one {"type":"result",...}
# line, with a Linux guest's sshHostKey.
# On failure it undoes what it made (runtime.rollbackOnFailure), writes the error to stderr and
# exits 1. Written for Windows PowerShell 5.1.

$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
$utf8 = New-Object System.Text.UTF8Encoding($false)
[Console]::InputEncoding = $utf8
[Console]::OutputEncoding = $utf8

$secrets = @()
$rollbackOnFailure = $false
$moduleLoaded = $false
$stage = 'reading_request'
$progress = 0

function Step([string]$Name, [int]$Percent, [string]$Message) {
    $script:stage = $Name
    $script:progress = $Percent
    Write-ZenriZaProgress -Stage $Name -Progress $Percent -Message $Message
}

# Creates a directory; when this run made it, a failed run removes it with all it holds.
function Initialize-Directory([string]$Path) {
    if (Test-Path -LiteralPath $Path) { return }
    New-Item -ItemType Directory -Path $Path -Force | Out-Null
    Register-ZenriZaRollback -Description "remove directory $Path" -ArgumentList $Path -Action {
        param($directory)
        if (Test-Path -LiteralPath $directory) { Remove-Item -LiteralPath $directory -Recurse -Force -ErrorAction Stop }
    }
}

function Test-TcpPort([string]$Address, [int]$Port) {
    $client = New-Object System.Net.Sockets.TcpClient
    try { $client.ConnectAsync($Address, $Port).Wait(2000) } catch { $false } finally { $client.Dispose() }
}

function Register-FileRollback([string]$Path) {
    Register-ZenriZaRollback -Description "remove file $Path" -ArgumentList $Path -Action {
        param($file)
        if (Test-Path -LiteralPath $file) { Remove-Item -LiteralPath $file -Force -ErrorAction Stop }
    }
}

try {
    $envelope = [Console]::In.ReadToEnd() | ConvertFrom-Json
    $order = $envelope.order
    $runtime = $envelope.runtime
    if (-not $order -or -not $runtime) { throw 'PROVISION_ENVELOPE_INVALID: stdin must hold a ProvisionEnvelope with order and runtime.' }
    $secrets = @([string]$order.adminPassword)
    $rollbackOnFailure = [bool]$runtime.rollbackOnFailure
    # A relative module path names a file under the agent's working directory, as the agent checks it.
    Import-Module -Name ([IO.Path]::GetFullPath([string]$runtime.powerShellModulePath)) -Force -DisableNameChecking -ErrorAction Stop
    $moduleLoaded = $true
    Import-Module Hyper-V -ErrorAction Stop

    Step 'validating' 5 'Checking the order against this host.'
    $linux = [string]$runtime.guestOs -eq 'linux'
    if (-not $linux -and [string]$runtime.guestOs -ne 'windows') { throw "GUEST_OS_UNSUPPORTED: this worker creates Windows and Linux guests; the template's guest OS is '$($runtime.guestOs)'." }
    if ($linux -and [string]$runtime.provisioningMode -ne 'cloud-init') { throw "PROVISIONING_MODE_UNSUPPORTED: a Linux guest takes its settings through cloud-init, not '$($runtime.provisioningMode)'." }
    $orderId = [string]$order.orderId
    Assert-ZenriZaFolderName -Value $orderId -Code 'ORDER_ID_INVALID'
    $vmName = [string]$order.hostname
    $nicPlan = @()
    foreach ($nic in @($order.nics | Where-Object { $null -ne $_ })) {
        $mapped = @($runtime.nics | Where-Object { $null -ne $_ -and [string]$_.networkId -eq [string]$nic.networkId }) | Select-Object -First 1
        if (-not $mapped) { throw "NIC_NETWORK_UNMAPPED: network '$($nic.networkId)' of adapter '$($nic.adapterName)' has no switch on this host." }
        $nicPlan += [pscustomobject]@{ Order = $nic; Runtime = $mapped }
    }
    if ($nicPlan.Count -eq 0) { throw 'NIC_REQUIRED: the order has no network adapter.' }
    if (Get-VM -Name $vmName -ErrorAction SilentlyContinue) { throw "VM_ALREADY_EXISTS: a virtual machine named '$vmName' already exists on this host." }

    $systemDirectory = Join-Path $runtime.vhdRoot $orderId
    $systemVhd = Join-Path $systemDirectory ('system' + [IO.Path]::GetExtension([string]$runtime.templatePath))
    $dataRoot = if ($runtime.dataVhdRoot) { [string]$runtime.dataVhdRoot } else { [string]$runtime.vhdRoot }
    $dataDirectory = Join-Path $dataRoot $orderId
    # New-VM -Path keeps the VM's files in a folder named after the VM, as the failed-task cleanup expects.
    $vmPath = Join-Path $runtime.vmRoot $vmName
    if (Test-Path -LiteralPath $systemVhd) { throw "SYSTEM_VHD_EXISTS: '$systemVhd' already exists." }

    Step 'system_disk_copy' 10 'Copying the template to the system disk.'
    Initialize-Directory $systemDirectory
    Register-FileRollback $systemVhd
    Copy-Item -LiteralPath $runtime.templatePath -Destination $systemVhd -ErrorAction Stop
    # The template is kept read-only and the copy inherits that; the VM writes to its disk.
    (Get-Item -LiteralPath $systemVhd).IsReadOnly = $false

    Step 'template_verify' 25 'Checking the SHA-256 of the system disk against the template catalog.'
    Assert-ZenriZaSha256 -Path $systemVhd -ExpectedSha256 ([string]$runtime.templateSha256)

    Step 'system_disk_resize' 35 "Sizing the system disk to $($order.diskGb) GB."
    $systemBytes = [int64]$order.diskGb * 1GB
    $templateBytes = [int64](Get-VHD -Path $systemVhd -ErrorAction Stop).Size
    if ($templateBytes -gt $systemBytes) { throw "SYSTEM_DISK_TOO_SMALL: the template's disk is $templateBytes bytes, more than the $($order.diskGb) GB ordered." }
    if ($templateBytes -lt $systemBytes) { Resize-VHD -Path $systemVhd -SizeBytes $systemBytes -ErrorAction Stop }

    if ([string]$runtime.provisioningMode -eq 'windows-unattend') {
        Step 'unattend' 40 'Writing the Windows Setup answer into the system disk.'
        Write-ZenriZaUnattend -VhdPath $systemVhd -ComputerName $vmName -AdminUsername ([string]$runtime.adminUsername) -AdminPassword ([string]$order.adminPassword) `
            -RdpPort ([int]$order.remoteAccess.port) -AllowedSourceCidrs @($order.remoteAccess.allowedSourceCidrs) -Nics @($order.nics | Where-Object { $null -ne $_ })
    }

    Step 'vm_create' 45 "Creating virtual machine $vmName."
    Initialize-Directory $vmPath
    Register-ZenriZaRollback -Description "remove virtual machine $vmName" -ArgumentList $vmName -Action {
        param($name)
        $existing = Get-VM -Name $name -ErrorAction SilentlyContinue
        if ($existing) {
            if ([string]$existing.State -ne 'Off') { Stop-VM -Name $name -TurnOff -Force -ErrorAction Stop }
            Remove-VM -Name $name -Force -ErrorAction Stop
        }
    }
    $generation = [int16]$runtime.generation
    New-VM -Name $vmName -Path $runtime.vmRoot -Generation $generation -MemoryStartupBytes ([int64]$order.memoryMb * 1MB) -VHDPath $systemVhd -ErrorAction Stop | Out-Null
    Set-VMProcessor -VMName $vmName -Count ([int64]$order.cpu) -ErrorAction Stop
    if ($generation -eq 2) {
        if ($runtime.secureBootEnabled) { Set-VMFirmware -VMName $vmName -EnableSecureBoot On -SecureBootTemplate ([string]$runtime.secureBootTemplate) -ErrorAction Stop }
        else { Set-VMFirmware -VMName $vmName -EnableSecureBoot Off -ErrorAction Stop }
    }
    Set-VM -Name $vmName -AutomaticStartDelay ([int]$runtime.vmAutomaticStartDelaySeconds) -ErrorAction Stop

    Step 'network' 55 'Connecting the network adapters to their switches.'
    foreach ($adapter in @(Get-VMNetworkAdapter -VMName $vmName -ErrorAction Stop)) {
        Remove-VMNetworkAdapter -VMName $vmName -Name $adapter.Name -ErrorAction Stop
    }
    foreach ($item in $nicPlan) {
        Add-VMNetworkAdapter -VMName $vmName -Name ([string]$item.Order.adapterName) -SwitchName ([string]$item.Runtime.switchName) -ErrorAction Stop
        if ([int]$item.Runtime.vlanId -gt 0) {
            Set-VMNetworkAdapterVlan -VMName $vmName -VMNetworkAdapterName ([string]$item.Order.adapterName) -Access -VlanId ([int]$item.Runtime.vlanId) -ErrorAction Stop
        }
    }
    # The order's bandwidth limits hold on the external adapter: the upload through Hyper-V, the
    # download through the bandwidth driver's control tool where this node uses the driver.
    $external = @($nicPlan | Where-Object { [string]$_.Runtime.networkRole -eq 'external' }) | Select-Object -First 1
    if ($external -and $order.bandwidth) {
        $externalName = [string]$external.Order.adapterName
        if ([int]$order.bandwidth.uploadMbps -gt 0) {
            $adapter = Get-VMNetworkAdapter -VMName $vmName -Name $externalName -ErrorAction Stop
            Set-VMNetworkAdapter -VMNetworkAdapter $adapter -MaximumBandwidth ([int64]$order.bandwidth.uploadMbps * 1000000) -ErrorAction Stop
        }
        if ([int]$order.bandwidth.downloadMbps -gt 0 -and [string]$runtime.bandwidthDownloadProvider -eq 'zenriza-vswitch-driver') {
            & ([string]$runtime.bandwidthDriverControlPath) set --vm-name $vmName --adapter $externalName --download-mbps ([int]$order.bandwidth.downloadMbps) | Out-Null
            if ($LASTEXITCODE -ne 0) { throw "BANDWIDTH_DRIVER_FAILED: the bandwidth driver's control tool exited with $LASTEXITCODE." }
        }
    }

    Step 'data_disks' 65 'Creating the data disks.'
    $dataDisks = @()
    $index = 0
    foreach ($disk in @($order.dataDisks | Where-Object { $null -ne $_ })) {
        $index++
        if ($index -eq 1) { Initialize-Directory $dataDirectory }
        $diskPath = Join-Path $dataDirectory ('data-{0}.vhdx' -f $index)
        if (Test-Path -LiteralPath $diskPath) { throw "DATA_VHD_EXISTS: '$diskPath' already exists." }
        Register-FileRollback $diskPath
        New-VHD -Path $diskPath -SizeBytes ([int64]$disk.sizeGb * 1GB) -Dynamic -ErrorAction Stop | Out-Null
        Add-VMHardDiskDrive -VMName $vmName -ControllerType SCSI -Path $diskPath -ErrorAction Stop
        $dataDisks += [ordered]@{ label = [string]$disk.label; sizeGb = [int]$disk.sizeGb; vhdPath = $diskPath }
    }

    if ($linux) {
        Step 'cloud_init_seed' 70 'Making the SSH host key and the NoCloud seed.'
        $keyDirectory = Join-Path $vmPath ('.hostkey-' + [guid]::NewGuid().ToString('N'))
        New-Item -ItemType Directory -Path $keyDirectory -Force | Out-Null
        try {
            $keyFile = Join-Path $keyDirectory 'ssh_host_ed25519_key'
            # Windows PowerShell 5.1 drops an empty argument of a native command; '""' passes it.
            $noPassphrase = if ($PSVersionTable.PSVersion.Major -ge 7) { '' } else { '""' }
            $keygen = & $runtime.sshKeygenPath -q -t ed25519 -N $noPassphrase -C $vmName -f $keyFile 2>&1
            if ($LASTEXITCODE -ne 0) { throw "SSH_HOST_KEY_FAILED: $($runtime.sshKeygenPath) exited with $LASTEXITCODE`: $($keygen -join ' ')" }
            $privateKey = Get-Content -LiteralPath $keyFile -Raw
            $publicKey = (Get-Content -LiteralPath "$keyFile.pub" -Raw).Trim()
        }
        finally { Remove-Item -LiteralPath $keyDirectory -Recurse -Force }
        $algorithm, $keyBlob = $publicKey.Split(' ')[0, 1]
        $keyHash = [Security.Cryptography.SHA256]::Create().ComputeHash([Convert]::FromBase64String($keyBlob))
        $sshHostKey = [ordered]@{ algorithm = $algorithm; fingerprintSha256 = 'SHA256:' + [Convert]::ToBase64String($keyHash).TrimEnd('='); observedAt = (Get-Date).ToUniversalTime().ToString('o') }
        $keyType = $algorithm -replace '^ssh-', ''
        $seedIso = Join-Path $vmPath 'cloud-init-seed.iso'
        New-ZenriZaNoCloudSeed -Path $seedIso -ToolPath ([string]$runtime.noCloudIsoToolPath) -InstanceId ([guid]::NewGuid().ToString()) -Hostname $vmName -Nics @($nicPlan | ForEach-Object { $_.Order }) -UserData ([ordered]@{
            chpasswd = [ordered]@{ expire = $false; users = @([ordered]@{ name = [string]$runtime.adminUsername; password = [string]$order.adminPassword; type = 'text' }) }
            ssh_deletekeys = $true
            ssh_genkeytypes = @()
            ssh_keys = [ordered]@{ "$($keyType)_private" = $privateKey; "$($keyType)_public" = $publicKey }
            write_files = @([ordered]@{ path = '/etc/ssh/sshd_config.d/00-zenriza-access.conf'; permissions = '0644'; content = "Port $([int]$order.remoteAccess.port)`nPasswordAuthentication yes`nPermitRootLogin yes`n" })
        })
        Add-VMDvdDrive -VMName $vmName -Path $seedIso -ErrorAction Stop
        $sshNic = @($nicPlan | Where-Object { [string]$_.Runtime.networkRole -eq 'external' }) + @($nicPlan) | Select-Object -First 1
    }

    Step 'vm_start' 75 "Starting $vmName."
    Start-VM -Name $vmName -ErrorAction Stop

    $timeoutMinutes = [int]$runtime.guestReadyTimeoutMinutes
    Step 'guest_wait' 80 "Waiting up to $timeoutMinutes minutes for the guest's heartbeat."
    $vm = Wait-ZenriZaGuestReady -VmName $vmName -TimeoutMinutes $timeoutMinutes

    Step 'guest_ready' 95 'The guest is up.'
    if ($linux) {
        # A Linux guest is up once its sshd answers on the order's port. The seed holds the root
        # password; the guest has taken it then, so it leaves the VM.
        $sshDeadline = (Get-Date).AddMinutes($timeoutMinutes)
        while (-not (Test-TcpPort ([string]$sshNic.Order.ipAddress) ([int]$order.remoteAccess.port))) {
            if ((Get-Date) -ge $sshDeadline) { throw "GUEST_READY_TIMEOUT: the guest of $vmName did not answer SSH on port $($order.remoteAccess.port) within $timeoutMinutes minutes." }
            Start-Sleep -Seconds 2
        }
        foreach ($drive in @(Get-VMDvdDrive -VMName $vmName -ErrorAction Stop | Where-Object { $_.Path -eq $seedIso })) {
            Set-VMDvdDrive -VMName $vmName -ControllerNumber $drive.ControllerNumber -ControllerLocation $drive.ControllerLocation -Path $null -ErrorAction Stop
        }
        Remove-Item -LiteralPath $seedIso -Force
    }
    $nics = @()
    foreach ($item in $nicPlan) {
        $adapter = Get-VMNetworkAdapter -VMName $vmName -Name ([string]$item.Order.adapterName) -ErrorAction Stop | Select-Object -First 1
        $nics += [ordered]@{
            adapterName = [string]$item.Order.adapterName
            networkId = [string]$item.Order.networkId
            networkRole = [string]$item.Runtime.networkRole
            switchName = [string]$adapter.SwitchName
            ipAddress = [string]$item.Order.ipAddress
            macAddress = [string]$adapter.MacAddress
            additionalIpAddresses = @($item.Order.additionalIpAddresses | Where-Object { $null -ne $_ } | ForEach-Object { [ordered]@{ ipAddress = [string]$_.ipAddress; prefixLength = [int]$_.prefixLength } })
        }
    }
    $primaryIp = if ($order.ipAddress) { [string]$order.ipAddress } else { [string]$nicPlan[0].Order.ipAddress }
    $result = [ordered]@{
        hyperVVmId = [string]$vm.Id
        state = [string]$vm.State
        ipAddress = $primaryIp
        provisioningStatus = 'guest_ready'
        nics = $nics
        dataDisks = $dataDisks
        guestOs = [string]$runtime.guestOs
        adminUsername = [string]$runtime.adminUsername
    }
    if ($linux) { $result.sshHostKey = $sshHostKey }
    Write-ZenriZaResult $result
}
catch {
    $message = "Provisioning failed at stage '$stage': $($_.Exception.Message)"
    if (-not $moduleLoaded) {
        foreach ($value in $secrets) { if ($value) { $message = $message.Replace($value, '[REDACTED]') } }
        [Console]::Error.WriteLine($message)
        exit 1
    }
    if ($rollbackOnFailure) {
        Write-ZenriZaProgress -Stage 'rolling_back' -Progress $progress -Message 'Undoing what this run made.'
        $failedSteps = Invoke-ZenriZaRollback -Secret $secrets
        if ($failedSteps.Count -gt 0) { $message += " Rollback incomplete: $($failedSteps -join '; ')." }
        else { $message += ' Everything this run made was removed.' }
    }
    Write-ZenriZaError -Message $message -Secret $secrets
    exit 1
}
