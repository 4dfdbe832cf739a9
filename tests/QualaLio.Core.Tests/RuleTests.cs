/*
 * Tests cover rule evaluation, duplicate finding and tree building, each against a small snapshot
 * made with the static Inventory helpers. For rules, RuleEngine.Evaluate turns a snapshot and a
 * rule list into a run with matches and per-rule outcomes. The run's AddTo then feeds those
 * matches into a MovePlanBuilder, which reuses or queues target subfolders. DuplicateFinder and
 * InventoryTree read the snapshot directly.
 */
using QualaLio.Core.Plans;
using QualaLio.Core.Rules;
using QualaLio.Core.Tree;
using static QualaLio.Core.Tests.Inventory;

namespace QualaLio.Core.Tests;

public class RuleTests
{
    [Fact]
    public void Rules_sort_items_into_a_new_subfolder()
    {
        var docs = Folder("Docs");
        var note = Item("Welcome", type: "Notecard");
        var card = Item("Rules", docs.Id, type: "Notecard");
        var hat = Item("Hat");
        var snapshot = Snapshot([docs], note, card, hat);
        // The lower-case label "notecard" still matches items typed "Notecard", so Hat is the only
        // item left out. Card already sits in Docs but is still moved, because the real target is
        // the new Notes subfolder under Docs.
        var rule = new InventoryRule("Notecards", docs.Id, TypeLabel: "notecard", NewSubfolder: "Notes");
        Assert.True(rule.HasCondition);

        var run = RuleEngine.Evaluate(snapshot, [rule]);
        var builder = new MovePlanBuilder(snapshot);

        // AddTo returns how many moves it added: Welcome and Rules, so 2.
        Assert.Equal(2, run.AddTo(builder));
        var create = Assert.Single(builder.NewFolders);
        Assert.Equal((docs.Id, "Notes"), (create.ToFolderId, create.Name));
        // Both moves point at the queued folder's ObjectId, which stands for a folder that doesn't
        // exist yet, and they keep snapshot order.
        Assert.Equal([note.Id, card.Id], builder.Moves.Where(m => m.ToFolderId == create.ObjectId).Select(m => m.ObjectId));
        // Two matches, no problem text, and nothing counted as skipped.
        Assert.Equal(new RuleOutcome(rule, 2, 0, 0, null), Assert.Single(run.Outcomes));
    }

    [Fact]
    public void Protected_folders_links_and_settled_items_are_not_moved()
    {
        var outfit = Folder("Party", type: "Outfit");
        var target = Folder("Target");
        var creator = Guid.NewGuid();
        var worn = Item("Shirt", outfit.Id, creator: creator);
        var link = Item("Shirt link", creator: creator, link: true);
        var settled = Item("Pants", target.Id, creator: creator);
        var loose = Item("Socks", creator: creator);
        var rule = new InventoryRule("Mine", target.Id, CreatorId: creator);

        // All four items share the creator, but only Socks moves. Pants is already in the target,
        // Shirt sits in an Outfit folder, and Shirt link is a link.
        var run = RuleEngine.Evaluate(Snapshot([outfit, target], worn, link, settled, loose), [rule]);

        Assert.Equal(loose, Assert.Single(run.Matches).Item);
        // The counts add up to the four creator matches: 1 moved, 1 already in place and 2
        // protected.
        Assert.Equal(new RuleOutcome(rule, 1, 1, 2, null), Assert.Single(run.Outcomes));
    }

    [Fact]
    public void An_existing_subfolder_is_reused()
    {
        var docs = Folder("Docs");
        var notes = Folder("Notes", docs.Id);
        var note = Item("Welcome", type: "Notecard");
        var snapshot = Snapshot([docs, notes], note);

        // "welc" matches "Welcome" and " notes " resolves to the existing "Notes", so name
        // matching ignores case and the subfolder name is trimmed.
        var run = RuleEngine.Evaluate(snapshot, [new InventoryRule("N", docs.Id, NameContains: "welc", NewSubfolder: " notes ")]);
        var builder = new MovePlanBuilder(snapshot);
        run.AddTo(builder);

        Assert.Empty(builder.NewFolders);
        Assert.Equal(notes.Id, Assert.Single(builder.Moves).ToFolderId);
    }

