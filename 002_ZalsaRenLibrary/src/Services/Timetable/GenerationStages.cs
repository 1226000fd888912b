/*
 * Two enums: the effort level a caller picks, and the phase named in progress reports, with
 * Finished declared last.
 */
namespace ZalsaRen.Library.Services.Timetable;

/// <summary>How hard the generator works at improving a plan.</summary>
public enum GenerationEffort
{
    Quick,
    Balanced,
    Thorough,
}

/// <summary>The stage a generation run reports progress from.</summary>
public enum GenerationPhase
{
    Preparing,
    Placing,
    Improving,
    Finished,
}
