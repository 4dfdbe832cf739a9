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
    /// False when no condition is set; such a rule would otherwise match every item, so callers can
    /// use this to spot it.
    /// </summary>
    public bool HasCondition =>
        TypeLabel is not null || CreatorId is not null || NameContains is not null || InsideFolderId is not null;
}
