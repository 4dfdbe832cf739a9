/*
 * Tests planning: MovePlanBuilder turning drags into steps and tidying new folders,
 * MovePlanValidator reporting each bad step by its sequence, and SnapshotPatcher applying only the
 * steps recorded as Done. Plans built with CreateDraft get their moves numbered from 1 in list
 * order, whatever sequence is passed in.
 */
using QualaLio.Core.Models;
using QualaLio.Core.Plans;
using static QualaLio.Core.Tests.Inventory;

namespace QualaLio.Core.Tests;

public class PlanTests
{
    [Fact]
    public void Builder_plans_drags_into_a_new_folder()
    {
        var clothes = Folder("Clothes");
        var trash = Folder("Trash", type: "Trash");
        var shoes = Folder("Shoes", clothes.Id);
        var hat = Item("Hat");
        var builder = new MovePlanBuilder(Snapshot([clothes, trash, shoes], hat));

        // EnsureFolder trims the name and matches it case-insensitively against both planned and
        // existing subfolders. So "worn" returns the planned folder and "SHOES" returns the
        // existing one, with no new step.
        var worn = builder.EnsureFolder(clothes.Id, " Worn ");
        Assert.Equal(worn, builder.EnsureFolder(clothes.Id, "worn"));
        Assert.Equal(shoes.Id, builder.EnsureFolder(clothes.Id, "SHOES"));
        // Add returns how many moves it added, here 2.
        Assert.Equal(2, builder.Add([new(MoveKind.Item, hat.Id), new(MoveKind.Folder, shoes.Id)], worn));

        var plan = builder.ToPlan("Tidy");
        // The create step comes before the moves that use it, and the steps are numbered 1 to 3.
        Assert.Equal([MoveKind.CreateFolder, MoveKind.Item, MoveKind.Folder], plan.Moves.Select(m => m.Kind));
        Assert.Equal([1, 2, 3], plan.Moves.Select(m => m.Sequence));
        Assert.Equal("Worn", Assert.Single(builder.NewFolders).Name);
        Assert.Empty(builder.Validate());
        Assert.DoesNotContain(trash, builder.AllowedTargets());
        Assert.Contains(clothes, builder.AllowedTargets());

        // Dropped again onto the folder it came from, the hat's move is gone.
        Assert.Equal(0, builder.Add([new(MoveKind.Item, hat.Id)], Root));
        // Dropping the hat back on Root removed its move, leaving the create step and the shoes
        // move.
        Assert.Equal(2, builder.Moves.Count);
    }

    [Fact]
    public void Builder_drops_new_folders_that_nothing_uses_any_more()
    {
        var hat = Item("Hat");
        var builder = new MovePlanBuilder(Snapshot([], hat));
        var outer = builder.EnsureFolder(Root, "Outer");
        var inner = builder.EnsureFolder(outer, "Inner");
        builder.Add([new(MoveKind.Item, hat.Id)], inner);
        Assert.Equal(3, builder.Moves.Count);

        // Once the hat's move is gone, Inner is unused and then Outer is too, so both create steps
        // go as well.
        Assert.True(builder.Remove(hat.Id));
        Assert.Empty(builder.Moves);

        // Removing a new folder takes the moves into it with it.
        inner = builder.EnsureFolder(builder.EnsureFolder(Root, "Outer"), "Inner");
        builder.Add([new(MoveKind.Item, hat.Id)], inner);
        // Removing Inner takes the hat move into it with it, and then the now unused Outer.
        Assert.True(builder.Remove(inner));
        Assert.Empty(builder.Moves);
        // false means nothing in the plan matched the id.
        Assert.False(builder.Remove(hat.Id));
    }

