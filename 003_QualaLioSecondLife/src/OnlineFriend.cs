namespace QualaLio.SecondLife;

/// <summary>A friend currently online.</summary>
public sealed record OnlineFriend(Guid Id, string Name);
