/*
 * Lists the possible results of checking for an application update.
 */
namespace ZalsaRen.Library.Models.Updates;

public enum UpdateAction
{
    UpToDate,
    Available,
    Required,
    Unknown
}
