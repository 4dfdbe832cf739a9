namespace QualaLio.Core.Plans;

/// <summary>Live counters from <see cref="MovePlanRunner.RunAsync"/>.</summary>
public readonly record struct RunProgress(int Finished, int Total, int Done, int Skipped, int Failed, string? Current);
