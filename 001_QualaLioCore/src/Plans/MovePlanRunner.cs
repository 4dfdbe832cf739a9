using QualaLio.Core.Storage;

namespace QualaLio.Core.Plans;

/// <summary>
/// Runs an approved plan one move at a time through <see cref="IInventoryMover"/>, and
/// undoes a finished one in reverse.
///
/// <para>It works against whatever mover it was given. Everything it does to the database
/// happens through <see cref="SnapshotStore"/>.</para>
/// </summary>
public sealed class MovePlanRunner
{
    private readonly SnapshotStore _store;
    private readonly IInventoryMover _mover;
    private readonly TimeSpan _pause;
    private readonly int _confirmAttempts;
    private readonly TimeSpan _confirmInterval;

    public MovePlanRunner(
        SnapshotStore store,
        IInventoryMover mover,
        TimeSpan? pauseBetweenMoves = null,
        int confirmAttempts = 8,
        TimeSpan? confirmInterval = null)
    {
        _store = store;
        _mover = mover;
        _confirmAttempts = confirmAttempts;

        _pause = pauseBetweenMoves ?? TimeSpan.FromMilliseconds(500);
        _confirmInterval = confirmInterval ?? TimeSpan.FromSeconds(1);
    }

    /// <summary>Whether a plan is in a state a run can start from.</summary>
    public static bool CanRun(PlanStatus status) =>
        status is PlanStatus.Approved or PlanStatus.Interrupted or PlanStatus.Cancelled;

    /// <summary>A finished run can be undone. A draft can't: nothing has been done yet.</summary>
    public static bool CanUndo(MovePlan plan) =>
        plan.Status is PlanStatus.Completed or PlanStatus.PartiallyCompleted
            && plan.Moves.Any(m => m.Status == MoveStatus.Done && m.Kind != MoveKind.CreateFolder);

