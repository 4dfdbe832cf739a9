using System.Reflection;

namespace QualaLio.Core;

/// <summary>
/// The facts the viewer identifies itself with.
/// </summary>
public static class ViewerInfo
{
    /// <summary>The name residents and the grid see.</summary>
    public const string ProductName = "QualaLio";

    /// <summary>Sent to the login server as the viewer's name.</summary>
    public const string ChannelName = "QualaLio";

    /// <summary>
    /// The Terms liability point and TrademarkNotice spell the company out in their own text, so a
    /// rename must change them too.
    /// </summary>
    public const string Company = "NorviDor Labs";

    /// <summary>The viewer's home page.</summary>
    public const string WebsiteUrl = "https://viewer.example";

    /// <summary>The viewer's privacy policy.</summary>
    public const string PrivacyPolicyUrl = "https://www.viewer.example/inventory/privacy/";

    /// <summary>The version from the build, as major.minor.build (MSBuild sets it from the release tag).</summary>
    public static string Version { get; } = typeof(ViewerInfo).Assembly.GetName().Version is { } v
        ? $"{v.Major}.{v.Minor}.{v.Build}"
        : "0.0.0";

    /// <summary>The human release version, taken from the informational version (e.g. 2026.7.20.1); major.minor.build as a fallback.
    /// Any <c>+sha</c> build metadata is stripped, so the footer shows the version and not the commit.</summary>
    public static string ReleaseVersion { get; } =
        typeof(ViewerInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion.Split('+')[0]
        ?? Version;

    /// <summary>The window title: product plus version, e.g. "QualaLio 2026.7.20.1".</summary>
    public static string DisplayName => $"{ProductName} {ReleaseVersion}";

    /// <summary>
    /// The company and trademark names are written into this text, not taken from Company or
    /// ProductName.
    /// </summary>
    public const string TrademarkNotice = "Second Life® is a trademark of Linden Research, Inc. NorviDor Labs is not affiliated with or sponsored by Linden Research.";

    public const string Disclaimer = "This software is not provided or supported by Linden Lab, the makers of Second Life.";
}
