namespace QualaLio.Core.Models;

/// <summary>The permission bits of the grid's permission masks.</summary>
[Flags]
public enum PermissionBits : uint
{
    Transfer = 0x2000,
    Modify = 0x4000,
    Copy = 0x8000,
}
