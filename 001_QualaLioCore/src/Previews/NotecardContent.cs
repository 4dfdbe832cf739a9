using System.Collections.Generic;
using System.Text.Json;

namespace QualaLio.Core.Previews;

/// <summary>One embedded-item tag from a notecard body.</summary>
public sealed record EmbeddedItem(string Name, string InventoryType, string AssetType);

/// <summary>A notecard's cached body: the text without the embedded-item tags, plus the tags
/// in order.</summary>
public sealed record NotecardContent(string Text, IReadOnlyList<EmbeddedItem> EmbeddedItems)
{
    /// <summary>The cache encoding: UTF-8 JSON.</summary>
    public byte[] ToJson() => JsonSerializer.SerializeToUtf8Bytes(this, Json);

    /// <summary>Parse cache bytes; null when the bytes are not valid JSON for this shape.</summary>
    public static NotecardContent? FromJson(byte[] json)
    {
        // Only JsonException maps to null; a body that parses to JSON null also returns null.
        try { return JsonSerializer.Deserialize<NotecardContent>(json, Json); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, so ToJson and FromJson must
    /// share these options to round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
