using System;
using System.Collections.Generic;
using System.Linq;

namespace QualaLio.Core.Plans;

/// <summary>A planned move batch (<c>move_plans</c>).</summary>
public sealed record MovePlan(
    long Id,
    Guid AgentId,
    long SnapshotId,
    string Name,
    DateTime CreatedUtc,
    PlanStatus Status,
    IReadOnlyList<PlannedMove> Moves)
{
    /// <summary>A draft plan with its moves' sequences assigned from a 1-based order.</summary>
    public static MovePlan CreateDraft(Guid agentId, long snapshotId, string name,
        IEnumerable<PlannedMove> moves) => new(
            Id: 0, agentId, snapshotId, name, DateTime.UtcNow, PlanStatus.Draft,
            moves.Select((m, i) => m with
            {
                Sequence = i + 1, Status = MoveStatus.Pending, Error = null, CompletedUtc = null,
            }).ToList());
}
