/*
 * Lists why a teacher is skipped by the teaching group sync.
 */
namespace ZalsaRen.Library.Models;

// Why a teacher fails the eligibility check that the canonical teaching
// group sync uses. The summary's skipped-teachers count is partitioned by
// this reason so the user can see whether unattributed duties exist
// because a teacher's main subject was disabled vs because the class
// label was wrong.
public enum TeacherSyncSkipReason
{
    /// <summary>
    /// None is zero, the default reason value.
    /// </summary>
    None,
    NoSubject,
    NoClasses
}
