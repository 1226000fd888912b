/*
 * Generates preview data for the class student, class subject, staff list, issued password and
 * staff profile templates. Each public method is a lazy iterator that yields count documents.
 * Every value comes from loop indices and fixed tables, so all documents from one call are
 * identical, except in StaffDetails, which cycles through its profiles. Names, genders and places
 * are read from the shared static tables by modular indexing, so any index maps to a valid entry.
 * The optional images directory is passed to the letterhead sample and, for staff profiles, to the
 * photo lookup.
 */
namespace ZalsaRen.Windows.Reporting.Documents.Lists;

/// <summary>Test data for the list templates.</summary>
public static class ListSamples
{
    /// <summary>
    /// Builds the letterhead identity from LetterheadSamples.FullSchool and sets the registration
    /// number and tax code that the list documents print. Every list method except StaffDetails
    /// calls it once per yielded document.
    /// </summary>
    private static ZalsaRen.Windows.Reporting.Documents.Common.SchoolIdentity School(string? imagesDirectory)
    {
        var s = Common.LetterheadSamples.FullSchool(imagesDirectory);
        s.RegistrationNumber = "N° 124/MINESEC/SG/DESG/SDAPS";
        s.TaxCode = "M012345678901X";
        return s;
    }

    private static readonly string[] Surnames =["Ngono", "Tchouaméni", "Fotso", "Mbarga", "Nkoulou", "Abena", "Essomba", "Kamga",
        "Njoya", "Atangana", "Bello", "Ewane", "Tamba", "Ndongo", "Onana", "Mballa", "Ekotto", "Fouda", "Mvondo", "Tchinda"];

    /// <summary>
    /// Each given name carries its gender, so code that takes a name and a gender from the same
    /// index always gets a matching pair.
    /// </summary>
    private static readonly (string Name, char Gender)[] Given =
    [
        ("Jean-Baptiste", 'M'), ("Françoise", 'F'), ("Emmanuel", 'M'), ("Brigitte", 'F'),
        ("Loïc", 'M'), ("Chloé", 'F'), ("Serge", 'M'), ("Hélène", 'F'),
        ("Désiré", 'M'), ("Marie-Claire", 'F'), ("Aboubakar", 'M'), ("Aïcha", 'F'),
    ];

    private static readonly string[] Places =["Yaoundé", "Douala", "Bafoussam", "Ebolowa", "Garoua", "Bamenda", "Kribi", "Bertoua"];

    /// <summary>
    /// The surname index steps by 7 over 20 entries, and 7 and 20 share no factor, so i values 0 to
    /// 19 reach every surname once. Example: i = 3 takes surname 21 % 20 = 1 in upper case, then
    /// given name 3.
    /// </summary>
    private static string Name(int i) => $"{Surnames[i * 7 % Surnames.Length].ToUpperInvariant()} {Given[i % Given.Length].Name}";

    public static IEnumerable<ClassStudentListDocument> ClassStudents(int count, string? imagesDirectory = null)
    {
        for (var d = 0; d < count; d++)
        {
            var groups = new List<ClassStudentGroup>();
            // Classes of 48, 17 and 9 students put groups of very different lengths into one
            // document.
            foreach (var (code, cls, size) in new[] { ("F1A", "Form 1A", 48), ("F2B", "Form 2B", 17), ("LS-A", "Lower Sixth Arts", 9) })
            {
                var g = new ClassStudentGroup { ClassCode = code, ClassName = cls };
                // The student code is the fixed prefix, then the class code without hyphens, then
                // a three-digit sequence, so the first LS-A student ends in LSA001. Name and
                // gender use the same index, i plus the code length, so they always match, and
                // classes with different code lengths start at different names. Day 1 to 28 and
                // month 1 to 12 keep every birth date valid. The year is one lower only for LS-A,
                // whose code length 4 gives 4 % 3 = 1.
                for (var i = 0; i < size; i++)
                    g.Students.Add(new ClassStudentLine
                    {
                        StudentCode = $"QUAVIREL2026{code.Replace("-", "")}{i + 1:D3}",
                        FullName = Name(i + code.Length),
                        Gender = Given[(i + code.Length) % Given.Length].Gender.ToString(),
                        DateOfBirth = $"{1 + i % 28:D2}/{1 + i % 12:D2}/{2010 - code.Length % 3}",
                        PlaceOfBirth = Places[i % Places.Length],
                    });
                groups.Add(g);
            }
            yield return new ClassStudentListDocument
            {
                School = School(imagesDirectory),
                Title = "Class student list", AcademicYear = "2026/2027", Classes = groups,
            };
        }
    }

