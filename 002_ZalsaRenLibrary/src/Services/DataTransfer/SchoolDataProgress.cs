/*
 * Live progress of a school-data export or import: the stage ("database" or "files") and how many
 * of its units are done.
 */
namespace ZalsaRen.Library.Services.DataTransfer;

public sealed record SchoolDataProgress(string Stage, int Done, int Total)
{
    /// <summary>Progress through this stage from 0 to 100, or 0 when the total is unknown.</summary>
    public double Percent => Total > 0 ? Math.Clamp(Done * 100.0 / Total, 0, 100) : 0;
}
