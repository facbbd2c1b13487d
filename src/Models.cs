/*
 * Plain data models for drives, installed Windows copies, ISO checks and storage choices, plus the
 * handoff plan given to the elevated installer. Most types only hold values and format them for
 * display, using binary gigabytes (1024³ bytes). StorageOption is built only through its factory
 * methods, and each factory sets the storage kind and the display text together.
 * ElevatedInstallHandoff is the only type with rules of its own: Validate must run before the plan
 * is used, and it throws InvalidOperationException at the first rule that fails.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace QuasaLia;

/// <summary>
/// Describes one volume. The text properties divide by 1024³, so FreeBytes of 53,687,091,200 shows
/// as "50.0 GB".
/// </summary>
public sealed class VolumeInfo
{
    public string DriveLetter { get; set; } = "";
    public string Label { get; set; } = "Local Disk";
    public string FileSystem { get; set; } = "NTFS";
    public ulong SizeBytes { get; set; }
    public ulong FreeBytes { get; set; }
    public ulong SafeShrinkBytes { get; set; }
    public ulong ReservedBytes { get; set; }
    public int DiskNumber { get; set; }
    public int PartitionNumber { get; set; }
    public ulong DiskSizeBytes { get; set; }
    public int LogicalSectorBytes { get; set; }
    public int PhysicalSectorBytes { get; set; }
    public string PartitionUniqueId { get; set; } = "";
    public string DiskUniqueId { get; set; } = "";
    public string GptPartitionGuid { get; set; } = "";
    public string GptPartitionTypeGuid { get; set; } = "";
    public string GptDiskGuid { get; set; } = "";
    public string DiskHardwareSerial { get; set; } = "";
    public string VolumeSerialNumber { get; set; } = "";
    public string FreeSpaceText => $"{FreeBytes / 1024.0 / 1024.0 / 1024.0:N1} GB";
    public string TotalSpaceText => $"of {SizeBytes / 1024.0 / 1024.0 / 1024.0:N0} GB";
    /// <summary>
    /// Math.Min clamps free space so FreeBytes larger than SizeBytes yields 0% instead of an
    /// unsigned underflow, and a zero size returns 0 rather than dividing by zero. Example: 100 GiB
    /// size with 25 GiB free gives 75.
    /// </summary>
    public double UsedPercent => SizeBytes == 0 ? 0 : 100.0 * (SizeBytes - Math.Min(FreeBytes, SizeBytes)) / SizeBytes;
}

public sealed class InstalledOperatingSystemInfo
{
    public string BcdEntryId { get; set; } = "";
    public string DisplayName { get; set; } = "Windows installation";
    public string VhdPath { get; set; } = "";
    public string VhdRelativePath { get; set; } = "";
    public string HostDriveLetter { get; set; } = "";
    public long SizeBytes { get; set; }
    public bool IsPendingRemovalRecovery { get; set; }
    public string OriginalVhdPath { get; set; } = "";
    /// <summary>
    /// The original path is shown only while a removal is pending recovery and that path is not
    /// blank; otherwise the current VhdPath is shown.
    /// </summary>
    public string DisplayVhdPath => IsPendingRemovalRecovery && !string.IsNullOrWhiteSpace(OriginalVhdPath)
        ? OriginalVhdPath
        : VhdPath;
    /// <summary>
    /// Zero or negative sizes are treated as not measured.
    /// </summary>
    public string SizeText => SizeBytes <= 0
        ? "unknown size"
        : $"{SizeBytes / 1024.0 / 1024.0 / 1024.0:N1} GB";
}

public sealed class IsoValidation
{
    public bool IsWindowsSetupIso { get; set; }
    public bool ImageMetadataPending { get; set; }
    public ulong ImageContainerBytes { get; set; }
    public string ImageFile { get; set; } = "";
    public List<string> ImageFiles { get; set; } = [];
    public int ImageCount { get; set; }
    public string Sha256 { get; set; } = "";
    public List<IsoImageInfo> Images { get; set; } = [];
}

public sealed class IsoImageInfo
{
    public int ImageIndex { get; set; }
    public string ImageName { get; set; } = "Windows image";
    public string Architecture { get; set; } = "Unknown architecture";
    public ulong ExpandedSizeBytes { get; set; }
    public int VersionMajor { get; set; }
    public int VersionMinor { get; set; }
    public int Build { get; set; }
    /// <summary>
    /// An image passes only if it has a nonzero expanded size, that size is at least 8 GiB below
    /// long.MaxValue so the size plus 8 GiB still fits in a long, its major version is 10 or
    /// higher, and its architecture is "x64" or "amd64" in any case. An arm64 image therefore
    /// fails.
    /// </summary>
    public bool IsCompatibleWithInstaller =>
        ExpandedSizeBytes > 0 &&
        ExpandedSizeBytes <= long.MaxValue - 8L * 1024 * 1024 * 1024 &&
        VersionMajor >= 10 && (string.Equals(Architecture, "x64", StringComparison.OrdinalIgnoreCase) ||
                               string.Equals(Architecture, "amd64", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Example: index 3, "Windows 11 Pro", x64 gives "3. Windows 11 Pro (x64)"; an incompatible
    /// image gets the "— unsupported" suffix.
    /// </summary>
    public string DisplayName => $"{ImageIndex}. {ImageName} ({Architecture})" +
                                 (IsCompatibleWithInstaller ? "" : " — unsupported");

}

public sealed class UnallocatedExtent
{
    public ulong OffsetBytes { get; set; }
    public ulong SizeBytes { get; set; }
}

public enum StorageSourceKind
{
    ExistingUnallocated,
    SafeShrink,
    OnlineRelocation,
    NativeVhd
}

/// <summary>
/// Properties are init-only, so an option cannot change after a factory creates it. OffsetBytes is
/// set only for existing unallocated extents and stays 0 for every other kind.
/// </summary>
public sealed class StorageOption
{
    public StorageSourceKind Kind { get; init; }
    public string DisplayName { get; init; } = "";
    public ulong AvailableBytes { get; init; }
    public ulong OffsetBytes { get; init; }

    /// <summary>
    /// The extent's size becomes the available space, and its offset is kept so the partition can
    /// be placed exactly there.
    /// </summary>
    public static StorageOption FromUnallocatedExtent(UnallocatedExtent extent) => new()
    {
        Kind = StorageSourceKind.ExistingUnallocated,
        AvailableBytes = extent.SizeBytes,
        OffsetBytes = extent.OffsetBytes,
        DisplayName = $"Use prepared unallocated space ({extent.SizeBytes / 1024.0 / 1024.0 / 1024.0:N1} GB at disk offset {extent.OffsetBytes / 1024.0 / 1024.0 / 1024.0:N1} GB)"
    };

    public static StorageOption FromSafeShrink(ulong sizeBytes) => new()
    {
        Kind = StorageSourceKind.SafeShrink,
        AvailableBytes = sizeBytes,
        DisplayName = $"Shrink the selected drive safely (up to {sizeBytes / 1024.0 / 1024.0 / 1024.0:N1} GB)"
    };

    public static StorageOption FromOnlineRelocation(ulong sizeBytes) => new()
    {
        Kind = StorageSourceKind.OnlineRelocation,
        AvailableBytes = sizeBytes,
        DisplayName = $"Use free space on this drive (up to {sizeBytes / 1024.0 / 1024.0 / 1024.0:N1} GB)"
    };

    public static StorageOption FromNativeVhd(ulong sizeBytes) => new()
    {
        Kind = StorageSourceKind.NativeVhd,
        AvailableBytes = sizeBytes,
        DisplayName = $"Keep this drive unchanged — create a ValmeLix VHDX file (up to {sizeBytes / 1024.0 / 1024.0 / 1024.0:N1} GB)"
    };
}

/// <summary>
/// Plan that the elevated process receives. Call Validate before reading any field, because
/// Validate also normalizes BootMenuName.
/// </summary>
public sealed class ElevatedInstallHandoff
{
    public int Version { get; set; }
    public DateTimeOffset CreatedAtUtc { get; set; }
    public string SourceDriveLetter { get; set; } = "";
    public int DiskNumber { get; set; }
    public int PartitionNumber { get; set; }
    public string PartitionUniqueId { get; set; } = "";
    public string DiskUniqueId { get; set; } = "";
    public string IsoPath { get; set; } = "";
    public string IsoSha256 { get; set; } = "";
    public StorageSourceKind StorageKind { get; set; }
    public ulong StorageOffsetBytes { get; set; }
    public int PartitionSizeGb { get; set; }
    public int ImageIndex { get; set; }
    public string BootMenuName { get; set; } = "";

    public void Validate()
    {
        // Only version 2 plans are accepted.
        if (Version != 2)
            throw new InvalidOperationException("This elevated install plan has an unsupported version.");

        // Allows one minute of clock skew into the future and rejects plans older than 15 minutes;
        // a plan created 16 minutes ago throws.
        var now = DateTimeOffset.UtcNow;
        if (CreatedAtUtc > now.AddMinutes(1) || now - CreatedAtUtc > TimeSpan.FromMinutes(15))
            throw new InvalidOperationException(
                "The approved installation plan expired or has an invalid timestamp. Start again from the review screen.");

        // Expects one ASCII letter with no colon: "C" passes, "C:" fails.
        if (SourceDriveLetter.Length != 1 || !char.IsAsciiLetter(SourceDriveLetter[0]))
            throw new InvalidOperationException("The elevated install plan has an invalid source drive.");
        // Disk 0 is valid, but partition numbers start at 1.
        if (DiskNumber < 0 || PartitionNumber < 1 ||
            string.IsNullOrWhiteSpace(PartitionUniqueId) ||
            string.IsNullOrWhiteSpace(DiskUniqueId))
            throw new InvalidOperationException("The elevated install plan is missing its disk identity.");

        // Enum.IsDefined rejects integers cast to the enum that it does not define.
        // OnlineRelocation is also refused, so only ExistingUnallocated, SafeShrink and NativeVhd
        // pass.
        if (!Enum.IsDefined(StorageKind) || StorageKind == StorageSourceKind.OnlineRelocation)
            throw new InvalidOperationException("The elevated install plan has an unsupported storage mode.");
        // The size must be between 64 and 65,536 GB inclusive. The ISO file must exist now and end
        // in ".iso" in any case.
        if (PartitionSizeGb is < 64 or > 65_536 || ImageIndex < 1 ||
            !File.Exists(IsoPath) || !string.Equals(Path.GetExtension(IsoPath), ".iso", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The elevated install plan has an invalid storage size or ISO path.");
        // Requires exactly 64 hex digits in either case.
        if (!Regex.IsMatch(IsoSha256, "^[A-Fa-f0-9]{64}$", RegexOptions.CultureInvariant))
            throw new InvalidOperationException("The elevated install plan has an invalid ISO checksum.");
        if (!MainWindow.TryValidateBootMenuName(BootMenuName, out _))
            throw new InvalidOperationException("The elevated install plan has an invalid boot menu name.");
        // Trimming happens only after the name has passed the check, so later code sees the
        // trimmed name.
        BootMenuName = BootMenuName.Trim();
    }
}
