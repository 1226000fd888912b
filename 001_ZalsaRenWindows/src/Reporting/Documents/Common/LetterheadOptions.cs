/*
 * Four switches, all on by default, for the optional parts of the letterhead: the motto, the
 * contact lines, the registration and tax numbers, and the two delegations.
 */
using System.ComponentModel;

namespace ZalsaRen.Windows.Reporting.Documents.Common;

public sealed class LetterheadOptions
{
    [DisplayName("Show the motto")]
    public bool ShowMotto { get; set; } = true;

    [DisplayName("Show address, phone and email")]
    public bool ShowContacts { get; set; } = true;

    [DisplayName("Show registration and tax numbers")]
    public bool ShowRegistration { get; set; } = true;

    [DisplayName("Show regional and divisional delegations")]
    public bool ShowDelegations { get; set; } = true;
}
