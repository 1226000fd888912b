/*
 * Maps the fixed document-type names to their classes and turns a name into an ObjectSchema by way
 * of ObjectSchema.For. A design refers to its document type by one of these names, so adding a
 * document class also needs an entry here, or designs naming it fail to resolve. Names lists the
 * accepted names, TryGet reports a miss by returning false, and Get throws KeyNotFoundException
 * instead.
 */
using System;
using System.Collections.Generic;
using ZalsaRen.Windows.Reporting.Core.Binding;
using ZalsaRen.Windows.Reporting.Documents.Common;
using ZalsaRen.Windows.Reporting.Documents.Credentials;
using ZalsaRen.Windows.Reporting.Documents.IdCards;
using ZalsaRen.Windows.Reporting.Documents.Letters;
using ZalsaRen.Windows.Reporting.Documents.Lists;
using ZalsaRen.Windows.Reporting.Documents.Finance;
using ZalsaRen.Windows.Reporting.Documents.Marks;
using ZalsaRen.Windows.Reporting.Documents.Payroll;
using ZalsaRen.Windows.Reporting.Documents.Receipts;
using ZalsaRen.Windows.Reporting.Documents.Timetables;

namespace ZalsaRen.Windows.Reporting.Documents;

/// <summary>
/// The document types on the report engine, by name. A design names the type it reports on by one of these -- the
/// name is the contract between the two, which is why a type looks itself up here rather than being passed a
/// <see cref="Type"/> reference.
/// </summary>
public static class DocumentSchemas
{
    /// <summary>
    /// Keys use ordinal, case-sensitive matching, so "transcriptdocument" is not found. Each key
    /// spells its class name. Because of the indexer syntax, a repeated key would silently replace
    /// the earlier entry rather than fail.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Type> Types = new Dictionary<string, Type>(StringComparer.Ordinal)
    {
        ["LetterheadDocument"] = typeof(LetterheadDocument),
        ["StudentIdCardDocument"] = typeof(StudentIdCardDocument),
        ["CredentialSlipDocument"] = typeof(CredentialSlipDocument),
        ["FeeReceiptDocument"] = typeof(FeeReceiptDocument),
        ["ServiceReceiptDocument"] = typeof(ServiceReceiptDocument),
        ["OtherIncomeReceiptDocument"] = typeof(OtherIncomeReceiptDocument),
        ["PayslipDocument"] = typeof(PayslipDocument),
        ["StudentCertificateDocument"] = typeof(StudentCertificateDocument),
        ["FeeRequestDocument"] = typeof(FeeRequestDocument),
        ["MarkReminderDocument"] = typeof(MarkReminderDocument),
        ["ClassStudentListDocument"] = typeof(ClassStudentListDocument),
        ["ClassSubjectListDocument"] = typeof(ClassSubjectListDocument),
        ["StaffListDocument"] = typeof(StaffListDocument),
        ["UserCredentialListDocument"] = typeof(UserCredentialListDocument),
        ["FeeControlDocument"] = typeof(FeeControlDocument),
        ["FeeSummaryDocument"] = typeof(FeeSummaryDocument),
        ["FinanceStatementDocument"] = typeof(FinanceStatementDocument),
        ["IncomeExpenditureDocument"] = typeof(IncomeExpenditureDocument),
        ["PayrollRegisterDocument"] = typeof(PayrollRegisterDocument),
        ["BankTransferDocument"] = typeof(BankTransferDocument),
        ["MarkCompletionDocument"] = typeof(MarkCompletionDocument),
        ["TeacherProgressDocument"] = typeof(TeacherProgressDocument),
        ["SuspiciousMarksDocument"] = typeof(SuspiciousMarksDocument),
        ["MarksheetDocument"] = typeof(MarksheetDocument),
        ["BroadsheetDocument"] = typeof(BroadsheetDocument),
        ["TranscriptDocument"] = typeof(TranscriptDocument),
        ["StudentFormBDocument"] = typeof(StudentFormBDocument),
        ["StaffDetailsDocument"] = typeof(StaffDetailsDocument),
        ["TimetableDocument"] = typeof(TimetableDocument),
        ["ReportCardDocument"] = typeof(ReportCardDocument)
    };

    /// <summary>The document types a design can name.</summary>
    public static IEnumerable<string> Names => Types.Keys;

    /// <summary>Looks up a document type's schema; false if no type has this name.</summary>
    public static bool TryGet(string name, out ObjectSchema schema)
    {
        // The name must match exactly. A null name makes the dictionary throw
        // ArgumentNullException instead of returning false.
        if (Types.TryGetValue(name, out var type))
        {
            // The schema is built from the type on each successful lookup.
            schema = ObjectSchema.For(type);
            return true;
        }

        // The out value is null on a miss, so callers must check the return value before using
        // schema.
        schema = null!;
        return false;
    }

    /// <summary>Looks up a document type's schema by name.</summary>
    public static ObjectSchema Get(string name) => TryGet(name, out var schema)
        ? schema
        : throw new KeyNotFoundException($"No document type is named '{name}'.");
}
