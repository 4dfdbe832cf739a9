namespace QualaLio.Core;

/// <summary>How avatar names are shown and read: "Legacy Name Plus Resident" avatars display without the extra word.</summary>
public static class AvatarName
{
    /// <summary>The last name given to single-word usernames.</summary>
    public const string DefaultLastName = "Resident";

    /// <summary>
    /// The leading space means only a separate word is dropped: "JoResident" is shown unchanged.
    /// </summary>
    private const string ResidentSuffix = " Resident";

    /// <summary>The short display form of a full name: "Jo Sample Resident" shows as "Jo Sample".</summary>
    public static string Display(string legacyName)
    {
        var name = legacyName.Trim();
        // The match ignores case, so "jo sample RESIDENT" shows as "jo sample".
        return name.EndsWith(ResidentSuffix, StringComparison.OrdinalIgnoreCase)
            && name.Length > ResidentSuffix.Length
            ? name[..^ResidentSuffix.Length]
            : name;
    }

    /// <summary>Splits a username into first and last for login: "First Last", or a single username with the last name "Resident".</summary>
    public static (string First, string Last) Parse(string username)
    {
        ArgumentNullException.ThrowIfNull(username);
        var trimmed = username.Trim();
        if (trimmed.Length == 0)
        {
            throw new ArgumentException("Username is empty.", nameof(username));
        }

        // Dots also separate and repeated separators collapse, so "jo.sample" and "jo  sample"
        // both give ("jo", "sample"). Three or more parts throw.
        var parts = trimmed.Split([' ', '.'], StringSplitOptions.RemoveEmptyEntries);
        return parts.Length switch
        {
            1 => (parts[0], DefaultLastName),
            2 => (parts[0], parts[1]),
            _ => throw new ArgumentException("Username must be \"First Last\" or a single username.", nameof(username)),
        };
    }
}
