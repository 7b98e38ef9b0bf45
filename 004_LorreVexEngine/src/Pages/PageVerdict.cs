namespace LorreVex.Engine.Pages;

/// <summary>Reason and score accompanying a <see cref="PageState"/>; display-path material.</summary>
public readonly record struct PageVerdict(
    PageState State,
    PageHeader Header,
    double Entropy,
    string? Detail = null)
{
    /// <summary>True when <see cref="Header"/> came from a page that passed the header sanity checks.</summary>
    public bool HasUsableHeader => State is PageState.Valid or PageState.ChecksumMismatch
        or PageState.StructureError or PageState.Misplaced;
}