    /// <summary>
    /// Some subjects have an empty teacher or GCE code, so the template's blank cells show up in
    /// the preview.
    /// </summary>
    public static IEnumerable<ClassSubjectListDocument> ClassSubjects(int count, string? imagesDirectory = null)
    {
        (string Code, string Title, string Gce, string Category, decimal Coef, string Teacher)[] subjects =
        [
            ("ENG", "English Language", "530", "Core", 4m, "Mme Abéga Chloé"), ("FRE", "French", "545", "Core", 4m, "M. Tchinda Serge"),
            ("MAT", "Mathematics", "570", "Core", 5m, "M. Essomba Paul"), ("PHY", "Physics", "580", "Sciences", 3m, "Mme Ngo Bakang Marie"),
            ("CHE", "Chemistry", "515", "Sciences", 3m, ""), ("BIO", "Biology", "510", "Sciences", 3m, "M. Fouda Arnaud"),
            ("HIS", "History", "560", "Arts", 2m, "Mme Mballa Rose"), ("GEO", "Geography", "555", "Arts", 2m, ""),
            ("CIV", "Citizenship Education", "", "Arts", 1m, "M. Njoya Ibrahim"), ("PE", "Physical Education", "", "Other", 1m, "M. Onana Thierry"),
        ];
        for (var d = 0; d < count; d++)
        {
            var groups = new List<ClassSubjectGroup>();
            // Take(n) gives Form 1A all ten subjects and Upper Sixth Science the first seven.
            foreach (var (code, cls, n) in new[] { ("F1A", "Form 1A", 10), ("US-C", "Upper Sixth Science", 7) })
            {
                groups.Add(new ClassSubjectGroup
                {
                    ClassCode = code,
                    ClassName = cls,
                    Subjects = [.. subjects.Take(n).Select(s => new ClassSubjectLine
                    {
                        SubjectCode = s.Code, SubjectName = s.Title, GceCode = s.Gce, Category = s.Category, Coefficient = s.Coef, TeacherName = s.Teacher,
                    })],
                });
            }
            yield return new ClassSubjectListDocument
            {
                School = School(imagesDirectory),
                Title = "Class subject list", AcademicYear = "2026/2027", Classes = groups,
            };
        }
    }

    public static IEnumerable<StaffListDocument> Staff(int count, string? imagesDirectory = null)
    {
        (string Dept, int Size)[] departments =
        [
            ("Administration", 6), ("Sciences", 22), ("Languages", 14), ("Arts and Humanities", 9), ("Support staff", 1),
        ];
        // Grades and employment types both have five entries and both use i % 5, so each grade
        // always pairs with the same employment type; for example, the empty grade always comes
        // with the second Permanent.
        string[] grades = ["PLEG – Grade A2", "PCEG – Grade B1", "Contract – Level 3", "", "PLET – Grade A1"];
        string[] employment = ["Permanent", "Part-time", "Contract", "Permanent", "Volunteer"];
        for (var d = 0; d < count; d++)
        {
            // The lambda below captures n and advances it on every staff line. Numbering therefore
            // runs on across departments, from 0 to 51 over the 6 + 22 + 14 + 9 + 1 people,
            // instead of restarting in each one. The spread expressions enumerate the departments
            // in order, which keeps that numbering stable. Resetting n for each document makes all
            // documents alike.
            var n = 0;
            yield return new StaffListDocument
            {
                School = School(imagesDirectory),
                Title = "Staff list", AcademicYear = "2026/2027",
                Departments = [.. departments.Select(dep => new StaffDepartmentGroup
                {
                    DepartmentName = dep.Dept,
                    Staff = [.. Enumerable.Range(0, dep.Size).Select(_ =>
                    {
                        var i = n++;
                        // The given-name index steps by 5 over 12 entries and the surname index by
                        // 3 over 20. The title M. or Mme follows the gender of the chosen given
                        // name.
                        var given = Given[i * 5 % Given.Length];
                        // Every sixth person (i = 5, 11, 17, …) has no recruitment date. For
                        // everyone else, month 1 + i % 12 and day 1 + i % 27 stay in ranges that
                        // are valid in every month.
                        return new StaffLine
                        {
                            FullName = $"{(given.Gender == 'M' ? "M." : "Mme")} {Surnames[i * 3 % Surnames.Length]} {given.Name}",
                            Gender = given.Gender.ToString(),
                            Grade = grades[i % grades.Length],
                            EmploymentType = employment[i % employment.Length],
                            DateRecruited = i % 6 == 5 ? null : new DateTime(2008 + i % 17, 1 + i % 12, 1 + i % 27),
                        };
                    })],
                })],
            };
        }
    }

