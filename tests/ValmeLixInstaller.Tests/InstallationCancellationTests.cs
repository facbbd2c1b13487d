/*
 * A journal counts as a clean cancellation only with status Cancelled, storage mode NativeVhd and
 * completed cleanup. Truncated JSON and a missing file must both give false.
 */
namespace QuasaLia.Tests;

public sealed class InstallationCancellationTests : IDisposable
{
    private readonly string _directory = Fixtures.TempDirectory();

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    [Theory]
    [InlineData("""{"Status":"Cancelled","StorageMode":"NativeVhd","CancellationCleanupComplete":true}""", true)]
    [InlineData("""{"Status":"CancellationNeedsRecovery","StorageMode":"NativeVhd","CancellationCleanupComplete":false}""", false)]
    [InlineData("""{"Status":"Cancelled","StorageMode":"SafeShrink","CancellationCleanupComplete":true}""", false)]
    [InlineData("""{"Status":"Cancelled",""", false)]
    [InlineData(null, false)]
    public void WasCleanlyCancelled_needs_a_complete_native_vhd_cancellation(string? journal, bool expected)
    {
        string path = Path.Combine(_directory, "install-journal.json");
        // With null no file is written, which covers a journal that was never created.
        if (journal != null) File.WriteAllText(path, journal);

        Assert.Equal(expected, InstallationCancellation.WasCleanlyCancelled(path));
    }
}
