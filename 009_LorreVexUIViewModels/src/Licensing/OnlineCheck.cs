namespace LorreVex.Licensing;

/// <summary>What the licence server said about a purchase code when it was checked again.</summary>
public enum OnlineCheck
{
    /// <summary>The server confirmed the activation.</summary>
    Valid,
    /// <summary>The server withdrew the activation; the local licence is to be removed.</summary>
    Revoked,
    /// <summary>No answer, or an answer that neither confirms nor withdraws it.</summary>
    Unknown,
}
