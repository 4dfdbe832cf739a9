namespace QualaLio.Core.Plans;

/// <summary>Where one step of a plan stands.</summary>
public enum MoveStatus { Pending, Done, Skipped, Failed, Undone }
