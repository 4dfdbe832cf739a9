namespace QualaLio.Core.Plans;

/// <summary>Where a move's object stands on the grid now: still in its source folder, already in the target, or somewhere else.</summary>
public enum LiveLocation { InSource, InTarget, Elsewhere }