    /// <summary>
    /// Runs the plan to the end, or until <paramref name="ct"/> is cancelled.
    ///
    /// <para>Cancellation is checked between moves; a move cancelled while it waits for the
    /// grid is recorded as <see cref="MoveStatus.Failed"/>. A run that stops leaves the plan
    /// <see cref="PlanStatus.PartiallyCompleted"/>, and the moves that never ran stay
    /// <see cref="MoveStatus.Pending"/>.</para>
    /// </summary>
    public async Task<MovePlan> RunAsync(
        MovePlan plan,
        IProgress<RunProgress>? progress = null,
        CancellationToken ct = default)
    {
        // An unsaved plan has Id 0; status and move writes are keyed by plan.Id, so there would be
        // no row for them to land on.
        if (plan.Id == 0)
        {
            throw new ArgumentException("Save the plan before running it.", nameof(plan));
        }
        if (!CanRun(plan.Status))
        {
            throw new InvalidOperationException(
                $"A {plan.Status} plan can't run. Approve it first.");
        }

        // Cancellation is checked between moves below, and every write here must still
        // land: arriving at a plan with its status left at Approved is worse than a slow
        // shutdown.
        await _store.SetPlanStatusAsync(plan.Id, PlanStatus.Running, CancellationToken.None);

        // Counters start from moves already settled by an earlier run, so a resumed run reports
        // progress over the whole plan, not just the remaining moves.
        var total = plan.Moves.Count;
        var done = plan.Moves.Count(m => m.Status == MoveStatus.Done);
        var skipped = plan.Moves.Count(m => m.Status == MoveStatus.Skipped);
        var failed = plan.Moves.Count(m => m.Status == MoveStatus.Failed);

        void Report(string? current) =>
            progress?.Report(new RunProgress(done + skipped + failed, total, done, skipped, failed, current));

        // Set by cancellation or by any exception; once true, the loop ends after the current
        // move's outcome is written, and the plan is left PartiallyCompleted.
        var stopped = false;

        // Folders the run couldn't create, by id. Every move that was meant to land in one of
        // them is skipped rather than tried.
        var missingFolders = plan.Moves
            .Where(m => m.Kind == MoveKind.CreateFolder
                && m.Status is not (MoveStatus.Pending or MoveStatus.Done))
            .Select(m => m.ObjectId)
            .ToHashSet();

        // Only Pending moves run, so resuming an Interrupted or Cancelled plan never repeats a
        // move already Done, Skipped or Failed.
        foreach (var move in plan.Moves.Where(m => m.Status == MoveStatus.Pending))
        {
            if (ct.IsCancellationRequested)
            {
                stopped = true;
                break;
            }

            Report(move.Name);

            MoveStatus status;
            string? message;
            try
            {
                // A move whose target is a folder that failed earlier in this run or in a previous
                // one is never driven.
                if (missingFolders.Contains(move.ToFolderId))
                {
                    status = MoveStatus.Skipped;
                    message = "Its new target folder couldn't be created.";
                }
                else
                {
                    (status, message) = await RunOneAsync(move, ct);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // The run was cancelled part way through: this move never confirmed, so leave
                // it Failed and stop. CancellationToken.None on the record below still lets it
                // be written.
                status = MoveStatus.Failed;
                message = "Cancelled before the grid confirmed the move. Refresh to see where it is.";
                stopped = true;
            }
            catch (Exception e)
            {
                // A move that can't be driven is recorded as Failed and stops the run.
                message = "Stopped: " + e.Message;
                status = MoveStatus.Failed;
                stopped = true;
            }

            // Written with CancellationToken.None so a cancelled run still records this move's
            // outcome before stopping.
            await _store.SetMoveStatusAsync(plan.Id, move.Sequence, status, message,
                CancellationToken.None);

            switch (status)
            {
                case MoveStatus.Done: done++; break;
                case MoveStatus.Skipped: skipped++; break;
                // Failed is the only other status produced above, so everything else counts as
                // failed.
                default: failed++; break;
            }

            // Adding the folder here covers moves later in this same run that target it, not just
            // folders recorded as failed on earlier runs.
            if (move.Kind == MoveKind.CreateFolder && status != MoveStatus.Done)
            {
                missingFolders.Add(move.ObjectId);
            }

            Report(null);

            if (stopped)
            {
                break;
            }

            // Give the grid a beat to settle before the next dialog is opened.
            await Task.Delay(_pause, CancellationToken.None);
        }

        // A plan that was stopped is only partially completed; otherwise it is completed.
        var nextStatus = stopped ? PlanStatus.PartiallyCompleted : PlanStatus.Completed;
        // If cancellation arrives after the last move, stopped stays false and the plan is marked
        // Completed.
        await _store.SetPlanStatusAsync(plan.Id, nextStatus, CancellationToken.None);

        // The plan is reloaded so the caller sees the statuses as stored, not the stale in-memory
        // moves passed in.
        return await _store.LoadMovePlanAsync(plan.Id, CancellationToken.None);
    }

    private async Task<(MoveStatus Status, string? Message)> RunOneAsync(
        PlannedMove move, CancellationToken ct)
    {
        if (move.Kind == MoveKind.CreateFolder)
        {
            return await CreateOneAsync(move, ct);
        }

        // Re-read the grid before driving it: a player may have moved an item themselves
        // while the plan was approved, and acting on that would be the same kind of blind
        // move the plan exists to prevent.
        var location = await _mover.LocateAsync(move, ct);

        if (location == LiveLocation.InTarget)
        {
            return (MoveStatus.Skipped, "Already in the target folder.");
        }
        // Skipped rather than moved: an item in neither the expected source nor the target is left
        // where the player put it.
        if (location == LiveLocation.Elsewhere)
        {
            return (MoveStatus.Skipped,
                "Not where the plan expected; it was moved or removed since. Left alone.");
        }

        await _mover.MoveAsync(move, ct);

        // Only the grid row is authoritative, so it decides whether the move landed.
        for (var attempt = 0; attempt < _confirmAttempts; attempt++)
        {
            // The delay comes before each check, so with the defaults a move has about 8 seconds
            // (8 × 1 s) to show up; a confirmAttempts of 0 or less fails every move without
            // checking.
            await Task.Delay(_confirmInterval, ct);

            if (await _mover.LocateAsync(move, ct) == LiveLocation.InTarget)
            {
                return (MoveStatus.Done, null);
            }
        }

        // The grid never shows the move. Failed rather than Done: a player acting on the
        // report must be able to trust it.
        var why = _mover.LastMoveWarning;

        // The service warning is appended only when the mover reports one.
        return (MoveStatus.Failed,
            "The grid did not confirm the move. Refresh to see where it is."
            + (why is null ? "" : " The inventory service said: " + why));
    }

    private async Task<(MoveStatus Status, string? Message)> CreateOneAsync(
        PlannedMove step, CancellationToken ct)
    {
        // A folder that's already there needs nothing done.
        if (await _mover.LocateAsync(step, ct) == LiveLocation.InTarget)
        {
            return (MoveStatus.Done, null);
        }

        await _mover.CreateFolderAsync(step, ct);

        // Same question as an item's move, asked the same way: did the grid answer?
        for (var attempt = 0; attempt < _confirmAttempts; attempt++)
        {
            await Task.Delay(_confirmInterval, ct);

            if (await _mover.LocateAsync(step, ct) == LiveLocation.InTarget)
            {
                return (MoveStatus.Done, null);
            }
        }

        // Failed, not Done, for the same reason an item's unconfirmed move is: everything
        // planned for this folder has nowhere to go, and the next run will be told so.
        return (MoveStatus.Failed,
            "The grid did not confirm the new folder, so nothing was moved into it.");
    }

    /// <summary>
    /// Undoes a finished or partially finished plan by writing its inverse as a new plan,
    /// saving it approved and running it.
    ///
    /// <para>It runs through the same checks as any other: an item that's already back where
    /// the original left it is skipped, anything else the grid won't confirm is reported.</para>
    /// </summary>
    public async Task<(MovePlan Original, MovePlan Undo)> UndoAsync(
        MovePlan original,
        IProgress<RunProgress>? progress = null,
        CancellationToken ct = default)
    {
        if (!CanUndo(original))
        {
            throw new InvalidOperationException("This plan has no completed moves to undo.");
        }

        // Inverses run newest first, and each swaps FromFolderId and ToFolderId, so an item moved
        // twice goes back through the same steps in reverse.
        var inverses = original.Moves
            .Where(m => m.Status == MoveStatus.Done && m.Kind != MoveKind.CreateFolder)
            .OrderByDescending(m => m.Sequence)
            .Select(m => m with { FromFolderId = m.ToFolderId, ToFolderId = m.FromFolderId })
            .ToList();

        // An undo plan doesn't remove folders: CreateFolder moves are left out above.
        var undoPlan = MovePlan.CreateDraft(
            original.AgentId,
            original.SnapshotId,
            "Undo: " + original.Name,
            inverses) with
        {
            Status = PlanStatus.Approved,
        };

        // The undo is saved before running because RunAsync rejects a plan whose Id is still 0.
        var saved = await _store.SaveMovePlanAsync(undoPlan, CancellationToken.None);
        var completed = await RunAsync(saved, progress, ct);

        // Mark each original move as undone only once its own inverse has actually confirmed: the
        // undo plan numbers its moves in the order of inverses, so an inverse's Sequence names its
        // original even when one item was moved twice.
        var undoneSequences = completed.Moves
            .Where(m => m.Status == MoveStatus.Done)
            .Select(m => inverses[m.Sequence - 1].Sequence)
            .ToHashSet();

        foreach (var move in original.Moves.Where(
                     m => m.Status == MoveStatus.Done && undoneSequences.Contains(m.Sequence)))
        {
            await _store.SetMoveStatusAsync(original.Id, move.Sequence, MoveStatus.Undone, null,
                CancellationToken.None);
        }

        // The original becomes Undone only when every inverse confirmed; a Skipped inverse leaves
        // it in its finished state, with only the confirmed moves marked Undone.
        if (completed.Moves.All(m => m.Status == MoveStatus.Done))
        {
            await _store.SetPlanStatusAsync(original.Id, PlanStatus.Undone, CancellationToken.None);
        }

        return (await _store.LoadMovePlanAsync(original.Id, CancellationToken.None), completed);
    }
}
