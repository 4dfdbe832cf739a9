using QualaLio.Core.Models;
using QualaLio.Core.Plans;

namespace QualaLio.Core.Rules;

/// <summary>One matched item and where a rule would send it.</summary>
/// <param name="TargetFolderId">The folder itself, or — for a rule with a <see cref="InventoryRule.NewSubfolder"/> — its parent, by which the move batch is grouped.</param>
/// <param name="NewFolderName">Set when the named subfolder has to be created.</param>
public sealed record RuleMatch(
    InventoryRule Rule,
    InventoryItemRecord Item,
    Guid TargetFolderId,
    string? NewFolderName = null);

public sealed record RuleOutcome(
    InventoryRule Rule,
    int Moves,
    int AlreadyInTarget,
    int Protected,
    string? Problem);

public sealed record RuleRun(IReadOnlyList<RuleMatch> Matches, IReadOnlyList<RuleOutcome> Outcomes)
{
    /// <summary>
    /// Turns the matches into move batches, one per place an item has to go. A subfolder that has to be
    /// created is created once and every item bound for it follows.
    /// </summary>
    public int AddTo(MovePlanBuilder builder) =>
        Matches.GroupBy(m => (m.TargetFolderId, m.NewFolderName?.Trim().ToLowerInvariant())).Sum(g =>
        {
            RuleMatch first = g.First();
            // Only the first match's name is used, so the folder takes its original casing.
            Guid destination = first.NewFolderName is { } name ? builder.EnsureFolder(first.TargetFolderId, name) : first.TargetFolderId;
            return builder.Add(g.Select(m => new MoveSource(MoveKind.Item, m.Item.Id)).ToList(), destination);
        });
}

/// <summary>
/// Works out what a set of enabled rules would do, without doing it: every item whose type, creator,
/// name and enclosing folder all match a rule is earmarked for the first such rule's target folder.
/// </summary>
public static class RuleEngine
{
    /// <summary>
    /// Folders whose contents mean something — outfits, the Trash, the worn outfit, a marketplace listing,
    /// someone's Suitcase. Nothing inside them is moved, whatever a rule says: relocating an item there
    /// would quietly change what an attachment does or break a merchant's listing. Link copies are never
    /// moved either; loose items and ordinary folders are what rules are there to tidy.
    /// </summary>
    private static readonly HashSet<string> ProtectedFolderTypes = new(StringComparer.Ordinal)
    {
        "MyOutfits", "Outfit", "CurrentOutfit", "Trash",
        "MarketplaceListings", "MarketplaceStock", "MarketplaceVersion",
        "Outbox", "Suitcase",
    };

    public static RuleRun Evaluate(InventorySnapshot snapshot, IReadOnlyList<InventoryRule> rules)
    {
        var folders = snapshot.Folders.ToDictionary(f => f.Id);
        var ancestors = new Dictionary<Guid, HashSet<Guid>>();
        HashSet<Guid> AncestorsOf(Guid folderId)
        {
            if (ancestors.TryGetValue(folderId, out HashSet<Guid>? cached))
                return cached;

            var set = new HashSet<Guid>();
            Guid? at = folderId;
            // The walk stops at a folder missing from the snapshot or at one already seen, so a
            // parent cycle cannot loop forever; the start folder is always in its own set.
            while (at is { } id && set.Add(id) && folders.TryGetValue(id, out InventoryFolderRecord? f))
                at = f.ParentId;
            ancestors[folderId] = set;
            return set;
        }

        var protectedFolders = new Dictionary<Guid, bool>();
        bool IsProtected(Guid folderId)
        {
            if (!protectedFolders.TryGetValue(folderId, out bool found))
            {
                found = AncestorsOf(folderId).Any(id => folders.TryGetValue(id, out InventoryFolderRecord? f) && ProtectedFolderTypes.Contains(f.PreferredType));
                protectedFolders[folderId] = found;
            }
            return found;
        }

        List<InventoryRule> enabled = rules.Where(r => r.Enabled).ToList();
        // Keyed by reference, so two rules with equal values still keep separate problems, targets
        // and counts.
        Dictionary<object, string?> problems = enabled.ToDictionary(r => (object)r, r => Problem(r, folders), ReferenceEqualityComparer.Instance);
        Dictionary<object, (Guid Target, string? Subfolder)> targets = enabled.ToDictionary(r => (object)r, r => ResolveTarget(r, folders), ReferenceEqualityComparer.Instance);

        var counts = enabled.ToDictionary(r => (object)r, _ => (Moves: 0, Settled: 0, Protected: 0), ReferenceEqualityComparer.Instance);
        var matches = new List<RuleMatch>();

        foreach (InventoryItemRecord item in snapshot.Items)
        {
            // First enabled, runnable rule wins; order in the list decides ties, and an item no
            // rule matches is not counted anywhere.
            InventoryRule? rule = enabled.FirstOrDefault(r => problems[r] is null && Matches(r, item, AncestorsOf));
            if (rule is null)
                continue;

            var (moves, settled, keep) = counts[rule];
            // Links and anything under a protected folder at any depth are counted as kept, never
            // moved, even when already in the target.
            if (item.IsLink || IsProtected(item.ParentId))
                keep++;
            else if (targets[rule].Subfolder is null && AncestorsOf(item.ParentId).Contains(targets[rule].Target))
                settled++;
            else
            {
                moves++;
                matches.Add(new RuleMatch(rule, item, targets[rule].Target, targets[rule].Subfolder));
            }
            counts[rule] = (moves, settled, keep);
        }

        var outcomes = enabled.Select(r => new RuleOutcome(r, counts[r].Moves, counts[r].Settled, counts[r].Protected, problems[r])).ToList();
        return new RuleRun(matches, outcomes);
    }

