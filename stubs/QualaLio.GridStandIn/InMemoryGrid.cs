// A stand-in for the grid's inventory service, which can't be had here: an inventory held in
// memory, so move plans can run and be undone end to end without the world.
using QualaLio.Core.Models;
using QualaLio.Core.Plans;

namespace QualaLio.GridStandIn;

/// <summary>
/// An in-memory inventory, made from a snapshot, that moves items and folders and makes new
/// folders as the grid would. Every answer comes from its own state.
/// </summary>
public sealed class InMemoryGrid(InventorySnapshot snapshot) : IInventoryMover
{
    /// <summary>Each item's and folder's parent folder; the top-level folder's is null.</summary>
    private readonly Dictionary<Guid, Guid?> _parents = new(snapshot.Folders.Select(f => KeyValuePair.Create(f.Id, f.ParentId))
        .Concat(snapshot.Items.Select(i => KeyValuePair.Create(i.Id, (Guid?)i.ParentId))));

    /// <summary>The folder that holds the item or folder now, or null when there is none.</summary>
    public Guid? ParentOf(Guid id) => _parents.GetValueOrDefault(id);

    /// <summary>
    /// InTarget when the object stands in the move's target folder, InSource when it stands in its
    /// source, Elsewhere otherwise. A new folder's step names its parent as both, so it is InTarget
    /// once the folder stands there.
    /// </summary>
    public Task<LiveLocation> LocateAsync(PlannedMove move, CancellationToken ct)
    {
        var parent = ParentOf(move.ObjectId);
        return Task.FromResult(
            parent == move.ToFolderId ? LiveLocation.InTarget
            : parent == move.FromFolderId ? LiveLocation.InSource
            : LiveLocation.Elsewhere);
    }

    /// <summary>Puts the item or folder into the move's target folder.</summary>
    public Task MoveAsync(PlannedMove move, CancellationToken ct)
    {
        if (!_parents.ContainsKey(move.ObjectId) || !_parents.ContainsKey(move.ToFolderId))
        {
            throw new InvalidOperationException($"The inventory has no \"{move.Name}\" or no such target folder.");
        }

        _parents[move.ObjectId] = move.ToFolderId;
        return Task.CompletedTask;
    }

    /// <summary>Makes the step's folder, with its id, under its parent.</summary>
    public Task CreateFolderAsync(PlannedMove step, CancellationToken ct)
    {
        if (!_parents.ContainsKey(step.ToFolderId))
        {
            throw new InvalidOperationException($"The inventory has no parent folder for \"{step.Name}\".");
        }

        _parents[step.ObjectId] = step.ToFolderId;
        return Task.CompletedTask;
    }
}
