// Stand-in for the DiscUtils.Wim package, which no registry here serves.
// It holds only what IsoInspector calls: the image count and the XML manifest,
// read from the real WIM header and its uncompressed XML resource.
using System.Buffers.Binary;
using System.Text;

namespace DiscUtils.Wim;

public sealed class WimFile
{
    private const int HeaderBytes = 208;
    private const byte CompressedFlag = 0x04;
    private static readonly byte[] Magic = "MSWIM\0\0\0"u8.ToArray();

    public WimFile(Stream stream)
    {
        byte[] header = new byte[HeaderBytes];
        stream.Position = 0;
        if (stream.ReadAtLeast(header, HeaderBytes, throwOnEndOfStream: false) < HeaderBytes)
            throw new InvalidDataException("The WIM header is incomplete.");
        if (!header.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new InvalidDataException("The file is not a WIM image.");

        ImageCount = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(44)));

        ulong sizeAndFlags = BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(72));
        long storedSize = (long)(sizeAndFlags & 0x00FF_FFFF_FFFF_FFFF);
        byte flags = (byte)(sizeAndFlags >> 56);
        ulong offset = BinaryPrimitives.ReadUInt64LittleEndian(header.AsSpan(80));
        if ((flags & CompressedFlag) != 0)
            throw new InvalidDataException("The WIM XML data is compressed.");
        if (offset > (ulong)stream.Length || storedSize > stream.Length - (long)offset)
            throw new InvalidDataException("The WIM XML data lies past the end of the file.");

        byte[] xml = new byte[storedSize];
        stream.Position = (long)offset;
        stream.ReadExactly(xml);
        Manifest = Encoding.Unicode.GetString(xml).TrimStart('\uFEFF');
    }

    public int ImageCount { get; }

    public string Manifest { get; }
}
