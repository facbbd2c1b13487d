/*
 * Starts the WPF app, which may resume an install from a plan file named after "--resume-install",
 * and admits one running copy through a named global mutex. OnStartup reads and checks that plan
 * before taking the mutex, so a bad plan shows an error and shuts down without ever contending for
 * it. A resumed launch then waits up to 30 seconds for the mutex, while a plain launch gives up at
 * once. Once the window is shown, the plan goes to ResumeElevatedInstallAsync, and OnExit releases
 * the mutex only when this instance owns it.
 */
using System.CodeDom.Compiler;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace QuasaLia;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Held for the whole app lifetime; the same named mutex in another process decides which copy
    /// may run.
    /// </summary>
    private System.Threading.Mutex? _instanceMutex;
    /// <summary>
    /// Records whether this process owns the mutex, so OnExit knows whether it may call
    /// ReleaseMutex.
    /// </summary>
    private bool _ownsMutex;
    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);
        ElevatedInstallHandoff? continuation;
        // A null result means an ordinary launch with no plan to resume.
        try { continuation = ReadElevatedInstallHandoff(e.Args); }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ErrorMessages.Friendly(ex.Message), "Couldn't start installation", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            Shutdown();
            return;
        }

        // Allow the delegated startup/finalization utility to wait out the brief
        // overlap while the parent releases this mutex.
        _instanceMutex = new System.Threading.Mutex(true, "Global\\ValmeLixInstaller.SingleInstance", out _ownsMutex);
        if (!_ownsMutex && continuation != null)
        {
            // WaitOne returns false after the 30-second timeout, which leaves _ownsMutex false and
            // leads to the "already running" message.
            try { _ownsMutex = _instanceMutex.WaitOne(TimeSpan.FromSeconds(30)); }
            catch (System.Threading.AbandonedMutexException) { _ownsMutex = true; }
        }
        if (!_ownsMutex)
        {
            System.Windows.MessageBox.Show("ValmeLix Installer is already running. Finish or close the existing window before opening another copy.", "ValmeLix Installer", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            Shutdown();
            return;
        }
        var window = new MainWindow();
        MainWindow = window;
        window.Show();
        // The returned task is discarded, so OnStartup finishes while the resume runs on.
        if (continuation != null) _ = window.ResumeElevatedInstallAsync(continuation);
    }

    /// <summary>
    /// Returns null when the marker is absent; any problem with the plan throws instead, and
    /// OnStartup reports that throw.
    /// </summary>
    private static ElevatedInstallHandoff? ReadElevatedInstallHandoff(string[] args)
    {
        int marker = Array.FindIndex(args, a => string.Equals(a, "--resume-install", StringComparison.OrdinalIgnoreCase));
        if (marker < 0) return null;
        // The marker as the last argument means no path follows it.
        if (marker == args.Length - 1) throw new InvalidOperationException("The elevated install request did not include its plan file.");
        string trustedRoot = Path.GetFullPath(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValmeLix Installer", "Pending"));
        string source = Path.GetFullPath(args[marker + 1]);
        string? sourceDir = Path.GetDirectoryName(source);
        string fileName = Path.GetFileName(source);
        // The full path must sit directly in the Pending folder, for example
        // "...\Pending\install-" plus 32 hex digits plus ".json"; subfolders and ".." forms fail
        // because GetFullPath resolves them first.
        if (!string.Equals(sourceDir, trustedRoot, StringComparison.OrdinalIgnoreCase) ||
            !Regex.IsMatch(fileName, @"^install-[0-9a-f]{32}\.json$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            throw new InvalidOperationException("The elevated install plan is not a direct installer-created pending plan.");
        // Rejects a Pending folder that is itself a reparse point, so the folder comparison above
        // cannot be routed elsewhere.
        if (!Directory.Exists(trustedRoot) || (File.GetAttributes(trustedRoot) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException("The pending-plan folder is missing or resolves through an unsafe reparse point.");
        // Verify the specific approved handoff before any user or stale file can be deleted here.
        if (!File.Exists(source)) throw new FileNotFoundException("The approved elevated install plan is missing.", source);
        // Refuses a plan file that is itself a reparse point.
        if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException("The elevated install plan unexpectedly resolves through a reparse point.");
        var plan = JsonSerializer.Deserialize<ElevatedInstallHandoff>(File.ReadAllText(source));
        if (plan == null) throw new InvalidOperationException("The approved elevated install plan is empty.");
        plan.Validate();
        // Deleted only after Validate succeeds, so each plan is consumed once and a rejected plan
        // is left in place.
        File.Delete(source);
        return plan;
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        // ReleaseMutex throws when the calling thread does not own the mutex, hence the ownership
        // check.
        if (_ownsMutex) _instanceMutex?.ReleaseMutex();
        _instanceMutex?.Dispose();
        base.OnExit(e);
    }
}
