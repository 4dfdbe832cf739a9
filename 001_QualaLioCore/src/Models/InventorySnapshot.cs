namespace QualaLio.Core.Models;

/// <summary>One stored copy of an avatar's inventory: its folders and items as they stood when it was taken.</summary>
public sealed record InventorySnapshot(
    SnapshotInfo Info,
    IReadOnlyList<InventoryFolderRecord> Folders,
    IReadOnlyList<InventoryItemRecord> Items);

/// <summary>Which avatar a snapshot belongs to, its top-level folder, and when it was taken. Id 0 is a snapshot not stored yet.</summary>
public sealed record SnapshotInfo(long Id, Guid AgentId, Guid RootFolderId, DateTime TakenUtc);

/// <summary>
/// One inventory folder. <see cref="PreferredType"/> names the folder's type ("None" for the user's own
/// folders, "Outfit", "Trash", ...); a null <see cref="ParentId"/> marks the top-level folder.
/// </summary>
public sealed record InventoryFolderRecord(Guid Id, Guid? ParentId, string Name, string PreferredType, int Version);

/// <summary>
/// One inventory item. <see cref="AssetType"/> names the asset's type ("Texture", "Notecard", ...); for a
/// link, <see cref="AssetId"/> is the id of the item it points to.
/// </summary>
public sealed record InventoryItemRecord(
    Guid Id,
    Guid ParentId,
    string Name,
    string AssetType,
    Guid AssetId,
    bool IsLink,
    Guid CreatorId,
    DateTime CreatedUtc,
    PermissionSet Permissions);
