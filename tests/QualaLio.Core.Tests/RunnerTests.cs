/*
 * Tests drive MovePlanRunner against an InMemoryGrid and a SnapshotStore. Plans are built with
 * MovePlanBuilder, saved as approved, then run or undone. Each test checks the stored move
 * statuses and where the grid now puts each object. The nested Grid wrapper and CancelAfterFirst
 * inject ignored or throwing steps and cancellation partway through a run.
 */
using QualaLio.Core.Models;
using QualaLio.Core.Plans;
using QualaLio.Core.Storage;
using QualaLio.GridStandIn;
using static QualaLio.Core.Tests.Inventory;

namespace QualaLio.Core.Tests;

public class RunnerTests
{
    /// <summary>
    /// xUnit makes a new instance for every test, so each test gets fresh records, its own grid and
    /// its own database file.
    /// </summary>
    private readonly InventoryFolderRecord _box = Folder("Box");
    private readonly InventoryItemRecord _hat = Item("Hat");
    private readonly InventoryItemRecord _coat = Item("Coat");
    private readonly InventorySnapshot _snapshot;
    private readonly InMemoryGrid _grid;
    /// <summary>
    /// The random directory name keeps each test's database apart from the others.
    /// </summary>
    private readonly SnapshotStore _store = new(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "inventory.db"));

    public RunnerTests()
    {
        _snapshot = Snapshot([_box], _hat, _coat);
        _grid = new InMemoryGrid(_snapshot);
    }

    /// <summary>
    /// Zero waits and two confirmation attempts keep unconfirmed moves from stalling a test.
    /// </summary>
    private MovePlanRunner Runner(IInventoryMover? mover = null) =>
        new(_store, mover ?? _grid, TimeSpan.Zero, confirmAttempts: 2, confirmInterval: TimeSpan.Zero);

    /// <summary>Hat and coat into a new folder "New" inside Box (or the coat elsewhere), saved approved.</summary>
    private async Task<MovePlan> SavedPlan(Guid? coatTarget = null)
    {
        // The saved plan holds three moves in order: creating folder New inside Box, then the hat,
        // then the coat. Moves[0] is that folder step.
        var builder = new MovePlanBuilder(_snapshot);
        var made = builder.EnsureFolder(_box.Id, "New");
        builder.Add([new(MoveKind.Item, _hat.Id)], made);
        builder.Add([new(MoveKind.Item, _coat.Id)], coatTarget ?? made);
        // Saving returns the plan with its stored id, which the runner requires.
        return await _store.SaveMovePlanAsync(builder.ToPlan("Tidy") with { Status = PlanStatus.Approved }, default);
    }

    [Fact]
    public async Task An_approved_plan_runs_and_every_outcome_is_stored()
    {
        var plan = await SavedPlan();
        Assert.True(MovePlanRunner.CanRun(plan.Status));

        var ran = await Runner().RunAsync(plan);

        Assert.Equal(PlanStatus.Completed, ran.Status);
        Assert.All(ran.Moves, m => Assert.Equal(MoveStatus.Done, m.Status));
        Assert.All(ran.Moves, m => Assert.Equal(DateTimeKind.Utc, m.CompletedUtc!.Value.Kind));
        Assert.Equal((plan.AgentId, plan.CreatedUtc), (ran.AgentId, ran.CreatedUtc));
        // After the run, the folder step's ObjectId is the folder the grid actually made.
        var made = ran.Moves[0].ObjectId;
        Assert.Equal(_box.Id, _grid.ParentOf(made));
        Assert.Equal(made, _grid.ParentOf(_hat.Id));
        Assert.Equal(made, _grid.ParentOf(_coat.Id));
    }

    [Fact]
    public async Task A_finished_plan_is_undone_by_a_plan_of_inverse_moves()
    {
        var ran = await Runner().RunAsync(await SavedPlan());
        Assert.True(MovePlanRunner.CanUndo(ran));

        var (original, undo) = await Runner().UndoAsync(ran);

        // Undo inverts only the item moves, in reverse order: coat first, then hat. The folder
        // creation stays Done.
        Assert.Equal([_coat.Id, _hat.Id], undo.Moves.Select(m => m.ObjectId));
        Assert.Equal(PlanStatus.Completed, undo.Status);
        Assert.Equal(PlanStatus.Undone, original.Status);
        Assert.Equal([MoveStatus.Done, MoveStatus.Undone, MoveStatus.Undone], original.Moves.Select(m => m.Status));
        Assert.Equal(Root, _grid.ParentOf(_hat.Id));
        Assert.Equal(Root, _grid.ParentOf(_coat.Id));
        Assert.False(MovePlanRunner.CanUndo(original));
        // Once the plan is marked Undone it can't be undone again.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Runner().UndoAsync(original));
    }

    [Fact]
    public async Task An_item_moved_twice_is_marked_undone_only_for_the_inverses_that_confirmed()
    {
        // The hat goes Root→Box and then back Box→Root, so its final place is Root.
        var plan = await _store.SaveMovePlanAsync(MovePlan.CreateDraft(Guid.NewGuid(), 7, "Twice", [
            new PlannedMove(0, MoveKind.Item, _hat.Id, "Hat", Root, _box.Id),
            new PlannedMove(0, MoveKind.Item, _hat.Id, "Hat", _box.Id, Root),
        ]) with { Status = PlanStatus.Approved }, default);
        using var cancel = new CancellationTokenSource();

        // Undo runs the inverse of the second move first, which puts the hat back in Box.
        // Cancelling after that first report leaves the first move Done.
        var (original, _) = await Runner().UndoAsync(await Runner().RunAsync(plan), new CancelAfterFirst(cancel), cancel.Token);

        Assert.Equal([MoveStatus.Done, MoveStatus.Undone], original.Moves.Select(m => m.Status));
        Assert.Equal(_box.Id, _grid.ParentOf(_hat.Id));
    }

    [Fact]
    public async Task Unsaved_draft_and_unknown_plans_are_refused()
    {
        var plan = await SavedPlan();

        // Id 0 marks a plan that was never saved, and a Draft has not been approved; each is
        // refused with a different exception.
        await Assert.ThrowsAsync<ArgumentException>(() => Runner().RunAsync(plan with { Id = 0 }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => Runner().RunAsync(plan with { Status = PlanStatus.Draft }));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => _store.LoadMovePlanAsync(plan.Id + 1, default));
        Assert.Equal(PlanStatus.Approved, (await _store.LoadMovePlanAsync(plan.Id, default)).Status);
    }

    [Fact]
    public async Task A_move_whose_object_is_found_elsewhere_is_skipped()
    {
        var plan = await SavedPlan();
        // Moving the hat to Box beforehand means the runner finds it somewhere other than the
        // planned source, Root.
        await _grid.MoveAsync(new PlannedMove(0, MoveKind.Item, _hat.Id, "Hat", Root, _box.Id), default);

        var ran = await Runner().RunAsync(plan);

        Assert.Equal([MoveStatus.Done, MoveStatus.Skipped, MoveStatus.Done], ran.Moves.Select(m => m.Status));
        Assert.Equal(_box.Id, _grid.ParentOf(_hat.Id));
    }

    [Fact]
    public async Task Unconfirmed_steps_fail_and_moves_into_an_unmade_folder_are_skipped()
    {
        // The folder step is ignored and never confirmed, so it fails. The hat, bound for that
        // folder, is then skipped. The coat goes straight to Box, is also unconfirmed and fails,
        // yet the plan still counts as Completed.
        var ran = await Runner(new Grid(_grid, Throws: false)).RunAsync(await SavedPlan(_box.Id));

        Assert.Equal(PlanStatus.Completed, ran.Status);
        Assert.Equal([MoveStatus.Failed, MoveStatus.Skipped, MoveStatus.Failed], ran.Moves.Select(m => m.Status));
        Assert.Equal("Its new target folder couldn't be created.", ran.Moves[1].Error);
        Assert.StartsWith("The grid did not confirm the move.", ran.Moves[2].Error);
        Assert.Equal(Root, _grid.ParentOf(_coat.Id));
    }

    [Fact]
    public async Task A_move_that_cannot_be_driven_stops_the_run()
    {
        // The very first step throws, so the run stops, later moves stay Pending and the plan is
        // only partly completed.
        var ran = await Runner(new Grid(_grid, Throws: true)).RunAsync(await SavedPlan());

        Assert.Equal(PlanStatus.PartiallyCompleted, ran.Status);
        Assert.Equal([MoveStatus.Failed, MoveStatus.Pending, MoveStatus.Pending], ran.Moves.Select(m => m.Status));
        Assert.Equal("Stopped: The grid is down.", ran.Moves[0].Error);
    }

    [Fact]
    public async Task A_run_cancelled_between_moves_leaves_the_rest_pending()
    {
        // Cancellation fires after the folder step is reported, before the hat move starts, so the
        // hat stays at Root.
        using var cancel = new CancellationTokenSource();
        var progress = new CancelAfterFirst(cancel);

        var ran = await Runner().RunAsync(await SavedPlan(), progress, cancel.Token);

        Assert.Equal(PlanStatus.PartiallyCompleted, ran.Status);
        Assert.Equal([MoveStatus.Done, MoveStatus.Pending, MoveStatus.Pending], ran.Moves.Select(m => m.Status));
        Assert.Equal(Root, _grid.ParentOf(_hat.Id));
    }

    /// <summary>A grid that answers where things are but never carries out a step: it ignores it, or throws.</summary>
    private sealed record Grid(InMemoryGrid Inner, bool Throws) : IInventoryMover
    {
        /// <summary>
        /// Locations come from the real grid, so the runner sees every object where it actually is.
        /// </summary>
        public Task<LiveLocation> LocateAsync(PlannedMove move, CancellationToken ct) => Inner.LocateAsync(move, ct);

        public Task MoveAsync(PlannedMove move, CancellationToken ct) =>
            Throws ? throw new IOException("The grid is down.") : Task.CompletedTask;

        /// <summary>
        /// Folder creation goes through MoveAsync, so it is ignored or throws the same way a move
        /// does.
        /// </summary>
        public Task CreateFolderAsync(PlannedMove step, CancellationToken ct) => MoveAsync(step, ct);
    }

    /// <summary>Cancels the run once its first move is recorded.</summary>
    private sealed class CancelAfterFirst(CancellationTokenSource cancel) : IProgress<RunProgress>
    {
        public void Report(RunProgress value)
        {
            // Finished reaches 1 when the first step is recorded, so the cancellation lands before
            // the second step begins.
            if (value.Finished == 1)
            {
                cancel.Cancel();
            }
        }
    }
}
