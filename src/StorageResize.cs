/*
 * Holds drive capacity, online resize records and offline resize snapshots, and runs PowerShell
 * scripts for the rest of the installer. RunAsync starts the system copy of Windows PowerShell
 * with a fixed bootstrap command, then writes the real script to standard input as Base64. Each
 * stdout line is collected and passed to an optional callback; stderr is only collected. When the
 * process exits with a nonzero code, a TimeoutException or InvalidOperationException carries the
 * error text instead of a return value.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DiscUtils.Iso9660;
using Microsoft.Win32;

namespace QuasaLia;

/// <summary>
/// Same capacity and identity values that VolumeInfo carries, plus every unallocated extent found
/// on the disk.
/// </summary>
public sealed class DriveCapacity
{
    public ulong SafeShrinkBytes { get; set; }
    public ulong ReservedBytes { get; set; }
    public int DiskNumber { get; set; }
    public int PartitionNumber { get; set; }
    public ulong DiskSizeBytes { get; set; }
    public int LogicalSectorBytes { get; set; }
    public int PhysicalSectorBytes { get; set; }
    public List<UnallocatedExtent> UnallocatedExtents { get; set; } = [];
    public string PartitionUniqueId { get; set; } = "";
    public string DiskUniqueId { get; set; } = "";
    public string GptPartitionGuid { get; set; } = "";
    public string GptPartitionTypeGuid { get; set; } = "";
    public string GptDiskGuid { get; set; } = "";
    public string DiskHardwareSerial { get; set; } = "";
    public string VolumeSerialNumber { get; set; } = "";
}

/// <summary>
/// Partition identity and size captured before an online resize.
/// </summary>
public sealed class OnlineResizePreflight
{
    public int DiskNumber { get; set; }
    public string DiskUniqueId { get; set; } = "";
    public int PartitionNumber { get; set; }
    public string PartitionUniqueId { get; set; } = "";
    public long CurrentPartitionBytes { get; set; }
}

/// <summary>
/// Keeps both the previous and the new partition size so the change can be compared afterwards.
/// </summary>
public sealed class OnlineResizeCommit
{
    public int DiskNumber { get; set; }
    public string DiskUniqueId { get; set; } = "";
    public int PartitionNumber { get; set; }
    public string PartitionUniqueId { get; set; } = "";
    public long PreviousPartitionBytes { get; set; }
    public long CurrentPartitionBytes { get; set; }
}

/// <summary>
/// Records disk geometry, identities and the whole partition layout at planning time.
/// </summary>
public sealed class OfflineResizePlanSnapshot
{
    public int DiskNumber { get; set; }
    public ulong DiskSizeBytes { get; set; }
    public int LogicalSectorBytes { get; set; }
    public int PhysicalSectorBytes { get; set; }
    public string GptDiskGuid { get; set; } = "";
    public string DiskHardwareSerial { get; set; } = "";
    public int PartitionNumber { get; set; }
    public string GptPartitionGuid { get; set; } = "";
    public string GptPartitionTypeGuid { get; set; } = "";
    public ulong SourceOffsetBytes { get; set; }
    public ulong SourceSizeBytes { get; set; }
    public string VolumeSerialNumber { get; set; } = "";
    public ulong FreeBytesAtPlanTime { get; set; }
    public List<OfflineResizePlanLayoutPartition> LayoutPartitions { get; set; } = [];
    public List<OfflineResizePlanUnallocatedExtent> UnallocatedExtents { get; set; } = [];
}

public sealed class OfflineResizePlanLayoutPartition
{
    public int PartitionNumber { get; set; }
    public ulong StartOffsetBytes { get; set; }
    public ulong SizeBytes { get; set; }
    public string GptPartitionGuid { get; set; } = "";
    public string GptTypeGuid { get; set; } = "";
    public string Name { get; set; } = "";
    public string DriveLetter { get; set; } = "";
    public string FileSystem { get; set; } = "unknown";
}

public sealed class OfflineResizePlanUnallocatedExtent
{
    public ulong StartOffsetBytes { get; set; }
    public ulong SizeBytes { get; set; }
}

internal static class PowerShell
{
    /// <summary>
    /// Runs PowerShell with the script supplied on standard input. This avoids
    /// exposing command text in process arguments while output streams to the UI.
    /// </summary>
    public static async Task<string> RunAsync(
        string script,
        Action<string>? onOutput = null,
        TimeSpan? timeout = null)
    {
        // Send the script through stdin as UTF-16LE Base64 so no operating
        // system command-line encoding can alter the installer code.
        var encodedScript = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        // A full path under the System folder is used, so the executable is not looked up through
        // PATH.
        var startInfo = new ProcessStartInfo(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                "WindowsPowerShell", "v1.0", "powershell.exe"))
        {
            // Shell execution must be off for the standard streams to be redirected.
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        startInfo.ArgumentList.Add("-NoLogo");
        startInfo.ArgumentList.Add("-NoProfile");
        startInfo.ArgumentList.Add("-NonInteractive");
        startInfo.ArgumentList.Add("-OutputFormat");
        startInfo.ArgumentList.Add("Text");
        startInfo.ArgumentList.Add("-Command");
        // Reads all of stdin, decodes Base64 as UTF-16LE and runs the result as a script block;
        // this must stay matched with the Encoding.Unicode encoding above.
        startInfo.ArgumentList.Add(
            "$payload=[Console]::In.ReadToEnd(); & ([ScriptBlock]::Create([Text.Encoding]::Unicode.GetString([Convert]::FromBase64String($payload))))");

        using var process = new Process { StartInfo = startInfo };
        var output = new StringBuilder();
        var errors = new StringBuilder();

        // Stream stdout as well as stderr so long DISM copies and firmware steps
        // remain visible even when a command does not write an error.
        process.OutputDataReceived += (_, args) =>
        {
            // A null line marks the end of the stream and is not recorded.
            if (args.Data is null)
                return;
            output.AppendLine(args.Data);
            try { onOutput?.Invoke(args.Data); } catch { /* output callbacks must not orphan PowerShell */ }
        };
        // Error lines are not sent to the callback; they are kept only for the failure message.
        process.ErrorDataReceived += (_, args) =>
        {
            if (args.Data is not null)
                errors.AppendLine(args.Data);
        };

        if (!process.Start())
            throw new InvalidOperationException("PowerShell could not be started.");

        // Reading starts before the script is written, so the child cannot block on a full output
        // pipe while stdin is still being fed.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        await process.StandardInput.WriteAsync(encodedScript).ConfigureAwait(false);
        await process.StandardInput.FlushAsync().ConfigureAwait(false);
        // Closing stdin ends the child's ReadToEnd; without it PowerShell would wait for input
        // forever.
        process.StandardInput.Close();
        if (timeout is { } limit)
        {
            // On timeout the whole process tree is killed and awaited before the TimeoutException;
            // a 30-second limit reports "30 seconds".
            using var timeoutCts = new CancellationTokenSource(limit);
            try
            {
                await process.WaitForExitAsync(timeoutCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                if (!process.HasExited)
                    process.Kill(entireProcessTree: true);
                await process.WaitForExitAsync().ConfigureAwait(false);
                throw new TimeoutException($"The Windows check did not finish after {limit.TotalSeconds:N0} seconds.");
            }
        }
        else
        {
            await process.WaitForExitAsync().ConfigureAwait(false);
        }
        // The parameterless wait also waits for the redirected-output handlers to finish, so both
        // buffers are complete before they are read.
        process.WaitForExit();

        // The message uses stderr when it has text and falls back to stdout otherwise.
        if (process.ExitCode != 0)
            throw new InvalidOperationException(
                errors.Length > 0 ? errors.ToString().Trim() : output.ToString().Trim());

        // Returns every stdout line, each ending with a newline.
        return output.ToString();
    }
}