    [Fact]
    public void Rules_that_cannot_run_match_nothing()
    {
        var trash = Folder("Trash", type: "Trash");
        var hat = Item("Hat");
        var snapshot = Snapshot([trash], hat);
        var noCondition = new InventoryRule("All", Root);
        var intoTrash = new InventoryRule("Bin", trash.Id, NameContains: "Hat");
        var off = new InventoryRule("Off", Root, NameContains: "Hat", Enabled: false);
        // An empty type label and a whitespace-only name count as no condition at all.
        var blank = new InventoryRule("Blank", Root, TypeLabel: "", NameContains: "  ");
        Assert.False(noCondition.HasCondition);

        var run = RuleEngine.Evaluate(snapshot, [noCondition, intoTrash, off, blank]);

        Assert.Empty(run.Matches);
        // Four rules give three outcomes here: the disabled rule produces none, and the rest keep
        // rule order.
        Assert.Equal([
            "Add at least one condition; a rule without one would match everything.",
            "Nothing may be moved into the target folder.",
            "Add at least one condition; a rule without one would match everything.",
        ], run.Outcomes.Select(o => o.Problem));
    }

    [Fact]
    public void Duplicates_are_found_by_asset_and_by_name_and_creator()
    {
        var trash = Folder("Trash", type: "Trash");
        var asset = Guid.NewGuid();
        var creator = Guid.NewGuid();
        var a = Item("Tree", asset: asset);
        var b = Item("Tree copy", asset: asset);
        var link = Item("Tree link", asset: asset, link: true);
        // An item in the Trash folder is left out of duplicate groups even when its asset matches.
        var binned = Item("Tree", trash.Id, asset: asset);
        var s1 = Item("Door script", type: "LSLText", creator: creator);
        var s2 = Item("door SCRIPT ", type: "LSLText", creator: creator);
        var other = Item("Door script", type: "Notecard", creator: creator);

        // a and b share an asset and become an exact-copy group; the link and the binned copy are
        // excluded. s1 and s2 match by name after ignoring case and trailing spaces, and they
        // share creator and type. The notecard with the same name is left out because its type
        // differs.
        var groups = DuplicateFinder.Find(Snapshot([trash], a, b, link, binned, s1, s2, other));

        Assert.Equal(2, groups.Count);
        // Exact-copy groups come first, and the label comes from the item type: "Object" for the
        // default and "Script" for LSLText.
        Assert.Equal((DuplicateKind.ExactCopy, "Object"), (groups[0].Kind, groups[0].TypeLabel));
        Assert.Equal([a, b], groups[0].Items);
        // The group's Name is taken from its first item, "Door script", not from the variant
        // spelling.
        Assert.Equal((DuplicateKind.SameNameAndCreator, "Script", "Door script"), (groups[1].Kind, groups[1].TypeLabel, groups[1].Name));
        Assert.Equal([s1, s2], groups[1].Items);
    }

    [Fact]
    public void Tree_counts_items_and_collects_orphans()
    {
        var b = Folder("b");
        var a = Folder("A");
        var inner = Folder("Inner", a.Id);
        var lost = Folder("Lost", Guid.NewGuid());
        var stray = Item("Stray", Guid.NewGuid());

        // Lost and Stray point at parents that aren't in the snapshot, so they can't be attached
        // to the tree.
        var tree = InventoryTree.Build(Snapshot([b, a, inner, lost],
            Item("x", a.Id), Item("y", inner.Id), Item("z", inner.Id), Item("w"), Item("v", lost.Id), stray));

        // Sibling folders sort by name ignoring case, so "A" comes before "b".
        Assert.Equal(["A", "b"], tree.Root.Folders.Select(f => f.Folder.Name));
        // Root total is w (1) plus A's subtree of x, y and z (3), which gives 4. Folder b adds 0,
        // and the orphan Lost folder with v is not counted.
        Assert.Equal(4, tree.Root.TotalItemCount);
        Assert.Equal(3, tree.Root.Folders[0].TotalItemCount);
        Assert.Equal(1, Assert.Single(tree.OrphanFolders).TotalItemCount);
        Assert.Equal(stray, Assert.Single(tree.OrphanItems));
        // A snapshot with no folders has no root to build from, so Build throws.
        Assert.Throws<InvalidOperationException>(() => InventoryTree.Build(Snapshot([]) with { Folders = [] }));
    }
}
