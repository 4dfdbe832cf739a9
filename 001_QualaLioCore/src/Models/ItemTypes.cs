namespace QualaLio.Core.Models;

/// <summary>The item types as residents name them.</summary>
public static class ItemTypes
{
    /// <summary>The item's type label: its asset type, in the words residents use ("LSLText" is a "Script").</summary>
    public static string Label(InventoryItemRecord item) => item.AssetType switch
    {
        "LSLText" => "Script",
        "Bodypart" => "Body part",
        "CallingCard" => "Calling card",
        var other => other,
    };
}
