/*
 * The orders a caller can choose for listing the class report card.
 */
namespace ZalsaRen.Library.Services.ReportCard;

/// <summary>The orders a class report card can be listed in.</summary>
public enum ReportCardSort
{
    Position,
    Name,
    Average,
}
