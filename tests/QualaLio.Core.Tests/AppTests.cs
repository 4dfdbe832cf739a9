/*
 * Tests the app-level helpers: settings files, moving an old data folder, avatar names, the beta
 * countdown, terms acceptance, permission summaries and the AI naming prefix. Each test that
 * touches disk works under its own random temp folder, so runs never see each other's files.
 */
using QualaLio.Core.Models;
using QualaLio.Core.Plans;
using QualaLio.Core.Rules;
using QualaLio.Core.Storage;

namespace QualaLio.Core.Tests;

public class AppTests
{
    /// <summary>
    /// The random folder is named but not created; the settings test relies on Save making it.
    /// </summary>
    private static string TempPath(string name) => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), name);

    [Fact]
    public void Settings_are_remembered_between_runs()
    {
        var path = TempPath("settings.json");
        // A path with no file gives the defaults, in which StartAtHome is true.
        Assert.True(AppSettings.Load(path).StartAtHome);

        new AppSettings { LastUsername = "jo.sample", StartAtHome = false, AcceptedTermsVersion = "1.2" }.Save(path);

        // Two separately built settings objects must count as equal, so equality here compares
        // property values.
        Assert.Equal(new AppSettings { LastUsername = "jo.sample", StartAtHome = false, AcceptedTermsVersion = "1.2" },
            AppSettings.Load(path));
    }

    /// <summary>
    /// A file holding the JSON literal null and a file that is not JSON both load as the defaults
    /// instead of throwing.
    /// </summary>
    [Theory]
    [InlineData("null")]
    [InlineData("{ broken")]
    public void Unusable_settings_files_give_the_defaults(string text)
    {
        var path = TempPath("settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);

        Assert.Equal(new AppSettings(), AppSettings.Load(path));
    }

    [Fact]
    public void Legacy_data_folder_moves_only_onto_an_empty_one()
    {
        var legacy = TempPath("old");
        var current = TempPath("new");
        Directory.CreateDirectory(legacy);
        File.WriteAllText(Path.Combine(legacy, "inventory.db"), "data");
        Directory.CreateDirectory(current);

        // The first call moves the file over and deletes the old folder.
        Assert.True(AppPaths.MigrateLegacyData(legacy, current));
        Assert.True(File.Exists(Path.Combine(current, "inventory.db")));
        Assert.False(Directory.Exists(legacy));

        Directory.CreateDirectory(legacy);
        // current now holds inventory.db, so the second call refuses to move, returns false and
        // leaves the new old folder in place.
        Assert.False(AppPaths.MigrateLegacyData(legacy, current));
        Assert.True(Directory.Exists(legacy));
    }

    [Fact]
    public void Avatar_names_are_shown_and_parsed()
    {
        // Display trims the name and drops a trailing "resident" in any case, but a name that is
        // only "Resident" is kept. Parse gives a single name the last name "Resident" and splits a
        // dotted login at the dot.
        Assert.Equal("Jo Sample", AvatarName.Display(" Jo Sample resident "));
        Assert.Equal("Resident", AvatarName.Display("Resident"));
        Assert.Equal(("jo", "Resident"), AvatarName.Parse(" jo "));
        Assert.Equal(("jo", "sample"), AvatarName.Parse("jo.sample"));
    }

    [Theory]
    [InlineData("Jo Sample Resident")]
    [InlineData("  ")]
    public void Avatar_names_of_three_parts_or_none_are_refused(string name) =>
        Assert.Throws<ArgumentException>(() => AvatarName.Parse(name));

    [Fact]
    public void Beta_reminds_in_its_last_days_and_then_expires()
    {
        // All times are counted relative to end. The reminder starts exactly five days before it,
        // and a minute earlier there is none. One hour before, it reads "tomorrow". Expiry
        // includes end itself, DaysLeft stops at 0 after end, and a null end never expires and
        // never reminds.
        var end = new DateTime(2027, 1, 31, 0, 0, 0, DateTimeKind.Utc);

        Assert.Null(BetaPeriod.Reminder(end, end.AddDays(-5).AddMinutes(-1)));
        Assert.Equal("Beta ends in 5 days", BetaPeriod.Reminder(end, end.AddDays(-5)));
        Assert.Equal("Beta ends tomorrow", BetaPeriod.Reminder(end, end.AddHours(-1)));
        Assert.False(BetaPeriod.IsExpired(end, end.AddTicks(-1)));
        Assert.True(BetaPeriod.IsExpired(end, end));
        Assert.Null(BetaPeriod.Reminder(end, end));
        Assert.Equal(0, BetaPeriod.DaysLeft(end, end.AddDays(1)));
        Assert.False(BetaPeriod.IsExpired(null, DateTime.MaxValue));
        Assert.Null(BetaPeriod.Reminder(null, end));
    }

    [Fact]
    public void Terms_are_asked_again_on_each_release()
    {
        // The release version carries no "+" suffix, and acceptance counts only for exactly that
        // version; none or an older one asks again.
        Assert.DoesNotContain('+', ViewerInfo.ReleaseVersion);
        Assert.Equal("QualaLio " + ViewerInfo.ReleaseVersion, ViewerInfo.DisplayName);
        Assert.True(Terms.NeedsAcceptance(new AppSettings()));
        Assert.True(Terms.NeedsAcceptance(new AppSettings { AcceptedTermsVersion = "0.0.1" }));
        Assert.False(Terms.NeedsAcceptance(new AppSettings { AcceptedTermsVersion = ViewerInfo.ReleaseVersion }));
    }

    [Fact]
    public void Permissions_are_summarised()
    {
        var copyTrans = (uint)(PermissionBits.Copy | PermissionBits.Transfer);
        // Going by the asserts, the second mask is the owner's and the fifth is the next owner's.
        // OwnerCan needs every bit asked for, so Copy|Modify fails because Modify is missing.
        var perms = new PermissionSet(0, copyTrans, 0, 0, (uint)PermissionBits.Modify);

        Assert.Equal("Copy / no mod / Trans", perms.OwnerSummary);
        Assert.Equal("no copy / Mod / no trans", perms.NextOwnerSummary);
        Assert.True(perms.OwnerCan(PermissionBits.Copy | PermissionBits.Transfer));
        Assert.False(perms.OwnerCan(PermissionBits.Copy | PermissionBits.Modify));
        Assert.True(perms.NextOwnerCan(PermissionBits.Modify));
    }

    [Fact]
    public void The_AIs_suggestions_are_marked()
    {
        // The "AI: " prefix is matched case-sensitively.
        Assert.True(AiSuggestions.IsSuggested("AI: Tidy hats"));
        Assert.False(AiSuggestions.IsSuggested("ai: Tidy hats"));
        Assert.True(new RuleSet(1, Guid.Empty, "AI: Sort", DateTime.UtcNow, []).IsSuggestedByAi);
        Assert.False(new MovePlanSummary(1, Guid.Empty, 1, "Sort", DateTime.UtcNow, PlanStatus.Draft, 0, 0).IsSuggestedByAi);
    }
}
