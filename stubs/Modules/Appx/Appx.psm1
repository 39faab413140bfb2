# Stand-in for Windows' Appx deployment: the cmdlets Stillwall Setup calls, over a per-user WindowsApps folder.
$Root = Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'WindowsApps'

function Read-AppxManifest([string]$Folder)
{
    $identity = ([xml](Get-Content -Raw (Join-Path $Folder 'AppxManifest.xml'))).Package.Identity
    $hash = [Security.Cryptography.SHA256]::HashData([Text.Encoding]::Unicode.GetBytes($identity.Publisher))
    $publisherId = -join ($hash[0..7] | ForEach-Object { '0123456789abcdefghjkmnpqrstvwxyz'[$_ % 32] })
    [pscustomobject]@{
        Name = $identity.Name
        PackageFullName = "$($identity.Name)_$($identity.Version)_$($identity.ProcessorArchitecture)__$publisherId"
        PackageFamilyName = "$($identity.Name)_$publisherId"
        InstallLocation = $Folder
    }
}

function Add-AppxPackage([string]$Path)
{
    $temporary = Join-Path $Root ([guid]::NewGuid())
    [IO.Compression.ZipFile]::ExtractToDirectory($Path, $temporary)
    $target = Join-Path $Root (Read-AppxManifest $temporary).PackageFullName
    if (Test-Path $target) { Remove-Item -LiteralPath $target -Recurse -Force }
    Move-Item -LiteralPath $temporary $target
}

function Get-AppxPackage([string]$Name)
{
    Get-ChildItem -Directory $Root -ErrorAction SilentlyContinue | ForEach-Object { Read-AppxManifest $_.FullName } | Where-Object Name -eq $Name
}

function Remove-AppxPackage([string]$Package)
{
    $target = Join-Path $Root $Package
    if (-not (Test-Path $target)) { throw "Package $Package is not installed." }
    Remove-Item -LiteralPath $target -Recurse -Force
}

Export-ModuleMember -Function Add-AppxPackage, Get-AppxPackage, Remove-AppxPackage
