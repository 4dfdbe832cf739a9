using System;
using QualaLio.Core.Plans;

namespace QualaLio.Core.Storage;

/// <summary>
/// Summary of a saved move plan for one agent: how many moves it holds and
/// how many of them are already done.
/// </summary>
public sealed record MovePlanSummary(long Id, Guid AgentId, long SnapshotId, string Name,
    DateTime CreatedUtc, PlanStatus Status, int MoveCount, int DoneCount)
{
    /// <summary>True when the plan's name marks it as generated from AI suggestions.</summary>
    public bool IsSuggestedByAi => AiSuggestions.IsSuggested(Name);
}
