/*
 * Supplies preview records for the report designer, looked up by data schema name. Each schema
 * maps to a factory that takes a record count and an images directory and returns typed samples
 * cast to object, so one table can hold every document kind. For finds the factory by exact name,
 * raises the count to at least 1 and turns the result into a list; an unknown schema gives an
 * empty list. ForTemplate first checks the template key against a short list of prefixes, and only
 * falls back to the schema lookup when none matches. Factories run on every call, so each caller
 * gets its own new records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalsaRen.Windows.Reporting.Documents.Common;
using ZalsaRen.Windows.Reporting.Documents.Credentials;
using ZalsaRen.Windows.Reporting.Documents.Finance;
using ZalsaRen.Windows.Reporting.Documents.IdCards;
using ZalsaRen.Windows.Reporting.Documents.Letters;
using ZalsaRen.Windows.Reporting.Documents.Lists;
using ZalsaRen.Windows.Reporting.Documents.Marks;
using ZalsaRen.Windows.Reporting.Documents.Payroll;
using ZalsaRen.Windows.Reporting.Documents.Receipts;
using ZalsaRen.Windows.Reporting.Documents.Timetables;

namespace ZalsaRen.Windows.Reporting.Documents;

/// <summary>The sample records a designer bases its report's data on.</summary>
/// <remarks>
/// Keyed by data schema — two templates of one document share a schema, so the
/// sample differs by the report's shape as well as by school. Empty for a
/// document with no samples, rather than pulling in the wrong document's records.
/// </remarks>
public static class SampleDocuments
{
    /// <summary>Every data schema that has samples.</summary>
    public static IEnumerable<string> Names => Factories.Keys;

    /// <summary>Whether samples exist for that schema.</summary>
    public static bool Has(string dataSchema) => Factories.ContainsKey(dataSchema);

    /// <summary>Samples for that schema, for any template of it.</summary>
    public static IReadOnlyList<object> For(string dataSchema, int count = 4, string? imagesDirectory = null) =>
        Factories.TryGetValue(dataSchema, out Func<int, string?, IEnumerable<object>>? factory)
            ? factory(Math.Max(1, count), imagesDirectory).ToList()
            : new List<object>();

    /// <summary>
    /// The samples for a specific template, where its shape differs from the schema's
    /// other templates — a primary term report card against the ordinary one.
    /// </summary>
    public static IReadOnlyList<object> ForTemplate(
        string templateKey, string dataSchema, int count = 4, string? imagesDirectory = null)
    {
        // The prefixes are tried in array order and the first match wins, so a longer prefix has
        // to come before any shorter prefix it begins with, or it is never reached.
        foreach ((string key, Func<int, string?, IEnumerable<object>> factory) in ByTemplate)
        {
            // A case-insensitive prefix test: "sys:ReportCard.Primary.A4" and
            // "SYS:reportcard.primary.x" both match, but "sys:ReportCard.Primary" does not,
            // because the key ends in a dot. When a prefix matches, dataSchema is not used.
            if (templateKey.StartsWith(key, StringComparison.OrdinalIgnoreCase))
            {
                // The count is clamped the same way For clamps it, so 0 or -3 becomes 1 and a
                // preview always has a record. ToList runs the factory's lazy sequence once, here.
                return factory(Math.Max(1, count), imagesDirectory).ToList();
            }
        }

        // No template prefix matched, so the schema decides. An unknown schema gives an empty
        // list, not an error.
        return For(dataSchema, count, imagesDirectory);
    }

    /// <summary>
    /// The ordinal comparer makes lookups exact and case-sensitive: "TimetableDocument" finds its
    /// factory, but "timetableDocument" finds nothing, and For returns an empty list. Names lists
    /// only these keys; the template-specific factories in ByTemplate are not among them. A new
    /// document kind needs a row here whose key is its schema name.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Func<int, string?, IEnumerable<object>>> Factories =
        new Dictionary<string, Func<int, string?, IEnumerable<object>>>(StringComparer.Ordinal)
        {
            ["LetterheadDocument"] = (count, images) => LetterheadSamples.Create(count, images).Cast<object>(),
            ["StudentIdCardDocument"] = (count, images) => StudentIdCardSamples.Create(count, images).Cast<object>(),
            ["CredentialSlipDocument"] = (count, images) => CredentialSlipSamples.Create(count, images).Cast<object>(),
            ["FeeReceiptDocument"] = (count, images) => ReceiptSamples.Fee(count, images).Cast<object>(),
            ["ServiceReceiptDocument"] = (count, images) => ReceiptSamples.Service(count, images).Cast<object>(),
            ["OtherIncomeReceiptDocument"] = (count, images) => ReceiptSamples.OtherIncome(count, images).Cast<object>(),
            ["PayslipDocument"] = (count, images) => PayslipSamples.Create(count, images).Cast<object>(),
            ["StudentCertificateDocument"] = (count, images) => StudentCertificateSamples.Create(count, images).Cast<object>(),
            ["FeeRequestDocument"] = (count, images) => FeeRequestSamples.Create(count, images).Cast<object>(),
            ["MarkReminderDocument"] = (count, images) => MarkReminderSamples.Create(count, images).Cast<object>(),
            ["ClassStudentListDocument"] = (count, images) => ListSamples.ClassStudents(count, images).Cast<object>(),
            ["ClassSubjectListDocument"] = (count, images) => ListSamples.ClassSubjects(count, images).Cast<object>(),
            ["StaffListDocument"] = (count, images) => ListSamples.Staff(count, images).Cast<object>(),
            ["UserCredentialListDocument"] = (count, images) => ListSamples.Credentials(count, images).Cast<object>(),
            ["FeeControlDocument"] = (count, images) => FinanceSamples.FeeControl(count, images).Cast<object>(),
            ["FeeSummaryDocument"] = (count, images) => FinanceSamples.FeeSummary(count, images).Cast<object>(),
            ["FinanceStatementDocument"] = (count, images) => FinanceSamples.IncomeStatement(count, images).Cast<object>(),
            ["IncomeExpenditureDocument"] = (count, images) => FinanceSamples.IncomeExpenditure(count, images).Cast<object>(),
            ["PayrollRegisterDocument"] = (count, images) => PayrollListSamples.Register(count, images).Cast<object>(),
            ["BankTransferDocument"] = (count, images) => PayrollListSamples.BankTransfer(count, images).Cast<object>(),
            ["MarkCompletionDocument"] = (count, images) => MarkReportSamples.Completion(count, images).Cast<object>(),
            ["TeacherProgressDocument"] = (count, images) => MarkReportSamples.Progress(count, images).Cast<object>(),
            ["SuspiciousMarksDocument"] = (count, images) => MarkReportSamples.Suspicious(count, images).Cast<object>(),
            ["MarksheetDocument"] = (count, images) => MarkReportSamples.Marksheet(count, images).Cast<object>(),
            ["BroadsheetDocument"] = (count, images) => MarkReportSamples.Broadsheet(count, images).Cast<object>(),
            ["TranscriptDocument"] = (count, images) => MarkReportSamples.Transcript(count, images).Cast<object>(),
            ["StudentFormBDocument"] = (count, images) => MarkReportSamples.FormB(count, images).Cast<object>(),
            ["StaffDetailsDocument"] = (count, images) => ListSamples.StaffDetails(count, images).Cast<object>(),
            ["TimetableDocument"] = (count, images) => TimetableSamples.School(count, images).Cast<object>(),
            ["ReportCardDocument"] = (count, images) => MarkReportSamples.ReportCard(count, images).Cast<object>(),
        };

    /// <summary>Samples that differ by template rather than by schema.</summary>
    private static readonly (string Key, Func<int, string?, IEnumerable<object>> Factory)[] ByTemplate =
    [
        ("sys:ReportCard.Primary.", (count, images) => MarkReportSamples.PrimaryReportCard(count, images).Cast<object>()),
    ];
}
