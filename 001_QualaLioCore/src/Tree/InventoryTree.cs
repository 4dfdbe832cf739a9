using System;
using System.Collections.Generic;
using System.Linq;
using QualaLio.Core.Models;

namespace QualaLio.Core.Tree;

/// <summary>
/// Immutable tree built from DB snapshot.
/// </summary>
public sealed class InventoryTree
{
    internal InventoryTree(FolderNode root,
                           IReadOnlyList<FolderNode> orphanFolders,
                           IReadOnlyList<InventoryItemRecord> orphanItems)
    {
        Root = root;
        OrphanFolders = orphanFolders;
        OrphanItems = orphanItems;
    }

    /// <summary>Root folder as defined in Locations.</summary>
    public FolderNode Root { get; }

    /// <summary>
    /// Top-level folders whose ParentId does not resolve to any folder
    /// (treat as roots so the tree is complete).
    /// </summary>
    public IReadOnlyList<FolderNode> OrphanFolders { get; }

    /// <summary>Items whose ParentId does not resolve to any folder.</summary>
    public IReadOnlyList<InventoryItemRecord> OrphanItems { get; }

    /// <summary>
    /// Builds the tree. Folders not reachable from the root via ParentId
    /// chains are collected into OrphanFolders (treated as top-level).
    /// Items whose parent isn't in the folder dictionary go to OrphanItems.
    /// </summary>
    public static InventoryTree Build(InventorySnapshot snapshot)
    {
        // ToDictionary throws if two folders share an Id.
        var folderById = snapshot.Folders.ToDictionary(f => f.Id, f => new FolderNode(f));

        if (!folderById.TryGetValue(snapshot.Info.RootFolderId, out var root))
            throw new InvalidOperationException("Snapshot does not contain its root folder.");

        var orphanFolders = new List<FolderNode>();

        foreach (var node in folderById.Values)
        {
            if (node == root) continue;
            // A folder naming itself as parent would be its own child and could never be reached
            // from a root, so it is filed as an orphan instead.
            if (node.Folder.ParentId is { } pid && pid != node.Folder.Id && folderById.TryGetValue(pid, out var parent))
                parent.Folders.Add(node);
            else
                orphanFolders.Add(node);
        }

        var orphanItems = new List<InventoryItemRecord>();
        foreach (var item in snapshot.Items)
        {
            // An item whose parent is missing from the folder set lands in OrphanItems, even when
            // that parent would be the root.
            if (folderById.TryGetValue(item.ParentId, out var owner))
                owner.Items.Add(item);
            else
                orphanItems.Add(item);
        }

        // Sort children alphabetically.
        var comparer = StringComparer.CurrentCultureIgnoreCase;
        foreach (var node in folderById.Values)
        {
            // Sorting happens only after every child has been added, so the order holds no matter
            // how the snapshot rows are ordered.
            node.Folders.Sort((a, b) => comparer.Compare(a.Folder.Name, b.Folder.Name));
            node.Items.Sort((a, b) => comparer.Compare(a.Name, b.Name));
        }

        // Compute total counts bottom-up without relying on tree shape (handles orphans).
        // First, walk from root and count items/folders reachable through Folders.
        var visited = new HashSet<Guid>();
        CountItems(root, visited);

        // Then count any remaining nodes (e.g. orphan subtrees where the top of the chain
        // has no parent in this folder set, and thus no entry in any Folders list).
        foreach (var f in orphanFolders)
        {
            // The root is counted first, so an orphan already reached by that walk is skipped
            // rather than counted a second time.
            CountItems(f, visited);
        }

        // Anything still unvisited (should be rare) gets its count computed last.
        foreach (var node in folderById.Values)
        {
            // Folders reached here sit on a ParentId cycle that has no link to the root or to any
            // orphan. Their child lists are cleared, so their count covers only their own items.
            if (visited.Add(node.Folder.Id))
            {
                node.Folders.Clear();
                node.TotalItemCount = node.Items.Count;
                orphanFolders.Add(node);
            }
        }

        // Sort orphan folders A-Z
        orphanFolders.Sort((a, b) => comparer.Compare(a.Folder.Name, b.Folder.Name));

        return new InventoryTree(root, orphanFolders, orphanItems);
    }

    // Iterative DFS — avoids StackOverflow on deeply nested snapshots.
    private static void CountItems(FolderNode start, HashSet<Guid> visited)
    {
        var stack = new Stack<(FolderNode node, bool postVisit)>();
        stack.Push((start, false));

        while (stack.Count > 0)
        {
            var (node, postVisit) = stack.Pop();

            if (postVisit)
            {
                // Children are pushed after the post-visit entry, so they pop first and their
                // totals are final before this sum. Example: 2 own items plus children totalling 3
                // and 4 gives 9.
                node.TotalItemCount = node.Items.Count + node.Folders.Sum(f => f.TotalItemCount);
                continue;
            }

            // The visited check stops the walk from looping forever on a ParentId cycle that leads
            // back into the subtree.
            if (!visited.Add(node.Folder.Id))
                continue;

            stack.Push((node, true));

            foreach (var child in node.Folders)
                stack.Push((child, false));
        }
    }
}
