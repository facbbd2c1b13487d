/*
 * Produces PowerShell script text for a native-boot Windows installer. The scripts find existing
 * VHDX boot entries and candidate NTFS drives, then measure, snapshot, defragment and shrink a
 * drive. Others install a Windows image into a new VHDX or partition with its own Boot Manager
 * entry, and remove such an install. Strings from C# enter each script as Base64 of UTF-16LE text
 * that the script decodes, while numbers are written in directly. Most scripts end by emitting
 * compressed JSON, while the defragment and install scripts write progress text. Install and
 * remove journals are read back by discovery, and the online-resize preflight returns the size its
 * commit script must receive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace QuasaLia
{
    /// <summary>
    /// Static holder with no state. The constants are complete scripts, and each Create method only
    /// encodes its arguments into a template and returns the text; it runs nothing itself.
    /// VolumeEncryptionFunction is private and reused by splicing its text into the capacity,
    /// online-preflight and install scripts, so any change to the shape of its result reaches all
    /// three.
    /// </summary>
    internal static class DiskScripts
    {
        /// <summary>
        /// Emits a JSON list of native-boot installations. Completed install-*.json journals map a
        /// lowercased BCD entry GUID and a lowercased VHDX path to BcdDisplayName, or to
        /// ExpectedImageName when that is blank; unreadable journals are skipped. bcdedit output is
        /// split at runs of blank lines. A block counts only if its vhd=[X:] device matches the
        /// fixed NativeBoot file pattern, it holds a braced GUID, and the file exists without a
        /// reparse point. The name comes from the entry map, then the path map, else 'Windows
        /// installation'. Failed remove-*.json journals whose entry is gone add pending-removal
        /// items, and the output is sorted and de-duplicated by DisplayName and VhdPath.
        /// </summary>
        public const string DiscoverInstalledOperatingSystems = """

$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
$bcdEdit = Join-Path $env:SystemRoot 'System32\bcdedit.exe'
if (-not (Test-Path -LiteralPath $bcdEdit -PathType Leaf)) { throw 'Windows Boot Configuration Data Editor is unavailable.' }
$journalNamesByEntry = @{}
$journalNamesByPath = @{}
$operationsPath = Join-Path $env:ProgramData 'ValmeLix Installer\Operations'
if (Test-Path -LiteralPath $operationsPath -PathType Container) {
  foreach ($journalFile in @(Get-ChildItem -LiteralPath $operationsPath -Filter 'install-*.json' -File -ErrorAction SilentlyContinue)) {
    try {
      $journal = Get-Content -LiteralPath $journalFile.FullName -Raw -ErrorAction Stop | ConvertFrom-Json -ErrorAction Stop
      if ([string]$journal.Status -ne 'Completed') { continue }
      $journalName = ([string]$journal.BcdDisplayName).Trim()
      if ([string]::IsNullOrWhiteSpace($journalName)) { $journalName = ([string]$journal.ExpectedImageName).Trim() }
      if ([string]::IsNullOrWhiteSpace($journalName)) { continue }
      $journalEntry = ([string]$journal.BcdEntryId).Trim().ToLowerInvariant()
      $journalVhd = ([string]$journal.VhdPath).Trim().ToLowerInvariant()
      if ($journalEntry -match '^\{[0-9a-f-]{36}\}$') { $journalNamesByEntry[$journalEntry] = $journalName }
      if ($journalVhd -match '^[a-z]:\\ValmeLix\\NativeBoot\\ValmeLix-[0-9a-f]{32}\.vhdx$') { $journalNamesByPath[$journalVhd] = $journalName }
    } catch {}
  }
}
$loaderText = & $bcdEdit /enum osloader /v 2>&1 | Out-String
if ($LASTEXITCODE -ne 0) { throw ('Windows could not enumerate its boot entries. ' + $loaderText.Trim()) }
$results = @()
$blocks = @([regex]::Split($loaderText.Trim(), '(?:\r?\n){2,}'))
foreach ($block in $blocks) {
  $deviceMatch = [regex]::Match($block, '(?i)vhd=\[(?<drive>[A-Z]):\](?<relative>\\ValmeLix\\NativeBoot\\ValmeLix-[0-9a-f]{32}\.vhdx)')
  if (-not $deviceMatch.Success) { continue }
  $entryMatch = [regex]::Match($block, '\{[0-9a-fA-F-]{36}\}')
  if (-not $entryMatch.Success) { continue }
  $entryId = $entryMatch.Value.ToLowerInvariant()
  $drive = $deviceMatch.Groups['drive'].Value.ToUpperInvariant()
  $relativePath = $deviceMatch.Groups['relative'].Value
  $vhdPath = $drive + ':' + $relativePath
  if (-not (Test-Path -LiteralPath $vhdPath -PathType Leaf)) { continue }
  $file = Get-Item -LiteralPath $vhdPath -Force -ErrorAction Stop
  if (($file.Attributes -band [IO.FileAttributes]::ReparsePoint) -ne 0) { continue }
  $displayName = if ($journalNamesByEntry.ContainsKey($entryId)) { [string]$journalNamesByEntry[$entryId] } elseif ($journalNamesByPath.ContainsKey($vhdPath.ToLowerInvariant())) { [string]$journalNamesByPath[$vhdPath.ToLowerInvariant()] } else { 'Windows installation' }
  $results += [pscustomobject]@{
    BcdEntryId = $entryId
    DisplayName = $displayName
    VhdPath = $vhdPath
    VhdRelativePath = $relativePath
    HostDriveLetter = $drive
    SizeBytes = [int64]$file.Length
    IsPendingRemovalRecovery = $false
    OriginalVhdPath = $vhdPath
  }
}
if (Test-Path -LiteralPath $operationsPath -PathType Container) {
  foreach ($journalFile in @(Get-ChildItem -LiteralPath $operationsPath -Filter 'remove-*.json' -File -ErrorAction SilentlyContinue)) {
    try {
      if ($journalFile.Name -notmatch '^remove-[0-9]{8}-[0-9]{6}-[0-9a-f]{32}\.json$') { continue }
      $journal = Get-Content -LiteralPath $journalFile.FullName -Raw -ErrorAction Stop | ConvertFrom-Json -ErrorAction Stop
      if ([string]$journal.Operation -ne 'RemoveInstalledOperatingSystem' -or [string]$journal.Status -ne 'Failed' -or -not [bool]$journal.BcdEntryDeleted) { continue }
      $entryId = ([string]$journal.BcdEntryId).Trim().ToLowerInvariant()
      $originalVhdPath = ([string]$journal.VhdPath).Trim()
      $stagedVhdPath = ([string]$journal.StagedVhdPath).Trim()
      if ($entryId -notmatch '^\{[0-9a-f-]{36}\}$' -or $originalVhdPath -notmatch '^[A-Za-z]:\\ValmeLix\\NativeBoot\\ValmeLix-[0-9a-fA-F]{32}\.vhdx$') { continue }
      if ($loaderText -match [regex]::Escape($entryId)) { continue }
      $expectedStagedPrefix = $originalVhdPath + '.removing-'
      if (-not $stagedVhdPath.StartsWith($expectedStagedPrefix, [StringComparison]::OrdinalIgnoreCase)) { continue }
      $stagedSuffix = $stagedVhdPath.Substring($expectedStagedPrefix.Length)
      if ($stagedSuffix -notmatch '^[0-9a-fA-F]{32}$' -or (Test-Path -LiteralPath $originalVhdPath) -or -not (Test-Path -LiteralPath $stagedVhdPath -PathType Leaf)) { continue }
      $file = Get-Item -LiteralPath $stagedVhdPath -Force -ErrorAction Stop
      $nativeBootDirectory = $file.Directory
      $valmeLixDirectory = $nativeBootDirectory.Parent
      if (($file.Attributes -band [IO.FileAttributes]::ReparsePoint) -ne 0 -or -not $nativeBootDirectory -or -not $valmeLixDirectory -or ($nativeBootDirectory.Attributes -band [IO.FileAttributes]::ReparsePoint) -ne 0 -or ($valmeLixDirectory.Attributes -band [IO.FileAttributes]::ReparsePoint) -ne 0) { continue }
      if ([int64]$journal.SizeBytes -le 0 -or [int64]$file.Length -ne [int64]$journal.SizeBytes) { continue }
      $displayName = ([string]$journal.DisplayName).Trim()
      if ([string]::IsNullOrWhiteSpace($displayName)) { $displayName = 'Windows installation' }
      $results += [pscustomobject]@{
        BcdEntryId = $entryId
        DisplayName = $displayName
        VhdPath = $stagedVhdPath
        VhdRelativePath = $originalVhdPath.Substring(2)
        HostDriveLetter = $originalVhdPath.Substring(0, 1).ToUpperInvariant()
        SizeBytes = [int64]$file.Length
        IsPendingRemovalRecovery = $true
        OriginalVhdPath = $originalVhdPath
      }
    } catch {}
  }
}
@($results | Sort-Object DisplayName, VhdPath -Unique) | ConvertTo-Json -Depth 4 -Compress

""";

        /// <summary>
        /// Builds the removal script for one entry returned by DiscoverInstalledOperatingSystems;
        /// journalPath names the JSON journal it writes. For a normal entry the script checks that
        /// device and osdevice both name the VHDX, refuses the running installation and probes for
        /// exclusive access. It then journals, exports BCD, renames the file to
        /// '&lt;path&gt;.removing-&lt;32 hex&gt;', deletes the entry, confirms it is gone and
        /// deletes the file. A failed BCD deletion moves the file back. A later failure journals
        /// Failed with BcdEntryDeleted and StagedVhdPath, which discovery turns into a
        /// pending-removal entry.
        /// </summary>
        public static string CreateRemoveInstalledOperatingSystemScript(InstalledOperatingSystemInfo installed, string journalPath)
        {
            // Each string argument becomes Base64 of its UTF-16LE bytes, and the script reverses
            // it with [Text.Encoding]::Unicode.GetString. The Base64 alphabet has no apostrophe,
            // so any path or name fits inside the script's single-quoted literals unchanged. It
            // also has no underscore, so a substituted value can never form another __NAME__
            // placeholder for the Replace calls that follow. Inside the script the entry id must
            // still be a braced 36-character hex-and-dash GUID, or the script throws before any
            // file or boot entry is touched.
            string encodedEntryId = Convert.ToBase64String(Encoding.Unicode.GetBytes(installed.BcdEntryId));
            // VhdPath is the file the script will rename or delete. For a normal entry it must
            // match the fixed NativeBoot VHDX pattern and equal the original path, ignoring case.
            // For a pending-removal entry it must be the original path plus '.removing-' plus
            // exactly 32 hex digits. Either way [IO.Path]::GetFullPath must return it unchanged,
            // ignoring case. The file and its two parent folders must also exist without reparse
            // points, the file must not be read-only, and Get-DiskImage must not report it
            // attached.
            string encodedVhdPath = Convert.ToBase64String(Encoding.Unicode.GetBytes(installed.VhdPath));
            // DisplayName is never validated. It is written into the journal and echoed in the
            // script's final JSON, {Status='Removed', DisplayName, RemovedBytes}. If removal fails
            // after the boot entry is deleted, DiscoverInstalledOperatingSystems reads this
            // journal field back as the pending item's name, falling back to 'Windows
            // installation' when it is blank, so the same name appears when the removal is
            // resumed.
            string encodedDisplayName = Convert.ToBase64String(Encoding.Unicode.GetBytes(installed.DisplayName));
            // The original path is the one the boot entry pointed at. A normal entry has no
            // separate original, so VhdPath is sent twice and the script insists the two match. A
            // pending-removal entry sends OriginalVhdPath, for example
            // <drive>:\…\NativeBoot\<name>.vhdx, while VhdPath is that same text with '.removing-'
            // and 32 hex digits appended. The script stops without deleting either file if
            // something has reappeared at the original path.
            string encodedOriginalVhdPath = Convert.ToBase64String(Encoding.Unicode.GetBytes(installed.IsPendingRemovalRecovery ? installed.OriginalVhdPath : installed.VhdPath));
            // journalPath holds the script's running state. Write-RemovalJournal will not create
            // its folder: it throws if the folder is missing or is a reparse point. It writes the
            // JSON to journalPath + '.tmp' as UTF-8 without a byte-order mark, then moves that
            // over the journal with -Force, so the journal is replaced by a fully written file
            // rather than edited in place. The BCD export goes to journalPath + '.bcd'. Discovery
            // only resumes failed journals named remove-<8 digits>-<6 digits>-<32 hex>.json.
            string encodedJournalPath = Convert.ToBase64String(Encoding.Unicode.GetBytes(journalPath));
            // Recovery mode is inserted as a bare $true or $false literal rather than encoded
            // text. Discovery offers such an item only when the failed journal says
            // BcdEntryDeleted and its GUID is absent from the loader list. The staged file must
            // exist with a 32-hex suffix, the original path must be free, no reparse point may sit
            // on the file or its folders, and its length must equal the journal's positive
            // SizeBytes. The script then skips the device checks: it re-lists loaders, requires
            // exit code 0 and no trace of the GUID, opens the file exclusively, journals
            // RecoveryCommit and deletes it.
            string pendingRecovery = installed.IsPendingRemovalRecovery ? "$true" : "$false";
            // The template is a raw string literal, so its $, braces and backslashes need no
            // escaping; the six ordinal Replace calls then substitute the values. For a normal
            // entry, device and osdevice each carry 'vhd=[X:]' plus the relative path, so at least
            // two case-insensitive matches of that text are required in the entry listing. A match
            // in {current} means the running system lives in the file. Stages are journaled as
            // Preflight, Backup, Commit, Completed. After deletion the loader list is re-read up
            // to 6 times, 250 ms apart, and file deletion is tried up to 5 times, 300 ms apart.
            return """

$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
Set-StrictMode -Version Latest
$entryId = [Text.Encoding]::Unicode.GetString([Convert]::FromBase64String('__ENTRY_ID__'))
$vhdPath = [Text.Encoding]::Unicode.GetString([Convert]::FromBase64String('__VHD_PATH__'))
$displayName = [Text.Encoding]::Unicode.GetString([Convert]::FromBase64String('__DISPLAY_NAME__'))
$originalVhdPath = [Text.Encoding]::Unicode.GetString([Convert]::FromBase64String('__ORIGINAL_VHD_PATH__'))
$isPendingRemovalRecovery = __PENDING_REMOVAL_RECOVERY__
$journalPath = [Text.Encoding]::Unicode.GetString([Convert]::FromBase64String('__JOURNAL_PATH__'))
$bcdEdit = Join-Path $env:SystemRoot 'System32\bcdedit.exe'
$backupPath = $journalPath + '.bcd'
$renamedPath = $null
$bcdDeleted = $false
$state = [ordered]@{
  Version = 1
  Operation = 'RemoveInstalledOperatingSystem'
  Status = 'Running'
  Stage = 'Preflight'
  BcdEntryId = $entryId
  DisplayName = $displayName
  VhdPath = $vhdPath
  OriginalVhdPath = $originalVhdPath
  IsPendingRemovalRecovery = $isPendingRemovalRecovery
  StartedAt = (Get-Date).ToUniversalTime().ToString('o')
}
function Write-RemovalJournal {
  $directory = [IO.Path]::GetDirectoryName($journalPath)
  if (-not (Test-Path -LiteralPath $directory -PathType Container)) { throw 'The protected recovery-journal folder is missing.' }
  if (((Get-Item -LiteralPath $directory -Force).Attributes -band [IO.FileAttributes]::ReparsePoint) -ne 0) { throw 'The recovery-journal folder unexpectedly resolves through a reparse point.' }
  $temporary = $journalPath + '.tmp'
  [IO.File]::WriteAllText($temporary, ($state | ConvertTo-Json -Depth 8), [Text.UTF8Encoding]::new($false))
  Move-Item -LiteralPath $temporary -Destination $journalPath -Force -ErrorAction Stop
}
function Get-VerifiedLoaderSnapshotAfterDeletion {
  param([string]$DeletedEntryId)
  $lastOutput = ''
  $lastExitCode = 0
  for ($attempt = 1; $attempt -le 6; $attempt++) {
    $lastOutput = & $bcdEdit /enum osloader /v 2>&1 | Out-String
    $lastExitCode = $LASTEXITCODE
    if ($lastExitCode -eq 0 -and $lastOutput -notmatch [regex]::Escape($DeletedEntryId)) { return $lastOutput }
    if ($attempt -lt 6) { Start-Sleep -Milliseconds 250 }
  }
  if ($lastExitCode -ne 0) { throw ('Windows could not confirm the boot-entry deletion, so the staged VHDX was preserved for recovery. ' + $lastOutput.Trim()) }
  throw 'Windows still lists the deleted boot entry, so the staged VHDX was preserved for recovery.'
}
function Remove-ValidatedVhdFile {
  param([string]$Path)
  $lastError = $null
  for ($attempt = 1; $attempt -le 5; $attempt++) {
    try {
      Remove-Item -LiteralPath $Path -Force -ErrorAction Stop
      if (-not (Test-Path -LiteralPath $Path)) { return }
      $lastError = 'Windows kept the VHDX file after deletion was requested.'
    } catch {
      $lastError = $_.Exception.Message
    }
    if ($attempt -lt 5) { Start-Sleep -Milliseconds 300 }
  }
  throw ('Windows could not delete the staged VHDX file. ' + $lastError)
}
try {
  $identity = [Security.Principal.WindowsIdentity]::GetCurrent()
  $principal = [Security.Principal.WindowsPrincipal]::new($identity)
  if (-not $principal.IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator)) { throw 'Administrator access is required to remove a Windows boot entry.' }
  if (-not (Test-Path -LiteralPath $bcdEdit -PathType Leaf)) { throw 'Windows Boot Configuration Data Editor is unavailable.' }
  if ($entryId -notmatch '^\{[0-9a-fA-F-]{36}\}$') { throw 'The selected boot-entry identifier is invalid.' }
  if ($originalVhdPath -notmatch '^[A-Za-z]:\\ValmeLix\\NativeBoot\\ValmeLix-[0-9a-fA-F]{32}\.vhdx$') { throw 'The selected original file is not an installer-created ValmeLix VHDX.' }
  if ($isPendingRemovalRecovery) {
    $expectedStagedPrefix = $originalVhdPath + '.removing-'
    if (-not $vhdPath.StartsWith($expectedStagedPrefix, [StringComparison]::OrdinalIgnoreCase) -or $vhdPath.Substring($expectedStagedPrefix.Length) -notmatch '^[0-9a-fA-F]{32}$') { throw 'The pending-removal VHDX path is invalid.' }
    if (Test-Path -LiteralPath $originalVhdPath) { throw 'The original VHDX path exists again, so recovery stopped without deleting either file.' }
  } elseif ($vhdPath -notmatch '^[A-Za-z]:\\ValmeLix\\NativeBoot\\ValmeLix-[0-9a-fA-F]{32}\.vhdx$' -or -not [string]::Equals($vhdPath, $originalVhdPath, [StringComparison]::OrdinalIgnoreCase)) {
    throw 'The selected file is not an installer-created ValmeLix VHDX.'
  }
  $fullVhdPath = [IO.Path]::GetFullPath($vhdPath)
  if (-not [string]::Equals($fullVhdPath, $vhdPath, [StringComparison]::OrdinalIgnoreCase)) { throw 'The selected VHDX path is not canonical.' }
  $fullOriginalVhdPath = [IO.Path]::GetFullPath($originalVhdPath)
  if (-not [string]::Equals($fullOriginalVhdPath, $originalVhdPath, [StringComparison]::OrdinalIgnoreCase)) { throw 'The original VHDX path is not canonical.' }
  if (-not (Test-Path -LiteralPath $vhdPath -PathType Leaf)) { throw 'The selected VHDX file no longer exists.' }
  $file = Get-Item -LiteralPath $vhdPath -Force -ErrorAction Stop
  $nativeBootDirectory = $file.Directory
  $valmeLixDirectory = $nativeBootDirectory.Parent
  foreach ($protectedItem in @($file, $nativeBootDirectory, $valmeLixDirectory)) {
    if (-not $protectedItem -or ($protectedItem.Attributes -band [IO.FileAttributes]::ReparsePoint) -ne 0) { throw 'The selected VHDX path contains a reparse point and will not be removed.' }
  }
  if ($file.IsReadOnly) { throw 'The selected VHDX file is read-only.' }
  $diskImage = Get-DiskImage -ImagePath $vhdPath -ErrorAction SilentlyContinue
  if ($diskImage -and $diskImage.Attached) { throw 'The selected Windows VHDX is currently attached. Restart into another Windows installation before removing it.' }
  if ($isPendingRemovalRecovery) {
    $allLoaderText = & $bcdEdit /enum osloader /v 2>&1 | Out-String
    $allLoaderExitCode = $LASTEXITCODE
    if ($allLoaderExitCode -ne 0) { throw ('Windows could not verify that the old boot entry is gone, so the staged VHDX was preserved. ' + $allLoaderText.Trim()) }
    if ($allLoaderText -match [regex]::Escape($entryId)) { throw 'The Windows boot entry exists again, so the staged VHDX was preserved.' }
    $probe = [IO.File]::Open($vhdPath, [IO.FileMode]::Open, [IO.FileAccess]::ReadWrite, [IO.FileShare]::None)
    $probe.Dispose()
    $state.SizeBytes = [int64]$file.Length
    $state.BcdEntryDeleted = $true
    $state.Stage = 'RecoveryCommit'
    Write-RemovalJournal
    Remove-ValidatedVhdFile -Path $vhdPath
    $state.Status = 'Completed'
    $state.Stage = 'Completed'
    $state.FinishedAt = (Get-Date).ToUniversalTime().ToString('o')
    Write-RemovalJournal
    [pscustomobject]@{ Status = 'Removed'; DisplayName = $displayName; RemovedBytes = $state.SizeBytes } | ConvertTo-Json -Compress
    return
  }
  $targetText = & $bcdEdit /enum $entryId /v 2>&1 | Out-String
  if ($LASTEXITCODE -ne 0) { throw 'The selected Windows boot entry no longer exists.' }
  $relativePath = $vhdPath.Substring(2)
  $bcdDevice = 'vhd=[' + $vhdPath.Substring(0, 2) + ']' + $relativePath
  if ([regex]::Matches($targetText, [regex]::Escape($bcdDevice), [Text.RegularExpressions.RegexOptions]::IgnoreCase).Count -lt 2) { throw 'The selected boot entry does not point to the exact installer-created VHDX file.' }
  $currentText = & $bcdEdit /enum '{current}' /v 2>&1 | Out-String
  if ($LASTEXITCODE -eq 0 -and $currentText -match [regex]::Escape($bcdDevice)) { throw 'You are currently running this Windows installation. Restart into another Windows installation before removing it.' }
  $probe = [IO.File]::Open($vhdPath, [IO.FileMode]::Open, [IO.FileAccess]::ReadWrite, [IO.FileShare]::None)
  $probe.Dispose()
  $state.SizeBytes = [int64]$file.Length
  $state.BcdDevice = $bcdDevice
  $state.Stage = 'Backup'
  Write-RemovalJournal
  $backupOutput = & $bcdEdit /export $backupPath 2>&1 | Out-String
  if ($LASTEXITCODE -ne 0 -or -not (Test-Path -LiteralPath $backupPath -PathType Leaf) -or (Get-Item -LiteralPath $backupPath).Length -le 0) { throw ('Windows could not create the BCD recovery backup. ' + $backupOutput.Trim()) }
  $state.BcdBackupPath = $backupPath
  $state.Stage = 'Commit'
  Write-RemovalJournal
  $renamedPath = $vhdPath + '.removing-' + [guid]::NewGuid().ToString('N')
  Move-Item -LiteralPath $vhdPath -Destination $renamedPath -ErrorAction Stop
  if (-not (Test-Path -LiteralPath $renamedPath -PathType Leaf) -or (Test-Path -LiteralPath $vhdPath)) { throw 'Windows could not safely stage the VHDX file for removal.' }
  $deleteOutput = & $bcdEdit /delete $entryId /cleanup 2>&1 | Out-String
  if ($LASTEXITCODE -ne 0) {
    Move-Item -LiteralPath $renamedPath -Destination $vhdPath -ErrorAction Stop
    $renamedPath = $null
    throw ('Windows could not remove the boot-menu entry. ' + $deleteOutput.Trim())
  }
  $bcdDeleted = $true
  $allLoaderText = Get-VerifiedLoaderSnapshotAfterDeletion -DeletedEntryId $entryId
  Remove-ValidatedVhdFile -Path $renamedPath
  $renamedPath = $null
  $state.Status = 'Completed'
  $state.Stage = 'Completed'
  $state.FinishedAt = (Get-Date).ToUniversalTime().ToString('o')
  Write-RemovalJournal
  [pscustomobject]@{ Status = 'Removed'; DisplayName = $displayName; RemovedBytes = $state.SizeBytes } | ConvertTo-Json -Compress
} catch {
  if ($renamedPath -and -not $bcdDeleted -and (Test-Path -LiteralPath $renamedPath) -and -not (Test-Path -LiteralPath $vhdPath)) {
    try { Move-Item -LiteralPath $renamedPath -Destination $vhdPath -ErrorAction Stop; $renamedPath = $null } catch {}
  }
  $state.Status = 'Failed'
  $state.Stage = 'Failed'
  $state.Error = $_.Exception.Message
  $state.BcdEntryDeleted = $bcdDeleted
  $state.StagedVhdPath = $renamedPath
  $state.FinishedAt = (Get-Date).ToUniversalTime().ToString('o')
  try { Write-RemovalJournal } catch {}
  throw
}

""".Replace("__ENTRY_ID__", encodedEntryId, StringComparison.Ordinal)
               .Replace("__VHD_PATH__", encodedVhdPath, StringComparison.Ordinal)
               .Replace("__DISPLAY_NAME__", encodedDisplayName, StringComparison.Ordinal)
               .Replace("__ORIGINAL_VHD_PATH__", encodedOriginalVhdPath, StringComparison.Ordinal)
               .Replace("__PENDING_REMOVAL_RECOVERY__", pendingRecovery, StringComparison.Ordinal)
               .Replace("__JOURNAL_PATH__", encodedJournalPath, StringComparison.Ordinal);
        }

        /// <summary>
        /// Lists fixed, ready NTFS drives as JSON. A drive is skipped when its disk is offline,
        /// read-only, not GPT, or on a USB, SD or file-backed virtual bus. It is also skipped when
        /// its partition is hidden, offline, of a Recovery, System or Reserved type, or not the
        /// basic-data GPT type, or when Windows gives an empty UniqueId or GUID for the disk or
        /// partition. Any exception while probing a drive just skips it. SafeShrinkBytes is always
        /// 0 and VolumeSerialNumber always empty here. One qualifying drive serializes as a lone
        /// object, not an array.
        /// </summary>
        public const string DiscoverVolumes =
@"
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
$basicDataType = [guid]'ebd0a0a2-b9e5-4433-87c0-68b6b72699c7'
$logicalDrives = @([System.IO.DriveInfo]::GetDrives() | Where-Object {
  $_.DriveType -eq [System.IO.DriveType]::Fixed -and $_.IsReady -and $_.DriveFormat -eq 'NTFS'
})
$result = foreach ($logicalDrive in $logicalDrives) {
  try {
    $driveLetter = $logicalDrive.Name.Substring(0, 1)
    if ($driveLetter -notmatch '^[A-Za-z]$') { continue }
    $p = Get-Partition -DriveLetter $driveLetter
    $d = Get-Disk -Number $p.DiskNumber
    if ($d.IsOffline -or $d.IsReadOnly -or $d.PartitionStyle -ne 'GPT' -or $d.BusType -in @('USB','SD','File Backed Virtual')) { continue }
    # Storage cmdlets serialize GptType as a brace-formatted string on some
    # Windows builds. Compare GUID values, not the raw PowerShell objects.
    if ($p.IsHidden -or $p.IsOffline -or $p.Type -match 'Recovery|System|Reserved' -or ([guid]$p.GptType) -ne $basicDataType) { continue }
    if ([string]::IsNullOrWhiteSpace([string]$p.UniqueId) -or [string]::IsNullOrWhiteSpace([string]$d.UniqueId) -or $p.Guid -eq [guid]::Empty -or $d.Guid -eq [guid]::Empty) { continue }
    [pscustomobject]@{
      DriveLetter = $driveLetter
      Label = if ($logicalDrive.VolumeLabel) { [string]$logicalDrive.VolumeLabel } else { 'Local Disk' }
      FileSystem = [string]$logicalDrive.DriveFormat
      SizeBytes = [uint64]$logicalDrive.TotalSize
      FreeBytes = [uint64]$logicalDrive.AvailableFreeSpace
      SafeShrinkBytes = [uint64]0
      DiskNumber = [int]$p.DiskNumber
      PartitionNumber = [int]$p.PartitionNumber
      PartitionUniqueId = [string]$p.UniqueId
      DiskUniqueId = [string]$d.UniqueId
      GptPartitionGuid = [string]$p.Guid
      GptPartitionTypeGuid = [string]$p.GptType
      GptDiskGuid = [string]$d.Guid
      DiskSizeBytes = [uint64]$d.Size
      LogicalSectorBytes = [int]$d.LogicalSectorSize
      PhysicalSectorBytes = [int]$d.PhysicalSectorSize
      DiskHardwareSerial = ([string]$d.SerialNumber).Trim()
      VolumeSerialNumber = ''
    }
  } catch {
    continue
  }
}
$result | ConvertTo-Json -Depth 4 -Compress
";

        /// <summary>
        /// A PowerShell function spliced into the capacity, online-preflight and install scripts,
        /// which call it with a mount point such as 'C:'. It asks the BitLocker CIM class first,
        /// doubling any apostrophe for the WQL filter; the doubled double quotes are C# verbatim
        /// escapes. No instance means an unencrypted, unprotected volume. A ConversionStatus other
        /// than 0 counts as encrypted, and a ProtectionStatus of 1 as protection on. A non-zero
        /// ReturnValue or a CIM error falls back to Get-BitLockerVolume. If both fail it returns
        /// Known false with Encrypted and ProtectionOn true, and every caller throws on Known
        /// false.
        /// </summary>
        private const string VolumeEncryptionFunction = @"
function Get-VolumeEncryptionState([string]$mountPoint) {
  try {
    $escapedMountPoint = $mountPoint.Replace(""'"", ""''"")
    $encryptableVolume = Get-CimInstance -Namespace 'root/CIMV2/Security/MicrosoftVolumeEncryption' -ClassName Win32_EncryptableVolume -Filter (""DriveLetter='"" + $escapedMountPoint + ""'"") -ErrorAction Stop | Select-Object -First 1
    if (-not $encryptableVolume) { return [pscustomobject]@{ Known = $true; Encrypted = $false; ProtectionOn = $false } }
    $conversion = Invoke-CimMethod -InputObject $encryptableVolume -MethodName GetConversionStatus -Arguments @{ PrecisionFactor = [uint32]0 } -ErrorAction Stop
    $protection = Invoke-CimMethod -InputObject $encryptableVolume -MethodName GetProtectionStatus -ErrorAction Stop
    if ([uint32]$conversion.ReturnValue -ne 0 -or [uint32]$protection.ReturnValue -ne 0) { throw 'BitLocker status provider returned an error.' }
    return [pscustomobject]@{
      Known = $true
      Encrypted = [uint32]$conversion.ConversionStatus -ne 0
      ProtectionOn = [uint32]$protection.ProtectionStatus -eq 1
    }
  } catch {
    $bitLockerCommand = Get-Command -Name Get-BitLockerVolume -ErrorAction SilentlyContinue
    if ($bitLockerCommand) {
      try {
        $bitLockerVolume = Get-BitLockerVolume -MountPoint $mountPoint -ErrorAction Stop
        return [pscustomobject]@{
          Known = $true
          Encrypted = $bitLockerVolume -and ([string]$bitLockerVolume.VolumeStatus -ne 'FullyDecrypted' -or [string]$bitLockerVolume.EncryptionMethod -ne 'None')
          ProtectionOn = $bitLockerVolume -and [string]$bitLockerVolume.ProtectionStatus -eq 'On'
        }
      } catch {}
    }
  }
  return [pscustomobject]@{ Known = $false; Encrypted = $true; ProtectionOn = $true }
}
";

        /// <summary>
        /// Builds the script that measures one drive before an install. It repeats the disk and
        /// partition filters of DiscoverVolumes as hard errors, requires UEFI firmware, and
        /// requires BitLocker protection to be off on both the drive and the Windows system drive.
        /// It then reports how far the partition may shrink and every unallocated gap on its disk.
        /// SafeShrinkBytes is max(0, min(free − reserve, size − SizeMin)), and the 20 GB reserve
        /// applies only to the system drive. Example: a 500 GB system partition with SizeMin 300 GB
        /// and 150 GB free gives min(130, 200) = 130 GB.
        /// </summary>
        public static string CreateDriveCapacityScript(string driveLetter)
        {
            // The drive letter travels as Base64 of UTF-16LE text and is decoded inside the
            // script. The script throws 'Invalid source drive.' unless the result is exactly one
            // ASCII letter, so a value such as 'C:' or a path is refused rather than interpreted.
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(driveLetter));
            // An interpolated verbatim string: {encoded} and {VolumeEncryptionFunction} are C#
            // holes, and every brace PowerShell needs is written doubled. The gap scan walks the
            // disk's partitions sorted by offset, with a cursor that starts at 0. A partition
            // starting past the cursor yields a gap, and the cursor then moves to that partition's
            // offset + size. Example: partitions at 1 MiB (100 MiB long) and 200 MiB give gaps at
            // 0 (1 MiB) and at 101 MiB (99 MiB), plus a tail gap up to the disk size if one
            // remains.
            return $@"
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
$drive = [Text.Encoding]::Unicode.GetString([Convert]::FromBase64String('{encoded}'))
$basicDataType = [guid]'ebd0a0a2-b9e5-4433-87c0-68b6b72699c7'
{VolumeEncryptionFunction}
if ($drive -notmatch '^[A-Za-z]$') {{ throw 'Invalid source drive.' }}
$volume = Get-Volume -DriveLetter $drive
if ($volume.FileSystem -ne 'NTFS' -or $volume.DriveType -ne 'Fixed') {{ throw 'The selected source must be a fixed NTFS volume.' }}
$partition = Get-Partition -DriveLetter $drive
$disk = Get-Disk -Number $partition.DiskNumber
if ($disk.IsOffline -or $disk.IsReadOnly -or $disk.PartitionStyle -ne 'GPT' -or $disk.BusType -in @('USB','SD','File Backed Virtual')) {{ throw 'ValmeLix Installer supports fixed GPT disks only.' }}
if ($partition.IsHidden -or $partition.IsOffline -or $partition.Type -match 'Recovery|System|Reserved' -or ([guid]$partition.GptType) -ne $basicDataType) {{ throw 'This partition is not supported as a ValmeLix source.' }}
if ([string]::IsNullOrWhiteSpace([string]$partition.UniqueId) -or [string]::IsNullOrWhiteSpace([string]$disk.UniqueId) -or $partition.Guid -eq [guid]::Empty -or $disk.Guid -eq [guid]::Empty) {{ throw 'Windows did not provide stable GPT identities for this disk and partition.' }}
$firmwareType = [string](Get-ComputerInfo -Property BiosFirmwareType).BiosFirmwareType
if ($firmwareType -notmatch '^UEFI$') {{ throw 'ValmeLix Installer currently supports UEFI firmware only.' }}
$systemDrive = [Environment]::GetEnvironmentVariable('SystemDrive').TrimEnd(':')
$sourceEncryption = Get-VolumeEncryptionState ($drive + ':')
if (-not $sourceEncryption.Known) {{ throw ('Windows could not verify BitLocker status for ' + $drive + ':. No resize was started.') }}
if ($sourceEncryption.ProtectionOn) {{ throw 'Suspend BitLocker protection on this drive before installing ValmeLix.' }}
$systemEncryption = if ([string]::Equals($drive, $systemDrive, [StringComparison]::OrdinalIgnoreCase)) {{ $sourceEncryption }} else {{ Get-VolumeEncryptionState ($systemDrive + ':') }}
if (-not $systemEncryption.Known) {{ throw ('Windows could not verify BitLocker status for ' + $systemDrive + ':. No resize was started.') }}
if ($systemEncryption.ProtectionOn) {{ throw 'Suspend BitLocker protection on the current Windows drive before installing ValmeLix, because Windows Boot Manager will be updated.' }}
$reservedBytes = if ([string]::Equals($drive, $systemDrive, [StringComparison]::OrdinalIgnoreCase)) {{ [int64]20GB }} else {{ [int64]0 }}
$supported = Get-PartitionSupportedSize -DriveLetter $drive
$shrinkable = [Math]::Max([int64]0, [int64]$partition.Size - [int64]$supported.SizeMin)
$shrinkAvailable = [Math]::Max([int64]0, [Math]::Min(([int64]$volume.SizeRemaining - $reservedBytes), $shrinkable))
$partitions = @(Get-Partition -DiskNumber $partition.DiskNumber | Sort-Object Offset)
$cursor = [int64]0
$extents = @()
foreach ($item in $partitions) {{
  $gap = [int64]$item.Offset - $cursor
  if ($gap -gt 0) {{ $extents += [pscustomobject]@{{ OffsetBytes = [uint64]$cursor; SizeBytes = [uint64]$gap }} }}
  $cursor = [int64]$item.Offset + [int64]$item.Size
}}
$tailGap = [int64]$disk.Size - $cursor
if ($tailGap -gt 0) {{ $extents += [pscustomobject]@{{ OffsetBytes = [uint64]$cursor; SizeBytes = [uint64]$tailGap }} }}
[pscustomobject]@{{
  SafeShrinkBytes = [uint64]$shrinkAvailable
  ReservedBytes = [uint64]$reservedBytes
  UnallocatedExtents = @($extents)
  DiskNumber = [int]$partition.DiskNumber
  PartitionNumber = [int]$partition.PartitionNumber
  PartitionUniqueId = [string]$partition.UniqueId
  DiskUniqueId = [string]$disk.UniqueId
  GptPartitionGuid = [string]$partition.Guid
  GptPartitionTypeGuid = [string]$partition.GptType
  GptDiskGuid = [string]$disk.Guid
  DiskSizeBytes = [uint64]$disk.Size
  LogicalSectorBytes = [int]$disk.LogicalSectorSize
  PhysicalSectorBytes = [int]$disk.PhysicalSectorSize
  DiskHardwareSerial = ([string]$disk.SerialNumber).Trim()
  VolumeSerialNumber = ''
}} | ConvertTo-Json -Depth 4 -Compress
";
        }

        /// <summary>
        /// Builds the script that defragments one volume to consolidate its free space. It refuses
        /// to run unless the letter still names a fixed NTFS volume whose disk number, partition
        /// number and both UniqueIds equal those in sourceVolume. That catches a letter that now
        /// points at another partition than the one listed. Optimize-Volume -Verbose reports on the
        /// verbose stream, and 4&gt;&amp;1 folds that into normal output. Each record is written as
        /// plain text between a starting line and a finished line, so the caller receives text
        /// rather than JSON.
        /// </summary>
        public static string CreateVolumeOptimizationScript(VolumeInfo sourceVolume)
        {
            // sourceVolume.DriveLetter is carried as Base64 of UTF-16LE text and rechecked inside
            // the script as a single letter before any storage cmdlet uses it.
            string driveLetter = Convert.ToBase64String(Encoding.Unicode.GetBytes(sourceVolume.DriveLetter));
            // PartitionUniqueId is compared with PowerShell's -ne, which ignores case, against the
            // UniqueId of the partition Windows now returns for the letter.
            string partitionId = Convert.ToBase64String(Encoding.Unicode.GetBytes(sourceVolume.PartitionUniqueId));
            // DiskUniqueId is compared the same way against Get-Disk for that partition's disk
            // number. A mismatch in either id stops the script before defragmentation, with a
            // message asking for a refreshed drive list.
            string diskId = Convert.ToBase64String(Encoding.Unicode.GetBytes(sourceVolume.DiskUniqueId));
            // {sourceVolume.DiskNumber} and {sourceVolume.PartitionNumber} are written into the
            // script as bare text rather than encoded, and the PowerShell braces are doubled
            // because the literal is interpolated. The checks run in a fixed order: letter format,
            // volume type, then identity. Optimize-Volume starts only after all of them pass, and
            // under $ErrorActionPreference 'Stop' a failing cmdlet ends the script.
            return $@"
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
$drive = [Text.Encoding]::Unicode.GetString([Convert]::FromBase64String('{driveLetter}'))
$expectedDisk = {sourceVolume.DiskNumber}
$expectedPartition = {sourceVolume.PartitionNumber}
$expectedPartitionId = [Text.Encoding]::Unicode.GetString([Convert]::FromBase64String('{partitionId}'))
$expectedDiskId = [Text.Encoding]::Unicode.GetString([Convert]::FromBase64String('{diskId}'))
if ($drive -notmatch '^[A-Za-z]$') {{ throw 'Invalid source drive.' }}
$volume = Get-Volume -DriveLetter $drive
if ($volume.FileSystem -ne 'NTFS' -or $volume.DriveType -ne 'Fixed') {{ throw 'The selected source must be a fixed NTFS volume.' }}
$partition = Get-Partition -DriveLetter $drive
$disk = Get-Disk -Number $partition.DiskNumber
if ($partition.DiskNumber -ne $expectedDisk -or $partition.PartitionNumber -ne $expectedPartition -or [string]$partition.UniqueId -ne $expectedPartitionId -or [string]$disk.UniqueId -ne $expectedDiskId) {{ throw 'The selected drive letter no longer refers to the same disk partition. Refresh the drive list and choose it again.' }}
Write-Output ('Optimizing free space on ' + $drive + ':')
Optimize-Volume -DriveLetter $drive -Defrag -Verbose 4>&1 | ForEach-Object {{ Write-Output ([string]$_) }}
Write-Output 'Free-space optimization completed.'
";
        }

        /// <summary>
        /// Builds the script that snapshots a drive's whole GPT layout for offline resize planning.
        /// Besides the writable fixed GPT NTFS basic-data checks, it needs a non-empty disk
        /// hardware serial and an NTFS volume serial from Win32_LogicalDisk, trimmed and
        /// upper-cased. Every partition on the disk must also have a non-empty GUID and type GUID,
        /// or it throws. Each partition becomes a LayoutPartitions entry, with FileSystem 'unknown'
        /// when no volume is mounted. Gaps use StartOffsetBytes, not OffsetBytes as in the capacity
        /// script, and FreeBytesAtPlanTime keeps the free space at that moment.
        /// </summary>
        public static string CreateOfflineResizePlanSnapshotScript(string driveLetter)
        {
            // Base64 of UTF-16LE text, decoded and checked as a single letter inside the script
            // like the other builders.
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(driveLetter));
            // Not interpolated: the encoded letter is joined in by concatenation, so the
            // PowerShell braces here are written single and must not be doubled. ConvertTo-Json is
            // given -Depth 6, leaving room for the nested LayoutPartitions and UnallocatedExtents
            // arrays of objects inside the result.
            return @"
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
$drive = [Text.Encoding]::Unicode.GetString([Convert]::FromBase64String('" + encoded + @"'))
$basicDataType = [guid]'ebd0a0a2-b9e5-4433-87c0-68b6b72699c7'
if ($drive -notmatch '^[A-Za-z]$') { throw 'Invalid source drive.' }
$volume = Get-Volume -DriveLetter $drive
$partition = Get-Partition -DriveLetter $drive
$disk = Get-Disk -Number $partition.DiskNumber
if ($volume.FileSystem -ne 'NTFS' -or $volume.DriveType -ne 'Fixed' -or $disk.PartitionStyle -ne 'GPT' -or $disk.IsOffline -or $disk.IsReadOnly -or ([guid]$partition.GptType) -ne $basicDataType) { throw 'The selected source must be a writable fixed GPT NTFS basic-data volume.' }
if ($partition.Guid -eq [guid]::Empty -or $disk.Guid -eq [guid]::Empty) { throw 'Windows did not provide stable GPT identities for this disk and partition.' }
$logicalDisk = Get-CimInstance -ClassName Win32_LogicalDisk -Filter ('DeviceID=' + [char]39 + $drive + ':' + [char]39) -ErrorAction SilentlyContinue
$hardwareSerial = ([string]$disk.SerialNumber).Trim()
$volumeSerial = if ($logicalDisk -and $logicalDisk.VolumeSerialNumber) { ([string]$logicalDisk.VolumeSerialNumber).Trim().ToUpperInvariant() } else { '' }
if ([string]::IsNullOrWhiteSpace($hardwareSerial) -or [string]::IsNullOrWhiteSpace($volumeSerial)) { throw 'Windows did not provide the stable disk and NTFS volume identities required for offline resize planning.' }
$parts = @(Get-Partition -DiskNumber $disk.Number | Sort-Object Offset)
$layout = @()
$cursor = [int64]0
$extents = @()
foreach ($item in $parts) {
  if ($item.Guid -eq [guid]::Empty -or ([guid]$item.GptType) -eq [guid]::Empty) { throw 'A GPT partition is missing its stable identity.' }
  $gap = [int64]$item.Offset - $cursor
  if ($gap -gt 0) { $extents += [pscustomobject]@{ StartOffsetBytes = [uint64]$cursor; SizeBytes = [uint64]$gap } }
  $entryVolume = $null
  if ($item.DriveLetter) { $entryVolume = Get-Volume -DriveLetter $item.DriveLetter -ErrorAction SilentlyContinue }
  $layout += [pscustomobject]@{
    GptPartitionGuid = [string]$item.Guid
    GptTypeGuid = [string]$item.GptType
    PartitionNumber = [int]$item.PartitionNumber
    StartOffsetBytes = [uint64]$item.Offset
    SizeBytes = [uint64]$item.Size
    Name = if ($entryVolume -and $entryVolume.FileSystemLabel) { [string]$entryVolume.FileSystemLabel } else { '' }
    DriveLetter = if ($item.DriveLetter) { [string]$item.DriveLetter } else { '' }
    FileSystem = if ($entryVolume -and $entryVolume.FileSystem) { [string]$entryVolume.FileSystem } else { 'unknown' }
  }
  $cursor = [int64]$item.Offset + [int64]$item.Size
}
$tailGap = [int64]$disk.Size - $cursor
if ($tailGap -gt 0) { $extents += [pscustomobject]@{ StartOffsetBytes = [uint64]$cursor; SizeBytes = [uint64]$tailGap } }
[pscustomobject]@{
  GptDiskGuid = [string]$disk.Guid
  DiskNumber = [int]$disk.Number
  DiskSizeBytes = [uint64]$disk.Size
  LogicalSectorBytes = [int]$disk.LogicalSectorSize
  PhysicalSectorBytes = [int]$disk.PhysicalSectorSize
  DiskHardwareSerial = $hardwareSerial
  GptPartitionGuid = [string]$partition.Guid
  GptPartitionTypeGuid = [string]$partition.GptType
  PartitionNumber = [int]$partition.PartitionNumber
  SourceOffsetBytes = [uint64]$partition.Offset
  SourceSizeBytes = [uint64]$partition.Size
  FreeBytesAtPlanTime = [uint64]$volume.SizeRemaining
  VolumeSerialNumber = $volumeSerial
  LayoutPartitions = @($layout)
  UnallocatedExtents = @($extents)
} | ConvertTo-Json -Depth 6 -Compress
";
        }


        /// <summary>
        /// Builds the check run before an online resize. It throws in any of these cases: the
        /// letter is the system drive (SystemDrive without its colon, compared ignoring case); the
        /// volume is no longer a writable fixed GPT NTFS basic-data volume; the disk number,
        /// partition number or either UniqueId differs from sourceVolume; or the drive's BitLocker
        /// state is unknown or protected. On success it returns the identity and
        /// CurrentPartitionBytes as JSON. CreateOnlineResizeCommitScript expects that size back as
        /// expectedCurrentPartitionBytes.
        /// </summary>
        public static string CreateOnlineResizePreflightScript(VolumeInfo sourceVolume)
        {
            // The drive letter is encoded as Base64 of UTF-16LE text and must decode to one
            // letter, or the script throws before any query.
            string driveLetter = Convert.ToBase64String(Encoding.Unicode.GetBytes(sourceVolume.DriveLetter));
            // PartitionUniqueId is compared as a string against the live partition for the letter,
            // after the volume-type checks.
            string partitionId = Convert.ToBase64String(Encoding.Unicode.GetBytes(sourceVolume.PartitionUniqueId));
            // DiskUniqueId is compared against the disk Windows reports for that partition.
            // Together with the two numbers it ties the letter to the partition the user reviewed.
            string diskId = Convert.ToBase64String(Encoding.Unicode.GetBytes(sourceVolume.DiskUniqueId));
            // An interpolated verbatim literal with doubled PowerShell braces.
            // {VolumeEncryptionFunction} splices in the shared BitLocker function before the
            // checks that call it. The system-drive test runs before any storage query, so
            // choosing the system drive fails at once, even when its volume would pass every other
            // check.
            return $@"
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
$drive = [Text.Encoding]::Unicode.GetString([Convert]::FromBase64String('{driveLetter}'))
$expectedDisk = {sourceVolume.DiskNumber}
$expectedPartition = {sourceVolume.PartitionNumber}
$expectedPartitionId = [Text.Encoding]::Unicode.GetString([Convert]::FromBase64String('{partitionId}'))
$expectedDiskId = [Text.Encoding]::Unicode.GetString([Convert]::FromBase64String('{diskId}'))
$basicDataType = [guid]'ebd0a0a2-b9e5-4433-87c0-68b6b72699c7'
{VolumeEncryptionFunction}
if ($drive -notmatch '^[A-Za-z]$') {{ throw 'Invalid source drive.' }}
$systemDrive = [Environment]::GetEnvironmentVariable('SystemDrive').TrimEnd(':')
if ([string]::Equals($drive, $systemDrive, [StringComparison]::OrdinalIgnoreCase)) {{ throw 'The online relocation engine does not resize the Windows system volume.' }}
$volume = Get-Volume -DriveLetter $drive
$partition = Get-Partition -DriveLetter $drive
$disk = Get-Disk -Number $partition.DiskNumber
if ($volume.FileSystem -ne 'NTFS' -or $volume.DriveType -ne 'Fixed' -or $disk.IsOffline -or $disk.IsReadOnly -or $disk.PartitionStyle -ne 'GPT' -or ([guid]$partition.GptType) -ne $basicDataType) {{ throw 'The selected source is no longer a writable fixed GPT NTFS basic-data volume.' }}
if ($partition.DiskNumber -ne $expectedDisk -or $partition.PartitionNumber -ne $expectedPartition -or [string]$partition.UniqueId -ne $expectedPartitionId -or [string]$disk.UniqueId -ne $expectedDiskId) {{ throw 'The selected drive letter no longer refers to the same disk partition. Refresh the drive list and choose it again.' }}
$sourceEncryption = Get-VolumeEncryptionState ($drive + ':')
if (-not $sourceEncryption.Known) {{ throw ('Windows could not verify BitLocker status for ' + $drive + ':. No online resize was started.') }}
if ($sourceEncryption.ProtectionOn) {{ throw 'BitLocker protection is active on the selected drive. No online resize was started.' }}
[pscustomobject]@{{
  DiskNumber = [int]$partition.DiskNumber
  PartitionNumber = [int]$partition.PartitionNumber
  PartitionUniqueId = [string]$partition.UniqueId
  DiskUniqueId = [string]$disk.UniqueId
  CurrentPartitionBytes = [int64]$partition.Size
}} | ConvertTo-Json -Compress
";
        }

        /// <summary>
        /// Builds the script that shrinks the partition online. It rechecks both numbers and both
        /// UniqueIds, then requires the live size to equal expectedCurrentPartitionBytes exactly,
        /// so any resize since the preflight stops it. A target below Get-PartitionSupportedSize's
        /// SizeMin throws without changing anything and reports how much could be freed. Example:
        /// current 500 GB and target 440 GB ask for 60 GB; with SizeMin 460 GB only 40 GB is
        /// possible, so it stops. Otherwise Resize-Partition runs, the new size must equal the
        /// target exactly, and JSON returns both sizes.
        /// </summary>
        public static string CreateOnlineResizeCommitScript(VolumeInfo sourceVolume, long expectedCurrentPartitionBytes, long targetPartitionBytes)
        {
            // The drive letter is encoded like the others; the decoded value goes straight to
            // Get-Partition -DriveLetter, and the identity comparison that follows ties the result
            // to the reviewed partition.
            string driveLetter = Convert.ToBase64String(Encoding.Unicode.GetBytes(sourceVolume.DriveLetter));
            // PartitionUniqueId must still equal the live value, or the script throws before
            // reading supported sizes.
            string partitionId = Convert.ToBase64String(Encoding.Unicode.GetBytes(sourceVolume.PartitionUniqueId));
            // DiskUniqueId is compared against Get-Disk for the live partition's disk number. The
            // returned JSON also re-reads the disk's UniqueId after the resize.
            string diskId = Convert.ToBase64String(Encoding.Unicode.GetBytes(sourceVolume.DiskUniqueId));
            // Both byte counts are written in as [int64] literals taken from the long arguments.
            // The error message divides by 1GB and rounds to one decimal. All resize commands use
            // disk and partition numbers rather than the letter, so they act on the partition
            // whose identity was just confirmed.
            return $@"
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
$drive = [Text.Encoding]::Unicode.GetString([Convert]::FromBase64String('{driveLetter}'))
$expectedDisk = {sourceVolume.DiskNumber}
$expectedPartition = {sourceVolume.PartitionNumber}
$expectedPartitionId = [Text.Encoding]::Unicode.GetString([Convert]::FromBase64String('{partitionId}'))
$expectedDiskId = [Text.Encoding]::Unicode.GetString([Convert]::FromBase64String('{diskId}'))
$expectedCurrentBytes = [int64]{expectedCurrentPartitionBytes}
$targetBytes = [int64]{targetPartitionBytes}
$partition = Get-Partition -DriveLetter $drive
$disk = Get-Disk -Number $partition.DiskNumber
if ($partition.DiskNumber -ne $expectedDisk -or $partition.PartitionNumber -ne $expectedPartition -or [string]$partition.UniqueId -ne $expectedPartitionId -or [string]$disk.UniqueId -ne $expectedDiskId) {{ throw 'The selected drive changed while ValmeLix was preparing the online resize.' }}
if ([int64]$partition.Size -ne $expectedCurrentBytes) {{ throw 'The selected partition size changed while ValmeLix was preparing the online resize.' }}
$supported = Get-PartitionSupportedSize -DiskNumber $partition.DiskNumber -PartitionNumber $partition.PartitionNumber
if ($targetBytes -lt [int64]$supported.SizeMin) {{
  $availableValmeLixBytes = [int64]$partition.Size - [int64]$supported.SizeMin
  throw ('Windows cannot make the requested ' + [math]::Round(($expectedCurrentBytes - $targetBytes) / 1GB, 1) + ' GB ValmeLix partition while this volume is online. After Windows free-space consolidation, it can safely make up to ' + [math]::Round($availableValmeLixBytes / 1GB, 1) + ' GB. No partition was changed.')
}}
Resize-Partition -DiskNumber $partition.DiskNumber -PartitionNumber $partition.PartitionNumber -Size $targetBytes
$updated = Get-Partition -DiskNumber $partition.DiskNumber -PartitionNumber $partition.PartitionNumber
if ([int64]$updated.Size -ne $targetBytes) {{ throw 'Windows completed the resize but returned an unexpected partition size. Installation stopped before creating ValmeLix.' }}
[pscustomobject]@{{
  DiskNumber = [int]$updated.DiskNumber
  PartitionNumber = [int]$updated.PartitionNumber
  PartitionUniqueId = [string]$updated.UniqueId
  DiskUniqueId = [string](Get-Disk -Number $updated.DiskNumber).UniqueId
  PreviousPartitionBytes = $expectedCurrentBytes
  CurrentPartitionBytes = [int64]$updated.Size
}} | ConvertTo-Json -Compress
";
        }

        /// <summary>
        /// Builds the full install script for one source volume and storage option. The storage
        /// kind chooses where the install goes. NativeVhd makes a fixed VHDX in the host drive's
        /// NativeBoot folder. ExistingUnallocated uses the gap at storageOption.OffsetBytes, and
        /// OnlineRelocation uses the gap after an already-shrunk source. Any other kind shrinks the
        /// source here. targetGb becomes '{targetGb}GB' in PowerShell, so 64 gives 64 × 1024³
        /// bytes. The expanded image plus 8 GB must fit, so a 20 GB image needs at least 28 GB.
        /// NativeVhd also needs target + 8 GB + 256 MB free, which is 72.25 GB for 64.
        /// </summary>
        public static string CreateInstallScript(VolumeInfo sourceVolume, StorageOption storageOption, int targetGb, int imageIndex, ulong expectedImageExpandedBytes, string expectedImageName, string bootMenuName, string expectedImageArchitecture, int expectedImageVersionMajor, int expectedImageVersionMinor, int expectedImageBuild, string isoPath, string isoSha256, string journalPath, string stagedImagePath, string stagedImageSha256, long stagedImageBytes, string stagedSwmPattern, string cancellationEventName = null)
        {
            // null means no cancellation signal. Any other value must be a session-local name with
            // the fixed installer prefix followed by exactly 32 lowercase hex digits, the form
            // Guid.ToString("N") produces. The check runs before any encoding, so a bad name
            // throws here and no script text is built.
            if (cancellationEventName != null &&
                !Regex.IsMatch(cancellationEventName, @"^Local\\ValmeLixInstaller\.Cancel\.[0-9a-f]{32}$"))
            {
                // The exception names the parameter through nameof. An empty string is refused as
                // well, because only null skips the pattern check.
                throw new ArgumentException("Invalid installation cancellation signal.", nameof(cancellationEventName));
            }
            // null becomes empty text, which the script treats as no signal; it opens an existing
            // EventWaitHandle only for a non-blank name. Assert-InstallationNotCancelled polls
            // with WaitOne(0), but only in NativeVhd mode and before the commit flag is set. It
            // runs at every Step, after DISM and just before commit. It then throws
            // OperationCanceledException, and the trap journals 'Cancelled' only if every cleanup
            // succeeded and the VHDX path is gone; otherwise it journals
            // 'CancellationNeedsRecovery'.
            string encodedCancellationEventName = Convert.ToBase64String(Encoding.Unicode.GetBytes(cancellationEventName ?? string.Empty));
            // The source drive letter. In NativeVhd mode it hosts a GUID-named .vhdx in its
            // NativeBoot folder, and the boot device becomes 'vhd=[<drive>:]' plus that relative
            // path. In the shrink mode it is resized to size minus target, with a new gap required
            // at exactly offset plus new size. If the install fails, the trap restores the
            // original size only while the letter's partition still has the expected UniqueId.
            string driveLetter = Convert.ToBase64String(Encoding.Unicode.GetBytes(sourceVolume.DriveLetter));
            // The ISO path is only recorded in the journal as IsoPath; the script reads no file
            // from it, and the image it deploys is the staged one.
            string isoPathEncoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(isoPath));
            // The expected ISO hash must be exactly 64 hex characters, or the script throws before
            // any disk or boot change. It is recorded in the journal as ExpectedIsoSha256.
            string isoHashEncoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(isoSha256));
            // The partition UniqueId is compared with the live source before any change. The trap
            // compares it again before it restores a shrunk source, so a letter that now names
            // another partition is never resized back.
            string partitionId = Convert.ToBase64String(Encoding.Unicode.GetBytes(sourceVolume.PartitionUniqueId));
            // The disk UniqueId is part of the same pre-change identity check. With the disk and
            // partition numbers it must all match, or the script throws 'The selected disk layout
            // changed…' before anything is written to disk.
            string diskId = Convert.ToBase64String(Encoding.Unicode.GetBytes(sourceVolume.DiskUniqueId));
            // The journal path anchors every file the script leaves behind. Write-Journal creates
            // its folder, writes to '<journal>.tmp-<guid>' and moves that over the journal,
            // removing the temp file in finally. ChangeExtension derives '.bcd' for the BCD export
            // and '.dism.log' for DISM, so 'x\install-1.json' gives 'x\install-1.bcd'. The Mounts
            // folder and DiskPart command files go in the same folder. Discovery reads Status,
            // BcdDisplayName, ExpectedImageName, BcdEntryId and VhdPath from completed
            // install-*.json journals.
            string journalPathEncoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(journalPath));
            // The staged image must be a file that is not a reparse point, in a folder that is not
            // one either and that holds the staging marker file. Its length must equal
            // stagedImageBytes, which must be above 0. A FileStream opened with FileShare.Read
            // then blocks writers while the SHA-256 is taken and DISM applies it. The lock is
            // released after the edition check or by the trap. DISM's scratch folder is created
            // inside that staging folder.
            string stagedImagePathEncoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(stagedImagePath));
            // Get-FileHash returns uppercase hex, and PowerShell's -ne ignores case, so either
            // case of expected hash matches. A blank expected hash is rejected outright instead of
            // being compared.
            string stagedImageHashEncoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(stagedImageSha256));
            // null or empty means a single image. Otherwise the text is a wildcard pattern for
            // Get-ChildItem, which must find at least one file and no empty one. It is then passed
            // to DISM as /SWMFile.
            string stagedSwmPatternEncoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(stagedSwmPattern ?? string.Empty));
            // The expected name does not gate the install. Together with the version it only
            // decides whether ImageMetadataComparison is journaled as 'Exact', which needs a
            // case-sensitive name match and an identical major.minor.build. Architecture and major
            // version are what must match; minor, build and name may differ.
            string expectedImageNameEncoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(expectedImageName));
            // The boot-menu name is trimmed, then refused if it is blank, longer than 120
            // characters, or contains a control character. The entry is made with bcdedit /copy
            // {current}. Its GUID is the one loader GUID present after the copy but not before,
            // not the one the copy printed. Zero or several new GUIDs stop the install and keep
            // everything in place. Copied settings such as safeboot, debug or testsigning are then
            // deleted, and the description must read back as this exact text.
            string bootMenuNameEncoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(bootMenuName));
            // Architecture strings are normalised by Get-NormalizedImageArchitecture, so 'amd64',
            // '9' and 'x64' all become 'x64'. Both the expected value and DISM's value must
            // normalise to x64, and the DISM and expected major versions must be equal and at
            // least 10; otherwise the script throws before any disk change.
            string expectedImageArchitectureEncoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(expectedImageArchitecture));
            // The enum name is compared as text in the script. 'NativeVhd', 'ExistingUnallocated'
            // and 'OnlineRelocation' select their branches, and any other name falls to the shrink
            // branch. On failure, once the boot entry is cleaned up, the trap deletes an
            // installer-made VHDX, or removes an installer-made partition whose UniqueId is
            // unchanged. It restores a shrunk source only when no partition was made or the made
            // one was removed.
            string storageMode = storageOption.Kind.ToString();
            // The generated script runs top to bottom with errors set to Stop and strict mode on,
            // and a single trap handles any throw. The trap removes DISM scratch and the new boot
            // entry, restores the menu timeout and visibility, and clears mount paths. It then
            // removes the VHDX or partition, reverts the shrink, journals Failed, writes the
            // message to stderr and stops. The stages run in this order: checks, BCD export, image
            // recheck, storage, format, mount, DISM, file checks, BCD entry, verification, detach,
            // commit. Progress lines start with STEP:, VHD:, DISM:, TARGET: or CANCEL:.
            return $@"
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
Set-StrictMode -Version 2.0
$drive = [Text.Encoding]::Unicode.GetString([Convert]::FromBase64String('{driveLetter}'))
$iso = [Text.Encoding]::Unicode.GetString([Convert]::FromBase64String('{isoPathEncoded}'))
$expectedIsoHash = [Text.Encoding]::Unicode.GetString([Convert]::FromBase64String('{isoHashEncoded}'))
$expectedPartitionId = [Text.Encoding]::Unicode.GetString([Convert]::FromBase64String('{partitionId}'))
$expectedDiskId = [Text.Encoding]::Unicode.GetString([Convert]::FromBase64String('{diskId}'))
$journalPath = [Text.Encoding]::Unicode.GetString([Convert]::FromBase64String('{journalPathEncoded}'))
$stagedImagePath = [Text.Encoding]::Unicode.GetString([Convert]::FromBase64String('{stagedImagePathEncoded}'))
$expectedStagedImageHash = [Text.Encoding]::Unicode.GetString([Convert]::FromBase64String('{stagedImageHashEncoded}'))
$expectedStagedImageBytes = [int64]{stagedImageBytes}
$stagedSwmPattern = [Text.Encoding]::Unicode.GetString([Convert]::FromBase64String('{stagedSwmPatternEncoded}'))
$expectedImageName = [Text.Encoding]::Unicode.GetString([Convert]::FromBase64String('{expectedImageNameEncoded}'))
$approvedBootEntryName = [Text.Encoding]::Unicode.GetString([Convert]::FromBase64String('{bootMenuNameEncoded}'))
$bootEntryName = $approvedBootEntryName.Trim()
if ([string]::IsNullOrWhiteSpace($bootEntryName) -or $bootEntryName.Length -gt 120 -or $bootEntryName -match '\p{{Cc}}') {{ throw 'The approved Windows boot-menu name is invalid. No disk or boot changes were started.' }}
$expectedImageArchitecture = [Text.Encoding]::Unicode.GetString([Convert]::FromBase64String('{expectedImageArchitectureEncoded}'))
$expectedImageExpandedBytes = [int64]{expectedImageExpandedBytes}
$expectedImageVersionMajor = [int]{expectedImageVersionMajor}
$expectedImageVersionMinor = [int]{expectedImageVersionMinor}
$expectedImageBuild = [int]{expectedImageBuild}
$expectedDiskNumber = {sourceVolume.DiskNumber}
$expectedPartitionNumber = {sourceVolume.PartitionNumber}
$storageMode = '{storageMode}'
$cancellationEventName = [Text.Encoding]::Unicode.GetString([Convert]::FromBase64String('{encodedCancellationEventName}'))
$cancelEvent = $null
$cancellationState = @{{ Observed = $false }}
$installationCommitted = $false
$cancellationCleanupComplete = $true
$expectedOffset = [uint64]{storageOption.OffsetBytes}
$targetBytes = [int64]{targetGb}GB
$nativeVhdHostReserveBytes = [int64]8GB
$nativeVhdTechnicalMarginBytes = [int64]256MB
$imageIndex = {imageIndex}
$vhdPath = $null
$vhdRelativePath = $null
$vhdAttached = $false
$appCreatedVhd = $false
$newPartition = $null
$newPartitionCreatedByInstaller = $false
$partitionCreationOutcomeUnknown = $false
$sourceOriginalSize = $null
$sourceWasShrunkByInstaller = $false
$temporaryTargetMountPath = $null
$installScratchPath = $null
$stagedImageLock = $null
$newBcdEntryId = $null
$bcdEntryCleanupSucceeded = $true
$bcdCopySucceeded = $false
$bcdLoaderIdsBeforeCopy = @()
$previousBootMenuTimeout = $null
$bootMenuTimeoutChanged = $false
$previousDisplayBootMenuValue = $null
$previousDisplayBootMenuWasPresent = $false
$displayBootMenuChanged = $false
$diskPartPath = Join-Path $env:SystemRoot 'System32\diskpart.exe'
$dismPath = Join-Path $env:SystemRoot 'System32\dism.exe'
$bcdEditPath = Join-Path $env:SystemRoot 'System32\bcdedit.exe'
$basicDataGptType = '{{ebd0a0a2-b9e5-4433-87c0-68b6b72699c7}}'
$dismLogPath = [IO.Path]::ChangeExtension($journalPath, '.dism.log')
$journalState = [ordered]@{{
  Version = 3
  Status = 'Running'
  Stage = 'Preflight'
  StartedAt = (Get-Date).ToUniversalTime().ToString('o')
  SourceDrive = $drive + ':'
  ExpectedDiskNumber = $expectedDiskNumber
  ExpectedPartitionNumber = $expectedPartitionNumber
  StorageMode = $storageMode
  SelectedUnallocatedOffset = $expectedOffset
  TargetBytes = $targetBytes
  NativeVhdHostReserveBytes = $nativeVhdHostReserveBytes
  NativeVhdTechnicalMarginBytes = $nativeVhdTechnicalMarginBytes
  ImageIndex = $imageIndex
  ExpectedImageName = $expectedImageName
  BcdDisplayName = $bootEntryName
  ExpectedImageArchitecture = $expectedImageArchitecture
  ExpectedImageVersion = ([string]$expectedImageVersionMajor + '.' + [string]$expectedImageVersionMinor + '.' + [string]$expectedImageBuild)
  ExpectedImageExpandedBytes = $expectedImageExpandedBytes
  IsoPath = $iso
  ExpectedIsoSha256 = $expectedIsoHash
  StagedImagePath = $stagedImagePath
  ExpectedStagedImageSha256 = $expectedStagedImageHash
  ExpectedStagedImageBytes = $expectedStagedImageBytes
  DismLogPath = $dismLogPath
}}
function Write-Journal {{
  $journalDirectory = [IO.Path]::GetDirectoryName($journalPath)
  [IO.Directory]::CreateDirectory($journalDirectory) | Out-Null
  $temporaryJournalPath = $journalPath + '.tmp-' + [guid]::NewGuid().ToString('N')
  try {{
    $journalJson = $journalState | ConvertTo-Json -Depth 8
    [IO.File]::WriteAllText($temporaryJournalPath, $journalJson, (New-Object Text.UTF8Encoding($false)))
    Move-Item -LiteralPath $temporaryJournalPath -Destination $journalPath -Force -ErrorAction Stop
  }} finally {{
    Remove-Item -LiteralPath $temporaryJournalPath -Force -ErrorAction SilentlyContinue
  }}
}}
{@"
function Assert-InstallationNotCancelled {
  if ($storageMode -eq 'NativeVhd' -and -not $installationCommitted -and $cancelEvent -and $cancelEvent.WaitOne(0)) {
    $cancellationState.Observed = $true
    Write-Output 'CANCEL:Cleaning up the unfinished installation'
    throw [OperationCanceledException]::new('VALMELIX_INSTALL_CANCELLED')
  }
}
function Test-CancellationPathAbsent([string]$Path) {
  if ([string]::IsNullOrWhiteSpace($Path)) { return $true }
  try {
    Get-Item -LiteralPath $Path -Force -ErrorAction Stop | Out-Null
    return $false
  } catch [System.Management.Automation.ItemNotFoundException] {
    return $true
  } catch {
    return $false
  }
}
"}
function Step([string]$message) {{ Assert-InstallationNotCancelled; $journalState.Stage = $message; Write-Journal; Write-Output ('STEP:' + $message) }}
{VolumeEncryptionFunction}
function Wait-ForVhdDisk([string]$Path,[int]$TimeoutSeconds = 30) {{
  $deadline = (Get-Date).AddSeconds($TimeoutSeconds)
  do {{
    Update-HostStorageCache -ErrorAction SilentlyContinue
    $image = Get-DiskImage -ImagePath $Path -ErrorAction SilentlyContinue
    if ($image -and $image.Attached) {{
      $attachedDisk = @($image | Get-Disk -ErrorAction SilentlyContinue) | Select-Object -First 1
      if ($attachedDisk) {{
        if ($attachedDisk.IsOffline) {{ Set-Disk -Number $attachedDisk.Number -IsOffline $false -ErrorAction SilentlyContinue }}
        if ($attachedDisk.IsReadOnly) {{ Set-Disk -Number $attachedDisk.Number -IsReadOnly $false -ErrorAction SilentlyContinue }}
        return [pscustomobject]@{{ Image = $image; Disk = $attachedDisk }}
      }}
    }}
    Start-Sleep -Milliseconds 500
  }} while ((Get-Date) -lt $deadline)
  throw 'Windows did not expose the attached ValmeLix VHDX disk within 30 seconds. The failed VHDX will be detached and removed.'
}}
function Wait-ForVhdPartition([string]$Path,[int]$TimeoutSeconds = 30) {{
  $deadline = (Get-Date).AddSeconds($TimeoutSeconds)
  do {{
    $readyDisk = Wait-ForVhdDisk $Path 5
    $dataPartitions = @(Get-Partition -DiskNumber $readyDisk.Disk.Number -ErrorAction SilentlyContinue | Where-Object {{ $_.Size -gt 0 -and $_.Type -notmatch 'Reserved|System|Recovery' }})
    if ($dataPartitions.Count -eq 1) {{ return [pscustomobject]@{{ Image = $readyDisk.Image; Disk = $readyDisk.Disk; Partition = $dataPartitions[0] }} }}
    if ($dataPartitions.Count -gt 1) {{ throw 'The new ValmeLix VHDX unexpectedly contains more than one data partition. The failed VHDX will be removed.' }}
    Start-Sleep -Milliseconds 500
  }} while ((Get-Date) -lt $deadline)
  throw 'Windows did not expose the new VHDX partition within 30 seconds. The failed VHDX will be detached and removed.'
}}
function Wait-ForTargetPath([string]$Path,[int]$TimeoutSeconds = 20) {{
  $deadline = (Get-Date).AddSeconds($TimeoutSeconds)
  do {{
    if (Test-Path -LiteralPath $Path -PathType Container) {{ return }}
    Start-Sleep -Milliseconds 250
  }} while ((Get-Date) -lt $deadline)
  throw ('Windows did not make the prepared ValmeLix volume available at ' + $Path + ' within 20 seconds.')
}}
function Get-NormalizedImageArchitecture([string]$value) {{
  $raw = ([string]$value).Trim()
  switch ($raw.ToLowerInvariant()) {{
    '0' {{ return 'x86' }}
    'x86' {{ return 'x86' }}
    '5' {{ return 'ARM' }}
    'arm' {{ return 'ARM' }}
    '6' {{ return 'IA64' }}
    'ia64' {{ return 'IA64' }}
    '9' {{ return 'x64' }}
    'x64' {{ return 'x64' }}
    'amd64' {{ return 'x64' }}
    '12' {{ return 'ARM64' }}
    'arm64' {{ return 'ARM64' }}
    default {{ if (-not [string]::IsNullOrWhiteSpace($raw)) {{ return $raw }} }}
  }}
}}
function Get-ImageDeploymentMetadata([string]$path,[int]$index) {{
  $dismPath = Join-Path $env:SystemRoot 'System32\dism.exe'
  if (-not (Test-Path -LiteralPath $dismPath)) {{ throw 'Windows DISM is missing, so the selected image index cannot be rechecked.' }}
  $dismInfo = & $dismPath /English /Get-WimInfo ('/WimFile:' + $path) ('/Index:' + $index) 2>&1 | Out-String
  if ($LASTEXITCODE -ne 0) {{ throw ('DISM could not recheck the approved Windows image index. ' + $dismInfo.Trim()) }}
  $architectureMatch = [regex]::Match($dismInfo, '(?im)^\s*Architecture\s*:\s*(?<architecture>\S+)\s*$')
  $versionMatch = [regex]::Match($dismInfo, '(?im)^\s*Version\s*:\s*(?<major>\d+)\.(?<minor>\d+)\.(?<build>\d+)(?:\.\d+)?\s*$')
  $nameMatch = [regex]::Match($dismInfo, '(?im)^\s*Name\s*:\s*(?<name>.+?)\s*$')
  if (-not $architectureMatch.Success -or -not $versionMatch.Success -or -not $nameMatch.Success) {{ throw 'DISM did not report complete architecture, version, and name metadata for the approved Windows image index.' }}
  $fromDism = Get-NormalizedImageArchitecture $architectureMatch.Groups['architecture'].Value
  if (-not $fromDism) {{ throw 'DISM reported an unknown architecture for the approved Windows image index.' }}
  return [pscustomobject]@{{
    Architecture = $fromDism
    Name = $nameMatch.Groups['name'].Value.Trim()
    VersionMajor = [int]$versionMatch.Groups['major'].Value
    VersionMinor = [int]$versionMatch.Groups['minor'].Value
    Build = [int]$versionMatch.Groups['build'].Value
  }}
}}
function Dismount-InstallerVhd([string]$Path) {{
  for ($attempt = 1; $attempt -le 5; $attempt++) {{
    Dismount-DiskImage -ImagePath $Path -ErrorAction SilentlyContinue | Out-Null
    $state = Get-DiskImage -ImagePath $Path -ErrorAction SilentlyContinue
    if (-not $state -or -not $state.Attached) {{ return }}
    Start-Sleep -Milliseconds 500
  }}
  throw 'Windows could not detach the ValmeLix VHDX after five attempts. The recovery journal contains its exact path.'
}}
function Remove-InstallerVhdFile([string]$Path) {{
  if ([string]::IsNullOrWhiteSpace($Path)) {{ return $true }}
  try {{ Dismount-InstallerVhd $Path }} catch {{}}
  for ($removeAttempt = 1; $removeAttempt -le 8 -and (Test-Path -LiteralPath $Path -PathType Leaf); $removeAttempt++) {{
    Remove-Item -LiteralPath $Path -Force -ErrorAction SilentlyContinue
    if (Test-Path -LiteralPath $Path -PathType Leaf) {{ Start-Sleep -Milliseconds (250 * $removeAttempt) }}
  }}
  return -not (Test-Path -LiteralPath $Path -PathType Leaf)
}}
function Get-BcdEditTimeout([string]$Text) {{
  $timeoutMatch = [regex]::Match($Text, '(?im)^\s*timeout\s+(?<value>\d+)\s*$')
  if (-not $timeoutMatch.Success) {{ return $null }}
  return [int64]$timeoutMatch.Groups['value'].Value
}}
function Get-BcdEditElementValue([string]$Text,[string]$ElementName) {{
  $elementMatch = [regex]::Match($Text, '(?im)^\s*' + [regex]::Escape($ElementName) + '\s+(?<value>.+?)\s*$')
  if (-not $elementMatch.Success) {{ return $null }}
  return ([string]$elementMatch.Groups['value'].Value).Trim()
}}
trap {{
  $originalError = $_.Exception.Message
  if ($stagedImageLock) {{ try {{ $stagedImageLock.Dispose() }} catch {{}}; $stagedImageLock = $null }}
  if ($installScratchPath) {{
    Remove-Item -LiteralPath $installScratchPath -Recurse -Force -ErrorAction SilentlyContinue
    if (-not (Test-CancellationPathAbsent $installScratchPath)) {{ $cancellationCleanupComplete = $false }}
    $installScratchPath = $null
  }}
  if ($bcdCopySucceeded -and $newBcdEntryId -notmatch '^\{{[0-9a-fA-F-]{{36}}\}}$') {{
    $bcdEntryCleanupSucceeded = $false
    $journalState.BcdEntryCleanup = 'Windows created a boot entry but its identifier could not be recovered safely; the target was kept and the BCD backup must be used for recovery'
  }} elseif ($newBcdEntryId -match '^\{{[0-9a-fA-F-]{{36}}\}}$') {{
    try {{
      $cleanupBcd = Join-Path $env:SystemRoot 'System32\bcdedit.exe'
      & $cleanupBcd /delete $newBcdEntryId /cleanup 2>&1 | Out-Null
      $deleteExitCode = $LASTEXITCODE
      $cleanupLoaderSnapshot = & $cleanupBcd /enum osloader /v 2>&1 | Out-String
      $cleanupEnumerationExitCode = $LASTEXITCODE
      $bcdEntryCleanupSucceeded = $deleteExitCode -eq 0 -and $cleanupEnumerationExitCode -eq 0 -and $cleanupLoaderSnapshot -notmatch [regex]::Escape($newBcdEntryId)
      $journalState.BcdEntryCleanup = if ($bcdEntryCleanupSucceeded) {{ 'Removed failed ValmeLix boot entry' }} else {{ 'Could not remove failed ValmeLix boot entry; use the BCD backup in this journal' }}
    }} catch {{
      $bcdEntryCleanupSucceeded = $false
      $journalState.BcdEntryCleanup = 'Could not remove failed ValmeLix boot entry; use the BCD backup in this journal'
    }}
  }}
  if ($bootMenuTimeoutChanged -and $null -ne $previousBootMenuTimeout) {{
    try {{
      $cleanupBcd = Join-Path $env:SystemRoot 'System32\bcdedit.exe'
      & $cleanupBcd /timeout $previousBootMenuTimeout 2>&1 | Out-Null
      if ($LASTEXITCODE -ne 0) {{ throw 'BCDEdit could not restore the timeout.' }}
      $journalState.BootMenuTimeoutCleanup = 'Restored the previous boot-menu timeout'
    }} catch {{ $cancellationCleanupComplete = $false; $journalState.BootMenuTimeoutCleanup = 'Could not restore the previous boot-menu timeout; use the BCD backup in this journal' }}
  }}
  if ($displayBootMenuChanged) {{
    try {{
      $cleanupBcd = Join-Path $env:SystemRoot 'System32\bcdedit.exe'
      if ($previousDisplayBootMenuWasPresent) {{
        & $cleanupBcd /set '{{bootmgr}}' displaybootmenu $previousDisplayBootMenuValue 2>&1 | Out-Null
      }} else {{
        & $cleanupBcd /deletevalue '{{bootmgr}}' displaybootmenu 2>&1 | Out-Null
      }}
      if ($LASTEXITCODE -ne 0) {{ throw 'BCDEdit could not restore the previous boot-menu visibility setting.' }}
      $journalState.DisplayBootMenuCleanup = 'Restored the previous boot-menu visibility setting'
    }} catch {{ $cancellationCleanupComplete = $false; $journalState.DisplayBootMenuCleanup = 'Could not restore the previous boot-menu visibility setting; use the BCD backup in this journal' }}
  }}
  if ($temporaryTargetMountPath -and $newPartition) {{
    try {{
      Remove-PartitionAccessPath -DiskNumber $newPartition.DiskNumber -PartitionNumber $newPartition.PartitionNumber -AccessPath $temporaryTargetMountPath -ErrorAction SilentlyContinue
    }} catch {{}}
  }}
  if ($vhdPath) {{
    if ($appCreatedVhd -and $bcdEntryCleanupSucceeded) {{
      $vhdCleanupSucceeded = Remove-InstallerVhdFile $vhdPath
      $vhdAttached = $false
      $journalState.VhdCleanup = if ($vhdCleanupSucceeded) {{ 'Removed the failed operation VHDX and returned its space to the host drive' }} else {{ 'The failed operation VHDX remains at ' + $vhdPath }}
    }} elseif ($appCreatedVhd -and -not $bcdEntryCleanupSucceeded) {{
      try {{ Dismount-InstallerVhd $vhdPath }} catch {{}}
      $vhdAttached = $false
      $journalState.VhdCleanup = 'Kept the VHDX because Windows could not remove its boot entry; use the BCD backup before deleting the recorded VHDX path'
    }}
  }}
  $canRestoreSourceSize = -not $newPartitionCreatedByInstaller -and -not $partitionCreationOutcomeUnknown
  if ($newPartitionCreatedByInstaller -and $storageMode -ne 'NativeVhd' -and $newPartition -and $bcdEntryCleanupSucceeded) {{
    try {{
      $cleanupPartition = Get-Partition -DiskNumber $newPartition.DiskNumber -PartitionNumber $newPartition.PartitionNumber -ErrorAction Stop
      if ([string]$cleanupPartition.UniqueId -ne [string]$newPartition.UniqueId) {{ throw 'The target partition identity changed; automatic rollback was stopped.' }}
      Remove-Partition -DiskNumber $cleanupPartition.DiskNumber -PartitionNumber $cleanupPartition.PartitionNumber -Confirm:$false -ErrorAction Stop
      $journalState.TargetPartitionCleanup = 'Removed the incomplete app-created ValmeLix partition'
      $canRestoreSourceSize = $true
    }} catch {{
      $journalState.TargetPartitionCleanup = 'Automatic partition rollback stopped: ' + $_.Exception.Message
    }}
  }} elseif ($newPartitionCreatedByInstaller -and -not $bcdEntryCleanupSucceeded) {{
    $journalState.TargetPartitionCleanup = 'Kept the app-created partition because Windows could not remove its boot entry; use the BCD backup before manual cleanup'
  }}
  if ($sourceWasShrunkByInstaller -and $null -ne $sourceOriginalSize -and $canRestoreSourceSize) {{
    try {{
      $rollbackSource = Get-Partition -DriveLetter $drive -ErrorAction Stop
      if ([string]$rollbackSource.UniqueId -ne $expectedPartitionId) {{ throw 'The source partition identity changed; its previous size was not restored.' }}
      Resize-Partition -DriveLetter $drive -Size ([int64]$sourceOriginalSize) -ErrorAction Stop
      $restoredSource = Get-Partition -DriveLetter $drive -ErrorAction Stop
      if ([int64]$restoredSource.Size -ne [int64]$sourceOriginalSize) {{ throw 'Windows did not restore the source partition to its exact previous size.' }}
      $journalState.SourceResizeCleanup = 'Restored the selected source partition to its previous size'
    }} catch {{
      $journalState.SourceResizeCleanup = 'Automatic source-size rollback stopped: ' + $_.Exception.Message
    }}
  }}
  if ($temporaryTargetMountPath) {{
    Remove-Item -LiteralPath ($temporaryTargetMountPath.TrimEnd('\')) -Force -ErrorAction SilentlyContinue
    if (-not (Test-CancellationPathAbsent ($temporaryTargetMountPath.TrimEnd('\')))) {{ $cancellationCleanupComplete = $false }}
  }}
  $journalState.Status = 'Failed'
  if ($cancellationState.Observed) {{
    $cancellationCleanupComplete = $cancellationCleanupComplete -and $storageMode -eq 'NativeVhd' -and $bcdEntryCleanupSucceeded
    if ($vhdPath -and -not (Test-CancellationPathAbsent $vhdPath)) {{ $cancellationCleanupComplete = $false }}
    $journalState.CancellationCleanupComplete = [bool]$cancellationCleanupComplete
    $journalState.Status = if ($cancellationCleanupComplete) {{ 'Cancelled' }} else {{ 'CancellationNeedsRecovery' }}
  }}
  $journalState.Error = $originalError
  $journalState.FinishedAt = (Get-Date).ToUniversalTime().ToString('o')
  try {{ Write-Journal }} catch {{}}
  if ($cancelEvent) {{ $cancelEvent.Dispose(); $cancelEvent = $null }}
  [Console]::Error.WriteLine($originalError)
  break
}}
if (-not [string]::IsNullOrWhiteSpace($cancellationEventName)) {{
  $cancelEvent = [Threading.EventWaitHandle]::OpenExisting($cancellationEventName)
}}
Write-Journal
foreach ($requiredTool in @($diskPartPath,$dismPath,$bcdEditPath)) {{
  if (-not (Test-Path -LiteralPath $requiredTool -PathType Leaf)) {{ throw ('A required Windows deployment tool is missing: ' + $requiredTool) }}
}}
$administrator = New-Object Security.Principal.WindowsPrincipal([Security.Principal.WindowsIdentity]::GetCurrent())
if (-not $administrator.IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator)) {{ throw 'ValmeLix Installer did not receive administrator access. No disk changes were started.' }}
if ($drive -notmatch '^[A-Za-z]$') {{ throw 'Invalid source drive.' }}
if ($expectedIsoHash -notmatch '^[A-Fa-f0-9]{{64}}$') {{ throw 'The approved ISO checksum is missing or invalid. No disk or boot changes were started.' }}
$journalState.IsoVerification = 'Rehashed under a deny-write lock immediately before the staged Windows image was extracted'
Write-Journal
Step 'Rechecking the selected disk and partition…'
$volume = Get-Volume -DriveLetter $drive
if ($volume.FileSystem -ne 'NTFS' -or $volume.DriveType -ne 'Fixed') {{ throw 'The selected source is no longer a fixed NTFS volume.' }}
$source = Get-Partition -DriveLetter $drive
$disk = Get-Disk -Number $source.DiskNumber
$sourceOriginalSize = [int64]$source.Size
$journalState.SourceOriginalSize = $sourceOriginalSize
if ([string]::IsNullOrWhiteSpace([string]$source.UniqueId) -or [string]::IsNullOrWhiteSpace([string]$disk.UniqueId)) {{ throw 'Windows no longer provides a stable identity for the selected disk and partition.' }}
if ($source.DiskNumber -ne $expectedDiskNumber -or $source.PartitionNumber -ne $expectedPartitionNumber -or [string]$source.UniqueId -ne $expectedPartitionId -or [string]$disk.UniqueId -ne $expectedDiskId) {{ throw 'The selected disk layout changed after it was reviewed. No changes were made.' }}
if ($disk.IsOffline -or $disk.IsReadOnly -or $disk.PartitionStyle -ne 'GPT' -or $disk.BusType -in @('USB','SD','File Backed Virtual')) {{ throw 'This disk type is no longer supported by the installer.' }}
if ($source.IsHidden -or $source.IsOffline -or $source.Type -match 'Recovery|System|Reserved') {{ throw 'This partition is no longer supported as a ValmeLix source.' }}
$firmwareType = [string](Get-ComputerInfo -Property BiosFirmwareType).BiosFirmwareType
if ($firmwareType -notmatch '^UEFI$') {{ throw 'ValmeLix Installer currently supports UEFI firmware only.' }}
$systemDrive = [Environment]::GetEnvironmentVariable('SystemDrive').TrimEnd(':')
$sourceEncryption = Get-VolumeEncryptionState ($drive + ':')
if (-not $sourceEncryption.Known) {{ throw ('Windows could not verify BitLocker status for ' + $drive + ':. No disk or boot changes were started.') }}
if ($storageMode -eq 'NativeVhd' -and $sourceEncryption.Encrypted) {{ throw 'Native VHDX boot requires its host drive to be fully decrypted. Turn off BitLocker encryption on the selected drive before installing ValmeLix.' }}
if ($sourceEncryption.ProtectionOn) {{ throw 'BitLocker protection is active on the selected drive. No changes were made.' }}
$systemEncryption = if ([string]::Equals($drive, $systemDrive, [StringComparison]::OrdinalIgnoreCase)) {{ $sourceEncryption }} else {{ Get-VolumeEncryptionState ($systemDrive + ':') }}
if (-not $systemEncryption.Known) {{ throw ('Windows could not verify BitLocker status for ' + $systemDrive + ':. No disk or boot changes were started.') }}
if ($systemEncryption.ProtectionOn) {{ throw 'BitLocker protection is active on the current Windows drive. Suspend it for one restart before installing ValmeLix because Windows Boot Manager will be updated.' }}
$journalState.SourceEncryptionVerified = $true
$journalState.SystemDriveProtectionVerifiedOff = $true
Write-Journal
if ($storageMode -eq 'NativeVhd' -and [int64]$volume.SizeRemaining -lt ($targetBytes + $nativeVhdHostReserveBytes + $nativeVhdTechnicalMarginBytes)) {{
  $requiredHostBytes = $targetBytes + $nativeVhdHostReserveBytes + $nativeVhdTechnicalMarginBytes
  $reserveDetail = if ($nativeVhdHostReserveBytes -gt 0) {{ ' including the configured host-drive reserve' }} else {{ '' }}
  throw ('This drive needs ' + [math]::Round($requiredHostBytes / 1GB, 1) + ' GB free for the selected ValmeLix VHDX, including a small VHDX metadata margin' + $reserveDetail + '. No file was created.')
}}
Step 'Checking Windows Boot Manager access…'
$bcdEdit = $bcdEditPath
$beforeBootManagerText = & $bcdEdit /enum '{{bootmgr}}' /v 2>&1 | Out-String
if ($LASTEXITCODE -ne 0) {{ throw ('Windows Boot Manager is unavailable. ' + $beforeBootManagerText.Trim()) }}
$previousDefaultBcdEntry = '{{current}}'
$currentLoaderText = & $bcdEdit /enum $previousDefaultBcdEntry /v 2>&1 | Out-String
if ($LASTEXITCODE -ne 0 -or $currentLoaderText -notmatch '(?i)\\Windows\\system32\\winload\.efi') {{ throw 'The current Windows UEFI loader could not be used as a safe boot-entry template. No changes were made.' }}
$previousBootMenuTimeout = Get-BcdEditTimeout $beforeBootManagerText
if ($null -eq $previousBootMenuTimeout) {{ throw 'Windows Boot Manager did not report its current menu timeout. No changes were made.' }}
$previousDisplayBootMenuValue = Get-BcdEditElementValue $beforeBootManagerText 'displaybootmenu'
$previousDisplayBootMenuWasPresent = -not [string]::IsNullOrWhiteSpace($previousDisplayBootMenuValue)
$journalState.PreviousDefaultBcdEntry = $previousDefaultBcdEntry
$journalState.PreviousBootMenuTimeout = $previousBootMenuTimeout
$journalState.PreviousDisplayBootMenuWasPresent = $previousDisplayBootMenuWasPresent
$journalState.PreviousDisplayBootMenuValue = $previousDisplayBootMenuValue
$journalState.BcdPreflight = 'Verified'
Write-Journal
Step 'Saving a recovery copy of Windows Boot Manager…'
$bcdBackupPath = [IO.Path]::ChangeExtension($journalPath, '.bcd')
$backupOutput = & $bcdEdit /export $bcdBackupPath 2>&1 | Out-String
if ($LASTEXITCODE -ne 0) {{ throw ('Windows could not back up the BCD store. No disk changes were started. ' + $backupOutput.Trim()) }}
if (-not (Test-Path -LiteralPath $bcdBackupPath -PathType Leaf) -or (Get-Item -LiteralPath $bcdBackupPath).Length -lt 1KB) {{ throw 'Windows could not create a usable BCD recovery backup. No disk changes were started.' }}
$journalState.BcdBackupPath = $bcdBackupPath
$journalState.BcdBackupVerifiedBeforeDiskChanges = $true
Write-Journal
Step 'Rechecking the staged Windows image…'
$wim = $stagedImagePath
$swmPattern = if ([string]::IsNullOrWhiteSpace($stagedSwmPattern)) {{ $null }} else {{ $stagedSwmPattern }}
if (-not (Test-Path -LiteralPath $wim -PathType Leaf)) {{ throw 'The temporary Windows image is missing. No disk changes were made.' }}
$stagedImageFile = Get-Item -LiteralPath $wim -Force
$stagedImageDirectoryItem = Get-Item -LiteralPath $stagedImageFile.DirectoryName -Force
$stagingMarker = Get-Item -LiteralPath (Join-Path $stagedImageDirectoryItem.FullName '.valmelix-staging') -Force -ErrorAction SilentlyContinue
if (($stagedImageFile.Attributes -band [IO.FileAttributes]::ReparsePoint) -ne 0 -or ($stagedImageDirectoryItem.Attributes -band [IO.FileAttributes]::ReparsePoint) -ne 0 -or -not $stagingMarker -or ($stagingMarker.Attributes -band [IO.FileAttributes]::ReparsePoint) -ne 0) {{ throw 'The private Windows-image staging path is no longer trustworthy. No disk changes were made.' }}
if ($expectedStagedImageBytes -le 0 -or [int64]$stagedImageFile.Length -ne $expectedStagedImageBytes) {{ throw 'The staged Windows image size changed after preparation. No disk changes were made.' }}
$stagedImageLock = [IO.FileStream]::new($wim, [IO.FileMode]::Open, [IO.FileAccess]::Read, [IO.FileShare]::Read)
$actualStagedImageHash = (Get-FileHash -LiteralPath $wim -Algorithm SHA256 -ErrorAction Stop).Hash
if ([string]::IsNullOrWhiteSpace($expectedStagedImageHash) -or $actualStagedImageHash -ne $expectedStagedImageHash) {{ throw 'The staged Windows image changed after preparation. No disk changes were made.' }}
$journalState.StagedImageSha256 = $actualStagedImageHash
$journalState.StagedImageBytes = [int64]$stagedImageFile.Length
if ($swmPattern) {{
  $swmFiles = @(Get-ChildItem -Path $swmPattern -File -ErrorAction Stop)
  if ($swmFiles.Count -lt 1 -or @($swmFiles | Where-Object Length -le 0).Count -gt 0) {{ throw 'One or more temporary split Windows image files are missing or empty. No disk changes were made.' }}
}}
$deploymentMetadata = Get-ImageDeploymentMetadata $wim $imageIndex
$selectedArchitecture = $deploymentMetadata.Architecture
$normalizedExpectedImageArchitecture = Get-NormalizedImageArchitecture $expectedImageArchitecture
if ($selectedArchitecture -ne 'x64' -or $normalizedExpectedImageArchitecture -ne 'x64' -or $selectedArchitecture -ne $normalizedExpectedImageArchitecture) {{ throw 'The selected Windows image is not the approved x64 image and cannot be deployed by this installer.' }}
if ($deploymentMetadata.VersionMajor -lt 10) {{ throw 'The selected Windows image is older than Windows 10 and cannot use this native-VHDX deployment pipeline.' }}
if ($expectedImageVersionMajor -lt 10 -or $deploymentMetadata.VersionMajor -ne $expectedImageVersionMajor) {{ throw 'The staged Windows image is not the approved Windows generation. No disk or boot changes were started.' }}
$managedImageVersion = ([string]$expectedImageVersionMajor + '.' + [string]$expectedImageVersionMinor + '.' + [string]$expectedImageBuild)
$dismImageVersion = ([string]$deploymentMetadata.VersionMajor + '.' + [string]$deploymentMetadata.VersionMinor + '.' + [string]$deploymentMetadata.Build)
$journalState.ImageName = $expectedImageName
$journalState.ImageArchitecture = $selectedArchitecture
$journalState.ImageVersion = $dismImageVersion
$selectedImageBytes = $expectedImageExpandedBytes
if ($selectedImageBytes -le 0) {{ throw 'Windows could not report the selected image size. No disk or boot changes were started.' }}
$journalState.ManagedImageName = $expectedImageName
$journalState.ManagedImageArchitecture = $expectedImageArchitecture
$journalState.ManagedImageVersion = $managedImageVersion
$journalState.DismImageName = $deploymentMetadata.Name
$journalState.DismImageArchitecture = $selectedArchitecture
$journalState.DismImageVersion = $dismImageVersion
$journalState.ImageMetadataComparison = if ($deploymentMetadata.Name -ceq $expectedImageName -and $dismImageVersion -ceq $managedImageVersion) {{ 'Exact' }} else {{ 'Equivalent image identity; display or servicing metadata differs' }}
$journalState.ManagedImageExpandedBytes = $expectedImageExpandedBytes
$journalState.ImageExpandedBytes = $selectedImageBytes
$journalState.StagedImageVerified = $true
if ($selectedImageBytes -gt 0 -and $selectedImageBytes + [int64]8GB -gt $targetBytes) {{
  throw ('The selected Windows image needs more room than this ValmeLix size provides. Choose at least ' + [math]::Ceiling(($selectedImageBytes + [int64]8GB) / 1GB) + ' GB for Windows files and first-boot working space.')
}}
Write-Journal
$targetDriveLetter = [char]0
if ($storageMode -ne 'NativeVhd') {{
  $usedLetters = @(
    Get-Volume | Where-Object DriveLetter | ForEach-Object {{ [char]$_.DriveLetter }}
    Get-PSDrive -PSProvider FileSystem | Where-Object {{ $_.Name -match '^[A-Za-z]$' }} | ForEach-Object {{ [char]$_.Name }}
  ) | Select-Object -Unique
  foreach ($code in 68..90) {{
    $candidate = [char]$code
    if ($usedLetters -notcontains $candidate) {{ $targetDriveLetter = $candidate; break }}
  }}
}}
$targetDrive = if ($targetDriveLetter -eq [char]0) {{ '' }} else {{ [string]$targetDriveLetter }}
if ($storageMode -ne 'NativeVhd' -and $targetDriveLetter -eq [char]0) {{ throw 'No free drive letter is available to prepare and verify a separate ValmeLix partition. No disk changes were made.' }}
$journalState.RequestedTargetDrive = $targetDrive
Write-Journal
function Get-FreeExtents {{
  $parts = @(Get-Partition -DiskNumber $expectedDiskNumber | Sort-Object Offset)
  $cursor = [int64]0
  foreach ($item in $parts) {{
    $gap = [int64]$item.Offset - $cursor
    if ($gap -gt 0) {{ [pscustomobject]@{{ OffsetBytes = [uint64]$cursor; SizeBytes = [uint64]$gap }} }}
    $cursor = [int64]$item.Offset + [int64]$item.Size
  }}
  $tailGap = [int64]$disk.Size - $cursor
  if ($tailGap -gt 0) {{ [pscustomobject]@{{ OffsetBytes = [uint64]$cursor; SizeBytes = [uint64]$tailGap }} }}
}}
if ($storageMode -eq 'NativeVhd') {{
  $latestHostVolume = Get-Volume -DriveLetter $drive -ErrorAction Stop
  if ([int64]$latestHostVolume.SizeRemaining -lt ($targetBytes + $nativeVhdHostReserveBytes + $nativeVhdTechnicalMarginBytes)) {{ throw ('Free space on ' + $drive + ': changed while the ISO was being checked. ValmeLix still needs ' + [math]::Round(($targetBytes + $nativeVhdHostReserveBytes + $nativeVhdTechnicalMarginBytes) / 1GB, 1) + ' GB available for the selected VHDX and its container metadata before it creates the file.') }}
  $mountRoot = Join-Path ([IO.Path]::GetDirectoryName($journalPath)) 'Mounts'
  $mountRootDrive = ([IO.Path]::GetPathRoot($mountRoot)).TrimEnd('\', ':')
  $mountVolume = Get-Volume -DriveLetter $mountRootDrive
  if ($mountVolume.FileSystem -ne 'NTFS' -or $mountVolume.DriveType -ne 'Fixed') {{ throw 'ValmeLix Installer cannot create its protected temporary mount path on this Windows installation. No VHDX was created.' }}
  [IO.Directory]::CreateDirectory($mountRoot) | Out-Null
  if (((Get-Item -LiteralPath $mountRoot -Force).Attributes -band [IO.FileAttributes]::ReparsePoint) -ne 0) {{ throw 'ValmeLix Installer rejected an unsafe reparse point in its protected temporary mount folder. No VHDX was created.' }}
  $temporaryTargetMountPath = (Join-Path $mountRoot ('ValmeLix-' + [guid]::NewGuid().ToString('N'))).TrimEnd('\') + '\'
  [IO.Directory]::CreateDirectory($temporaryTargetMountPath) | Out-Null
  $vhdRootDirectory = Join-Path ($drive + ':\') 'ValmeLix'
  $vhdDirectory = Join-Path $vhdRootDirectory 'NativeBoot'
  [IO.Directory]::CreateDirectory($vhdDirectory) | Out-Null
  if (((Get-Item -LiteralPath $vhdRootDirectory -Force).Attributes -band [IO.FileAttributes]::ReparsePoint) -ne 0 -or ((Get-Item -LiteralPath $vhdDirectory -Force).Attributes -band [IO.FileAttributes]::ReparsePoint) -ne 0) {{ throw 'The ValmeLix VHDX folder resolves through a reparse point. Choose another drive or remove the unsafe link before installing.' }}
  $vhdDirectoryItem = Get-Item -LiteralPath $vhdDirectory -Force
  $blockedDirectoryAttributes = [IO.FileAttributes]::Compressed -bor [IO.FileAttributes]::Encrypted
  if (($vhdDirectoryItem.Attributes -band $blockedDirectoryAttributes) -ne 0) {{ throw 'The ValmeLix VHDX folder is compressed or encrypted. Disable NTFS compression and EFS encryption for the ValmeLix folder before installing.' }}
  $appCreatedVhd = $true
  $journalState.VhdHostDrive = $drive + ':'
  $targetMegabytes = [math]::Floor($targetBytes / 1MB)
  if ($targetMegabytes -lt 1) {{ throw 'The requested VHDX size is invalid.' }}
  $vhdCreated = $false
  for ($vhdCreateAttempt = 1; $vhdCreateAttempt -le 3 -and -not $vhdCreated; $vhdCreateAttempt++) {{
    $vhdPath = Join-Path $vhdDirectory ('ValmeLix-' + [guid]::NewGuid().ToString('N') + '.vhdx')
    $vhdRelativePath = '\ValmeLix\NativeBoot\' + [IO.Path]::GetFileName($vhdPath)
    if (Test-Path -LiteralPath $vhdPath) {{ throw 'ValmeLix selected a VHDX path that already exists. No file was changed.' }}
    $journalState.VhdPath = $vhdPath
    $journalState.VhdRelativePath = $vhdRelativePath
    $journalState.VhdCreateAttempt = $vhdCreateAttempt
    $journalState.VhdCreation = 'Starting fixed-size allocation'
    Write-Journal
    Step ('Creating the fixed-size ValmeLix VHDX file (attempt ' + $vhdCreateAttempt + ' of 3)…')
    Write-Output 'VHD:0'
    $diskPartScriptPath = Join-Path ([IO.Path]::GetDirectoryName($journalPath)) ('create-vhd-' + [guid]::NewGuid().ToString('N') + '.txt')
    @(
      ('create vdisk file=""' + $vhdPath + '"" maximum=' + $targetMegabytes + ' type=fixed'),
      'exit'
    ) | Set-Content -LiteralPath $diskPartScriptPath -Encoding ASCII
    $diskPartLines = [Collections.Generic.List[string]]::new()
    $lastVhdPercent = -1
    $diskPartExitCode = -1
    try {{
      & $diskPartPath /s $diskPartScriptPath 2>&1 | ForEach-Object {{
        $diskPartLine = [string]$_
        $progressMatch = [regex]::Match($diskPartLine, '(?<percent>\d{{1,3}})\s*(?:%|percent(?:\s+completed)?)', [Text.RegularExpressions.RegexOptions]::IgnoreCase)
        if ($progressMatch.Success) {{
          $vhdPercent = [Math]::Min(100, [Math]::Max(0, [int]$progressMatch.Groups['percent'].Value))
          if ($vhdPercent -ne $lastVhdPercent) {{ Write-Output ('VHD:' + $vhdPercent); $lastVhdPercent = $vhdPercent }}
        }} else {{
          # DiskPart can print the same allocation percentage thousands of times.
          # Keep only meaningful non-progress lines for a concise recovery error.
          $diskPartLines.Add($diskPartLine) | Out-Null
        }}
      }}
      $diskPartExitCode = $LASTEXITCODE
    }} finally {{
      Remove-Item -LiteralPath $diskPartScriptPath -Force -ErrorAction SilentlyContinue
    }}
    $diskPartOutput = $diskPartLines -join [Environment]::NewLine
    $diskPartReportedError = $diskPartExitCode -ne 0 -or $diskPartOutput -match '(?i)DiskPart has encountered an error|Virtual Disk Service error'
    if (-not $diskPartReportedError) {{
      for ($fileArrivalAttempt = 1; $fileArrivalAttempt -le 20 -and -not (Test-Path -LiteralPath $vhdPath -PathType Leaf); $fileArrivalAttempt++) {{ Start-Sleep -Milliseconds 250 }}
      $vhdCreated = Test-Path -LiteralPath $vhdPath -PathType Leaf
    }}
    if ($vhdCreated) {{ break }}
    $diskPartTail = @(($diskPartOutput -split '\r?\n') | ForEach-Object {{ $_.Trim() }} | Where-Object {{ $_ }} | Select-Object -Last 6) -join ' '
    if ([string]::IsNullOrWhiteSpace($diskPartTail)) {{ $diskPartTail = 'DiskPart did not create the requested file.' }}
    $journalState.VhdCreateLastError = $diskPartTail
    $journalState.VhdCreation = 'Create attempt failed before attachment'
    Write-Journal
    $retryCleanupSucceeded = Remove-InstallerVhdFile $vhdPath
    if (-not $retryCleanupSucceeded) {{ throw ('DiskPart could not create the ValmeLix VHDX, and Windows could not remove the incomplete file at ' + $vhdPath + '. ' + $diskPartTail) }}
    $vhdPath = $null
    $vhdRelativePath = $null
    if ($lastVhdPercent -ge 0 -or $vhdCreateAttempt -ge 3) {{ throw ('DiskPart could not create the ValmeLix VHDX. ' + $diskPartTail) }}
    $retryHostVolume = Get-Volume -DriveLetter $drive -ErrorAction Stop
    if ([int64]$retryHostVolume.SizeRemaining -lt ($targetBytes + $nativeVhdHostReserveBytes + $nativeVhdTechnicalMarginBytes)) {{ throw ('DiskPart could not create the ValmeLix VHDX, and ' + $drive + ': no longer has enough free space to retry safely. ' + $diskPartTail) }}
    Start-Sleep -Milliseconds (750 * $vhdCreateAttempt)
  }}
  if (-not $vhdCreated -or -not $vhdPath) {{ throw 'Windows did not create a usable ValmeLix VHDX after three clean attempts.' }}
  $vhdFile = Get-Item -LiteralPath $vhdPath -Force
  $unsupportedVhdAttributes = [IO.FileAttributes]::Compressed -bor [IO.FileAttributes]::Encrypted -bor [IO.FileAttributes]::SparseFile
  if (($vhdFile.Attributes -band $unsupportedVhdAttributes) -ne 0) {{ throw 'The new VHDX is compressed, encrypted, or sparse and cannot be used for native Windows boot. ValmeLix Installer will remove this failed VHDX.' }}
  if ([int64]$vhdFile.Length -lt $targetBytes) {{ throw 'Windows did not fully allocate the fixed-size ValmeLix VHDX. ValmeLix Installer will remove this failed VHDX.' }}
  Remove-Item -LiteralPath ($vhdPath + ':Zone.Identifier') -Force -ErrorAction SilentlyContinue
  if (Test-Path -LiteralPath ($vhdPath + ':Zone.Identifier')) {{ throw 'Windows marked the VHDX as downloaded from the Internet, which blocks native VHDX boot. The failed VHDX will be removed.' }}
  $journalState.VhdCreation = 'Fixed-size file created and verified'
  Write-Journal
  Step 'Attaching the new ValmeLix VHDX disk…'
  try {{
    Mount-DiskImage -ImagePath $vhdPath -StorageType VHDX -Access ReadWrite -NoDriveLetter -ErrorAction Stop | Out-Null
  }} catch {{
    throw ('Windows created the ValmeLix VHDX file but could not attach it. ' + $_.Exception.Message)
  }}
  $vhdAttached = $true
  $vhdDiskReady = Wait-ForVhdDisk $vhdPath 30
  $vhdImage = $vhdDiskReady.Image
  $vhdDisk = $vhdDiskReady.Disk
  if (-not $vhdImage.Attached) {{ throw 'Windows created the VHDX file but did not keep it attached. The failed VHDX will be removed.' }}
  if ([string]$vhdDisk.BusType -ne 'File Backed Virtual') {{ throw 'Windows attached the ValmeLix VHDX with an unexpected disk identity. The failed VHDX will be removed.' }}
  if ([string]$vhdDisk.PartitionStyle -ne 'RAW') {{ throw 'The brand-new ValmeLix VHDX was not empty. The failed VHDX will be removed without formatting it.' }}
  if (@(Get-Partition -DiskNumber $vhdDisk.Number -ErrorAction SilentlyContinue).Count -ne 0) {{ throw 'The brand-new ValmeLix VHDX unexpectedly contained a partition. The failed VHDX will be removed without formatting it.' }}
  $journalState.VhdDiskNumber = [int]$vhdDisk.Number
  $journalState.VhdCreation = 'Created, verified, and attached'
  Write-Journal
  Step 'Preparing the ValmeLix VHDX partition…'
  Initialize-Disk -Number $vhdDisk.Number -PartitionStyle GPT -ErrorAction Stop | Out-Null
  Update-HostStorageCache -ErrorAction SilentlyContinue
  $initializedVhdDisk = Get-Disk -Number $vhdDisk.Number -ErrorAction Stop
  if ([string]$initializedVhdDisk.PartitionStyle -ne 'GPT') {{ throw 'Windows did not initialize the ValmeLix VHDX as GPT. The failed VHDX will be removed.' }}
  $newPartition = New-Partition -DiskNumber $vhdDisk.Number -UseMaximumSize -GptType $basicDataGptType -ErrorAction Stop
  $vhdReady = Wait-ForVhdPartition $vhdPath 30
  $vhdImage = $vhdReady.Image
  $vhdDisk = $vhdReady.Disk
  $newPartition = $vhdReady.Partition
  if (([guid]$newPartition.GptType) -ne ([guid]$basicDataGptType)) {{ throw 'Windows did not create the expected basic-data partition inside the ValmeLix VHDX. The failed VHDX will be removed.' }}
  if ($newPartition.DriveLetter) {{
    $automaticDrivePath = ([string]$newPartition.DriveLetter) + ':'
    Remove-PartitionAccessPath -DiskNumber $newPartition.DiskNumber -PartitionNumber $newPartition.PartitionNumber -AccessPath $automaticDrivePath -ErrorAction Stop
    $newPartition = Get-Partition -DiskNumber $newPartition.DiskNumber -PartitionNumber $newPartition.PartitionNumber -ErrorAction Stop
  }}
  Set-Partition -DiskNumber $newPartition.DiskNumber -PartitionNumber $newPartition.PartitionNumber -NoDefaultDriveLetter $true -ErrorAction Stop
  if ([int64]$newPartition.Size -lt $selectedImageBytes + [int64]8GB) {{ throw 'The usable ValmeLix partition is smaller than the selected Windows image and its required first-boot working space. The failed VHDX will be removed.' }}
  $targetOffset = [uint64]0
  $journalState.VhdCreation = 'Created, attached, initialized, and partitioned'
  Write-Journal
  Step 'Using the new ValmeLix VHDX file…'
}} elseif ($storageMode -eq 'ExistingUnallocated') {{
  $extent = @(Get-FreeExtents | Where-Object {{ [uint64]$_.OffsetBytes -eq $expectedOffset -and [int64]$_.SizeBytes -ge $targetBytes }}) | Select-Object -First 1
  if (-not $extent) {{ throw 'The selected unallocated extent changed after it was reviewed. No changes were made.' }}
  $targetOffset = [uint64]$extent.OffsetBytes
  Step 'Using the selected unallocated space…'
}} elseif ($storageMode -eq 'OnlineRelocation') {{
  $source = Get-Partition -DriveLetter $drive
  $expectedNewOffset = [uint64]([int64]$source.Offset + [int64]$source.Size)
  $extent = @(Get-FreeExtents | Where-Object {{ [uint64]$_.OffsetBytes -eq $expectedNewOffset -and [int64]$_.SizeBytes -ge $targetBytes }}) | Select-Object -First 1
  if (-not $extent) {{ throw 'The online resize completed but did not expose the expected new extent. Installation stopped; see the operation journal for recovery details.' }}
  $targetOffset = [uint64]$extent.OffsetBytes
  Step 'Using the new space created by online relocation…'
}} else {{
  $supported = Get-PartitionSupportedSize -DriveLetter $drive
  $reservedBytes = if ([string]::Equals($drive, $systemDrive, [StringComparison]::OrdinalIgnoreCase)) {{ [int64]20GB }} else {{ [int64]0 }}
  $available = [Math]::Min(([int64]$volume.SizeRemaining - $reservedBytes), ([int64]$source.Size - [int64]$supported.SizeMin))
  if ($targetBytes -gt $available) {{ throw 'Windows can no longer safely shrink this volume by the requested amount. No changes were made.' }}
  Step 'Shrinking the selected volume…'
  $sourceWasShrunkByInstaller = $true
  $journalState.SourceResizeState = 'Starting app-managed safe shrink'
  Write-Journal
  Resize-Partition -DriveLetter $drive -Size ([int64]$source.Size - $targetBytes)
  $journalState.SourceResizeState = 'App-managed safe shrink completed'
  Write-Journal
  $source = Get-Partition -DriveLetter $drive
  $expectedNewOffset = [uint64]([int64]$source.Offset + [int64]$source.Size)
  $extent = @(Get-FreeExtents | Where-Object {{ [uint64]$_.OffsetBytes -eq $expectedNewOffset -and [int64]$_.SizeBytes -ge $targetBytes }}) | Select-Object -First 1
  if (-not $extent) {{ throw 'Windows shrank the volume but did not expose the expected new extent. Installation stopped; see the operation journal for recovery details.' }}
  $targetOffset = [uint64]$extent.OffsetBytes
}}
if ($storageMode -ne 'NativeVhd') {{
  Step 'Creating the dedicated ValmeLix partition…'
  $partitionIdsBeforeCreate = @(Get-Partition -DiskNumber $expectedDiskNumber -ErrorAction Stop | ForEach-Object {{ [string]$_.UniqueId }} | Where-Object {{ -not [string]::IsNullOrWhiteSpace($_) }})
  $journalState.TargetPartitionCreation = 'Starting'
  Write-Journal
  $partitionCreationError = $null
  try {{
    $newPartition = New-Partition -DiskNumber $expectedDiskNumber -Offset $targetOffset -Size $targetBytes -ErrorAction Stop
  }} catch {{
    $partitionCreationError = $_.Exception
  }}
  if (-not $newPartition) {{
    $partitionsAfterCreate = @(Get-Partition -DiskNumber $expectedDiskNumber -ErrorAction Stop)
    $newPartitionCandidates = @($partitionsAfterCreate | Where-Object {{
      $partitionIdsBeforeCreate -notcontains [string]$_.UniqueId -and
      [uint64]$_.Offset -eq [uint64]$targetOffset -and
      [int64]$_.Size -eq [int64]$targetBytes -and
      ([guid]$_.GptType) -eq ([guid]$basicDataGptType)
    }})
    $allNewPartitionIds = @($partitionsAfterCreate | Where-Object {{ $partitionIdsBeforeCreate -notcontains [string]$_.UniqueId }})
    if ($newPartitionCandidates.Count -eq 1 -and $allNewPartitionIds.Count -eq 1) {{
      $newPartition = $newPartitionCandidates[0]
      $journalState.TargetPartitionRecoveredAfterCreateError = $true
    }} elseif ($allNewPartitionIds.Count -gt 0) {{
      $partitionCreationOutcomeUnknown = $true
      $journalState.TargetPartitionCreation = 'Windows changed the disk but the new partition identity could not be proven uniquely; automatic source-size rollback is disabled'
      Write-Journal
    }}
  }}
  if ($newPartition) {{
    $newPartitionCreatedByInstaller = $true
  }}
  if ($partitionCreationError) {{
    if (-not $newPartitionCreatedByInstaller -and -not $partitionCreationOutcomeUnknown) {{ $journalState.TargetPartitionCreation = 'Failed without a detected disk-layout change'; Write-Journal }}
    throw ('Windows could not complete creation of the dedicated ValmeLix partition. ' + $partitionCreationError.Message)
  }}
  if (-not $newPartitionCreatedByInstaller) {{ throw 'Windows did not return or expose a uniquely identifiable ValmeLix partition after creation.' }}
  $createdPartitionDiskNumber = [int]$newPartition.DiskNumber
  $createdPartitionNumber = [int]$newPartition.PartitionNumber
  $createdPartitionUniqueId = [string]$newPartition.UniqueId
  $journalState.TargetPartitionCreatedByInstaller = $true
  $journalState.TargetPartitionNumber = $createdPartitionNumber
  $journalState.TargetPartitionUniqueId = $createdPartitionUniqueId
  $journalState.TargetPartitionCreation = 'Created and identity recorded'
  $journalState.TargetOffset = $targetOffset
  Write-Journal
  $newPartition = $null
  for ($partitionAttempt = 1; $partitionAttempt -le 40 -and -not $newPartition; $partitionAttempt++) {{
    Update-HostStorageCache -ErrorAction SilentlyContinue
    $candidatePartition = Get-Partition -DiskNumber $createdPartitionDiskNumber -PartitionNumber $createdPartitionNumber -ErrorAction SilentlyContinue
    if ($candidatePartition -and [string]$candidatePartition.UniqueId -eq $createdPartitionUniqueId) {{ $newPartition = $candidatePartition }}
    if (-not $newPartition) {{ Start-Sleep -Milliseconds 250 }}
  }}
  if (-not $newPartition) {{ throw 'Windows created the ValmeLix partition but did not expose the same partition identity within 10 seconds. The app-created partition is recorded for automatic rollback.' }}
  Set-Partition -DiskNumber $newPartition.DiskNumber -PartitionNumber $newPartition.PartitionNumber -NoDefaultDriveLetter $true -ErrorAction Stop
  $usedLetters = @(
    Get-Volume | Where-Object DriveLetter | ForEach-Object {{ [char]$_.DriveLetter }}
    Get-PSDrive -PSProvider FileSystem | Where-Object {{ $_.Name -match '^[A-Za-z]$' }} | ForEach-Object {{ [char]$_.Name }}
  ) | Select-Object -Unique
  $targetDriveLetter = [char]0
  foreach ($code in 68..90) {{
    $candidate = [char]$code
    if ($usedLetters -notcontains $candidate) {{ $targetDriveLetter = $candidate; break }}
  }}
  if ($targetDriveLetter -eq [char]0) {{ throw 'Windows created the separate ValmeLix partition, but no temporary drive letter remained available. The app-created partition will be removed automatically.' }}
  $targetDrivePath = ([string]$targetDriveLetter) + ':'
  Add-PartitionAccessPath -DiskNumber $newPartition.DiskNumber -PartitionNumber $newPartition.PartitionNumber -AccessPath $targetDrivePath -ErrorAction Stop
  $newPartition = Get-Partition -DiskNumber $newPartition.DiskNumber -PartitionNumber $newPartition.PartitionNumber -ErrorAction Stop
  if ([char]$newPartition.DriveLetter -ne $targetDriveLetter) {{ throw 'Windows did not retain the temporary ValmeLix drive letter. The app-created partition will be removed automatically.' }}
  $targetDrive = [string]$targetDriveLetter
}}
$journalState.TargetPartitionNumber = $newPartition.PartitionNumber
$journalState.TargetPartitionUniqueId = [string]$newPartition.UniqueId
$journalState.TargetOffset = $targetOffset
$journalState.TargetDrive = $targetDrive
Write-Journal
$identityBeforeFormat = Get-Partition -DiskNumber $newPartition.DiskNumber -PartitionNumber $newPartition.PartitionNumber -ErrorAction Stop
if ([string]$identityBeforeFormat.UniqueId -ne [string]$newPartition.UniqueId) {{ throw 'The ValmeLix target partition identity changed before formatting. Installation stopped without formatting another partition.' }}
Step 'Formatting the ValmeLix partition…'
Format-Volume -Partition $newPartition -FileSystem NTFS -NewFileSystemLabel 'ValmeLix' -Confirm:$false | Out-Null
$formattedVolume = $null
for ($formatAttempt = 1; $formatAttempt -le 40 -and -not $formattedVolume; $formatAttempt++) {{
  $formattedVolume = @(Get-Volume -Partition $newPartition -ErrorAction SilentlyContinue | Where-Object {{ $_.FileSystem -eq 'NTFS' -and $_.FileSystemLabel -eq 'ValmeLix' }}) | Select-Object -First 1
  if (-not $formattedVolume) {{ Start-Sleep -Milliseconds 250 }}
}}
if (-not $formattedVolume) {{ throw 'Windows did not report the new ValmeLix partition as a formatted NTFS volume within 10 seconds.' }}
$requiredTargetFreeBytes = $selectedImageBytes + [int64]8GB
if ([int64]$formattedVolume.SizeRemaining -lt $requiredTargetFreeBytes) {{ throw ('The formatted ValmeLix volume has only ' + [math]::Round([int64]$formattedVolume.SizeRemaining / 1GB, 1) + ' GB available, but this Windows image needs at least ' + [math]::Round($requiredTargetFreeBytes / 1GB, 1) + ' GB including first-boot working space.') }}
$journalState.FormattedTargetFreeBytes = [int64]$formattedVolume.SizeRemaining
$journalState.TargetFormatVerified = $true
Write-Journal
$targetAccessPath = $null
if ($targetDriveLetter -ne [char]0) {{
  $targetAccessPath = $targetDrive + ':\'
  Wait-ForTargetPath $targetAccessPath 20
}} else {{
  if (-not $temporaryTargetMountPath) {{
    $mountRoot = Join-Path ([IO.Path]::GetDirectoryName($journalPath)) 'Mounts'
    $mountRootDrive = ([IO.Path]::GetPathRoot($mountRoot)).TrimEnd('\', ':')
    $mountVolume = Get-Volume -DriveLetter $mountRootDrive
    if ($mountVolume.FileSystem -ne 'NTFS' -or $mountVolume.DriveType -ne 'Fixed') {{ throw 'ValmeLix Installer could not use its protected local mount folder because it is not on a fixed NTFS volume. The created partition is recorded in the operation journal.' }}
    [IO.Directory]::CreateDirectory($mountRoot) | Out-Null
    $temporaryTargetMountPath = (Join-Path $mountRoot ('ValmeLix-' + [guid]::NewGuid().ToString('N'))).TrimEnd('\') + '\'
    [IO.Directory]::CreateDirectory($temporaryTargetMountPath) | Out-Null
  }}
  $targetAccessPath = $temporaryTargetMountPath
  Add-PartitionAccessPath -DiskNumber $newPartition.DiskNumber -PartitionNumber $newPartition.PartitionNumber -AccessPath $targetAccessPath
  $mountedTarget = Get-Partition -DiskNumber $newPartition.DiskNumber -PartitionNumber $newPartition.PartitionNumber
  $normalizedTargetPath = $targetAccessPath.TrimEnd('\')
  if (@($mountedTarget.AccessPaths | Where-Object {{ ([string]$_).TrimEnd('\') -eq $normalizedTargetPath }}).Count -ne 1) {{ throw 'Windows did not mount the new ValmeLix partition at its protected local path. The created partition is recorded in the operation journal.' }}
  Wait-ForTargetPath $targetAccessPath 20
}}
$journalState.TargetAccessPath = $targetAccessPath
Write-Journal
Write-Output ('TARGET:' + $targetAccessPath)
Step 'Applying the selected Windows image to the ValmeLix partition…'
$unexpectedTargetItems = @(Get-ChildItem -LiteralPath $targetAccessPath -Force -ErrorAction Stop | Where-Object {{ $_.Name -notin @('System Volume Information','$RECYCLE.BIN') }})
if ($unexpectedTargetItems.Count -gt 0) {{ throw 'The new ValmeLix target volume is not empty immediately before Windows image deployment. Installation stopped before DISM could overwrite anything.' }}
$stagedImageDirectory = [IO.Path]::GetDirectoryName($wim)
if ([string]::IsNullOrWhiteSpace($stagedImageDirectory) -or -not (Test-Path -LiteralPath (Join-Path $stagedImageDirectory '.valmelix-staging') -PathType Leaf)) {{ throw 'The Windows image is not inside a verified ValmeLix temporary staging directory. Installation stopped before DISM started.' }}
$installScratchPath = Join-Path $stagedImageDirectory ('.valmelix-dism-scratch-' + [guid]::NewGuid().ToString('N'))
[IO.Directory]::CreateDirectory($installScratchPath) | Out-Null
$journalState.DismScratchPath = $installScratchPath
Write-Journal
$dismTargetPath = if ($targetAccessPath -match '^[A-Za-z]:\\$') {{ $targetAccessPath }} else {{ $targetAccessPath.TrimEnd('\') }}
if ([string]::IsNullOrWhiteSpace($dismTargetPath) -or -not (Test-Path -LiteralPath $dismTargetPath -PathType Container)) {{ throw 'The verified ValmeLix target path is unavailable immediately before DISM.' }}
$dismLines = [Collections.Generic.List[string]]::new()
$dismArguments = @('/English','/Apply-Image',('/ImageFile:' + $wim),('/Index:' + $imageIndex),('/ApplyDir:' + $dismTargetPath),('/ScratchDir:' + $installScratchPath),('/LogPath:' + $dismLogPath),'/LogLevel:3')
if ($swmPattern) {{ $dismArguments += '/SWMFile:' + $swmPattern }}
& $dismPath @dismArguments 2>&1 | ForEach-Object {{
  $dismLine = [string]$_
  $dismLines.Add($dismLine) | Out-Null
  if ($dismLines.Count -gt 160) {{ $dismLines.RemoveAt(0) }}
  Write-Output ('DISM:' + $dismLine)
}}
$dismExitCode = $LASTEXITCODE
Assert-InstallationNotCancelled
if ($dismExitCode -ne 0) {{
  $dismTail = @(($dismLines | ForEach-Object {{ $_.Trim() }} | Where-Object {{ $_ }}) | Select-Object -Last 8) -join ' '
  if ($dismExitCode -eq 577 -and (Test-Path -LiteralPath $dismLogPath -PathType Leaf)) {{
    $signatureFailureLine = @(Get-Content -LiteralPath $dismLogPath -ErrorAction SilentlyContinue | Where-Object {{ $_ -match '(?i)Error\s+DISM\s+DISM WIM Provider:.*\(HRESULT=0x80070241\)' }} | Select-Object -Last 1)
    if ($signatureFailureLine) {{
      $signatureFailurePath = [regex]::Match([string]$signatureFailureLine, '(?i)PID=\d+\s+(?<path>.+?)\s+\(HRESULT=0x80070241\)').Groups['path'].Value
      if (-not [string]::IsNullOrWhiteSpace($signatureFailurePath)) {{
        $relativeSignatureFailurePath = if ($signatureFailurePath.StartsWith($targetAccessPath, [StringComparison]::OrdinalIgnoreCase)) {{ $signatureFailurePath.Substring($targetAccessPath.Length).TrimStart('\') }} else {{ $signatureFailurePath }}
        throw ('Windows rejected a file embedded in the selected image: ' + $relativeSignatureFailurePath + '. Replace or rebuild the ISO with an intact copy of that file. Detailed DISM log: ' + $dismLogPath)
      }}
    }}
  }}
  throw ('DISM failed with exit code ' + $dismExitCode + '. ' + $dismTail + ' Detailed DISM log: ' + $dismLogPath)
}}
Remove-Item -LiteralPath $installScratchPath -Recurse -Force -ErrorAction SilentlyContinue
$installScratchPath = $null
$requiredAppliedFiles = @(
  'Windows\System32\ntoskrnl.exe',
  'Windows\System32\winload.efi',
  'Windows\System32\Config\BCD-Template',
  'Windows\System32\Config\SYSTEM'
)
if ($storageMode -eq 'NativeVhd') {{
  $requiredAppliedFiles += @(
    'Windows\System32\drivers\vhdmp.sys',
    'Windows\System32\drivers\FsDepends.sys',
    'Windows\System32\drivers\vdrvroot.sys'
  )
}}
foreach ($relativeAppliedFile in $requiredAppliedFiles) {{
  $appliedFile = Join-Path $targetAccessPath $relativeAppliedFile
  if (-not (Test-Path -LiteralPath $appliedFile -PathType Leaf) -or (Get-Item -LiteralPath $appliedFile -Force).Length -le 0) {{
    throw ('DISM reported success, but the applied Windows image is missing a required boot file: ' + $relativeAppliedFile)
  }}
}}
$editionOutput = & $dismPath /English ('/Image:' + $dismTargetPath) /Get-CurrentEdition ('/LogPath:' + $dismLogPath) /LogLevel:3 2>&1 | Out-String
if ($LASTEXITCODE -ne 0 -or $editionOutput -notmatch '(?im)^\s*Current Edition\s*:\s*\S+') {{ throw ('DISM applied the image but could not reopen and verify the offline Windows installation. ' + $editionOutput.Trim() + ' Detailed DISM log: ' + $dismLogPath) }}
$journalState.AppliedImageEdition = [regex]::Match($editionOutput, '(?im)^\s*Current Edition\s*:\s*(?<edition>\S+)').Groups['edition'].Value
if ($stagedImageLock) {{ $stagedImageLock.Dispose(); $stagedImageLock = $null }}
$journalState.ImageApplyVerification = 'Staged SHA-256, DISM completion, and required boot files verified'
$journalState.DismExitCode = $dismExitCode
Write-Journal
Step ('Adding ' + $bootEntryName + ' to Windows Boot Manager…')
$beforeLoaderSnapshot = & $bcdEdit /enum osloader /v 2>&1 | Out-String
if ($LASTEXITCODE -ne 0) {{ throw ('Windows could not snapshot existing boot-loader identifiers before creating the ValmeLix entry. ' + $beforeLoaderSnapshot.Trim()) }}
$bcdLoaderIdsBeforeCopy = @([regex]::Matches($beforeLoaderSnapshot, '\{{[0-9a-fA-F-]{{36}}\}}') | ForEach-Object {{ $_.Value.ToLowerInvariant() }} | Select-Object -Unique)
if ($storageMode -eq 'NativeVhd') {{
  if (-not $vhdPath -or -not $vhdRelativePath) {{ throw 'The ValmeLix VHDX path was lost before the boot entry was created.' }}
  $bcdDevice = 'vhd=[' + $drive + ':]' + $vhdRelativePath
}} else {{
  if (-not $targetDrive) {{ throw 'The separate ValmeLix partition lost its temporary drive letter before the boot entry was created.' }}
  $bcdDevice = 'partition=' + $targetDrive + ':'
}}
$copyOutput = & $bcdEdit /copy $previousDefaultBcdEntry /d $bootEntryName 2>&1 | Out-String
$copyExitCode = $LASTEXITCODE
$reportedBcdEntryId = [regex]::Match($copyOutput, '\{{[0-9a-fA-F-]{{36}}\}}').Value.ToLowerInvariant()
$afterLoaderSnapshot = & $bcdEdit /enum osloader /v 2>&1 | Out-String
if ($LASTEXITCODE -ne 0) {{
  $bcdEntryCleanupSucceeded = $false
  throw 'Windows attempted to create a ValmeLix boot entry but could not enumerate the loader store afterward. The target was kept and the BCD backup is recorded in the recovery journal.'
}}
$bcdLoaderIdsAfterCopy = @([regex]::Matches($afterLoaderSnapshot, '\{{[0-9a-fA-F-]{{36}}\}}') | ForEach-Object {{ $_.Value.ToLowerInvariant() }} | Select-Object -Unique)
$newBcdLoaderIds = @($bcdLoaderIdsAfterCopy | Where-Object {{ $bcdLoaderIdsBeforeCopy -notcontains $_ }})
if ($newBcdLoaderIds.Count -gt 1) {{
  $bcdEntryCleanupSucceeded = $false
  $journalState.BcdEntryCleanup = 'Could not uniquely identify the new boot entry after BCDEdit copy; retained the target and BCD backup for safe recovery'
  Write-Journal
  throw 'Windows created a boot entry, but ValmeLix Installer could not uniquely prove which identifier belongs to it. The target was kept instead of risking deletion of the wrong entry; use the recorded BCD backup for recovery.'
}}
if ($newBcdLoaderIds.Count -eq 1) {{
  $newBcdEntryId = $newBcdLoaderIds[0]
  $bcdCopySucceeded = $true
  $journalState.BcdReportedEntryId = $reportedBcdEntryId
  $journalState.BcdEntryIdRecoveredByStoreDiff = $reportedBcdEntryId -ne $newBcdEntryId
  $journalState.BcdEntryId = $newBcdEntryId
  Write-Journal
}}
if ($copyExitCode -ne 0) {{ throw ('Windows could not complete creation of the ValmeLix boot entry. ' + $copyOutput.Trim()) }}
if (-not $bcdCopySucceeded -or $newBcdEntryId -notmatch '^\{{[0-9a-fA-F-]{{36}}\}}$') {{
  $bcdEntryCleanupSucceeded = $false
  $journalState.BcdEntryCleanup = 'BCDEdit reported success but no unique new loader identifier appeared; retained the target and BCD backup for safe recovery'
  Write-Journal
  throw 'Windows reported that it created a boot entry, but no unique new loader identifier appeared. The target was kept instead of risking an orphaned boot entry.'
}}
$journalState.BcdEntryId = $newBcdEntryId
$journalState.BcdDevice = $bcdDevice
Write-Journal
foreach ($elementName in @('device','osdevice')) {{
  $setOutput = & $bcdEdit /set $newBcdEntryId $elementName $bcdDevice 2>&1 | Out-String
  if ($LASTEXITCODE -ne 0) {{ throw ('Windows could not configure the ValmeLix boot entry. ' + $setOutput.Trim()) }}
}}
foreach ($requiredBcdElement in @(
  [pscustomobject]@{{ Name = 'description'; Value = $bootEntryName }},
  [pscustomobject]@{{ Name = 'path'; Value = '\Windows\system32\winload.efi' }},
  [pscustomobject]@{{ Name = 'systemroot'; Value = '\Windows' }},
  [pscustomobject]@{{ Name = 'detecthal'; Value = 'on' }},
  [pscustomobject]@{{ Name = 'bootmenupolicy'; Value = 'Standard' }},
  [pscustomobject]@{{ Name = 'recoveryenabled'; Value = 'No' }}
)) {{
  $requiredBcdOutput = & $bcdEdit /set $newBcdEntryId $requiredBcdElement.Name $requiredBcdElement.Value 2>&1 | Out-String
  if ($LASTEXITCODE -ne 0) {{ throw ('Windows could not set the ValmeLix ' + $requiredBcdElement.Name + ' boot option. ' + $requiredBcdOutput.Trim()) }}
}}
$copiedBcdElementsToRemove = @(
  'resumeobject','recoverysequence',
  'safeboot','safebootalternateshell',
  'debug','bootdebug','ems',
  'kernel','hal','numproc','truncatememory','removememory',
  'testsigning','nointegritychecks','flightsigning',
  'hypervisorlaunchtype','vsmlaunchtype',
  'bootlog','sos','quietboot'
)
foreach ($copiedBcdElement in $copiedBcdElementsToRemove) {{
  $deleteCopiedOutput = & $bcdEdit /deletevalue $newBcdEntryId $copiedBcdElement 2>&1 | Out-String
  $deleteCopiedExitCode = $LASTEXITCODE
  if ($deleteCopiedExitCode -ne 0) {{
    $copiedElementCheck = & $bcdEdit /enum $newBcdEntryId /v 2>&1 | Out-String
    if ($LASTEXITCODE -ne 0) {{ throw ('Windows could not verify the ValmeLix boot entry after removing copied recovery settings. ' + $copiedElementCheck.Trim()) }}
    if ($copiedElementCheck -match ('(?im)^\s*' + [regex]::Escape($copiedBcdElement) + '\s+')) {{ throw ('Windows could not remove the copied ' + $copiedBcdElement + ' setting from the ValmeLix boot entry. ' + $deleteCopiedOutput.Trim()) }}
  }}
  $journalState['RemovedCopied' + $copiedBcdElement] = $true
}}
$postCleanupLoaderText = & $bcdEdit /enum $newBcdEntryId /v 2>&1 | Out-String
if ($LASTEXITCODE -ne 0) {{ throw ('Windows could not re-read the ValmeLix boot entry after recovery cleanup. ' + $postCleanupLoaderText.Trim()) }}
$copiedBcdElementPattern = '(?im)^\s*(?:' + (($copiedBcdElementsToRemove | ForEach-Object {{ [regex]::Escape($_) }}) -join '|') + ')\s+'
if ($postCleanupLoaderText -match $copiedBcdElementPattern) {{ throw 'The ValmeLix boot entry still contains a machine-specific setting copied from the current Windows installation. The incomplete entry will be removed.' }}
$nxPolicy = Get-BcdEditElementValue $postCleanupLoaderText 'nx'
$safeNxPolicies = @('OptIn','OptOut','AlwaysOn')
if (-not [string]::IsNullOrWhiteSpace($nxPolicy) -and $safeNxPolicies -notcontains $nxPolicy) {{ throw ('The copied Windows loader uses an unsupported NX policy (' + $nxPolicy + '). The incomplete entry will be removed.') }}
$journalState.NxPolicy = if ([string]::IsNullOrWhiteSpace($nxPolicy)) {{ 'Windows default' }} else {{ $nxPolicy }}
$journalState.BcdEntryId = $newBcdEntryId
Write-Journal
Step ('Naming and ordering the ' + $bootEntryName + ' boot entry…')
$orderOutput = & $bcdEdit /displayorder $newBcdEntryId /addlast 2>&1 | Out-String
if ($LASTEXITCODE -ne 0) {{ throw ('Windows could not add ValmeLix to the boot-menu order. ' + $orderOutput.Trim()) }}
$displayBootMenuChanged = $true
$displayMenuOutput = & $bcdEdit /set '{{bootmgr}}' displaybootmenu yes 2>&1 | Out-String
if ($LASTEXITCODE -ne 0) {{ throw ('Windows could not make the operating-system boot menu visible. ' + $displayMenuOutput.Trim()) }}
$bootMenuTimeoutChanged = $true
$timeoutOutput = & $bcdEdit /timeout 10 2>&1 | Out-String
if ($LASTEXITCODE -ne 0) {{ throw ('Windows could not set the boot-menu timeout. ' + $timeoutOutput.Trim()) }}
Step 'Verifying the Windows boot menu…'
$verifyLoaderText = & $bcdEdit /enum $newBcdEntryId /v 2>&1 | Out-String
if ($LASTEXITCODE -ne 0 -or [regex]::Matches($verifyLoaderText, [regex]::Escape($bcdDevice), [Text.RegularExpressions.RegexOptions]::IgnoreCase).Count -lt 2) {{ throw 'Windows Boot Manager verification failed: both the ValmeLix device and OS device do not point to the installed Windows volume. The BCD backup and target path are recorded in the recovery journal.' }}
$verifyDescription = Get-BcdEditElementValue $verifyLoaderText 'description'
if (-not [string]::Equals($verifyDescription, $bootEntryName, [StringComparison]::Ordinal)) {{ throw 'Windows Boot Manager verification failed: the installed Windows entry was not named correctly.' }}
if ($verifyLoaderText -notmatch '(?i)\\Windows\\system32\\winload\.efi') {{ throw 'Windows Boot Manager verification failed: the ValmeLix entry does not use the UEFI Windows loader.' }}
if ($verifyLoaderText -notmatch '(?i)\\Windows(?:\s|$)') {{ throw 'Windows Boot Manager verification failed: the ValmeLix entry does not contain the expected Windows system root.' }}
$verifyBootManagerText = & $bcdEdit /enum '{{bootmgr}}' /v 2>&1 | Out-String
if ($LASTEXITCODE -ne 0 -or $verifyBootManagerText -notmatch [regex]::Escape($newBcdEntryId)) {{ throw 'Windows Boot Manager verification failed: the installed Windows entry is missing from the boot-menu order.' }}
$verifyTimeout = Get-BcdEditTimeout $verifyBootManagerText
if ($verifyTimeout -ne 10) {{ throw 'Windows Boot Manager verification failed: the 10-second menu timeout was not retained.' }}
$verifyDisplayBootMenu = Get-BcdEditElementValue $verifyBootManagerText 'displaybootmenu'
if ([string]::IsNullOrWhiteSpace($verifyDisplayBootMenu) -or $verifyDisplayBootMenu -match '^(?i:no|false|off|0)$') {{ throw 'Windows Boot Manager verification failed: the operating-system selection menu is not enabled.' }}
$journalState.BcdVerification = 'Verified'
Write-Journal
$completedMountPath = $temporaryTargetMountPath
if ($completedMountPath -and $newPartition) {{
  Step 'Removing the temporary ValmeLix mount path…'
  try {{
    Remove-PartitionAccessPath -DiskNumber $newPartition.DiskNumber -PartitionNumber $newPartition.PartitionNumber -AccessPath $completedMountPath -ErrorAction Stop
    $journalState.TemporaryMountCleanup = 'Removed the temporary mount path'
  }} catch {{
    $journalState.TemporaryMountCleanup = 'Windows will release the temporary mount path when the VHDX is detached'
  }}
}}
if ($vhdAttached -and $vhdPath) {{
  Step 'Detaching the ValmeLix VHDX file…'
  Dismount-InstallerVhd $vhdPath
  $vhdAttached = $false
}}
if ($completedMountPath) {{
  Remove-Item -LiteralPath ($completedMountPath.TrimEnd('\')) -Force -ErrorAction SilentlyContinue
  if (Test-Path -LiteralPath ($completedMountPath.TrimEnd('\'))) {{ $journalState.TemporaryMountCleanup = 'The empty temporary mount folder remains at ' + $completedMountPath.TrimEnd('\') }}
  $temporaryTargetMountPath = $null
}}
Assert-InstallationNotCancelled
$installationCommitted = $true
$journalState.Status = 'Completed'
$journalState.Stage = 'Completed'
$journalState.FinishedAt = (Get-Date).ToUniversalTime().ToString('o')
Write-Journal
Step ('Finished. ' + $bootEntryName + ' is verified in Windows Boot Manager for your next restart.')
if ($cancelEvent) {{ $cancelEvent.Dispose(); $cancelEvent = $null }}
";
        }
    }
}
