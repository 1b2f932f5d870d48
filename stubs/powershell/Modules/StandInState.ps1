# Shared by the Windows stand-in modules beside it that keep state (Services, NetSecurity): each
# keeps one JSON file ({ standsInFor, items }) in the folder named by $env:ZENRIZA_HYPERV_STATE,
# beside the Hyper-V stand-in's files, and changes it under the same lock file.

function Get-StandInStateFile([string]$Kind) {
    $root = $env:ZENRIZA_HYPERV_STATE
    if ([string]::IsNullOrWhiteSpace($root)) { throw 'ZENRIZA_HYPERV_STATE is not set; it names the folder that holds the stand-ins'' state.' }
    New-Item -ItemType Directory -Path $root -Force | Out-Null
    Join-Path $root "$Kind.json"
}

function Read-StandInState([string]$Kind) {
    $file = Get-StandInStateFile $Kind
    if (-not (Test-Path -LiteralPath $file)) { return , @() }
    , @((Get-Content -LiteralPath $file -Raw | ConvertFrom-Json).items)
}

# Runs $Change on the item list under the lock, writes the list back through a rename and returns
# what $Change returned.
function Update-StandInState([string]$Kind, [string]$StandsInFor, [scriptblock]$Change) {
    $stateFile = Get-StandInStateFile $Kind
    $deadline = [DateTime]::UtcNow.AddSeconds(30)
    while ($true) {
        try { $lock = [IO.File]::Open((Join-Path (Split-Path $stateFile) '.lock'), 'OpenOrCreate', 'ReadWrite', 'None'); break }
        catch [IO.IOException] { if ([DateTime]::UtcNow -gt $deadline) { throw }; Start-Sleep -Milliseconds 50 }
    }
    try {
        $items = [Collections.Generic.List[object]]::new()
        foreach ($item in (Read-StandInState $Kind)) { $items.Add($item) }
        $result = & $Change $items
        $document = [ordered]@{ standsInFor = $StandsInFor; items = $items.ToArray() }
        [IO.File]::WriteAllText("$stateFile.tmp", (ConvertTo-Json -InputObject $document -Depth 10))
        [IO.File]::Move("$stateFile.tmp", $stateFile, $true)
        $result
    }
    finally { $lock.Dispose() }
}
