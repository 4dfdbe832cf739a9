using System.Text.Json.Nodes;
using QualaLio.Core;

namespace QualaLio.Mcp;

/// <summary>
/// One page of items drawn from a snapshot: the snapshot, the total number of items, the
/// offset of this page, the offset of the next page (null when there is none) and the
/// <see cref="ItemEntry"/> rows of this page.
/// </summary>
public sealed record ItemPage(
    SnapshotRef Snapshot,
    int Total,
    int Offset,
    int? NextOffset,
    IReadOnlyList<ItemEntry> Items);
