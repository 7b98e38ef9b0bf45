namespace LorreVex.Engine.Allocation;

/// <summary>One PFS status byte: how full the page is and how it is allocated.</summary>
public readonly record struct PfsEntry(byte Value)
{
    public bool Allocated => (Value & 0x40) != 0;
    public bool MixedExtent => (Value & 0x20) != 0;
    public bool IsIam => (Value & 0x10) != 0;
    public bool HasGhosts => (Value & 0x08) != 0;

    /// <summary>Fill level: 0 empty, 1 up to 50 %, 2 up to 80 %, 3 up to 95 %, 4 full.</summary>
    public int Fullness => Value & 0x07;

    public override string ToString() =>
        $"0x{Value:X2}: {(Allocated ? "allocated" : "not allocated")}" +
        (MixedExtent ? ", mixed extent" : "") + (IsIam ? ", IAM" : "") + (HasGhosts ? ", ghost records" : "") +
        $", {Fullness switch { 0 => "empty", 1 => "50% full", 2 => "80% full", 3 => "95% full", _ => "100% full" }}";
}
