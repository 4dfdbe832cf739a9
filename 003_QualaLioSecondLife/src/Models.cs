namespace QualaLio.SecondLife;

/// <summary>
/// A decoded texture bitmap, ready to wrap in the host's Bitmap model type.
/// <paramref name="Rgba"/> is tightly packed 32-bit RGBA (no row padding),
/// exactly <c>Width * Height * 4</c> bytes.
/// </summary>
public sealed record DecodedTexture(int Width, int Height, byte[] Rgba)
{
}

/// <summary>
/// Outcome of a login attempt.
/// <list type="bullet">
/// <item><see cref="Success"/> — logged in.</item>
/// <item><see cref="MfaRequired"/> — Linden two-factor challenge; resubmit
/// with the OTP code.</item>
/// <item><see cref="Failed"/> — bad creds, network, or grid refusal.</item>
/// </list>
/// </summary>
public enum LoginOutcome
{
    /// <summary>Logged in successfully.</summary>
    Success,

    /// <summary>Linden MFA challenged; resubmit with OTP code.</summary>
    MfaRequired,

    /// <summary>Generic failure (creds, network, refusal).</summary>
    Failed,
}

/// <summary>
/// Which Second Life grid to point the client at.
/// </summary>
public enum SecondLifeGrid
{
    /// <summary>The production grid.</summary>
    Main,

    /// <summary>The Beta test grid.</summary>
    Beta,
}

/// <summary>
/// Chat channel discriminator, mapped from LibreMetaverse's
/// <c>ChatSourceType</c> + channel number.
/// </summary>
public enum ChatChannel
{
    /// <summary>In-world /n chat.</summary>
    Local = 0,

    /// <summary>1:1 instant message.</summary>
    InstantMessage,

    /// <summary>Group chat session.</summary>
    Group,

    /// <summary>Grid / system notice.</summary>
    System,
}
