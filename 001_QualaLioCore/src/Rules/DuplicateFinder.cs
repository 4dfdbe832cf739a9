using QualaLio.Core.Models;

namespace QualaLio.Core.Rules;

/// <summary>What kind of duplicate a group represents.</summary>
public enum DuplicateKind { ExactCopy, SameNameAndCreator }

/// <summary>
/// One set of duplicate items: several items that point at the same asset, or
/// that share a name and creator. Link items are never counted.
/// </summary>
public sealed record DuplicateGroup(DuplicateKind Kind, string Name, string TypeLabel,
    Guid CreatorId, IReadOnlyList<InventoryItemRecord> Items);

/// <summary>
/// Finds duplicate inventory items: exact copies (items referencing the same
/// asset) and items sharing a name and creator. Links and items inside a
/// Trash folder are left out. Items in each group are ordered oldest first.
/// </summary>
public static class DuplicateFinder
{
    public static IReadOnlyList<DuplicateGroup> Find(InventorySnapshot snapshot)
    {
        var folders = snapshot.Folders.ToDictionary(f => f.Id);
        var inTrash = new Dictionary<Guid, bool>();
        bool InTrash(Guid folderId)
        {
            if (inTrash.TryGetValue(folderId, out var cached)) return cached;
            var seen = new HashSet<Guid>();
            var result = false;
            Guid? current = folderId;
            // seen.Add stops the walk on a parent cycle, and a parent missing from the snapshot
            // ends it as not in Trash.
            while (current is { } id && seen.Add(id) && folders.TryGetValue(id, out var folder))
            {
                if (folder.PreferredType == "Trash") { result = true; break; }
                current = folder.ParentId;
            }
            // Caches the answer per starting folder so items sharing a folder walk the chain once.
            return inTrash[folderId] = result;
        }

        // Links are dropped before both passes, so they never join or start a group.
        var live = snapshot.Items.Where(i => !i.IsLink && !InTrash(i.ParentId)).ToList();
        var groups = new List<DuplicateGroup>();

        // 1. Exact copies: same asset referenced more than once.
        var byAsset = live.Where(i => i.AssetId != Guid.Empty)
                          .GroupBy(i => (i.AssetId, Type: ItemTypes.Label(i)))
                          .Where(g => g.Count() > 1);
        foreach (var g in byAsset)
        {
            var items = Sorted(g);
            groups.Add(new DuplicateGroup(DuplicateKind.ExactCopy, items[0].Name, g.Key.Type,
                items[0].CreatorId, items));
        }

        // 2. Same name + creator + type without a single shared asset.
        var byName = live.GroupBy(i => (Name: i.Name.Trim().ToLowerInvariant(),
                                        i.CreatorId, Type: ItemTypes.Label(i)))
                         .Where(g => g.Count() > 1);
        foreach (var g in byName)
        {
            var items = Sorted(g);
            var assets = items.Select(i => i.AssetId).Distinct().ToList();
            // Skipped only when every item shares one real asset, which step 1 already reported.
            // Items with no asset, or with several different assets, still form a name group.
            if (assets.Count == 1 && assets[0] != Guid.Empty) continue;    // all copies of one asset - already an exact copy
            groups.Add(new DuplicateGroup(DuplicateKind.SameNameAndCreator, items[0].Name.Trim(), g.Key.Type,
                g.Key.CreatorId, items));
        }

        // Largest groups first; on a tie, exact copies come before name matches, then by name.
        return groups.OrderByDescending(g => g.Items.Count)
                     .ThenBy(g => g.Kind)
                     .ThenBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase)
                     .ToList();
    }

    /// <summary>
    /// Oldest first, so Items[0] is the earliest copy and gives the group its name and creator.
    /// </summary>
    private static List<InventoryItemRecord> Sorted(IEnumerable<InventoryItemRecord> items)
        => items.OrderBy(i => i.CreatedUtc).ThenBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
}
