/*
 * Four immutable positional records that hold values and compare by value, with no validation or
 * links between them.
 */
using System;

namespace QuasaLia;

public sealed record OfflineResizeSourceDisk(
    string PartitionStyle,
    Guid GptDiskGuid,
    int DiskNumberAtPlanTime,
    long SizeBytes,
    int LogicalSectorBytes,
    int PhysicalSectorBytes,
    string HardwareSerial,
    bool IsSystemDiskAtPlanTime);

public sealed record OfflineResizeSourcePartition(
    Guid GptPartitionGuid,
    Guid GptTypeGuid,
    int PartitionNumberAtPlanTime,
    string DriveLetterAtPlanTime,
    string FileSystem,
    long StartOffsetBytes,
    long SizeBytes,
    long FreeBytesAtPlanTime,
    string VolumeSerialNumber);

/// <summary>
/// GptTypeGuid is a string here but a Guid in the source partition record, so comparing the two
/// needs a parse or format step.
/// </summary>
public sealed record OfflineResizeTargetPartition(
    string Label,
    string DriveLetterPolicy,
    string FileSystem,
    string GptTypeGuid);

public sealed record OfflineResizeIso(
    string PathAtPlanTime,
    string Sha256,
    int ImageIndex,
    string ImageName,
    string Architecture);
