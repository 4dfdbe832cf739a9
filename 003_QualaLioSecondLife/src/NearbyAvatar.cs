namespace QualaLio.SecondLife;

/// <summary>An avatar near the account, with its distance.</summary>
public sealed record NearbyAvatar(Guid Id, string Name, double Distance);
