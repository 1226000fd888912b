/*
 * Lists the three ways a collection row is shown in the listing.
 */
namespace ZalsaRen.Library.Models;

/// Classifies how a <see cref="Collection"/> row should be presented in the
/// unified Collection listing. The underlying CollectionItems table stores
/// rows from both school-fee flows and general income against the title-to-
/// chart registry, so the listing query derives a kind from whether FeeId is
/// set. The int values match the CASE alias emitted by the SQL.
public enum CollectionKind
{
    /// <summary>
    /// Fee is zero, so a row whose kind was never set reads as Fee.
    /// </summary>
    Fee = 0,
    Service = 1,
    Other = 2,

    /// <summary>The name the desktop's statements use for <see cref="Fee"/>.</summary>
    SchoolFee = Fee
}
