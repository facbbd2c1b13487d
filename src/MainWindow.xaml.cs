/*
 * Runs the installer window. It lists volumes and installed systems by running PowerShell
 * discovery scripts and parsing their JSON, and loads storage choices for the selected drive. It
 * also validates a chosen ISO, then runs the install or removal scripts and streams their output
 * into the status text, progress bar and log. A non-administrator's install is written to a JSON
 * plan file and the app relaunches itself elevated with --resume-install. The elevated copy's
 * ResumeElevatedInstallAsync rechecks everything before calling the same InstallAsync.
 * ChooseIso_Click sets the ISO path, its validation and the cancellation handle fields, and
 * Install_Click and Cancel_Click read them.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace QuasaLia;

public partial class MainWindow : Window
{
    /// <summary>
    /// A binary gigabyte, 2^30 = 1,073,741,824 bytes. It converts requested GB sizes to bytes and
    /// formats byte counts for display.
    /// </summary>
    private const long Gigabyte = 1L << 30;
    // The install script's host-drive reserve and VHDX metadata margin.
    private const ulong NativeVhdReserveBytes = 8UL * Gigabyte + 256UL * 1024 * 1024;
    /// <summary>
    /// Bounds the discovery, capacity and preflight scripts. The optimization, commit, install and
    /// removal scripts are run with no timeout argument.
    /// </summary>
    private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// A machine-wide folder for install and removal journals. Remove_Click creates it before use,
    /// and InstallAsync passes a journal path inside it to the install script.
    /// </summary>
    private static readonly string OperationsDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ValmeLix Installer", "Operations");

    /// <summary>
    /// Assigned only after the chosen file passes as a Windows setup ISO. It is reset to null while
    /// a newly picked file is checked, so Install_Click refuses to continue until a check succeeds.
    /// </summary>
    private string? _isoPath;
    private IsoValidation? _validation;
    /// <summary>
    /// Non-null only while InstallAsync runs, so Cancel_Click has nothing to signal outside an
    /// install.
    /// </summary>
    private InstallationCancellation? _cancellation;

    public MainWindow()
    {
        InitializeComponent();
        // Fills the drive and installed-system lists once the window has loaded. RefreshAsync
        // catches its own errors, so this async handler reports failures through ShowFailure
        // rather than throwing.
        Loaded += async (_, _) => await RefreshAsync();
    }

    /// <summary>
    /// Succeeds with an empty error only for a trimmed name of 1 to 120 characters with no control
    /// characters, and null counts as empty. For example, "  Work  " passes and is later used as
    /// "Work", while a 121-character name gets the length message.
    /// </summary>
    public static bool TryValidateBootMenuName(string? name, out string error)
    {
        string trimmed = name?.Trim() ?? "";
        error = trimmed.Length == 0 ? "Enter a name for the boot menu."
            : trimmed.Length > 120 ? "Keep the boot-menu name to 120 characters or fewer."
            : trimmed.Any(char.IsControl) ? "The boot-menu name can't contain control characters."
            : "";
        return error.Length == 0;
    }

    /// <summary>
    /// Runs in the elevated copy. Each approved detail from the plan is compared against the live
    /// system, so a drive, storage slot, ISO or image that changed since approval stops the install
    /// before anything is written.
    /// </summary>
    public async Task ResumeElevatedInstallAsync(ElevatedInstallHandoff handoff)
    {
        SetBusy(true);
        try
        {
            StatusText.Text = "Rechecking the approved installation…";
            // The drive is first matched only by letter. The identity comparison waits until the
            // capacity check below has refreshed the identifiers.
            var volume = ReadJsonList<VolumeInfo>(await PowerShell.RunAsync(DiskScripts.DiscoverVolumes, timeout: CheckTimeout))
                .FirstOrDefault(v => string.Equals(v.DriveLetter, handoff.SourceDriveLetter, StringComparison.OrdinalIgnoreCase));
            if (volume is null)
                throw new InvalidOperationException("The selected drive changed after it was approved. Pick it again.");
            // Check the identity that the install script will receive: the capacity check refreshes it.
            List<StorageOption> options = await LoadStorageOptionsAsync(volume);
            // All four identifiers must match, so a different disk now mounted under the same
            // letter is refused.
            if (volume.DiskNumber != handoff.DiskNumber || volume.PartitionNumber != handoff.PartitionNumber ||
                volume.PartitionUniqueId != handoff.PartitionUniqueId || volume.DiskUniqueId != handoff.DiskUniqueId)
                throw new InvalidOperationException("The selected drive changed after it was approved. Pick it again.");
            // Storage choices are matched by kind and starting offset only, so an option whose
            // size changed still matches.
            StorageOption option = options.FirstOrDefault(o => o.Kind == handoff.StorageKind && o.OffsetBytes == handoff.StorageOffsetBytes)
                ?? throw new InvalidOperationException("The selected drive changed after it was approved: its storage choice is no longer available.");
            // Rehashes the whole ISO. A different file placed at the same path fails the SHA-256
            // comparison.
            IsoValidation validation = await IsoInspector.ValidateAsync(handoff.IsoPath, ProgressReporter());
            if (!validation.IsWindowsSetupIso || !string.Equals(validation.Sha256, handoff.IsoSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The ISO changed after it was approved. Choose it again before installing.");
            // The approved index must still exist and be installable. A compatible edition that
            // moved to another index is not accepted.
            IsoImageInfo image = validation.Images.FirstOrDefault(i => i.ImageIndex == handoff.ImageIndex && i.IsCompatibleWithInstaller)
                ?? throw new InvalidDataException("The ISO changed after it was approved: the selected image is missing.");
            IsoPathBox.Text = handoff.IsoPath;
            await InstallAsync(volume, option, handoff.PartitionSizeGb, image, handoff.IsoPath, validation, handoff.BootMenuName);
        }
        catch (Exception ex) { ShowFailure(ex); }
        finally { SetBusy(false); }
    }

    private async Task RefreshAsync()
    {
        try
        {
            // Each list is replaced as a whole. If the second script fails, the drive list is
            // already new while the installed list keeps its old contents.
            DriveList.ItemsSource = ReadJsonList<VolumeInfo>(await PowerShell.RunAsync(DiskScripts.DiscoverVolumes, timeout: CheckTimeout));
            InstalledList.ItemsSource = ReadJsonList<InstalledOperatingSystemInfo>(
                await PowerShell.RunAsync(DiskScripts.DiscoverInstalledOperatingSystems, timeout: CheckTimeout));
        }
        catch (Exception ex) { ShowFailure(ex); }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    /// <summary>
    /// Clearing the options first means a failed or abandoned check never leaves the previous
    /// drive's choices on screen.
    /// </summary>
    private async void DriveList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        StorageList.ItemsSource = null;
        if (DriveList.SelectedItem is not VolumeInfo volume) return;
        try
        {
            StatusText.Text = $"Checking {volume.DriveLetter}:…";
            List<StorageOption> options = await LoadStorageOptionsAsync(volume);
            // Drops the result if the user picked another drive during the await, so a slow check
            // cannot overwrite the newer drive's options.
            if (DriveList.SelectedItem != volume) return;
            StorageList.ItemsSource = options;
            StatusText.Text = options.Count == 0 ? "This drive has no room for another Windows." : "Choose where to install Windows.";
        }
        catch (Exception ex) { ShowFailure(ex); }
    }

    /// <summary>
    /// Runs the capacity script and copies its figures and identifiers onto the passed VolumeInfo,
    /// which is why callers compare identity after this call. Options come out in a fixed order:
    /// one per unallocated extent, then safe shrink, online relocation and native VHD, each only
    /// when its threshold is met.
    /// </summary>
    private static async Task<List<StorageOption>> LoadStorageOptionsAsync(VolumeInfo volume)
    {
        var capacity = ReadJson<DriveCapacity>(
            await PowerShell.RunAsync(DiskScripts.CreateDriveCapacityScript(volume.DriveLetter), timeout: CheckTimeout));
        volume.SafeShrinkBytes = capacity.SafeShrinkBytes;
        volume.ReservedBytes = capacity.ReservedBytes;
        volume.DiskNumber = capacity.DiskNumber;
        volume.PartitionNumber = capacity.PartitionNumber;
        volume.DiskSizeBytes = capacity.DiskSizeBytes;
        volume.LogicalSectorBytes = capacity.LogicalSectorBytes;
        volume.PhysicalSectorBytes = capacity.PhysicalSectorBytes;
        volume.PartitionUniqueId = capacity.PartitionUniqueId;
        volume.DiskUniqueId = capacity.DiskUniqueId;
        volume.GptPartitionGuid = capacity.GptPartitionGuid;
        volume.GptPartitionTypeGuid = capacity.GptPartitionTypeGuid;
        volume.GptDiskGuid = capacity.GptDiskGuid;
        volume.DiskHardwareSerial = capacity.DiskHardwareSerial;
        volume.VolumeSerialNumber = capacity.VolumeSerialNumber;

        List<StorageOption> options = capacity.UnallocatedExtents.Select(StorageOption.FromUnallocatedExtent).ToList();
        if (volume.SafeShrinkBytes > 0)
            options.Add(StorageOption.FromSafeShrink(volume.SafeShrinkBytes));
        // The elevated handoff refuses online relocation, so it is offered only to an administrator.
        if (IsAdministrator() && volume.FreeBytes > volume.ReservedBytes)
            options.Add(StorageOption.FromOnlineRelocation(volume.FreeBytes - volume.ReservedBytes));
        // For example, 50 GiB free minus the 8.25 GiB reserve offers a 41.75 GiB native VHD, while
        // exactly 8.25 GiB free offers none because the comparison is strict.
        if (volume.FreeBytes > NativeVhdReserveBytes)
            options.Add(StorageOption.FromNativeVhd(volume.FreeBytes - NativeVhdReserveBytes));
        return options;
    }

    private async void ChooseIso_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Choose a Windows ISO", Filter = "Windows ISO (*.iso)|*.iso" };
        if (dialog.ShowDialog(this) != true) return;
        // The previous ISO state is cleared before validation, so a rejected or failing file
        // leaves nothing for Install_Click to use. The path box still shows the rejected file
        // name.
        _isoPath = null;
        _validation = null;
        ImageList.ItemsSource = null;
        IsoPathBox.Text = dialog.FileName;
        SetBusy(true);
        try
        {
            IsoValidation validation = await IsoInspector.ValidateAsync(dialog.FileName, ProgressReporter());
            if (!validation.IsWindowsSetupIso)
            {
                StatusText.Text = "This isn't a Windows setup ISO. Pick a 64-bit Windows ISO.";
                return;
            }
            _isoPath = dialog.FileName;
            _validation = validation;
            ImageList.ItemsSource = validation.Images;
            // Preselects the first installable edition. If there is none, nothing is selected and
            // Install_Click asks for a compatible edition.
            ImageList.SelectedItem = validation.Images.FirstOrDefault(i => i.IsCompatibleWithInstaller);
        }
        catch (Exception ex) { ShowFailure(ex); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Checks the inputs in a fixed order and stops at the first problem with a status message. An
    /// administrator installs in this process. Otherwise the choices are saved as a plan and an
    /// elevated copy of the app resumes them.
    /// </summary>
    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        if (DriveList.SelectedItem is not VolumeInfo volume) { StatusText.Text = "Choose a drive first."; return; }
        if (_isoPath is null || _validation is null) { StatusText.Text = "Choose a Windows ISO first."; return; }
        if (ImageList.SelectedItem is not IsoImageInfo { IsCompatibleWithInstaller: true } image)
        { StatusText.Text = "Choose a 64-bit Windows 10 or later edition."; return; }
        if (StorageList.SelectedItem is not StorageOption option) { StatusText.Text = "Choose where to install Windows."; return; }
        // NumberStyles.None rejects signs, spaces, group separators and decimals, so "1,000" and
        // "-64" both fail. The accepted range is 64 to 65536 inclusive.
        if (!int.TryParse(SizeBox.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int sizeGb) || sizeGb is < 64 or > 65_536)
        { StatusText.Text = "Enter a size from 64 to 65536 GB."; return; }
        if (!TryValidateBootMenuName(BootMenuNameBox.Text, out string nameError)) { StatusText.Text = nameError; return; }
        // The text is trimmed again because the validator only reports an error and does not
        // return the trimmed name.
        string bootMenuName = BootMenuNameBox.Text.Trim();

        if (IsAdministrator())
        {
            SetBusy(true);
            try { await InstallAsync(volume, option, sizeGb, image, _isoPath, _validation, bootMenuName); }
            catch (Exception ex) { ShowFailure(ex); }
            finally { SetBusy(false); }
            return;
        }

        // Records identifiers, the storage offset and the ISO hash, so the elevated side can read
        // the system again and compare them before acting.
        var handoff = new ElevatedInstallHandoff
        {
            Version = 2,
            CreatedAtUtc = DateTimeOffset.UtcNow,
            SourceDriveLetter = volume.DriveLetter,
            DiskNumber = volume.DiskNumber,
            PartitionNumber = volume.PartitionNumber,
            PartitionUniqueId = volume.PartitionUniqueId,
            DiskUniqueId = volume.DiskUniqueId,
            IsoPath = _isoPath,
            IsoSha256 = _validation.Sha256,
            StorageKind = option.Kind,
            StorageOffsetBytes = option.OffsetBytes,
            PartitionSizeGb = sizeGb,
            ImageIndex = image.ImageIndex,
            BootMenuName = bootMenuName
        };
        string? planPath = null;
        try
        {
            string pending = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValmeLix Installer", "Pending");
            Directory.CreateDirectory(pending);
            // A fresh GUID per plan keeps repeated requests from overwriting each other's files.
            planPath = Path.Combine(pending, $"install-{Guid.NewGuid():N}.json");
            File.WriteAllText(planPath, JsonSerializer.Serialize(handoff));
            // The runas verb requires UseShellExecute. If starting the elevated copy throws here,
            // the plan is deleted and this window stays open.
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!, $"--resume-install \"{planPath}\"")
            {
                UseShellExecute = true,
                Verb = "runas"
            });
        }
        catch (Exception ex)
        {
            // planPath is assigned before the write, so a failure during or after writing removes
            // the plan file.
            if (planPath != null) File.Delete(planPath);
            ShowFailure(ex);
            return;
        }
        // Free the single-instance mutex for the elevated copy.
        Application.Current.Shutdown();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // This only signals the request. InstallAsync's catch then reads the journal to decide
        // whether the cancellation finished cleanly.
        _cancellation?.Request();
        StatusText.Text = "Cancelling…";
    }

    /// <summary>
    /// Extracts the image files into a per-run staging folder and, for online relocation, rechecks
    /// identity and shrinks the live partition. It then runs the install script with the journal
    /// path and cancellation event name. The finally block always removes staging and clears the
    /// cancel handle.
    /// </summary>
    private async Task InstallAsync(VolumeInfo volume, StorageOption option, int sizeGb, IsoImageInfo image, string isoPath, IsoValidation validation, string bootMenuName)
    {
        // Disposed when the method returns, which is after the finally block below has already
        // cleared _cancellation.
        using var cancellation = new InstallationCancellation();
        _cancellation = cancellation;
        CancelButton.IsEnabled = true;
        string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        // A timestamp plus a GUID keeps journal names unique even for two runs started in the same
        // second.
        string journal = Path.Combine(OperationsDirectory, $"install-{stamp}-{Guid.NewGuid():N}.json");
        string staging = Path.Combine(Path.GetTempPath(), "ValmeLix Installer Staging", Guid.NewGuid().ToString("N"));
        try
        {
            IsoStagingResult staged = await IsoInspector.ExtractImageFilesAsync(
                isoPath, validation, staging, ProgressReporter(), cancellation.PreparationToken);
            if (option.Kind == StorageSourceKind.OnlineRelocation)
            {
                var preflight = ReadJson<OnlineResizePreflight>(
                    await PowerShell.RunAsync(DiskScripts.CreateOnlineResizePreflightScript(volume), timeout: CheckTimeout));
                // The identity is checked once more right before the partition is shrunk.
                if (preflight.DiskNumber != volume.DiskNumber || preflight.PartitionNumber != volume.PartitionNumber ||
                    preflight.PartitionUniqueId != volume.PartitionUniqueId || preflight.DiskUniqueId != volume.DiskUniqueId)
                    throw new InvalidOperationException("The selected drive changed before the online resize. Pick it again.");
                StatusText.Text = $"Optimizing free space on {volume.DriveLetter}:…";
                await PowerShell.RunAsync(DiskScripts.CreateVolumeOptimizationScript(volume), ShowOutput);
                var commit = ReadJson<OnlineResizeCommit>(await PowerShell.RunAsync(DiskScripts.CreateOnlineResizeCommitScript(
                    volume, preflight.CurrentPartitionBytes, preflight.CurrentPartitionBytes - sizeGb * Gigabyte)));
                Log($"Resized {volume.DriveLetter}: from {commit.PreviousPartitionBytes / (double)Gigabyte:N1} GB to {commit.CurrentPartitionBytes / (double)Gigabyte:N1} GB.");
            }
            string script = DiskScripts.CreateInstallScript(
                volume, option, sizeGb, image.ImageIndex, image.ExpandedSizeBytes, image.ImageName, bootMenuName,
                image.Architecture, image.VersionMajor, image.VersionMinor, image.Build, isoPath, validation.Sha256, journal,
                staged.PrimaryImagePath, staged.PrimaryImageSha256, staged.PrimaryImageBytes, staged.SwmPattern, cancellation.EventName);
            await PowerShell.RunAsync(script, ShowOutput);
            StatusText.Text = $"Finished. {bootMenuName} is in Windows Boot Manager for your next restart.";
            await RefreshAsync();
        }
        catch (Exception ex)
        {
            // A failure counts as a clean cancellation only when the journal shows the cleanup
            // completed. Any other case shows the friendly error and logs where the journal is.
            if (InstallationCancellation.WasCleanlyCancelled(journal))
            {
                StatusText.Text = "Cancelled. Nothing was changed.";
            }
            else
            {
                StatusText.Text = ErrorMessages.Friendly(ex.Message);
                Log(ErrorMessages.CleanTechnical(ex.Message));
                Log("Recovery journal: " + journal);
            }
        }
        finally
        {
            IsoInspector.TryDeleteStagingDirectory(staging);
            _cancellation = null;
            CancelButton.IsEnabled = false;
        }
    }

    /// <summary>
    /// Asks for confirmation, then runs the removal script with a new journal and reads Status,
    /// DisplayName and RemovedBytes from its JSON output. A missing property throws and is reported
    /// by ShowFailure.
    /// </summary>
    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (InstalledList.SelectedItem is not InstalledOperatingSystemInfo item) { StatusText.Text = "Choose an installed system first."; return; }
        if (MessageBox.Show(this, $"Remove {item.DisplayName} from the boot menu and delete {item.DisplayVhdPath}?", "Remove Windows installation",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        SetBusy(true);
        try
        {
            StatusText.Text = $"Removing {item.DisplayName}…";
            Directory.CreateDirectory(OperationsDirectory);
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            string journal = Path.Combine(OperationsDirectory, $"remove-{stamp}-{Guid.NewGuid():N}.json");
            using JsonDocument result = JsonDocument.Parse(
                await PowerShell.RunAsync(DiskScripts.CreateRemoveInstalledOperatingSystemScript(item, journal)));
            JsonElement root = result.RootElement;
            // For example, RemovedBytes of 42949672960 is shown as 40.0 GB freed.
            StatusText.Text = $"{root.GetProperty("Status").GetString()}: {root.GetProperty("DisplayName").GetString()} " +
                $"({root.GetProperty("RemovedBytes").GetInt64() / (double)Gigabyte:N1} GB freed).";
            await RefreshAsync();
        }
        catch (Exception ex) { ShowFailure(ex); }
        finally { SetBusy(false); }
    }

    // ConvertTo-Json prints one object for one item, an array for several, and nothing for none.
    private static List<T> ReadJsonList<T>(string output)
    {
        string json = output.Trim();
        // Whitespace-only output means no items rather than a parse error. A bare object becomes a
        // one-item list, and a JSON null array becomes an empty list.
        if (json.Length == 0) return [];
        return json.StartsWith('[') ? JsonSerializer.Deserialize<List<T>>(json) ?? [] : [ReadJson<T>(json)];
    }

    /// <summary>
    /// Throws InvalidDataException when the text deserializes to null, such as the literal null.
    /// Malformed text throws from JsonSerializer itself.
    /// </summary>
    private static T ReadJson<T>(string output) =>
        JsonSerializer.Deserialize<T>(output.Trim()) ?? throw new InvalidDataException("Windows returned an empty result.");

    /// <summary>
    /// Called for each line of script output, so UI updates are marshalled through the Dispatcher.
    /// STEP: lines set the status, VHD: lines and DISM: lines with a percentage move the progress
    /// bar, and every other line goes to the log.
    /// </summary>
    private void ShowOutput(string line) => Dispatcher.InvokeAsync(() =>
    {
        if (line.StartsWith("STEP:", StringComparison.Ordinal))
        {
            StatusText.Text = line["STEP:".Length..];
        }
        else if (line.StartsWith("VHD:", StringComparison.Ordinal))
        {
            // A VHD: line whose number does not parse is dropped rather than logged.
            if (double.TryParse(line["VHD:".Length..], NumberStyles.Float, CultureInfo.InvariantCulture, out double percent))
                InstallProgress.Value = percent;
        }
        else
        {
            // The lazy prefix captures the first 1–3 digit number followed by %, so "DISM: [===
            // 42.5% ]" gives 42.5. A DISM: line without a percentage falls through to the log.
            Match dismPercent = Regex.Match(line, @"^DISM:.*?(\d{1,3}(?:\.\d+)?)%");
            if (dismPercent.Success)
                InstallProgress.Value = double.Parse(dismPercent.Groups[1].Value, CultureInfo.InvariantCulture);
            else
                Log(line);
        }
    });

    /// <summary>
    /// A new Progress created on the UI thread captures its synchronization context, so reports
    /// raised on worker threads update the controls on the UI thread.
    /// </summary>
    private Progress<IsoInspectionProgress> ProgressReporter() => new(progress =>
    {
        StatusText.Text = progress.Detail;
        InstallProgress.Value = progress.Percent;
    });

    private void Log(string line)
    {
        LogBox.AppendText(line + Environment.NewLine);
        LogBox.ScrollToEnd();
    }

    private void ShowFailure(Exception ex)
    {
        StatusText.Text = ErrorMessages.Friendly(ex.Message);
        Log(ErrorMessages.CleanTechnical(ex.Message));
    }

    /// <summary>
    /// The Cancel button is left out because InstallAsync enables it separately for the length of
    /// an install.
    /// </summary>
    private void SetBusy(bool busy) =>
        InstallButton.IsEnabled = ChooseIsoButton.IsEnabled = RemoveButton.IsEnabled = RefreshButton.IsEnabled = !busy;

    private static bool IsAdministrator()
    {
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        // Tests the current token. Under UAC a non-elevated administrator tests false, which sends
        // Install_Click down the relaunch path.
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }
}
