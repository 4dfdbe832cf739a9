using System;
using System.Collections.Generic;
using System.Linq;
using QualaLio.Core.Models;

namespace QualaLio.Core.Plans;

/// <summary>
/// Builds up list of moves so user can drag objects and move plan.
/// </summary>
public sealed class MovePlanBuilder
{
    /// <summary>
    /// Kept whole so the plan carries the snapshot's agent and snapshot ids and validation runs
    /// against the same data.
    /// </summary>
    private readonly InventorySnapshot _snapshot;
    private readonly Dictionary<Guid, InventoryFolderRecord> _folders;
    private readonly Dictionary<Guid, InventoryItemRecord> _items;
    private readonly List<PlannedMove> _moves = new();

    public MovePlanBuilder(InventorySnapshot snapshot)
    {
        _snapshot = snapshot;
        // ToDictionary throws on a duplicate id, so a snapshot must hold each folder and item id
        // once.
        _folders = snapshot.Folders.ToDictionary(f => f.Id);
        _items = snapshot.Items.ToDictionary(i => i.Id);
    }

    public IReadOnlyList<PlannedMove> Moves => _moves;

    /// <summary>
    /// Add objects to the plan's move into target folder. returns added count.
    /// </summary>
    public int Add(IEnumerable<MoveSource> sources, Guid targetFolderId)
    {
        var added = 0;
        foreach (var source in sources)
        {
            // Unknown ids, and folders with no parent, give null and are skipped, so root folders
            // can never be moved.
            PlannedMove? move = source.Kind switch
            {
                MoveKind.Item when _items.TryGetValue(source.Id, out var i) =>
                    new PlannedMove(0, MoveKind.Item, i.Id, i.Name, i.ParentId, targetFolderId),
                MoveKind.Folder when _folders.TryGetValue(source.Id, out var f) && f.ParentId is { } parent =>
                    new PlannedMove(0, MoveKind.Folder, f.Id, f.Name, parent, targetFolderId),
                _ => null
            };
            // Sequence starts at 0 here; Renumber gives the real step numbers once the loop ends.
            if (move is null)
                continue;

            // Remove any pending move for this object first.
            _moves.RemoveAll(m => m.ObjectId == move.ObjectId);

            // Skip if target is current parent if exactly match.
            if (move.FromFolderId == targetFolderId)
                continue;

            // A move to the current parent is not re-added, so dropping an object back where it
            // was cancels its pending move.
            _moves.Add(move);
            added++;
        }

        // Removed moves may have been the last users of a new folder, so unused new folders get
        // dropped here.
        Renumber();
        return added;
    }

    public bool Remove(Guid objectId)
    {
        // removing a new folder has to remove its moves and anything parented underneath it.
        var queue = new Queue<Guid>(new[] { objectId });
        // The queue walks down through nested new folders, so removing one folder drops every move
        // into it and every new folder within it.
        var removed = false;
        while (queue.TryDequeue(out var id))
        {
            foreach (var move in _moves.Where(m => m.ObjectId == id).ToList())
            {
                _moves.Remove(move);
                removed = true;
                if (move.Kind == MoveKind.CreateFolder)
                {
                    // The folder's own create step targets its parent, not itself; the id check
                    // keeps it out of the queue.
                    foreach (var child in _moves.Where(m => m.ToFolderId == id && m.ObjectId != id))
                        queue.Enqueue(child.ObjectId);
                }
            }
        }

        Renumber();
        return removed;
    }

    public void Clear() => _moves.Clear();

    /// <summary>
    /// Every folder the plan is about to make, in plan order.
    /// </summary>
    public IEnumerable<PlannedMove> NewFolders => _moves.Where(m => m.Kind == MoveKind.CreateFolder);

    /// <summary>
    /// Get a saveable plan, from the drag builder.
    /// </summary>
    public MovePlan ToPlan(string name) => MovePlan.CreateDraft(
        _snapshot.Info.AgentId, _snapshot.Info.Id, name, _moves);

    /// <summary>
    /// Validate the plan. An empty plan has no problems.
    /// </summary>
    public IReadOnlyList<PlanProblem> Validate(string name = "Move plan")
        => _moves.Count == 0 ? Array.Empty<PlanProblem>() : MovePlanValidator.Validate(ToPlan(name), _snapshot);

    /// <summary>
    /// Determine which folders can be moved to.
    /// </summary>
    public IEnumerable<InventoryFolderRecord> AllowedTargets()
        => _snapshot.Folders.Where(f => MovePlanValidator.CanMoveInto(f.Id, _folders));

    /// <summary>
    /// Make sure a folder exists to move things into. If name already exists, reuse it. Helps avoid unnecessary folder creation. If it doesn't exist, make a new folder and return that id.
    /// </summary>
    public Guid EnsureFolder(Guid parentId, string name)
    {
        var trimmed = name.Trim();

        // Re-use folder if it already exists.
        var existing = _snapshot.Folders.FirstOrDefault(f => f.ParentId == parentId && Same(f.Name, trimmed));
        // The snapshot's existing folder takes precedence over a pending create with the same
        // name.
        if (existing is not null)
            return existing.Id;
        // Re-use a new folder this plan already makes under the same parent.
        var pending = _moves.FirstOrDefault(m => m.Kind == MoveKind.CreateFolder && m.ToFolderId == parentId && Same(m.Name, trimmed));
        if (pending is not null)
            return pending.ObjectId;

        var id = Guid.NewGuid();
        // A create step's source and target are both the parent, so it is never seen as a move
        // into the new folder itself.
        _moves.Add(new PlannedMove(0, MoveKind.CreateFolder, id, trimmed, parentId, parentId));

        // No renumber here: the new folder has no users yet and would be dropped at once.
        return id;
    }

    // Helpers
    internal static bool Same(string a, string b)
        => string.Equals(a.Trim(), b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Drop new folders nothing uses, put folder creation first and renumber the steps.
    /// </summary>
    private void Renumber()
    {
        // Drop new folders that no remaining move uses; dropping one can leave a
        // new folder inside it unused, so repeat until nothing more goes.
        int removed;
        do
        {
            // Example: A holds new folder B, B holds one item. Removing the item drops B first,
            // then A on the next pass.
            removed = _moves.RemoveAll(m => m.Kind == MoveKind.CreateFolder && !ReferencedDeeper(m.ObjectId));
        }
        while (removed > 0);

        // Creates go first so each new folder exists before any step moves something into it.
        var ordered = _moves.Where(m => m.Kind == MoveKind.CreateFolder).Concat(_moves.Where(m => m.Kind != MoveKind.CreateFolder)).ToList();
        _moves.Clear();
        
        // sequence numbers are used for ordering.
        for (var i = 0; i < ordered.Count; i++)
            _moves.Add(ordered[i] with { Sequence = i + 1 });
    }

    /// <summary>
    /// Check if any other move uses the folder as its target.
    /// </summary>
    private bool ReferencedDeeper(Guid id)
        => _moves.Any(m => m.Kind != MoveKind.CreateFolder ? m.ToFolderId == id : m.ToFolderId == id && m.ObjectId != id);
}
