namespace QualaLio.Core;

/// <summary>Where the viewer keeps its files on this computer.</summary>
public static class AppPaths
{
    /// <summary>The folder name the viewer used before QualaLio.</summary>
    public const string LegacyDataFolderName = "SLInventoryManager";

    /// <summary>The viewer's own folder under local app data.</summary>
    public const string DataFolderName = "QualaLio";

    /// <summary>
    /// The Create option makes the system create the local app data folder if it is missing, so
    /// every path below has an existing parent.
    /// </summary>
    private static readonly string LocalAppData =
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);

    /// <summary>The app's data folder: the name QualaLio shipped with.</summary>
    public static string DataDirectory { get; } = Path.Combine(LocalAppData, DataFolderName);

    /// <summary>Where the viewer's files lived before the rename.</summary>
    public static string LegacyDataDirectory { get; } = Path.Combine(LocalAppData, LegacyDataFolderName);

    public static string DatabasePath => Path.Combine(DataDirectory, "inventory.db");
    public static string SettingsPath => Path.Combine(DataDirectory, "settings.json");
    public static string TextureCacheDirectory => Path.Combine(DataDirectory, "textures");
    public static string NotecardCacheDirectory => Path.Combine(DataDirectory, "notecards");
    public static string AiServerDirectory => Path.Combine(DataDirectory, "ai-server");

    /// <summary>
    /// Moves the viewer's data folder from its old name to the new one, so people who used the earlier version keep their saved
    /// inventory, settings and caches when they install a newer version. Only acts when the old folder exists and the new one doesn't
    /// exist or is empty. True when it moved.
    /// </summary>
    public static bool MigrateLegacyData() => MigrateLegacyData(LegacyDataDirectory, DataDirectory);

    /// <summary>Same, for easier testing.</summary>
    public static bool MigrateLegacyData(string legacyDir, string newDir)
    {
        try
        {
            if (!Directory.Exists(legacyDir)) return false;
            if (Directory.Exists(newDir))
            {
                // Anything already in the new folder means data lives there, so neither folder is
                // touched.
                if (Directory.EnumerateFileSystemEntries(newDir).Any()) return false;
                // Directory.Move throws when the destination exists, so an empty new folder is
                // removed first.
                Directory.Delete(newDir);
            }

            Directory.Move(legacyDir, newDir);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Locked or denied folders come back as not moved instead of throwing; the old folder
            // stays where it was.
            return false;
        }
    }
}
