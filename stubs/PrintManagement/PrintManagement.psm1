# Stand-in for Windows' PrintManagement module: just the cmdlets that QueueManager calls. The
# spooler is a folder, $env:WINSPOOL_DIR (default /var/spool/winspool): each printer is a folder
# there with its settings in .printer.json, and each TCP/IP port a file in .ports/.
$root = if ($env:WINSPOOL_DIR) { $env:WINSPOOL_DIR } else { '/var/spool/winspool' }

function Read-Setting([string]$File, [string]$What) {
    if (Test-Path -LiteralPath $File) { Get-Content -LiteralPath $File -Raw | ConvertFrom-Json }
    else { Write-Error "No se encontró $What." -Category ObjectNotFound }
}

function Get-PrinterPort {
    [CmdletBinding()] param([Parameter(Mandatory)][string]$Name)
    Read-Setting (Join-Path $root ".ports/$Name.json") "el puerto '$Name'"
}

function Add-PrinterPort {
    [CmdletBinding()] param([Parameter(Mandatory)][string]$Name, [Parameter(Mandatory)][string]$PrinterHostAddress, [int]$PortNumber = 9100)
    $file = Join-Path $root ".ports/$Name.json"
    if (Test-Path -LiteralPath $file) { Write-Error "El puerto '$Name' ya existe." -Category ResourceExists; return }
    $null = New-Item -ItemType Directory -Force (Split-Path $file)
    [pscustomobject]@{ Name = $Name; PrinterHostAddress = $PrinterHostAddress; PortNumber = $PortNumber } | ConvertTo-Json | Set-Content -LiteralPath $file
}

function Get-Printer {
    [CmdletBinding()] param([Parameter(Mandatory)][string]$Name)
    Read-Setting (Join-Path $root "$Name/.printer.json") "la impresora '$Name'"
}

function Add-Printer {
    [CmdletBinding()] param([Parameter(Mandatory)][string]$Name, [Parameter(Mandatory)][string]$DriverName, [Parameter(Mandatory)][string]$PortName)
    $folder = Join-Path $root $Name
    if (Test-Path -LiteralPath $folder) { Write-Error "La impresora '$Name' ya existe." -Category ResourceExists; return }
    $null = Get-PrinterPort -Name $PortName -ErrorAction Stop
    $null = New-Item -ItemType Directory -Force $folder
    [pscustomobject]@{ Name = $Name; DriverName = $DriverName; PortName = $PortName } | ConvertTo-Json | Set-Content -LiteralPath "$folder/.printer.json"
}

function Set-Printer {
    [CmdletBinding()] param([Parameter(Mandatory)][string]$Name, [string]$DriverName, [string]$PortName)
    $printer = Get-Printer -Name $Name -ErrorAction Stop
    if ($DriverName) { $printer.DriverName = $DriverName }
    if ($PortName) { $null = Get-PrinterPort -Name $PortName -ErrorAction Stop; $printer.PortName = $PortName }
    $printer | ConvertTo-Json | Set-Content -LiteralPath (Join-Path $root "$Name/.printer.json")
}
