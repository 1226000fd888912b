/*
 * Looks up translated report strings. Contains checks that a key exists, and Get returns its text
 * in one language.
 */
namespace ZalsaRen.Windows.Reporting.Core.Expressions;

/// <summary>
/// The translated strings a report template reads by key.
/// </summary>
public interface IReportStrings
{
    bool Contains(string key);

    string Get(string key, string language);
}
