/*
 * Three reads a transcript screen can chain: list the years, find the chosen students' enrolments
 * in the chosen years, then build print data for the same students and years.
 */
using ZalsaRen.Library.Models.DTOs.Transcript;

namespace ZalsaRen.Library.Services.Transcript;

/// <summary>Transcripts across academic years: the years on offer, the students' enrolments in them, and
/// the print data.</summary>
public interface ITranscriptService
{
    Task<IReadOnlyList<TranscriptYearOption>> GetAcademicYearsAsync(long schoolId, CancellationToken ct = default);

    Task<IReadOnlyList<TranscriptEnrolment>> GetEnrolmentsAsync(
        long schoolId,
        IReadOnlyCollection<long> studentIds,
        IReadOnlyCollection<long> academicYearIds,
        CancellationToken ct = default);

    /// <summary>
    /// lang selects the language of the texts in the print data.
    /// </summary>
    Task<IReadOnlyList<TranscriptPrintData>> GetTranscriptsAsync(
        long schoolId,
        IReadOnlyCollection<long> studentIds,
        IReadOnlyCollection<long> academicYearIds,
        string lang,
        CancellationToken ct = default);
}
