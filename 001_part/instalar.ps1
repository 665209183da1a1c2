# Instala Chatoteca para este usuario: saca programa.zip (que está al lado) en su carpeta de
# programas, también sobre una instalación anterior, hace que Chatoteca se abra sola al prender
# la PC y la abre.  Con /silencioso no muestra nada.  Si algo falla, termina con código 1.
param([string]$modo = '')

$ErrorActionPreference = 'Stop'
$silencioso = $modo -eq '/silencioso'
$destino = Join-Path (Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'Programs') 'Chatoteca'
$exe = Join-Path $destino 'Chatoteca.exe'
# Primera instalación de verdad: todavía no hay carpeta de datos de Chatoteca.
$primera = -not (Test-Path (Join-Path ([Environment]::GetFolderPath('UserProfile')) 'Chatoteca'))

try {
    # Una Chatoteca abierta tiene sus archivos tomados: se cierran la bandejita y el motor.
    Get-Process -Name Chatoteca -ErrorAction SilentlyContinue | Stop-Process -Force
    try { Invoke-WebRequest -Uri 'http://127.0.0.1:8765/local/salir' -Method Post -UseBasicParsing -TimeoutSec 3 | Out-Null } catch {}

    New-Item -ItemType Directory -Force -Path $destino | Out-Null
    Expand-Archive -Path (Join-Path $PSScriptRoot 'programa.zip') -DestinationPath $destino -Force

    # Que se abra sola al entrar a la sesión.
    Set-ItemProperty -Path 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Run' -Name 'Chatoteca' -Value ('"' + $exe + '"')

    if ($primera) { Start-Process -FilePath $exe -ArgumentList '/primera' -WorkingDirectory $destino }
    else { Start-Process -FilePath $exe -WorkingDirectory $destino }

    if (-not $silencioso) {
        Write-Host "Chatoteca quedó instalada en $destino y ya está abierta: busca su ícono junto al reloj."
        Read-Host 'Toca Enter para cerrar' | Out-Null
    }
    exit 0
} catch {
    if (-not $silencioso) {
        Write-Host ('No se pudo instalar Chatoteca: ' + $_.Exception.Message)
        Read-Host 'Toca Enter para cerrar' | Out-Null
    }
    exit 1
}
