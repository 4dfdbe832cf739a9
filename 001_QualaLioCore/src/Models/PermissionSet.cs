namespace QualaLio.Core.Models;

/// <summary>
/// The permission masks of one inventory object, as the server reports them.
///
/// Each mask is a combination of <see cref="PermissionBits"/>.
/// </summary>
public readonly record struct PermissionSet(uint Base, uint Owner, uint Group, uint Everyone, uint NextOwner)
{
    /// <summary>Whether the owner's own mask includes <paramref name="bits"/>.</summary>
    public bool OwnerCan(PermissionBits bits) => (Owner & (uint)bits) == (uint)bits;

    /// <summary>Whether the next owner's mask includes <paramref name="bits"/>.</summary>
    public bool NextOwnerCan(PermissionBits bits) => (NextOwner & (uint)bits) == (uint)bits;

    /// <summary>What the owner can do with the object, for display.</summary>
    public string OwnerSummary => Summarize(Owner);

    /// <summary>What the next owner can do with the object, for display.</summary>
    public string NextOwnerSummary => Summarize(NextOwner);

    /// <summary>
    /// With Copy and Transfer set but not Modify, the result is "Copy / no mod / Trans".
    /// </summary>
    public static string Summarize(uint mask)
    {
        return string.Join(" / ", Pieces());

        string[] Pieces()
        {
            return
            [
                Is(PermissionBits.Copy, "Copy"),
                Is(PermissionBits.Modify, "Mod"),
                Is(PermissionBits.Transfer, "Trans"),
            ];

            // Any overlapping bit counts, unlike OwnerCan, which needs every bit of a multi-bit
            // flag.
            string Is(PermissionBits bit, string name) =>
                (mask & (uint)bit) != 0 ? name : "no " + name.ToLowerInvariant();
        }
    }
}
