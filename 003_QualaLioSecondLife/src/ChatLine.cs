namespace QualaLio.SecondLife;

/// <summary>A single chat message with its time, channel and sender.</summary>
public sealed record ChatLine(DateTime Time, ChatChannel Channel, string From, Guid FromId, string Message);
