/*
 * Tests item previews and their disk cache. ItemPreview follows a link one step to the item it
 * points at, and a link to a link resolves to nothing. PreviewCache keeps files within a byte
 * limit and drops the least recently used first. NotecardContent round-trips through JSON.
 */
using QualaLio.Core.Models;
using QualaLio.Core.Previews;
using static QualaLio.Core.Tests.Inventory;

namespace QualaLio.Core.Tests;

public class PreviewTests
{
    [Fact]
    public void Previews_and_saving_resolve_through_links()
    {
        var texture = Item("Wood", type: "Texture");
        var blank = Item("Blank", type: "Texture", asset: Guid.Empty);
        var card = Item("Card", type: "Notecard", asset: Guid.Empty);
        var noCopy = Item("Kept", perms: new PermissionSet(0, (uint)(PermissionBits.Modify | PermissionBits.Transfer), 0, 0, 0));
        var items = new[] { texture, blank, card }.ToDictionary(i => i.Id);
        InventoryItemRecord? Find(Guid id) => items.GetValueOrDefault(id);
        var link = Item("Wood link", type: "Texture", asset: texture.Id, link: true);
        var linkToLink = Item("Link link", type: "Texture", asset: link.Id, link: true);
        items[link.Id] = link;

        // A texture with an empty asset id, or an item of the wrong type, resolves to null.
        // Notecards are cached by item id and other items by asset id. Saving needs the owner's
        // Copy bit, which noCopy lacks.
        Assert.Equal(texture, ItemPreview.ResolveTexture(link, Find));
        Assert.Null(ItemPreview.ResolveTexture(linkToLink, Find));
        Assert.Null(ItemPreview.ResolveTexture(blank, Find));
        Assert.Null(ItemPreview.ResolveNotecard(texture, Find));
        Assert.Equal(card, ItemPreview.ResolveNotecard(card, Find));
        Assert.Equal(card.Id, ItemPreview.NotecardCacheKey(card));
        Assert.Equal(texture.AssetId, ItemPreview.NotecardCacheKey(texture));
        Assert.True(ItemPreview.CanSave(texture));
        Assert.False(ItemPreview.CanSave(noCopy));
    }

    [Fact]
    public void Cache_keeps_notecards_within_its_limit_dropping_the_least_recently_used()
    {
        var body = new NotecardContent("Hello", [new EmbeddedItem("Box", "Object", "Object")]);
        var json = body.ToJson();
        // The limit holds two entries. The sleeps space out the access times, and reading used
        // makes old the least recently used, so adding fresh evicts old.
        var cache = new PreviewCache(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), ".json", json.Length * 2);
        Guid old = Guid.NewGuid(), used = Guid.NewGuid(), fresh = Guid.NewGuid();

        cache.Put(used, json);
        Thread.Sleep(20);
        cache.Put(old, json);
        Thread.Sleep(20);
        Assert.NotNull(cache.TryGet(used));
        Thread.Sleep(20);
        cache.Put(fresh, json);

        Assert.Null(cache.TryGet(old));
        var read = NotecardContent.FromJson(cache.TryGet(used)!);
        Assert.Equal(body.Text, read!.Text);
        Assert.Equal(body.EmbeddedItems, read.EmbeddedItems);
        Assert.NotNull(cache.TryGet(fresh));
        // Bytes that are not JSON give null instead of throwing.
        Assert.Null(NotecardContent.FromJson("not json"u8.ToArray()));
        cache.Clear();
        Assert.Equal(0, cache.SizeBytes());
    }
}
