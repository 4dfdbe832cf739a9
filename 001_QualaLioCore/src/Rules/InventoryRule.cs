namespace QualaLio.Core.Rules;

/// <summary>
/// A saved sorting rule: an item that matches all of the set conditions goes
/// to <c>TargetFolderId</c>, optionally into a <c>NewSubfolder</c> of it.
/// </summary>
public sealed record InventoryRule(
    string Name,
    Guid TargetFolderId,
    string? TypeLabel = null,
    Guid? CreatorId = null,
    string? NameContains = null,
    Guid? InsideFolderId = null,
    bool Enabled = true,
    string? NewSubfolder = null)
{
    /// <summary>
    /// False when no condition is set (a blank text counts as unset, as matching skips it); such a
    /// rule would otherwise match every item, so callers can use this to spot it.
    /// </summary>
    public bool HasCondition =>
        !string.IsNullOrWhiteSpace(TypeLabel) || CreatorId is not null || !string.IsNullOrWhiteSpace(NameContains) || InsideFolderId is not null;
}
