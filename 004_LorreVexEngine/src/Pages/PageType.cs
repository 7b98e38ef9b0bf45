namespace LorreVex.Engine.Pages;

/// <summary>The page type byte of the page header (<c>m_type</c>, offset 1).</summary>
public enum PageType : byte
{
    Data = 1,
    Index = 2,
    TextMix = 3,
    TextTree = 4,
    Sort = 7,
    Gam = 8,
    Sgam = 9,
    Iam = 10,
    Pfs = 11,
    Boot = 13,
    FileHeader = 15,
    DiffMap = 16,
    MinLogMap = 17,
    /// <summary>Other names the readers use for the same types.</summary>
    MlMap = MinLogMap,
    LobData = TextMix,
    System = TextTree,
}
