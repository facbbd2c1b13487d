/*
 * Holds a fixed set of values as one immutable record: disk geometry and identity, partition
 * identity and offsets, byte-size limits, image selection, and lists of layout partitions and
 * unallocated extents.
 */
using System;
using System.Collections.Generic;

namespace QuasaLia;

/// <summary>
/// Record equality compares the two list properties by reference, not element by element, unless
/// the list type overrides Equals. Two inputs with identical list contents held in different list
/// instances are therefore unequal.
/// </summary>
public sealed record OfflineResizePlanInput(
    Guid GptDiskGuid,
    int DiskNumber,
    long DiskSizeBytes,
    int LogicalSectorBytes,
    int PhysicalSectorBytes,
    string DiskHardwareSerial,
    bool IsSystemDisk,
    Guid GptPartitionGuid,
    Guid GptPartitionTypeGuid,
    int PartitionNumber,
    string DriveLetter,
    long SourceOffsetBytes,
    long SourceSizeBytes,
    long FreeBytesAtPlanTime,
    long MinimumSourceFreeBytesAfterResize,
    long RequestedPureOsBytes,
    string TargetLabel,
    string IsoPath,
    string IsoSha256,
    int ImageIndex,
    string ImageName,
    string Architecture,
    IReadOnlyList<OfflineResizeLayoutPartition> LayoutPartitions,
    IReadOnlyList<OfflineResizeUnallocatedExtent> UnallocatedExtents,
    string VolumeSerialNumber);
