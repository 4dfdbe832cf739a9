namespace QualaLio.Core.Plans;

/// <summary>Where a plan stands, from draft to run (or undone).</summary>
public enum PlanStatus { Draft, Approved, Running, Completed, PartiallyCompleted, Interrupted, Cancelled, Undone }