    [Fact]
    public void Validator_lists_every_problem()
    {
        var trash = Folder("Trash", type: "Trash");
        var box = Folder("Box");
        var hat = Item("Hat");
        // The four moves are each wrong in a different way. The validator lists one problem per
        // move, in sequence order, and the repeated hat is reported at its second appearance.
        var plan = MovePlan.CreateDraft(Guid.NewGuid(), 7, "Bad", [
            new PlannedMove(0, MoveKind.Item, hat.Id, hat.Name, Root, trash.Id),
            new PlannedMove(0, MoveKind.CreateFolder, Guid.NewGuid(), "a|b", Root, Root),
            new PlannedMove(0, MoveKind.Item, hat.Id, hat.Name, Root, box.Id),
            new PlannedMove(0, MoveKind.Item, Guid.NewGuid(), "Ghost", Root, box.Id),
        ]);

        var problems = MovePlanValidator.Validate(plan, Snapshot([trash, box], hat));

        Assert.Equal([1, 2, 3, 4], problems.Select(p => p.Sequence));
        Assert.Equal("Nothing may be moved into \"Trash\".", problems[0].Message);
        Assert.Equal("Folder names can't contain \"|\".", problems[1].Message);
        Assert.Equal("It is in this plan more than once.", problems[2].Message);
        Assert.Equal("The item is not in the snapshot.", problems[3].Message);
        Assert.Equal("The plan has no moves.",
            Assert.Single(MovePlanValidator.Validate(plan with { Moves = [] }, Snapshot([]))).Message);
    }

    /// <summary>
    /// Names are trimmed before checking, so "  Hats  " passes.
    /// </summary>
    [Theory]
    [InlineData("", "The new folder needs a name.")]
    [InlineData("  Hats  ", null)]
    [InlineData("a|b", "Folder names can't contain \"|\".")]
    public void Folder_names_are_checked(string name, string? problem) =>
        Assert.Equal(problem, MovePlanValidator.FolderNameProblem(name));

    [Fact]
    public void Folder_names_are_measured_after_trimming()
    {
        // After trimming this is 63 characters and passes; 64 untrimmed characters fail.
        Assert.Null(MovePlanValidator.FolderNameProblem(" " + new string('x', 63) + " "));
        Assert.Equal("Folder names can be at most 63 characters.", MovePlanValidator.FolderNameProblem(new string('x', 64)));
    }

    [Fact]
    public void Locked_and_no_move_into_areas_are_kept()
    {
        var trash = Folder("Trash", type: "Trash");
        var inbox = Folder("Received", type: "Inbox");
        var inTrash = Folder("Old", trash.Id);
        var box = Folder("Box");
        var junk = Item("Junk", trash.Id);
        var gift = Item("Gift", inbox.Id);
        var snapshot = Snapshot([trash, inbox, inTrash, box], junk, gift);
        var folders = snapshot.Folders.ToDictionary(f => f.Id);

        string[] Check(PlannedMove move) => MovePlanValidator
            .Validate(MovePlan.CreateDraft(Guid.NewGuid(), 7, "Plan", [move]), snapshot).Select(p => p.Message).ToArray();

        // Items and folders inside Trash can't leave it, and Trash itself can't move. Received
        // accepts nothing, but its items may be moved out. CanMoveInto is false for a folder under
        // Trash and for an id missing from the folder map.
        Assert.Equal(["Nothing in \"Trash\" may be moved."], Check(new(0, MoveKind.Item, junk.Id, "Junk", trash.Id, box.Id)));
        Assert.Equal(["\"Trash\" is a system folder and can't be moved."], Check(new(0, MoveKind.Folder, trash.Id, "Trash", Root, box.Id)));
        Assert.Equal(["Nothing in \"Trash\" may be moved."], Check(new(0, MoveKind.Folder, inTrash.Id, "Old", trash.Id, box.Id)));
        Assert.Equal(["Nothing may be moved into \"Received\"."], Check(new(0, MoveKind.Folder, box.Id, "Box", Root, inbox.Id)));
        Assert.Empty(Check(new(0, MoveKind.Item, gift.Id, "Gift", inbox.Id, box.Id)));
        Assert.False(MovePlanValidator.CanMoveInto(inTrash.Id, folders));
        Assert.False(MovePlanValidator.CanMoveInto(Guid.NewGuid(), folders));
        Assert.True(MovePlanValidator.CanMoveInto(box.Id, folders));
    }

