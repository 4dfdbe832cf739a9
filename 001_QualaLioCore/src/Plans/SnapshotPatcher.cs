using QualaLio.Core.Models;

namespace QualaLio.Core.Plans;

/// <summary>
/// Turns a snapshot plus the moves that are known to have already happened into
/// a new snapshot to plan from, so the next plan can finish a move that stalled.
///
/// This is re-planning from recorded outcomes: only moves marked as done or
/// undone are applied, together with the folders the plan created.
/// </summary>
public static class SnapshotPatcher
{
    /// <summary>
    /// <paramref name="plan"/>'s finished moves (and the folders it created)
    /// applied to <paramref name="snapshot"/>. The second value is how many rows
    /// changed; it is zero when nothing was confirmed.
    /// </summary>
    public static (InventorySnapshot Snapshot, int Applied) ApplyConfirmedMoves(
        InventorySnapshot snapshot, MovePlan plan)
    {
        Dictionary<Guid, Guid> itemParents = [];
        Dictionary<Guid, Guid> folderParents = [];
        foreach (PlannedMove move in plan.Moves)
        {
            if (move.Kind == MoveKind.CreateFolder)
            {
                continue; // handled below: it is new, not a row to re-parent.
            }

            // Pending or failed moves give null and are left alone; an undone move counts as back
            // at its origin.
            Guid? landed = move.Status switch
            {
                MoveStatus.Done => move.ToFolderId,
                MoveStatus.Undone => move.FromFolderId,
                _ => null,
            };
            // Add throws on a repeated ObjectId, so a plan listing the same object twice fails
            // here.
            if (landed is { } folderId)
            {
                (move.Kind == MoveKind.Folder ? folderParents : itemParents).Add(move.ObjectId, folderId);
            }
        }

        int applied = 0;
        List<InventoryFolderRecord> folders = snapshot.Folders.Select(f =>
        {
            // Rows already at the recorded parent are not counted, so Applied counts only real
            // changes.
            if (!folderParents.TryGetValue(f.Id, out Guid parent) || f.ParentId == parent)
            {
                return f;
            }

            applied++;
            return f with { ParentId = parent };
        }).ToList();

        // Folders the plan created are not in the snapshot yet; add the ones
        // whose creation is confirmed.
        HashSet<Guid> known = folders.Select(f => f.Id).ToHashSet();
        // Skips Ids the snapshot already has, so patching twice does not add the same folder
        // again.
        foreach (PlannedMove create in plan.Moves.Where(m =>
            m.Kind == MoveKind.CreateFolder && m.Status == MoveStatus.Done && !known.Contains(m.ObjectId)))
        {
            folders.Add(new InventoryFolderRecord(
                create.ObjectId, create.ToFolderId, create.Name,
                "None", 1));
            applied++;
        }

        List<InventoryItemRecord> items = snapshot.Items.Select(i =>
        {
            if (!itemParents.TryGetValue(i.Id, out Guid parent) || i.ParentId == parent)
            {
                return i;
            }

            applied++;
            return i with { ParentId = parent };
        }).ToList();

        // Id 0 and a new timestamp mark the result as a fresh snapshot that has not been stored
        // yet.
        return (
            new InventorySnapshot(snapshot.Info with { Id = 0, TakenUtc = DateTime.UtcNow }, folders, items),
            applied);
    }
}
