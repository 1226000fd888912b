namespace ZalsaRen.Library.Services.DataTransfer;

/// <summary>What went into a bundle, recorded so an import can tell the user what they are reading.</summary>
/// <remarks>
/// <see cref="FormatVersion"/> describes the bundle itself; <see cref="SchemaVersion"/> is the database's.
/// </remarks>
public sealed record SchoolDataManifest(
    int FormatVersion,
    int SchemaVersion,
    string AppVersion,
    DateTime ExportedAtUtc,
    string SchoolName,
    string ExportedByDeviceId,
    int SchoolCount,
    int StudentCount,
    int FileCount);
