/*
 * Builds small inventories for the tests. Folders and items default to the shared Root, and
 * Snapshot always puts the root folder first, with snapshot id 7. Root is created once per test
 * run, so every snapshot the tests build shares the same top-level folder id.
 */
using QualaLio.Core.Models;

namespace QualaLio.Core.Tests;

/// <summary>Small inventories for the tests: a root folder, and folders and items made on it.</summary>
internal static class Inventory
{
    public static readonly Guid Root = Guid.NewGuid();
    /// <summary>
    /// The second and fifth masks (owner and next owner) have every bit set; the other three are
    /// zero.
    /// </summary>
    public static readonly PermissionSet FullPerms = new(0xFFFFFFFF, 0xFFFFFFFF, 0, 0, 0xFFFFFFFF);

    public static InventoryFolderRecord Folder(string name, Guid? parent = null, string type = "None") =>
        new(Guid.NewGuid(), parent ?? Root, name, type, 1);

    public static InventoryItemRecord Item(string name, Guid? parent = null, string type = "Object",
        Guid? asset = null, Guid? creator = null, bool link = false, PermissionSet? perms = null) =>
        new(Guid.NewGuid(), parent ?? Root, name, type, asset ?? Guid.NewGuid(), link, creator ?? Guid.Empty,
            DateTime.UtcNow, perms ?? FullPerms);

    public static InventorySnapshot Snapshot(IEnumerable<InventoryFolderRecord> folders, params InventoryItemRecord[] items) =>
        new(new SnapshotInfo(7, Guid.NewGuid(), Root, DateTime.UtcNow),
            [new InventoryFolderRecord(Root, null, "My Inventory", "RootInventory", 1), .. folders], items);
}