    [Fact]
    public void Moves_must_follow_the_folder_they_need()
    {
        var box = Folder("Box");
        var inner = Folder("Inner", box.Id);
        var hat = Item("Hat");
        var coat = Item("Coat");
        var later = Guid.NewGuid();
        // Moves 1, 3, 4 and 5 each break one ordering or location rule; move 2 is fine. The coat's
        // move names Box as its source while the snapshot has the coat in Root, which gives the
        // "no longer where the plan expects" message.
        var plan = MovePlan.CreateDraft(Guid.NewGuid(), 7, "Plan", [
            new PlannedMove(0, MoveKind.Item, hat.Id, "Hat", Root, later),
            new PlannedMove(0, MoveKind.CreateFolder, later, "Later", Root, Root),
            new PlannedMove(0, MoveKind.Folder, box.Id, "Box", Root, inner.Id),
            new PlannedMove(0, MoveKind.Folder, Root, "My Inventory", Root, box.Id),
            new PlannedMove(0, MoveKind.Item, coat.Id, "Coat", box.Id, Root),
        ]);

        var problems = MovePlanValidator.Validate(plan, Snapshot([box, inner], hat, coat)).Select(p => p.Message);

        Assert.Equal([
            "Its new target folder is created later in the plan.",
            "A folder can't be moved into itself or one of its own subfolders.",
            "The top-level inventory folder can't be moved.",
            "It is no longer where the plan expects. Refresh and build the plan again.",
        ], problems);
    }

    [Fact]
    public void Two_folder_moves_cannot_together_make_a_loop()
    {
        var a = Folder("A");
        var b = Folder("B");
        var sub = Folder("Sub", a.Id);
        // Each move is valid alone: A goes into B, and B into Sub. Once A is inside B, though, Sub
        // is under B, so the second move would close a loop and is the one reported.
        var plan = MovePlan.CreateDraft(Guid.NewGuid(), 7, "Plan", [
            new PlannedMove(0, MoveKind.Folder, a.Id, "A", Root, b.Id),
            new PlannedMove(0, MoveKind.Folder, b.Id, "B", Root, sub.Id),
        ]);

        var problem = Assert.Single(MovePlanValidator.Validate(plan, Snapshot([a, b, sub])));

        Assert.Equal((2, "A folder can't be moved into itself or one of its own subfolders."), (problem.Sequence, problem.Message));
    }

    [Fact]
    public void Patcher_applies_only_recorded_outcomes()
    {
        var box = Folder("Box");
        var sub = Folder("Sub", box.Id);
        var hat = Item("Hat");
        var coat = Item("Coat");
        var snapshot = Snapshot([box, sub], hat, coat);
        var made = Guid.NewGuid();
        var plan = MovePlan.CreateDraft(snapshot.Info.AgentId, 7, "Plan", [
            new PlannedMove(0, MoveKind.CreateFolder, made, "Made", box.Id, box.Id),
            new PlannedMove(0, MoveKind.Item, hat.Id, "Hat", Root, made),
            new PlannedMove(0, MoveKind.Item, coat.Id, "Coat", Root, box.Id),
            new PlannedMove(0, MoveKind.Folder, sub.Id, "Sub", box.Id, Root),
        ]);
        // Only the first two steps are Done; a Failed or Undone step must leave its object where
        // the snapshot had it.
        plan = plan with { Moves = [
            plan.Moves[0] with { Status = MoveStatus.Done },
            plan.Moves[1] with { Status = MoveStatus.Done },
            plan.Moves[2] with { Status = MoveStatus.Failed },
            plan.Moves[3] with { Status = MoveStatus.Undone },
        ] };

        var (patched, applied) = SnapshotPatcher.ApplyConfirmedMoves(snapshot, plan);

        Assert.Equal(2, applied);
        // The patched snapshot gets Id 0, marking it as not stored.
        Assert.Equal(0, patched.Info.Id);
        Assert.Equal(made, patched.Items.Single(i => i.Id == hat.Id).ParentId);
        Assert.Equal(Root, patched.Items.Single(i => i.Id == coat.Id).ParentId);
        Assert.Equal(box.Id, patched.Folders.Single(f => f.Id == sub.Id).ParentId);
        Assert.Equal(box.Id, patched.Folders.Single(f => f.Id == made).ParentId);
        // A second pass over the already patched snapshot applies nothing.
        Assert.Equal(0, SnapshotPatcher.ApplyConfirmedMoves(patched, plan).Applied);
    }
}
