using System.Buffers.Binary;

namespace LorreVex.Engine.Pages;

public enum PageState : byte
{
    /// <summary>
    /// Value 0, so an unassigned PageState reads as Valid.
    /// </summary>
    Valid,
    Empty,
    ChecksumError,
    StructureError,
    Misplaced,
    EncryptedLooking,
    Damaged,
    Unreadable,
}
