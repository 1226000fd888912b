/*
 * The school and academic year the signed-in user is working in, loaded once at sign-in or on a
 * school switch and read by every repository and view that scopes its data.
 */
namespace ZalsaRen.Library.Services;

public interface ISchoolContext
{
    bool IsInitialized { get; }
    long CurrentSchoolId { get; }
    long CurrentAcademicYearId { get; }
    string CurrentSchoolName { get; }
    string CurrentSchoolCode { get; }
    string CurrentSchoolAddress { get; }
    string CurrentAcademicYearName { get; }
    DateTime CurrentYearStart { get; }
    DateTime CurrentYearEnd { get; }

    Task InitializeAsync(long schoolId);
    void Clear();
}
