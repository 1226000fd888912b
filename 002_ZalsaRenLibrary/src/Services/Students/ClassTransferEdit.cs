/*
 * Defines one positional, immutable record type with value-based equality.
 */
#nullable enable 
namespace ZalsaRen.Library.Services.Students;

/// <summary>
/// Delete defaults to false when omitted; Link may be null.
/// </summary>
internal sealed record ClassTransferEdit(
    string Table,
    long Id,
    long? Link,
    bool Delete = false
);
