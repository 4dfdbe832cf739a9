using QualaLio.Core.Models;

namespace QualaLio.Core.Tree;

/// <summary>A folder node in the inventory tree with the items that live directly inside it.</summary>
public sealed class FolderNode
{
    public List<FolderNode> Folders { get; } = new();
    public List<InventoryItemRecord> Items { get; } = new();

    /// <summary>
    /// Only code in this assembly can create nodes.
    /// </summary>
    internal FolderNode(InventoryFolderRecord folder)
    {
        Folder = folder;
    }

    public InventoryFolderRecord Folder { get; }

    /// <summary>
    /// Set from outside; not recomputed when Items or Folders change.
    /// </summary>
    public int TotalItemCount { get; internal set; }
}
