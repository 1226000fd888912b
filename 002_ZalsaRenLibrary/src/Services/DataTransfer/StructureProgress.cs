namespace ZalsaRen.Library.Services.DataTransfer;

/// <summary>Live progress for a structure import or export, as one step of the work completes.</summary>
/// <param name="Stage">Human-readable label for the step currently underway.</param>
/// <param name="Done">How many units of work within that step are complete.</param>
/// <param name="Total">How many units of work that step totals; <c>0</c> when unknown or not countable.</param>
public sealed record StructureProgress(string Stage, int Done, int Total)
{
    /// <summary>Progress through this step as a 0.0&#8211;1.0 fraction, or 0 when the total is unknown.</summary>
    public double Fraction => Total > 0 ? Math.Clamp((double)Done / Total, 0, 1) : 0;
}
