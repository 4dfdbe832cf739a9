namespace QualaLio.Mcp;

/// <summary>
/// A normalized summary of one avatar the snapshot store holds at least one snapshot for.
/// </summary>
/// <param name="AgentId">The snapshot's agent id rendered as <see cref="System.Guid"/> text.</param>
/// <param name="Name">The avatar's display name as captured when the snapshot was taken.</param>
/// <param name="Grid">The grid login URI the snapshot was captured against.</param>
/// <param name="NewestSnapshotUtc">When the avatar's newest snapshot was taken, UTC.</param>
/// <param name="FolderCount">Folders recorded in the avatar's newest snapshot.</param>
/// <param name="ItemCount">Items recorded in the avatar's newest snapshot.</param>
/// <param name="SnapshotComplete">True when the avatar's newest snapshot reached fetch completion.</param>
public sealed record AvatarSummary(
    string AgentId,
    string Name,
    string Grid,
    DateTime NewestSnapshotUtc,
    int FolderCount,
    int ItemCount,
    bool SnapshotComplete);

/// <summary>
/// Metadata for one snapshot — enough to select it and to tell if it is the one queries land on.
/// </summary>
/// <param name="AgentId">The snapshot's agent id rendered as <see cref="System.Guid"/> text.</param>
/// <param name="AvatarName">The avatar's display name at snapshot time.</param>
/// <param name="TakenUtc">When the snapshot was taken, UTC.</param>
/// <param name="Complete">True when every folder listing finished.</param>
/// <param name="FolderCount">Folders the snapshot recorded.</param>
/// <param name="ItemCount">Items the snapshot recorded.</param>
public sealed record SnapshotRef(
    string AgentId,
    string AvatarName,
    DateTime TakenUtc,
    bool Complete,
    int FolderCount,
    int ItemCount);

/// <summary>
/// A top-level folder of a snapshot. Custom user folders and system categories both appear.
/// </summary>
/// <param name="Id">The folder id rendered as <see cref="global::System.Guid"/> text.</param>
/// <param name="Name">The folder name.</param>
/// <param name="System">True when the folder type reads as an inventory system category.</param>
/// <param name="CanMoveInto">Whether items can be moved into the folder.</param>
/// <param name="Subfolders">Subfolders beneath the folder.</param>
/// <param name="TotalItems">Items beneath the folder.</param>
/// <param name="SampleItems">A sample of item names from the folder, capped at the caller's sample limit.</param>
public sealed record TopFolder(
    string Id,
    string Name,
    bool System,
    bool CanMoveInto,
    int Subfolders,
    int TotalItems,
    IReadOnlyList<string> SampleItems);

/// <summary>
/// An (item type, count) pair for snapshot-wide aggregation.
/// </summary>
/// <param name="Type">The item type name.</param>
/// <param name="Count">How many items share that type.</param>
public sealed record TypeCount(string Type, int Count);

/// <summary>
/// A (creator, count) pair for snapshot-wide aggregation.
/// </summary>
/// <param name="CreatorId">The creator id rendered as <see cref="System.Guid"/> text.</param>
/// <param name="Creator">The creator's name.</param>
/// <param name="Count">How many items share that creator id.</param>
public sealed record CreatorCount(string CreatorId, string Creator, int Count);

/// <summary>
/// One item row of a page of items.
/// </summary>
/// <param name="Id">The item id rendered as <see cref="System.Guid"/> text.</param>
/// <param name="Name">The item name.</param>
/// <param name="Type">The item type name.</param>
/// <param name="CreatorId">The creator id rendered as <see cref="System.Guid"/> text.</param>
/// <param name="FolderId">The id of the folder holding the item, rendered as <see cref="System.Guid"/> text.</param>
public sealed record ItemEntry(
    string Id,
    string Name,
    string Type,
    string CreatorId,
    string FolderId);
