using System;

namespace QualaLio.Core.Plans;

/// <summary>One step of a plan (<c>planned_moves</c>); the
/// source names are snapshotted so the plan survives later snapshot refreshes.</summary>
public sealed record PlannedMove(
    int Sequence,
    MoveKind Kind,
    Guid ObjectId,
    string Name,
    Guid FromFolderId,
    Guid ToFolderId,
    MoveStatus Status = MoveStatus.Pending,
    string? Error = null,
    DateTime? CompletedUtc = null);
