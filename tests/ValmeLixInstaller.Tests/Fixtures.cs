/*
 * Builds test inputs: a two-image WIM manifest, a minimal WIM byte layout around it, and a small
 * Joliet ISO with setup.exe and the two WIMs, written into fresh temporary folders.
 */
using System.Buffers.Binary;
using System.Text;
using DiscUtils.Iso9660;

namespace QuasaLia.Tests;

internal static class Fixtures
{
    /// <summary>
    /// Image 1 has architecture code 9, a size and a build, while image 2 has code 0 and no
    /// TOTALBYTES. The inspector tests expect these as a compatible x64 edition and an incompatible
    /// x86 edition of size 0.
    /// </summary>
    public const string TwoImages = """
        <WIM>
          <IMAGE INDEX="1">
            <TOTALBYTES>16106127360</TOTALBYTES>
            <WINDOWS><ARCH>9</ARCH><VERSION><MAJOR>10</MAJOR><MINOR>0</MINOR><BUILD>22631</BUILD></VERSION></WINDOWS>
            <NAME>Windows 11 Pro</NAME>
          </IMAGE>
          <IMAGE INDEX="2">
            <WINDOWS><ARCH>0</ARCH><VERSION><MAJOR>10</MAJOR><MINOR>0</MINOR><BUILD>19045</BUILD></VERSION></WINDOWS>
            <NAME>Windows 10 Home</NAME>
          </IMAGE>
        </WIM>
        """;

    // A 208-byte WIM header whose uncompressed XML resource, UTF-16LE with a byte-order mark, follows it.
    public static byte[] Wim(string manifest, int headerImageCount)
    {
        byte[] xml = [.. Encoding.Unicode.GetPreamble(), .. Encoding.Unicode.GetBytes(manifest)];
        // The header is 208 bytes, and the XML resource starts immediately after it.
        byte[] wim = new byte[208 + xml.Length];
        "MSWIM\0\0\0"u8.CopyTo(wim);
        BinaryPrimitives.WriteUInt32LittleEndian(wim.AsSpan(8), 208);
        // headerImageCount may differ from the manifest so tests can provoke count-mismatch
        // errors.
        BinaryPrimitives.WriteUInt32LittleEndian(wim.AsSpan(44), (uint)headerImageCount);
        // The stored size goes at offset 72 with a zero top flags byte, so the reader treats the
        // XML as uncompressed.
        BinaryPrimitives.WriteUInt64LittleEndian(wim.AsSpan(72), (ulong)xml.Length);
        BinaryPrimitives.WriteUInt64LittleEndian(wim.AsSpan(80), 208);
        // The original size at 88 equals the stored size because nothing is compressed.
        BinaryPrimitives.WriteUInt64LittleEndian(wim.AsSpan(88), (ulong)xml.Length);
        xml.CopyTo(wim, 208);
        return wim;
    }

    /// <summary>
    /// Writes windows.iso into directory. Passing withSetup false omits setup.exe, and installWim
    /// replaces the default install.wim.
    /// </summary>
    public static string Iso(string directory, bool withSetup = true, byte[]? installWim = null)
    {
        var builder = new CDBuilder { UseJoliet = true, VolumeIdentifier = "WINSETUP" };
        if (withSetup) builder.AddFile("setup.exe", "MZ"u8.ToArray());
        builder.AddFile(@"sources\boot.wim", Wim(TwoImages, 2));
        builder.AddFile(@"sources\install.wim", installWim ?? Wim(TwoImages, 2));
        string path = Path.Combine(directory, "windows.iso");
        builder.Build(path);
        return path;
    }

    public static string TempDirectory() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "valmelix-tests-" + Guid.NewGuid().ToString("N"))).FullName;
}
