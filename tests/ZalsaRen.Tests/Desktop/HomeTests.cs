/*
 * Desktop jobs: the home dashboard's figures (the queries HomePageViewModel.LoadAsync
 * runs) and the school's notices in the order the page shows them.
 */
using System.Reflection;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Repositories.Interfaces;
using ZalsaRen.Windows.ViewModels.Pages;
using Xunit;
using ZalsaRen.Tests.Support;

namespace ZalsaRen.Tests.Desktop;

/// <summary>
/// Runs the queries behind the home dashboard and the private notice ordering of the home page view
/// model against a local school database.
/// </summary>
public class HomeTests
{
    [Fact]
    public async Task Dashboard_CountsTheSchool_AndItsPupilsByGenderAndClass()
    {
        using var db = new LocalSchool().WithClass();
        // Cara joins class 32 in year 3, but Dan is registered only in year 2, so the year-3
        // figures leave him out. Giving registration 72 a previous class turns that seeded pupil
        // into an old student.
        db.Execute("""
            INSERT INTO students (Id, SchoolId, StudentCode, FirstName, Gender) VALUES (63, 1, 'S3', 'Cara', 'Female'), (64, 1, 'S4', 'Dan', 'Male');
            INSERT INTO studentregistration (Id, SchoolId, AcademicYearId, ClassId, StudentId) VALUES (73, 1, 3, 32, 63), (74, 1, 2, 31, 64);
            UPDATE studentregistration SET PreviousClassId = 31 WHERE Id = 72;
            """);
        var students = db.Get<IStudentRepository>();

        var stats = await students.GetStudentSummaryStatsAsync(1, 3);
        // Year 3 expects one boy, two girls (the seeded girl and Cara), two new students, and one
        // old student (the registration that now has a previous class).
        Assert.Equal((1, 2, 2, 1), (stats.Boys, stats.Girls, stats.NewStudents, stats.OldStudents));
        // Per class in year 3: F1 keeps its seeded boy and girl, and F2 holds only Cara.
        Assert.Equal(new[] { ("F1", 1, 1), ("F2", 0, 1) }, (await students.GetStudentGenderCountsPerClassAsync(1, 3)).Select(c => (c.ClassCode, c.Boys, c.Girls)));
        Assert.Equal(2, (await db.Get<IClassRepository>().GetAllClassesWithOptionsAsync(1)).Count);
        Assert.Single(await db.Get<IOptionRepository>().GetOptionsAsync(1));
        Assert.Single(await db.Get<IDepartmentRepository>().GetDepartmentsAsync(1));
        Assert.Equal(2, (await db.Get<ISubjectRepository>().GetSubjectsAsync(1)).Count());
        Assert.Equal("admin", Assert.Single(await db.Get<IUserRepository>().GetUsersForSchoolAsync(1)).UserName);
    }

    [Fact]
    public async Task Notices_ArePublishedUnexpiredPosts_ImportantOnesFirst()
    {
        using var db = new LocalSchool();
        // Post 3 expired on its own ExpiresAtUtc, and post 4 is a draft with no publish time. Post
        // 2 is important but was published a day before post 1.
        db.Execute("""
            INSERT INTO posts (Id, SchoolId, UserId, Title, Content, Slug, Status, IsImportant, PublishedAtUtc, ExpiresAtUtc) VALUES
                (1, 1, 1, 'Sports day', '{}', 'sports', 'published', 0, '2026-10-02 08:00:00', NULL),
                (2, 1, 1, 'Fees due', '{}', 'fees', 'published', 1, '2026-10-01 08:00:00', NULL),
                (3, 1, 1, 'Old news', '{}', 'old', 'published', 1, '2026-09-01 08:00:00', '2026-09-02 00:00:00'),
                (4, 1, 1, 'Draft', '{}', 'draft', 'draft', 1, NULL, NULL);
            """);

        var posts = await db.Get<IPostRepository>().GetSchoolPostsAsync(1, 10);
        // InNoticeOrder is private and static, so the test finds it by reflection and invokes it
        // with a null target.
        var order = typeof(HomePageViewModel).GetMethod("InNoticeOrder", BindingFlags.Static | BindingFlags.NonPublic)!;
        var shown = (IEnumerable<Post>)order.Invoke(null, [posts])!;

        // The important post leads even though post 1 is newer, and neither the expired post nor
        // the draft reaches the shown list.
        Assert.Equal(new[] { "Fees due", "Sports day" }, shown.Select(p => p.Title));
    }
}
