namespace QualaLio.SecondLife;

/// <summary>Snapshot of where the Second Life account currently is.</summary>
public sealed record LocationStatus(string Region, float X, float Y, float Z);
