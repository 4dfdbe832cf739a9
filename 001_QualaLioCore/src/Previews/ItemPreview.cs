using System;
using QualaLio.Core.Models;

namespace QualaLio.Core.Previews;

/// <summary>Preview eligibility for inventory items, resolving links to their targets.</summary>
public static class ItemPreview
{
    /// <summary>Whether an item is itself a texture; links never are.</summary>
    public static bool IsTexture(InventoryItemRecord item) =>
        !item.IsLink && item.AssetType == "Texture";

    /// <summary>Whether an item is itself a notecard; links never are.</summary>
    public static bool IsNotecard(InventoryItemRecord item) =>
        !item.IsLink && item.AssetType == "Notecard";

    /// <summary>A previewable texture resolved through links, or null when nothing can preview.</summary>
    public static InventoryItemRecord? ResolveTexture(
        InventoryItemRecord item, Func<Guid, InventoryItemRecord?> findItem)
    {
        // A link resolves through its AssetId, which holds the target item id; a texture with an
        // empty asset id has no image to fetch, so it is treated as not previewable.
        var target = Target(item, findItem);
        return target is not null && IsTexture(target) && target.AssetId != Guid.Empty ? target : null;
    }

    /// <summary>A previewable notecard resolved through links, or null when nothing can preview.</summary>
    public static InventoryItemRecord? ResolveNotecard(
        InventoryItemRecord item, Func<Guid, InventoryItemRecord?> findItem)
    {
        // Unlike textures, an empty asset id is allowed here, since NotecardCacheKey falls back to
        // the item id.
        var target = Target(item, findItem);
        return target is not null && IsNotecard(target) ? target : null;
    }

    /// <summary>The cache key for a notecard's stored asset body: the asset id when known,
    /// else the inventory item id.</summary>
    public static Guid NotecardCacheKey(InventoryItemRecord notecard) =>
        notecard.AssetId != Guid.Empty ? notecard.AssetId : notecard.Id;

    /// <summary>Whether the item can be saved: owner has Transfer, Modify and Copy.</summary>
    public static bool CanSave(InventoryItemRecord item) =>
        item.Permissions.OwnerCan(PermissionBits.Transfer | PermissionBits.Modify | PermissionBits.Copy);

    /// <summary>
    /// Only one hop is followed: a link whose target is itself a link yields a link, which
    /// IsTexture and IsNotecard then reject.
    /// </summary>
    private static InventoryItemRecord? Target(
        InventoryItemRecord item, Func<Guid, InventoryItemRecord?> findItem) =>
        item.IsLink ? findItem(item.AssetId) : item;
}
