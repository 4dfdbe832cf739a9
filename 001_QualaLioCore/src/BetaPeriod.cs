using System.Globalization;
using System.Reflection;

namespace QualaLio.Core;

/// <summary>
/// The beta's hard expiry. The date is read from the assembly's "BetaExpiresUtc" metadata; a build without that metadata has no limit.
/// </summary>
public static class BetaPeriod
{
    /// <summary>Residents are reminded in the last days of the beta.</summary>
    public const int WarningDays = 5;

    /// <summary>The stamped expiry: midnight UTC at the end of the last beta day. Null in a build with no limit (a local build).</summary>
    public static DateTime? ExpiresUtc { get; } = ReadStamp();

    /// <summary>Whether the beta has ended.</summary>
    public static bool IsExpired(DateTime nowUtc) => IsExpired(ExpiresUtc, nowUtc);

    /// <summary>Same with the expiry given, for tests.</summary>
    public static bool IsExpired(DateTime? expiresUtc, DateTime nowUtc) => expiresUtc is { } expiry && nowUtc >= expiry;

    /// <summary>Whole days left (rounded up, never negative), or null when no expiry is stamped.</summary>
    public static int? DaysLeft(DateTime? expiresUtc, DateTime nowUtc) =>
        expiresUtc is { } expiry ? Math.Max(0, (int)Math.Ceiling((expiry - nowUtc).TotalDays)) : null;

    /// <summary>
    /// The line to show in the last <see cref="WarningDays"/> days, or null when there is nothing to remind anyone about (no expiry
    /// stamped, too early, or the date has passed).
    /// </summary>
    public static string? Reminder(DateTime? expiresUtc, DateTime nowUtc)
    {
        // DaysLeft rounds up, so 4.2 days remaining counts as 5 and already falls inside the
        // warning window.
        var days = DaysLeft(expiresUtc, nowUtc);
        // At or past expiry DaysLeft is 0, which would pass the day check, so expiry is tested
        // separately.
        if (days is null || days > WarningDays || IsExpired(expiresUtc, nowUtc)) return null;

        // One day means anything from just over zero up to 24 hours remains.
        return days == 1 ? "Beta ends tomorrow" : $"Beta ends in {days} days";
    }

    private static DateTime? ReadStamp()
    {
        var value = typeof(BetaPeriod).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "BetaExpiresUtc")?.Value;
        // Missing metadata gives null and fails to parse, leaving no limit. A trailing "Z" stays
        // UTC, an offset is converted, and a value with no zone is treated as local time before
        // conversion.
        return DateTime.TryParse(value, null, DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed.ToUniversalTime()
            : null;
    }
}
