namespace LorreVex.Core;

/// <summary>How far a long job has come: a stage text and the done and total counts.</summary>
public sealed record WorkProgress(string Stage, long Done, long Total)
{
    public double Fraction => Total <= 0 ? 0 : Math.Clamp((double)Done / Total, 0, 1);
}
