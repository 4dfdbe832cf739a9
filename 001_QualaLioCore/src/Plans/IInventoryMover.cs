using System;
using System.Threading;
using System.Threading.Tasks;

namespace QualaLio.Core.Plans;

public interface IInventoryMover
{
    /// <summary>
    /// Gives where the object is now, so a run can check it before moving.
    /// </summary>
    Task<LiveLocation> LocateAsync(PlannedMove move, CancellationToken ct);

    /// <summary>Move with studio's own API — no dialogs.</summary>
    Task MoveAsync(PlannedMove move, CancellationToken ct);

    /// <summary>
    /// A default that throws, so a mover that doesn't override it can still run plans with no
    /// create steps.
    /// </summary>
    Task CreateFolderAsync(PlannedMove step, CancellationToken ct) => throw new NotSupportedException("This mover can't create folders.");

    /// <summary>Best-effort reason the most recent successful move won't actually stick (folder was replaced, object moved itself, ...). Null if unknown.</summary>
    string? LastMoveWarning => null;
}
