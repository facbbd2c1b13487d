using System.Text.Json;
using System.Threading;

namespace QuasaLia;

/// <summary>
/// Cooperative cancellation for an installation. The WPF cancellation token stops host-side
/// preparation/polling; this event is forwarded to the elevated PowerShell phases so an
/// unfinished VHDX restore, BCD mutation, or ISO copy can clean up before the process exits.
/// </summary>
internal sealed class InstallationCancellation : IDisposable
{
    /// <summary>
    /// These functions rely on $storageMode, $installationCommitted, $cancelEvent and
    /// $cancellationState from the script they are embedded in. Cancellation is honoured only for
    /// an uncommitted NativeVhd install. A blank path counts as absent, and any error other than
    /// not-found counts as present.
    /// </summary>
    internal const string PowerShellProtocol = """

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

""";

    private readonly EventWaitHandle _signal;
    private readonly CancellationTokenSource _preparation;

    public string EventName { get; }
    public CancellationToken PreparationToken => _preparation.Token;

    public InstallationCancellation()
    {
        _preparation = new CancellationTokenSource();
        // A fresh GUID per installation keeps each signal name unique.
        EventName = $@"Local\ValmeLixInstaller.Cancel.{Guid.NewGuid():N}";
        _signal = new EventWaitHandle(false, EventResetMode.ManualReset, EventName, out bool created);
        // An event that already exists under this name is refused. Both handles are disposed here
        // because Dispose never runs when a constructor throws.
        if (!created) { _signal.Dispose(); _preparation.Dispose(); throw new IOException("Could not create a private installation cancellation signal."); }
    }

    public void Request()
    {
        // The event is set before Cancel, so the elevated phases are signalled even if a token
        // callback throws.
        _signal.Set();
        _preparation.Cancel();
    }

    // True only when the journal records a cancelled NativeVhd installation
    // whose cancellation cleanup completed.
    public static bool WasCleanlyCancelled(string journalPath)
    {
        // A missing file, bad JSON, or a missing or mistyped property all count as not cleanly
        // cancelled.
        try
        {
            using var journal = JsonDocument.Parse(File.ReadAllText(journalPath));
            var root = journal.RootElement;
            return root.GetProperty("Status").GetString() == "Cancelled" &&
                root.GetProperty("StorageMode").GetString() == "NativeVhd" &&
                root.GetProperty("CancellationCleanupComplete").GetBoolean();
        }
        catch { return false; }
    }

    public void Dispose()
    {
        _signal.Dispose();
        _preparation.Dispose();
    }
}