    /// <summary>Where a rule sends an item: its target folder, or — when <see cref="InventoryRule.NewSubfolder"/> is named — that subfolder inside it.</summary>
    private static (Guid Target, string? Subfolder) ResolveTarget(InventoryRule rule, Dictionary<Guid, InventoryFolderRecord> folders)
    {
        if (string.IsNullOrWhiteSpace(rule.NewSubfolder))
            return (rule.TargetFolderId, null);

        string name = rule.NewSubfolder.Trim();
        InventoryFolderRecord? existing = folders.Values.FirstOrDefault(f =>
            f.ParentId == rule.TargetFolderId && string.Equals(f.Name.Trim(), name, StringComparison.OrdinalIgnoreCase));
        // An existing subfolder with the same trimmed name, in any case, is used directly;
        // otherwise the name is carried so the batch creates it.
        return existing is not null ? (existing.Id, null) : (rule.TargetFolderId, name);
    }

    private static bool Matches(InventoryRule rule, InventoryItemRecord item, Func<Guid, HashSet<Guid>> ancestorsOf)
    {
        // Each blank condition is skipped; a set condition must hold, so all set ones together
        // must match.
        if (!string.IsNullOrWhiteSpace(rule.TypeLabel)
            && !string.Equals(ItemTypes.Label(item), rule.TypeLabel.Trim(), StringComparison.OrdinalIgnoreCase))
            return false;

        if (rule.CreatorId is { } creator && item.CreatorId != creator)
            return false;

        if (!string.IsNullOrWhiteSpace(rule.NameContains)
            && !item.Name.Contains(rule.NameContains.Trim(), StringComparison.CurrentCultureIgnoreCase))
            return false;

        // The item's own folder counts as inside, so an item directly in the folder matches.
        if (rule.InsideFolderId is { } inside && !ancestorsOf(item.ParentId).Contains(inside))
            return false;

        return true;
    }

    /// <summary>Why a rule can't run at all, or null when it can.</summary>
    private static string? Problem(InventoryRule rule, Dictionary<Guid, InventoryFolderRecord> folders)
    {
        // Checked first, so a bad subfolder name is reported even when other problems exist.
        if (!string.IsNullOrWhiteSpace(rule.NewSubfolder) && MovePlanValidator.FolderNameProblem(rule.NewSubfolder) is { } naming)
            return naming;
        // A rule with a problem is reported in outcomes with zero counts and matches no items.
        if (!rule.HasCondition)
            return "Add at least one condition; a rule without one would match everything.";
        if (!folders.ContainsKey(rule.TargetFolderId))
            return "The target folder is not in this snapshot.";
        if (!MovePlanValidator.CanMoveInto(rule.TargetFolderId, folders))
            return "Nothing may be moved into the target folder.";
        if (rule.InsideFolderId is { } inside && !folders.ContainsKey(inside))
            return "The \"inside folder\" is not in this snapshot.";
        return null;
    }
}
