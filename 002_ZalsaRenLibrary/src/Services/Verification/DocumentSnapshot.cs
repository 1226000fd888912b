/*
 * Reads a document's stored JSON snapshot back into the caller's type, using the same camel-case
 * options that IssueAsync writes it with. An empty or malformed snapshot comes back as null.
 */
using System.Text.Json;

namespace ZalsaRen.Library.Services.Verification;

/// <summary>The reading end of <see cref="DocumentIssue.Snapshot"/>, shared by everything that prints one.</summary>
public static class DocumentSnapshot
{
    /// <summary>The reading end's options: camel-cased names, not indented.</summary>
    public static readonly JsonSerializerOptions Json =
        new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = false };

    /// <summary>
    /// Reads a snapshot back out, or says there was none to read — which is how every document signed before a
    /// snapshot existed looks, and also how a snapshot that is not valid JSON is treated.
    /// </summary>
    public static T? Read<T>(string? json) where T : class
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            // The JSON literal null also deserialises to null, so callers get one answer for
            // absent, broken and empty snapshots.
            return JsonSerializer.Deserialize<T>(json, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>
/// One subject's row on a signed bulletin, as it is kept in the document's snapshot.
/// </summary>
public sealed record SnapshotSubject(
    string Name,
    double? Mark,
    double? OutOf,
    int? Coefficient,
    string Grade,
    string Remark);
