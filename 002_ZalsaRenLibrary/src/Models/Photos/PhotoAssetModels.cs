/*
 * The photo catalogue's rows and answers: one photoassets row, the result of a save or delete, and
 * a page of the change feed ordered by Seq.
 */
namespace ZalsaRen.Library.Models.Photos;

/// <summary>One row of the photoassets table.</summary>
public class PhotoAssetEntry
{
    public long SchoolId { get; set; }
    public string Category { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public int ByteSize { get; set; }
    public bool IsDeleted { get; set; }
    public DateTime ChangedAt { get; set; }
    public string? ChangedBy { get; set; }
    public long Seq { get; set; }
}

/// <summary>What a save or delete did, and the row as it now stands.</summary>
public class PhotoWriteResult
{
    public PhotoWriteOutcome Outcome { get; set; }
    public PhotoAssetEntry? Current { get; set; }
}

public class PhotoChangesResponse
{
    public List<PhotoAssetEntry> Entries { get; set; } = new();
    public bool HasMore { get; set; }
}
