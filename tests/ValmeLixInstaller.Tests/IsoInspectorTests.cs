/*
 * Exercises ISO validation, checked extraction and staging cleanup against fixture ISOs, each test
 * using its own temporary folder that Dispose deletes.
 */
using System.Security.Cryptography;

namespace QuasaLia.Tests;

public sealed class IsoInspectorTests : IDisposable
{
    private readonly string _directory = Fixtures.TempDirectory();

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Fact]
    public async Task ValidateAsync_reads_a_windows_setup_iso_and_its_images()
    {
        string iso = Fixtures.Iso(_directory);
        var progress = new ProgressRecorder();

        IsoValidation validation = await IsoInspector.ValidateAsync(iso, progress);

        Assert.True(validation.IsWindowsSetupIso);
        Assert.Equal([@"\sources\install.wim"], validation.ImageFiles);
        Assert.Equal(2, validation.ImageCount);
        IsoImageInfo first = validation.Images[0], second = validation.Images[1];
        Assert.Equal((1, "Windows 11 Pro", "x64", 16106127360UL, 10, 0, 22631, true),
            (first.ImageIndex, first.ImageName, first.Architecture, first.ExpandedSizeBytes, first.VersionMajor, first.VersionMinor, first.Build, first.IsCompatibleWithInstaller));
        // Code 0 maps to x86 and makes the edition incompatible, and a missing TOTALBYTES reads as
        // 0.
        Assert.Equal((2, "Windows 10 Home", "x86", 0UL, 10, 0, 19045, false),
            (second.ImageIndex, second.ImageName, second.Architecture, second.ExpandedSizeBytes, second.VersionMajor, second.VersionMinor, second.Build, second.IsCompatibleWithInstaller));
        // The expected hash is uppercase hex of the whole file's SHA-256.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(iso))), validation.Sha256);
        // The last progress report must reach 100.
        Assert.Equal(100, progress.Values[^1]);
    }

    [Fact]
    public async Task ValidateAsync_rejects_what_is_not_a_readable_setup_iso()
    {
        IsoValidation noSetup = await IsoInspector.ValidateAsync(Fixtures.Iso(_directory, withSetup: false));
        Assert.False(noSetup.IsWindowsSetupIso);

        string notIso = Path.Combine(_directory, "notes.iso");
        File.WriteAllBytes(notIso, new byte[64 * 1024]);
        // 64 KiB of zeros is not a readable ISO, so validation throws instead of returning a
        // negative result.
        await Assert.ThrowsAsync<InvalidDataException>(() => IsoInspector.ValidateAsync(notIso));
        await Assert.ThrowsAsync<ArgumentException>(() => IsoInspector.ValidateAsync(" "));
        await Assert.ThrowsAsync<FileNotFoundException>(() => IsoInspector.ValidateAsync(Path.Combine(_directory, "missing.iso")));
    }

    /// <summary>
    /// Each manifest disagrees with a header count of 2 or has a bad index set, and the exception
    /// message must name that reason.
    /// </summary>
    [Theory]
    [InlineData("""<WIM><IMAGE INDEX="1"><NAME>A</NAME></IMAGE></WIM>""", "header reports 2")]
    [InlineData("""<WIM><IMAGE INDEX="1"/><IMAGE INDEX="1"/></WIM>""", "duplicate image indexes")]
    [InlineData("""<WIM><IMAGE INDEX="1"/><IMAGE INDEX="3"/></WIM>""", "complete 1-based sequence")]
    public async Task ValidateAsync_rejects_an_inconsistent_manifest(string manifest, string reason)
    {
        string iso = Fixtures.Iso(_directory, installWim: Fixtures.Wim(manifest, headerImageCount: 2));

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => IsoInspector.ValidateAsync(iso));
        Assert.Contains(reason, error.Message);
    }

    [Fact]
    public async Task ExtractImageFilesAsync_refuses_an_unapproved_iso_before_creating_anything()
    {
        string iso = Fixtures.Iso(_directory);
        IsoValidation validation = await IsoInspector.ValidateAsync(iso);
        string destination = Path.Combine(_directory, "ValmeLix Installer Staging", Guid.NewGuid().ToString("N"));

        // A hash that no longer matches must fail before even the staging parent folder exists.
        validation.Sha256 = new string('0', 64);
        await Assert.ThrowsAsync<InvalidDataException>(() => IsoInspector.ExtractImageFilesAsync(iso, validation, destination));
        Assert.False(Directory.Exists(Path.GetDirectoryName(destination)));

        // A validation not marked as a setup ISO is refused with InvalidOperationException.
        validation.IsWindowsSetupIso = false;
        await Assert.ThrowsAsync<InvalidOperationException>(() => IsoInspector.ExtractImageFilesAsync(iso, validation, destination));
    }

    [Fact]
    public void TryDeleteStagingDirectory_deletes_only_marked_staging_folders()
    {
        string unmarked = Directory.CreateDirectory(Path.Combine(_directory, "user-folder")).FullName;
        // Without the marker file the folder is left in place and false is returned.
        Assert.False(IsoInspector.TryDeleteStagingDirectory(unmarked));
        Assert.True(Directory.Exists(unmarked));

        string parent = Path.Combine(_directory, "ValmeLix Installer Staging");
        string staging = Directory.CreateDirectory(Path.Combine(parent, Guid.NewGuid().ToString("N"))).FullName;
        File.WriteAllText(Path.Combine(staging, ".valmelix-staging"), "ValmeLix Installer temporary files");
        File.WriteAllText(Path.Combine(staging, "install.wim"), "image");
        Assert.True(IsoInspector.TryDeleteStagingDirectory(staging));
        // Removing the only staging folder also removes its now-empty parent.
        Assert.False(Directory.Exists(parent));

        // Null or blank paths mean there is nothing to delete and report true.
        Assert.True(IsoInspector.TryDeleteStagingDirectory(null));
        Assert.True(IsoInspector.TryDeleteStagingDirectory(" "));
    }

    /// <summary>
    /// Keeps only the percentage of each report, in order.
    /// </summary>
    private sealed class ProgressRecorder : IProgress<IsoInspectionProgress>
    {
        public List<double> Values { get; } = [];

        public void Report(IsoInspectionProgress value) => Values.Add(value.Percent);
    }
}
