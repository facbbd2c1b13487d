/*
 * Checks the generated PowerShell. Every script the app builds must parse without errors, and the
 * install script must carry its ISO path as Base64 UTF-16 and target a VHDX under the NativeBoot
 * folder. A cancellation event name outside the expected Local form must be rejected. All install
 * cases share one fixed volume and argument set through InstallScript.
 */
using System.Management.Automation.Language;
using System.Text;
using System.Text.RegularExpressions;

namespace QuasaLia.Tests;

public class DiskScriptsTests
{
    /// <summary>
    /// A shared D: volume for every script below. Only the drive letter and the identity fields are
    /// filled.
    /// </summary>
    private static readonly VolumeInfo Volume = new()
    {
        DriveLetter = "D",
        DiskNumber = 1,
        PartitionNumber = 3,
        PartitionUniqueId = "{00000000-0000-0000-0000-000000000001}",
        DiskUniqueId = "SCSI\\DISK&VEN_TEST\\1",
    };

    /// <summary>
    /// Fixed arguments: 80 GB, image 1 of exactly 15 GiB (16106127360 bytes), version 10.0.22631,
    /// and an ISO path with spaces and single quotes. It also uses 64-character hashes and a
    /// 4096-byte primary image with an empty split pattern.
    /// </summary>
    private static string InstallScript(StorageOption option, string? cancellationEventName = null) => DiskScripts.CreateInstallScript(
        Volume, option, 80, 1, 16106127360, "Windows 11 Pro", "ValmeLix Windows", "x64", 10, 0, 22631,
        @"C:\Users\me\Downloads\Win11 'x64'.iso", new string('A', 64), @"C:\ProgramData\ValmeLix Installer\Operations\install-20261210-120000-0123456789abcdef0123456789abcdef.json",
        @"C:\Temp\ValmeLix Installer Staging\0123456789abcdef0123456789abcdef\install.wim", new string('B', 64), 4096, "",
        cancellationEventName ?? @"Local\ValmeLixInstaller.Cancel.0123456789abcdef0123456789abcdef");

    public static TheoryData<string, string> Scripts() => new()
    {
        { "discover installed", DiskScripts.DiscoverInstalledOperatingSystems },
        { "remove", DiskScripts.CreateRemoveInstalledOperatingSystemScript(
            new InstalledOperatingSystemInfo { BcdEntryId = "{00000000-0000-0000-0000-00000000000a}", VhdPath = @"D:\ValmeLix\NativeBoot\ValmeLix-0123456789abcdef0123456789abcdef.vhdx" },
            @"C:\ProgramData\ValmeLix Installer\Operations\remove-20261210-120000-0123456789abcdef0123456789abcdef.json") },
        { "discover volumes", DiskScripts.DiscoverVolumes },
        { "drive capacity", DiskScripts.CreateDriveCapacityScript("D") },
        { "volume optimization", DiskScripts.CreateVolumeOptimizationScript(Volume) },
        { "offline resize snapshot", DiskScripts.CreateOfflineResizePlanSnapshotScript("D") },
        { "online resize preflight", DiskScripts.CreateOnlineResizePreflightScript(Volume) },
        { "online resize commit", DiskScripts.CreateOnlineResizeCommitScript(Volume, 500L << 30, 420L << 30) },
        { "install, native VHDX", InstallScript(StorageOption.FromNativeVhd(100UL << 30)) },
        { "install, safe shrink", InstallScript(StorageOption.FromSafeShrink(100UL << 30)) },
        { "cancellation protocol", InstallationCancellation.PowerShellProtocol },
    };

    [Theory]
    [MemberData(nameof(Scripts))]
    public void Script_parses_as_PowerShell(string name, string script)
    {
        // Only syntax is checked, and the script is never run.
        Parser.ParseInput(script, out _, out ParseError[] errors);

        Assert.True(errors.Length == 0, $"{name}: {string.Join("; ", errors.Select(e => $"{e.Extent.StartLineNumber}: {e.Message}"))}");
    }

    [Fact]
    public void Install_script_carries_its_inputs_and_boots_the_VHDX_it_creates()
    {
        string script = InstallScript(StorageOption.FromNativeVhd(100UL << 30));

        // The captured Base64 literal must decode back to the exact path, quotes included.
        string iso = Regex.Match(script, @"\$iso = \[Text\.Encoding\]::Unicode\.GetString\(\[Convert\]::FromBase64String\('([^']*)'\)\)").Groups[1].Value;
        Assert.Equal(@"C:\Users\me\Downloads\Win11 'x64'.iso", Encoding.Unicode.GetString(Convert.FromBase64String(iso)));
        Assert.Contains("$storageMode = 'NativeVhd'", script);
        Assert.Contains(@"$vhdRelativePath = '\ValmeLix\NativeBoot\' +", script);
        Assert.DoesNotContain(@"\PureOS\", script);
        Assert.Contains("create a ValmeLix VHDX file", StorageOption.FromNativeVhd(100UL << 30).DisplayName);
    }

    [Fact]
    public void Install_script_refuses_a_foreign_cancellation_event() =>
        Assert.Throws<ArgumentException>(() => InstallScript(StorageOption.FromNativeVhd(100UL << 30), @"Global\SomeOtherEvent"));
}
