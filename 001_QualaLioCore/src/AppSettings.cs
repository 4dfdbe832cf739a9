using System.Text.Json;

namespace QualaLio.Core;

/// <summary>Settings remembered between runs, stored as JSON next to the database (never the password).</summary>
public sealed record AppSettings
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public string LastUsername { get; init; } = string.Empty;
    public bool UseBetaGrid { get; init; }

    /// <summary>Log in at the avatar's Home instead of last position. On by default, matching the viewer's "My Home".</summary>
    public bool StartAtHome { get; init; } = true;

    /// <summary>
    /// Whether the AI assistant may be used. Off by default: the inventory never leaves the computer unless someone turns this on,
    /// accepts the assistant notice, and brings their own assistant account. Turning it off also forgets the key.
    /// </summary>
    public bool AllowAiAssistant { get; init; }

    /// <summary>
    /// The version whose terms the resident last accepted (see <see cref="Terms.CurrentVersion"/>). Older files have the field empty,
    /// so everyone sees the terms once after updating.
    /// </summary>
    public string AcceptedTermsVersion { get; init; } = string.Empty;

    /// <summary>Reads settings from <paramref name="path"/>; missing or unreadable files give the defaults.</summary>
    public static AppSettings Load(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                // A file holding only "null" deserializes to null, hence the fallback. Fields
                // missing from older files keep their initializer defaults, so StartAtHome stays
                // true.
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), JsonOptions) ?? new AppSettings();
            }
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
        {
            // An unreadable settings file is not worth stopping the viewer for.
        }

        return new AppSettings();
    }

    /// <summary>Writes settings to <paramref name="path"/>, creating the folder if needed.</summary>
    public void Save(string path)
    {
        // GetFullPath turns a bare "settings.json" into an absolute path, so the folder is the
        // current one and not an empty string.
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }

        // Unlike Load, nothing is caught here, so write and permission errors reach the caller.
        File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOptions));
    }
}
