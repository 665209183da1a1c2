# STAND-IN: lo que solo Windows hace para un script de Windows PowerShell, para correrlo con pwsh
# aquí. Define Start-Process, Get-Process y Set-ItemProperty para el script y luego lo corre con sus
# argumentos, devolviendo su código de salida.
#   - Un .exe de .NET se abre con mono, y se lo busca por su nombre entre los procesos mono.
#   - La clave HKCU:\...\CurrentVersion\Run (lo que se abre al entrar a la sesión), que aquí no
#     existe, se escribe como un archivo de ~/.config/autostart, el equivalente de este sistema.
param([string]$Script, [Parameter(ValueFromRemainingArguments = $true)][string[]]$Resto = @())

function Start-Process {
    param([string]$FilePath, [string[]]$ArgumentList = @(), [string]$WorkingDirectory = '.')
    if ($FilePath -like '*.exe') { $ArgumentList = @($FilePath) + $ArgumentList; $FilePath = 'mono' }
    $extra = @{}
    if ($ArgumentList.Count -gt 0) { $extra.ArgumentList = $ArgumentList }
    Microsoft.PowerShell.Management\Start-Process -FilePath $FilePath -WorkingDirectory $WorkingDirectory @extra
}

function Get-Process {
    [CmdletBinding()] param([string[]]$Name)
    Microsoft.PowerShell.Management\Get-Process -Name mono -ErrorAction SilentlyContinue |
        Where-Object { $_.CommandLine -match ('[\\/](' + ($Name -join '|') + ')\.exe( |$)') }
}

function Set-ItemProperty {
    param([string]$Path, [string]$Name, [string]$Value)
    if ($Path -ne 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Run') {
        return Microsoft.PowerShell.Management\Set-ItemProperty @PSBoundParameters
    }
    $carpeta = Join-Path ([Environment]::GetFolderPath('ApplicationData', 'Create')) 'autostart'
    New-Item -ItemType Directory -Force -Path $carpeta | Out-Null
    Set-Content -Path (Join-Path $carpeta "$Name.desktop") -Value "[Desktop Entry]`nType=Application`nName=$Name`nExec=mono $Value"
}

& $Script @Resto
exit $LASTEXITCODE
