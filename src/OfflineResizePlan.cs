/*
 * Immutable records that hold an offline resize plan: the source disk and partition, byte sizes,
 * the target partition, the ISO, a layout snapshot and the current operation state.
 */
using System;

namespace QuasaLia;

/// <summary>
/// The sizes are long byte counts, and JournalIntegrity is the one member that
/// OfflineResizePlanPayload does not carry.
/// </summary>
public sealed record OfflineResizePlan(
    string SchemaVersion,
    Guid PlanId,
    DateTimeOffset CreatedAtUtc,
    OfflineResizeOperationState OperationState,
    OfflineResizeSourceDisk SourceDisk,
    OfflineResizeSourcePartition SourcePartition,
    long RequestedPureOsBytes,
    long MinimumSourceFreeBytesAfterResize,
    OfflineResizeTargetPartition TargetPartition,
    OfflineResizeIso Iso,
    OfflineResizeLayoutSnapshot LayoutSnapshot,
    OfflineResizeJournalIntegrity JournalIntegrity);

/// <summary>
/// Holds the plan's members in the same order, minus JournalIntegrity.
/// </summary>
internal sealed record OfflineResizePlanPayload(
    string SchemaVersion,
    Guid PlanId,
    DateTimeOffset CreatedAtUtc,
    OfflineResizeOperationState OperationState,
    OfflineResizeSourceDisk SourceDisk,
    OfflineResizeSourcePartition SourcePartition,
    long RequestedPureOsBytes,
    long MinimumSourceFreeBytesAfterResize,
    OfflineResizeTargetPartition TargetPartition,
    OfflineResizeIso Iso,
    OfflineResizeLayoutSnapshot LayoutSnapshot);

/// <summary>
/// Pairs the State string with its recording time, an Attempt count and a FailureCode, and checks
/// none of these values.
/// </summary>
public sealed record OfflineResizeOperationState(
    string State,
    DateTimeOffset RecordedAtUtc,
    int Attempt,
    string FailureCode);
