/*
 * Immutable positional records describe a GPT disk's layout at one moment, and the integrity
 * fields attached to a resize journal entry. A snapshot holds the disk's identity and size plus
 * lists of partitions and unallocated extents, all measured in bytes. Each record is pure data:
 * none of them validates, computes or compares its contents beyond compiler-generated record
 * equality.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using DiscUtils.Streams;

namespace QuasaLia
{
    /// <summary>
    /// Record equality compares the Partitions and UnallocatedExtents lists by reference, not
    /// element by element, so two snapshots with identical but separately built lists are unequal.
    /// </summary>
    [SuppressMessage("StyleCop.CSharp.LayoutRules", "SA1502:Element should not be on a single line", Justification = "Generated schema records use the repository's established concise one-line contract format.")]
    [SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1402:File may only contain a single type", Justification = "The resize journal integrity contract is intentionally colocated with its replay parser and verifier.")]
    public sealed record OfflineResizeLayoutSnapshot(
        DateTimeOffset CapturedAtUtc,
        Guid GptDiskGuid,
        long DiskSizeBytes,
        IReadOnlyList<OfflineResizeLayoutPartition> Partitions,
        IReadOnlyList<OfflineResizeUnallocatedExtent> UnallocatedExtents);

    /// <summary>
    /// Offsets and sizes are byte counts. Name, DriveLetter and FileSystem may be null, so readers
    /// must handle a partition that lacks any of them.
    /// </summary>
    [SuppressMessage("StyleCop.CSharp.LayoutRules", "SA1502:Element should not be on a single line", Justification = "Generated schema records use the repository's established concise one-line contract format.")]
    [SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1402:File may only contain a single type", Justification = "The resize journal integrity contract is intentionally colocated with its replay parser and verifier.")]
    public sealed record OfflineResizeLayoutPartition(
        Guid GptPartitionGuid,
        Guid GptTypeGuid,
        int PartitionNumber,
        long StartOffsetBytes,
        long SizeBytes,
        string? Name,
        string? DriveLetter,
        string? FileSystem);

    /// <summary>
    /// Both values are bytes, and nothing here rejects negative values or overlap with a partition.
    /// </summary>
    [SuppressMessage("StyleCop.CSharp.LayoutRules", "SA1502:Element should not be on a single line", Justification = "Generated schema records use the repository's established concise one-line contract format.")]
    [SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1402:File may only contain a single type", Justification = "The resize journal integrity contract is intentionally colocated with its replay parser and verifier.")]
    public sealed record OfflineResizeUnallocatedExtent(long StartOffsetBytes, long SizeBytes);

    /// <summary>
    /// Every field is a nullable string. The record computes and checks no hash itself, so any
    /// hashing or chaining depends on the code that fills and reads these values.
    /// </summary>
    [SuppressMessage("StyleCop.CSharp.LayoutRules", "SA1502:Element should not be on a single line", Justification = "Generated schema records use the repository's established concise one-line contract format.")]
    [SuppressMessage("StyleCop.CSharp.MaintainabilityRules", "SA1402:File may only contain a single type", Justification = "The resize journal integrity contract is intentionally colocated with its replay parser and verifier.")]
    public sealed record OfflineResizeJournalIntegrity(
        string? Algorithm,
        string? Canonicalization,
        string? ImmutablePlanPayloadSha256,
        string? PreviousJournalEntrySha256,
        string? JournalEntrySha256);
}
