/*
 * The columns a broadsheet can be sorted by; Position is the default.
 */
namespace ZalsaRen.Library.Services.Broadsheet;

public enum BroadsheetSort
{
    Position,
    Name,
    Average
}
