/*
 * Builds courseenrollment entities from plain values without touching a database. For crosses
 * students, exams and subjects into a full grid under one year and class. ForSlots turns an
 * explicit list of EnrolmentSlot values into one row each, which is how RestoreAsync recreates
 * ledger rows. TotalOrDefault and ForSlots share one rule: a total that is not positive becomes
 * DefaultTotal, while For copies each subject's total as given. Neither builder sets an Id or a
 * mark status, so callers must assign those before inserting the rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalsaRen.Library.Models;

namespace ZalsaRen.Library.Services.Academics;

/// <summary>One subject to enrol on, and the total an enrolment creates it at.</summary>
/// <param name="SubjectId">The subject's legacy id.</param>
/// <param name="TotalMark">The total the enrolment row is created at.</param>
public readonly record struct EnrolmentSubject(long SubjectId, double TotalMark);


/// <summary>
/// One fully-specified enrolment row to create: a single student, in a single subject, for
/// a single exam, inside one year and class.
/// </summary>
/// <remarks>
/// Each row carries its own total because two subjects of the same class can be
/// registered at different totals.
/// </remarks>
/// <param name="AcademicYearId">The owning (parent) academic year's legacy id.</param>
/// <param name="ClassId">The class's legacy id.</param>
/// <param name="SubjectId">The subject's legacy id.</param>
/// <param name="ExamId">The exam's legacy id.</param>
/// <param name="StudentId">The student's legacy id.</param>
/// <param name="TotalMark">The total the row is created at. A non-positive value falls back to <see cref="CourseEnrolmentRows.DefaultTotal"/>.</param>
public readonly record struct EnrolmentSlot(
    long AcademicYearId,
    long ClassId,
    long SubjectId,
    long ExamId,
    long StudentId,
    double TotalMark);


/// <summary>
/// Pure builders for courseenrollment rows, used by <see cref="CourseEnrolmentDropService"/>
/// and needing no database.
/// </summary>
/// <remarks>
/// The register is a flat rectangle of (student, subject, exam) rows under a (year, class)
/// pair; these functions produce such rows from plain values.
/// </remarks>
public static class CourseEnrolmentRows
{
    /// <summary>
    /// The fallback TotalMark when a subject has no registered total.
    /// </summary>
    public const double DefaultTotal = 20;


    /// <summary>The total a registration defines, or <see cref="DefaultTotal"/> when it defines none.</summary>
    /// <remarks>
    /// A null or non-positive total is read as "no total registered" and falls back to the
    /// default.
    /// </remarks>
    /// <param name="registrationTotal">The registration's <c>TotalMark</c>, or <see langword="null"/>.</param>
    public static double TotalOrDefault(int? registrationTotal)
        => registrationTotal is > 0 ? registrationTotal.Value : DefaultTotal;


    /// <inheritdoc cref="TotalOrDefault(int?)"/>
    public static double TotalOrDefault(double? registrationTotal)
        => registrationTotal is > 0 ? registrationTotal.Value : DefaultTotal;


    /// <summary>
    /// Builds the rows for one (year, class): every student crossed with every selected
    /// subject and exam.
    /// </summary>
    /// <remarks>
    /// The mark status is not set here. The caller must exclude already-enrolled
    /// (student, subject, exam) keys first; keeping that read out of this function keeps it
    /// a pure builder.
    /// </remarks>
    /// <param name="schoolId">The school the rows belong to.</param>
    /// <param name="academicYearId">The owning year.</param>
    /// <param name="classId">The class the rows sit under.</param>
    /// <param name="studentIds">The students to enrol. Empty yields no rows.</param>
    /// <param name="subjects">The subjects to enrol each student in. Empty yields no rows.</param>
    /// <param name="examIds">The exams to enrol each pair in. Empty yields no rows.</param>
    /// <returns>One <see cref="CourseEnrollment"/> per student × subject × exam pair.</returns>
    public static List<CourseEnrollment> For(long schoolId, long academicYearId, long classId,
        IReadOnlyList<long> studentIds, IReadOnlyList<EnrolmentSubject> subjects, IReadOnlyList<long> examIds)
    {
        // Null lists throw, while empty lists simply produce an empty result because one of the
        // loops never runs.
        ArgumentNullException.ThrowIfNull(studentIds);
        ArgumentNullException.ThrowIfNull(subjects);
        ArgumentNullException.ThrowIfNull(examIds);

        // The capacity is the product of the three counts; for example, 30 students × 4 subjects ×
        // 2 exams reserves 240 slots.
        List<CourseEnrollment> rows = new(studentIds.Count * subjects.Count * examIds.Count);

        // Students form the outer loop, then exams, then subjects. A student with exams 1 and 2
        // and subjects A and B therefore yields the rows (1,A), (1,B), (2,A), (2,B) in that order.
        // Subject totals are used as given, with no DefaultTotal fallback.
        foreach (long studentId in studentIds)
            foreach (long examId in examIds)
                foreach (EnrolmentSubject subject in subjects)
                    rows.Add(new CourseEnrollment
                    {
                        SchoolId = schoolId,
                        AcademicYearId = academicYearId,
                        ClassId = classId,
                        SubjectId = subject.SubjectId,
                        ExamId = examId,
                        StudentId = studentId,
                        TotalMark = subject.TotalMark
                    });

        // The rows carry no Id or mark status; the caller fills these in before inserting.
        return rows;
    }


    /// <summary>
    /// Builds rows for an explicit list of (year, class, subject, exam, student) slots — the
    /// shape a restore works from, since the ledger holds arbitrary slots rather than a
    /// rectangle.
    /// </summary>
    /// <param name="schoolId">The school the rows belong to.</param>
    /// <param name="slots">The exact slots to enrol.</param>
    /// <returns>One <see cref="CourseEnrollment"/> per slot.</returns>
    public static List<CourseEnrollment> ForSlots(long schoolId, IReadOnlyCollection<EnrolmentSlot> slots)
    {
        // A null slot list throws; an empty one returns an empty list.
        ArgumentNullException.ThrowIfNull(slots);

        // The output keeps the order of the slots. A total of 0 or −5 becomes 20 (DefaultTotal),
        // while 50 stays 50.
        return slots
            .Select(slot => new CourseEnrollment
            {
                SchoolId = schoolId,
                AcademicYearId = slot.AcademicYearId,
                ClassId = slot.ClassId,
                SubjectId = slot.SubjectId,
                ExamId = slot.ExamId,
                StudentId = slot.StudentId,
                TotalMark = slot.TotalMark > 0 ? slot.TotalMark : DefaultTotal
            })
            .ToList();
    }
}