    /// <summary>
    /// Temporary passwords differ only in their middle number, 4821 + 137 × the account's index:
    /// 4821 for the first account and 5506 for the sixth. All documents share one fixed issue
    /// timestamp.
    /// </summary>
    public static IEnumerable<UserCredentialListDocument> Credentials(int count, string? imagesDirectory = null)
    {
        (string Name, string User, string Roles)[] people =
        [
            ("Ngono Jean-Baptiste", "jngono", "Teacher"),
            ("Tchouaméni Françoise Hélène", "ftchouameni", "Bursar, Accountant"),
            ("Fotso Emmanuel", "efotso", "Teacher, Class master"),
            ("Mballa Rose", "rmballa", "Secretary"),
            ("Essomba Paul", "pessomba", "Principal"),
            ("Njoya Ibrahim", "injoya", "Discipline master"),
        ];
        for (var d = 0; d < count; d++)
            yield return new UserCredentialListDocument
            {
                School = School(imagesDirectory),
                Title = "Issued passwords", IssuedOn = new DateTime(2026, 9, 14, 10, 30, 0), IssuedBy = "M. Essomba Paul",
                Accounts = [.. people.Select((p, i) => new UserCredentialLine
                {
                    FullName = p.Name,
                    UserName = p.User,
                    RoleNames = p.Roles,
                    TempPassword = $"Kx7-{4821 + i * 137}-mT",
                })],
            };
    }

    public static IEnumerable<StaffDetailsDocument> StaffDetails(int count, string? imagesDirectory = null)
    {
        // The default profile image is loaded once per call, from imagesDirectory or else from
        // Assets/AppImages under the application base directory. That one ReportImage is then
        // shared by every document whose profile has its photo flag set.
        var photo = Core.Binding.ReportImage.FromFile(Path.Combine(imagesDirectory ?? Path.Combine(AppContext.BaseDirectory, "Assets", "AppImages"), "DefaultProfileImage.png"));
        // One profile teaches three classes, one teaches a single class and one teaches nothing,
        // so the subject table appears full, short and empty.
        var staff = new (string Name, string Gender, string Dept, int Type, string Grade, string Tel, string Mail, bool Photo,
            (string Class, string Code, (string Code, string Title, int Coef)[] Subjects)[] Teaches)[]
        {
            ("Mme Ngo Bakang Marie", "F", "Sciences", 1, "PLEG – Grade A2", "+237 699 44 55 66", "m.ngobakang@school.example", true,
                [("Form 5 Science", "5SC", [("PHY", "Physics", 4), ("CHEM", "Chemistry", 4)]),
                 ("Form 4 Science", "4SC", [("PHY", "Physics", 3), ("CHEM", "Chemistry", 3)]),
                 ("Lower Sixth S", "L6S", [("PHY", "Physics", 5), ("CHEM", "Chemistry", 5), ("PRAC", "Practical Science", 2)])]),
            ("M. Fouda Arnaud", "M", "Languages", 3, "Contract – Level 3", "+237 677 88 99 00", "", true,
                [("Form 3", "3A", [("FRE", "French", 3)])]),
            ("M. Essomba Paul", "M", "Administration", 1, "Principal – Grade A1", "+237 677 11 22 33", "principal@school.example", false, []),
        };
        for (var d = 0; d < count; d++)
        {
            // Documents cycle through the three profiles with d % 3. The recruitment year moves
            // with d % 9, so a repeated profile still gets a different date.
            var s = staff[d % staff.Length];
            // The school comes straight from FullSchool, without the registration number and tax
            // code that School sets. Subjects are flattened class by class, and StartsClass is
            // true at index 0 of each class. The first profile gives 2 + 2 + 3 = 7 lines, with
            // StartsClass on the 1st, 3rd and 5th.
            yield return new StaffDetailsDocument
            {
                School = Common.LetterheadSamples.FullSchool(imagesDirectory),
                Title = "Staff details", AcademicYear = "2026/2027",
                Photo = s.Photo ? photo : null,
                EmployeeName = s.Name, Gender = s.Gender, DepartmentName = s.Dept, EmploymentTypeId = s.Type,
                Grade = s.Grade, DateRecruited = new DateTime(2014 + d % 9, 9, 1),
                Telephone = s.Tel, Email = s.Mail,
                Subjects = [.. s.Teaches.SelectMany(c => c.Subjects.Select((sub, i) => new StaffSubjectLine
                {
                    ClassName = c.Class, ClassCode = c.Code, SubjectCode = sub.Code, SubjectTitle = sub.Title,
                    Coefficient = sub.Coef, StartsClass = i == 0,
                }))],
            };
        }
    }
}
