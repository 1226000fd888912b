/*
 * Builds invented but plausible document models for each marks report preview. Every public method
 * is a lazy iterator that yields count documents, so no work runs until the caller enumerates it,
 * and a count of zero or less yields nothing. The figures computed here come from the document
 * index n and the loop indexes through small modular formulas, with no randomness, so the same
 * call always produces the same marks. The static tables Classes, Subjects, Exams and Students are
 * shared read-only by several generators. The report-card, broadsheet and transcript methods also
 * use the library grade-remark scale and the Hosting builders to produce their final document.
 */
using ZalsaRen.Library.Models.DTOs.Broadsheet;
using ZalsaRen.Library.Models.DTOs.Transcript;
using ZalsaRen.Library.Services.Verification;
using ZalsaRen.Windows.Reporting.Documents.Common;

namespace ZalsaRen.Windows.Reporting.Documents.Marks;

/// <summary>Data-only generator for the Marks reports.</summary>
public static class MarkReportSamples
{
    /// <summary>
    /// Shared by Completion and Suspicious; a class's array position c also sets its expected entry
    /// count in Completion.
    /// </summary>
    static readonly (string name, string code)[] Classes =
    [
        ("Form 5 Science", "5SC"), ("Form 4 Arts", "4AR"), ("Form 3", "3A")
    ];

    /// <summary>
    /// Indexed by position in Completion and cycled with i % 8 in Suspicious; an empty teachers
    /// string gives a row with no teacher shown.
    /// </summary>
    static readonly (string title, string teachers)[] Subjects =
    [
        ("Mathematics", "M. Essomba Paul"), ("Physics", "Mme Ngo Bakang Marie"),
        ("Chemistry", "Mme Ngo Bakang Marie, M. Tchinda Serge"), ("English Language", "Mme Abéga Chloé"),
        ("French", "M. Fouda Arnaud"), ("Biology", ""), ("History", "M. Onana Thierry"), ("Geography", "Mme Mballa Rose")
    ];

    /// <summary>
    /// Exams[0] gets a stage offset of 0 in Completion and every other exam gets 1, so the two
    /// sequences of one subject always land in neighbouring stages.
    /// </summary>
    static readonly string[] Exams = ["Sequence 1", "Sequence 2"];

    /// <summary>Mark completion per class, subject and exam.</summary>
    public static IEnumerable<MarkCompletionDocument> Completion(int count,
        string? imagesDirectory = null)
    {
        for (var n = 0; n < count; n++)
        {
            // Each pass of the outer loop builds fresh groups and rows, so documents never share
            // mutable lists.
            var groups = new List<MarkCompletionClassGroup>();

            for (var c = 0; c < Classes.Length; c++)
            {
                var group = new MarkCompletionClassGroup { ClassName = Classes[c].name, ClassCode = Classes[c].code };
                // Larger classes come later in the table: 32 expected entries for c = 0, 36 for c
                // = 1 and 40 for c = 2.
                var expected = 32 + c * 4;

                for (var s = 0; s < Subjects.Length; s++)
                {
                    foreach (var exam in Exams)
                    {
                        // Rotates through four completion stages so each class shows a mix. For
                        // example, class 2, subject 0, Sequence 1 gives (0 + 2 + 0) % 4 = 2, and
                        // class 1, subject 2, Sequence 2 gives (2 + 1 + 1) % 4 = 0.
                        var stage = (s + c + (exam == Exams[0] ? 0 : 1)) % 4;

                        // Stage 0 is fully entered and approved, stage 1 is fully entered but not
                        // approved, stage 2 is half entered using integer division (40 / 2 = 20),
                        // and stage 3 has nothing entered. Only stage 0 ever has approvals.
                        group.Rows.Add(new MarkCompletionLine
                        {
                            SubjectTitle = Subjects[s].title, ExamName = exam, TeacherNames = Subjects[s].teachers,
                            Expected = expected,
                            Entered = stage switch { 0 or 1 => expected, 2 => expected / 2, _ => 0 },
                            Approved = stage == 0 ? expected : 0
                        });
                    }
                }

                groups.Add(group);
            }

            // Session name and title are fixed strings, so only the letterhead call can differ
            // between yielded documents.
            yield return new MarkCompletionDocument
            {
                School = LetterheadSamples.FullSchool(imagesDirectory),
                Title = "Mark completion by subject", SessionName = "First sequence",
                Classes = groups
            };
        }
    }

    /// <summary>Mark-entry progress per teacher for a session.</summary>
    public static IEnumerable<TeacherProgressDocument> Progress(int count,
        string? imagesDirectory = null)
    {
        for (var n = 0; n < count; n++)
        {
            var lines = new List<TeacherProgressLine>();

            // Each tuple holds a teacher, a number of class groups and a completion fraction from
            // 0 to 1, which drives the three counts below.
            foreach (var (teacher, groups, done) in new[]
            {
                ("M. Essomba Paul", 4, 0.0), ("M. Onana Thierry", 4, 0.5),
                ("Mme Ngo Bakang Marie", 6, 0.62), ("M. Tchinda Serge", 5, 0.8),
                ("Mme Mballa Rose", 5, 0.9), ("Mme Abéga Chloé", 4, 1.0), ("M. Fouda Arnaud", 5, 1.0)
            })
            {
                // Assumes 34 marks per group, so 6 groups expect 204 entries.
                var expected = groups * 34;
                // Math.Round rounds half to even. With 6 groups at 0.62 this gives round(126.48) =
                // 126 entries.
                var entered = (int)Math.Round(expected * done);
                // Finished groups are all groups only at a fraction of 1 or more. Otherwise they
                // are scaled down by 0.8 and truncated, so 6 × 0.62 × 0.8 = 2.976 gives 2 and a
                // fraction of 0 gives 0.
                lines.Add(new()
                {
                    TeacherName = teacher, Groups = groups,
                    Done = done >= 1 ? groups : (int)(groups * done * .8),
                    Expected = expected, Entered = entered
                });
            }

            // Lists teachers in ascending CompletionRate order, with ties broken by name using
            // current-culture, case-insensitive comparison.
            yield return new()
            {
                School = LetterheadSamples.FullSchool(imagesDirectory),
                Title = "Mark entry progress by teacher", SessionName = "First sequence",
                Teachers = lines.OrderBy(t => t.CompletionRate).ThenBy(t => t.TeacherName,
                    StringComparer.CurrentCultureIgnoreCase).ToList()
            };
        }
    }

    /// <summary>Marksheets with realistic marks and gaps.</summary>
    public static IEnumerable<MarksheetDocument> Marksheet(int count,
        string? imagesDirectory = null)
    {
        (string code, string name, double total)[] exams =
        [
            ("SEQ1", "Sequence 1", 20), ("SEQ2", "Sequence 2", 20),
            ("TP1", "Practical 1", 10), ("EXAM", "Term exam", 40)
        ];

        for (var n = 0; n < count; n++)
        {
            // TotalMark and Coefficient describe the subject as a whole, while each MarksheetExam
            // keeps its own total (20, 20, 10 and 40).
            var document = new MarksheetDocument
            {
                School = LetterheadSamples.FullSchool(imagesDirectory),
                Title = "Marksheet", AcademicYear = "2026/2027",
                ClassName = "Form 5 Science", SubjectCode = "MATH", SubjectTitle = "Mathematics",
                Coefficient = 5, TotalMark = 20,
                Teachers = "M. Essomba Paul, Mme Ngo Bakang Marie",
                TeacherPhones = "+237 600 000 001 / +237 600 000 002",
                Exams = exams.Select(e => new MarksheetExam { Code = e.code, Name = e.name, Total = e.total }).ToList()
            };

            // Every document lists all 18 Students in table order, and each student gets exactly
            // one mark entry per exam in the same order as document.Exams.
            for (var i = 0; i < Students.Length; i++)
            {
                var student = new MarksheetStudent { Name = Students[i] };

                for (var j = 0; j < exams.Length; j++)
                {
                    // The && pairs bind before the ||, so only student 4 on exam 1 and student 11
                    // on exam 0 are absent.
                    var absent = i == 4 && j == 1 || i == 11 && j == 0;          // a couple of absences
                    var noMark = j == 2 && i % 2 == 1;                            // practical not marked for every other student
                    // Gives a fraction between 0.18 (remainder 0) and 0.98 (remainder 12), spread
                    // by the student and exam indexes.
                    var ratio = .18 + ((i * 7 + j * 3) % 13) / 15.0;             // weak to very good
                    // Scales the fraction to the exam total and rounds to the nearest half mark.
                    // For i = 1 and j = 3 the ratio is 0.18 + 3/15 = 0.38, and 0.38 × 40 × 2 =
                    // 30.4 rounds to 30, giving 15.
                    var value = Math.Round(Math.Min(1, ratio) * exams[j].total * 2) / 2;

                    // Absent and unmarked cells both become a null value, but each cell still
                    // carries its exam total.
                    student.Marks.Add(MarksheetMark.Of(absent || noMark ? null : value, exams[j].total));
                }

                document.Students.Add(student);
            }

            // Summarise is called only after every student and mark has been added, and its return
            // value is what gets yielded.
            yield return document.Summarise();
        }
    }

    /// <summary>
    /// Shared by Marksheet, FormB, both report cards and Transcript. Those methods index it with n
    /// % Students.Length, so the 19th document reuses the first name.
    /// </summary>
    static readonly string[] Students =
        ["Abena Grace Mbah", "Atangana Joseph", "Bella Christelle", "Bih Emmanuel Fru",
         "Djoumessi Laure", "Ebai Samuel Tabi", "Eyenga Marie-Claire", "Fon Divine",
         "Kamga Hervé", "Mbarga Nadège", "Mvondo Patrick", "Ndiaye Aïssatou",
         "Ngono Sylvie", "Nkeng Brandon", "Ondoa Stéphanie", "Tabe Kelly Ashu",
         "Tchoupo Rodrigue", "Yimga Carole"];

    /// <summary>Student Form B records with changing courses between terms.</summary>
    public static IEnumerable<StudentFormBDocument> FormB(int count,
        string? imagesDirectory = null)
    {
        (string code, string title, int coefficient, string teacher)[] firstTermCourses =
        [
            ("MATH", "Mathematics", 5, "M. Essomba Paul"),
            ("PHY", "Physics", 4, "Mme Ngo Bakang Marie"),
            ("CHEM", "Chemistry", 4, "M. Tchinda Serge"),
            ("BIO", "Biology", 3, ""),
            ("ENG", "English Language", 3, "Mme Abéga Chloé"),
            ("FRE", "French", 3, "M. Fouda Arnaud"),
            ("PE", "Physical Education", 1, "M. Onana Thierry")
        ];

        for (var n = 0; n < count; n++)
        {
            var sessions = new List<FormBSession>();

            // A drop index of -1 never matches a position, so the first term keeps all seven
            // courses. The second term drops position 6 (Physical Education) and the third drops
            // position 3 (Biology).
            foreach (var (name, drop) in new[] { ("First term", -1), ("Second term", 6), ("Third term", 3) })
                sessions.Add(new FormBSession
                {
                    SessionName = name,
                    Courses = firstTermCourses.Where((_, i) => i != drop)
                        .Select(c => new FormBCourse
                        {
                            SubjectCode = c.code, SubjectTitle = c.title,
                            Coefficient = c.coefficient, TeacherName = c.teacher
                        }).ToList()
                });

            // The numeric part of the student code is 104 + n padded to four digits, so n = 0
            // gives 0104. Even-indexed documents carry an option name and odd ones leave it empty.
            yield return new StudentFormBDocument
            {
                School = LetterheadSamples.FullSchool(imagesDirectory),
                Title = "Student Form B — course registration record", AcademicYear = "2026/2027",
                StudentName = Students[n % Students.Length],
                StudentCode = $"IXRIREX-2026-{104 + n:0000}",
                ClassName = "Form 5 Science", OptionName = n % 2 == 0 ? "Science (C)" : string.Empty,
                Sessions = sessions
            };
        }
    }

    /// <summary>
    /// Resolves the matching entry of the given remark scale for an average and keeps only its
    /// Code. Both report-card generators use it for subject and subtotal remarks.
    /// </summary>
    static string RemarkCode(double avg, IReadOnlyList<ZalsaRen.Library.Models.GradeRemark> standard)
        => ZalsaRen.Library.Services.Academics.GradeRemarkScale.Resolve(standard, avg).Code;

    /// <summary>Primary / Nursery report cards: three single-grade categories.</summary>
    public static IEnumerable<ReportCardDocument> PrimaryReportCard(int count, string? imagesDirectory = null)
    {
        (string category, (string code, string title)[] subjects)[] scheme =
        [
            ("Languages", [("ENG", "English Language"), ("FRE", "French Language"), ("REA", "Reading and Comprehension")]),
            ("Mathematics and Science", [("MATH", "Mathematics"), ("SCI", "Science and Technology"), ("HEA", "Health Education")]),
            ("Social studies and arts", [("SOC", "Social Studies"), ("CIT", "Citizenship and Moral Education"), ("ART", "Arts and Crafts"), ("PE", "Physical Education")])
        ];

        // Loaded once before the loop, so every yielded report card references the same photo
        // object. Without imagesDirectory the photo is looked for under the application's
        // Assets/AppImages folder.
        var photo = ZalsaRen.Windows.Reporting.Core.Binding.ReportImage.FromFile(
            Path.Combine(imagesDirectory ?? Path.Combine(AppContext.BaseDirectory, "Assets", "AppImages"), "DefaultProfileImage.png"));

        // One exam list instance is shared by all documents. Its order also fixes the column order
        // of the marks placeholder rows built from it.
        var exams = new List<ReportCardExam>
        {
            new() { Name = "Evaluation 1", Code = "E1", Total = 20 },
            new() { Name = "Evaluation 2", Code = "E2", Total = 20 }
        };

        // Builds the standard remark scale once. The same scale serves per-subject, subtotal and
        // overall remarks, and Bands turns it into the English legend printed on each card.
        var standard = ZalsaRen.Library.Services.Academics.GradeRemarkScale.Standard(1, null);
        var band = ZalsaRen.Library.Services.Academics.GradeRemarkScale.Bands(standard, "en")
            .Select(b => new ReportCardRemarkBand { From = b.From, To = b.To, Code = b.Code, Text = b.Text })
            .ToList();

        for (var n = 0; n < count; n++)
        {
            // Even n gets a government identifier of 2026000 + 37n padded to seven digits, with F
            // gender and one birthplace. Odd n gets an empty identifier, M gender and the other
            // birthplace. Birth days run from 12 to 26 and months from 03 to 08.
            var document = new ReportCardDocument
            {
                School = LetterheadSamples.FullSchool(imagesDirectory),
                AcademicYear = "2026/2027", SessionName = "Second term",
                StudentName = Students[n % Students.Length],
                StudentCode = $"GPS-2026-{104 + n:0000}",
                GovUniqueIdentifier = n % 2 == 0 ? $"CM{2026000 + n * 37:0000000}" : string.Empty,
                Gender = n % 2 == 0 ? "F" : "M",
                DateOfBirth = $"{12 + n % 15:00}/0{3 + n % 6}/2016",
                PlaceOfBirth = n % 2 == 0 ? "Bamenda" : "Kumba",
                ClassName = "Class 5", Photo = photo,
                QrContent = SampleVerification.For(VerifiableDocument.ReportCard, 10000104 + n, 1184),
                Exams = exams, ClassAverage = 12.64, OutOf = 38,
                Terms = [new ReportCardTerm { Name = "First term", Order = 1, Average = 12.4 + n % 3, Position = 6 + n, OutOf = 38 }]
            };

            // index keeps counting across categories rather than restarting, so each subject
            // position gets its own mark pattern.
            double total = 0; int subjectsMarked = 0, index = 0;

            foreach (var (category, subjects) in scheme)
            {
                // Category headers and subtotal rows carry one null mark per exam so every row has
                // the same number of mark columns.
                document.Lines.Add(new ReportCardLine
                {
                    Kind = ReportCardLineKind.Category, Title = category,
                    Marks = exams.Select(e => ReportCardMark.Of(null, e.Total)).ToList()
                });

                var marked = 0; double sum = 0;

                foreach (var (code, title) in subjects)
                {
                    index++;

                    // Arts and Crafts is left unmarked on odd-indexed cards, which shows how a
                    // subject without an average is printed.
                    var absent = code == "ART" && n % 2 == 1;
                    // First evaluation falls between 8 and 18.5. For n = 0 and index = 1 it is 8 +
                    // 5 + 0.5 = 13.5.
                    double first = Math.Round(8 + ((index * 5 + n * 3) % 11) + .5 * (index % 2), 1);
                    // Second evaluation is a whole number from 7 to 18. For n = 0 and index = 1 it
                    // is 7 + 7 = 14, so the average is 13.75.
                    double second = 7 + ((index * 7 + n) % 12);
                    var average = absent ? (double?)null : Math.Round((first + second) / 2, 2);

                    // Primary subjects all weigh 1, so Total equals Average. An unmarked subject
                    // gets null marks, a null average and an empty remark.
                    document.Lines.Add(new ReportCardLine
                    {
                        Kind = ReportCardLineKind.Subject, Code = code, Title = title, Coefficient = 1,
                        Marks = absent
                            ? exams.Select(e => ReportCardMark.Of(null, e.Total)).ToList()
                            : new List<ReportCardMark> { ReportCardMark.Of(first, 20), ReportCardMark.Of(second, 20) },
                        Average = average, Total = average,
                        Remark = average is { } v ? RemarkCode(v, standard) : string.Empty
                    });

                    if (average is { } value) { marked++; sum += value; }
                }

                // Coefficients are all 1, so this is a plain mean of the category's marked
                // subjects. It is null when none is marked, such as a category holding only an
                // absent subject.
                var categoryAverage = marked > 0 ? sum / marked : (double?)null;

                // Here the subtotal Coefficient is the number of marked subjects, and Total is the
                // sum of their averages.
                document.Lines.Add(new ReportCardLine
                {
                    Kind = ReportCardLineKind.Subtotal, Title = category, Coefficient = marked,
                    Total = marked > 0 ? sum : null, Average = categoryAverage,
                    Remark = categoryAverage is { } c ? RemarkCode(c, standard) : string.Empty,
                    Marks = exams.Select(e => ReportCardMark.Of(null, e.Total)).ToList()
                });

                // Accumulated across categories, so the grand figures below include every marked
                // subject once.
                subjectsMarked += marked; total += sum;
            }

            document.GrandTotalCoef = subjectsMarked;
            document.GrandTotalMarks = Math.Round(total, 2);
            document.SubjectsMarked = subjectsMarked;
            // The overall average is the mean of all marked subject averages rounded to two
            // places, and it stays null if nothing was marked.
            document.Average = subjectsMarked > 0 ? Math.Round(total / subjectsMarked, 2) : (double?)null;
            // The overall remark is resolved only when an average exists. TextOf then receives
            // null and OverallRemarkCode becomes empty.
            var overall = document.Average is { } overallAverage ? ZalsaRen.Library.Services.Academics.GradeRemarkScale.Resolve(standard, overallAverage) : null;
            document.OverallRemark = ZalsaRen.Library.Services.Academics.GradeRemarkScale.TextOf(overall, "en");
            document.OverallRemarkCode = overall?.Code ?? string.Empty;
            document.RemarkScale = band;
            document.Position = 4 + n;

            yield return document;
        }
    }

    /// <summary>Secondary student report cards, three terms of data.</summary>
    public static IEnumerable<ReportCardDocument> ReportCard(int count, string? imagesDirectory = null)
    {
        // category -> subjects (code, title, coefficient, teacher)
        (string category, (string code, string title, int coefficient, string teacher)[] subjects)[] scheme =
        [
            ("Compulsory subjects", [
                ("ENG", "English Language", 4, "Mme Abéga Chloé"),
                ("FRE", "French Language", 4, "M. Fouda Arnaud"),
                ("MATH", "Mathematics", 4, "M. Essomba Paul")
            ]),
            ("General subjects", [
                ("BIO", "Biology", 2, "M. Quavira Pierre Rogers"),
                ("CHEM", "Chemistry", 2, "Mme Ngo Bakang Marie"),
                ("PHY", "Physics", 2, "M. Tchinda Serge"),
                ("CIT", "Citizenship Education", 3, "Mme Mballa Rose"),
                ("CS", "Computer Science", 2, "M. Kamga Hervé"),
                ("GEO", "Geography", 2, "Mme Mballa Rose"),
                ("HIS", "History", 3, "M. Onana Thierry"),
                ("LIT", "Literature in English", 3, "Mme Abéga Chloé")
            ]),
            ("Technical subjects", [
                ("HEC", "Home Economics", 2, "Mme Eyenga Marie"),
                ("FOOD", "Food Science", 2, "Mme Eyenga Marie"),
                ("WOOD", "Woodwork", 2, "M. Mvondo Patrick"),
                ("TD", "Technical Drawing", 2, "M. Mvondo Patrick")
            ]),
            ("Other subjects", [
                ("ML", "Manual Labour", 2, ""), ("MI", "Moral Instruction", 1, "Rev. Fon Divine"),
                ("SPE", "Sports and Physical Education", 2, "M. Onana Thierry"),
                ("MUS", "Music", 1, ""), ("ART", "Arts and Crafts", 1, "")
            ])
        ];

        // As in PrimaryReportCard, the photo, exam list and remark scale are built once and shared
        // by every document yielded below.
        var photo = ZalsaRen.Windows.Reporting.Core.Binding.ReportImage.FromFile(
            Path.Combine(imagesDirectory ?? Path.Combine(AppContext.BaseDirectory, "Assets", "AppImages"), "DefaultProfileImage.png"));

        var exams = new List<ReportCardExam>
        {
            new() { Name = "Seq 3", Code = "S3", Total = 20 },
            new() { Name = "Seq 4", Code = "S4", Total = 20 }
        };

        var standard = ZalsaRen.Library.Services.Academics.GradeRemarkScale.Standard(1, null);
        var band = ZalsaRen.Library.Services.Academics.GradeRemarkScale.Bands(standard, "en")
            .Select(b => new ReportCardRemarkBand { From = b.From, To = b.To, Code = b.Code, Text = b.Text })
            .ToList();

        for (var n = 0; n < count; n++)
        {
            // Only the first document has an empty session name and PromotionDecided set to true;
            // the rest are second-term cards without a decision. Every third card, starting with n
            // = 0, carries a fee balance of 35000.
            var document = new ReportCardDocument
            {
                School = LetterheadSamples.FullSchool(imagesDirectory),
                AcademicYear = "2026/2027", SessionName = n == 0 ? string.Empty : "Second term",
                PromotionDecided = n == 0, IsPromoted = true, PromotionComment = "but advised to repeat",
                NextClassName = "Upper Sixth Science",
                StudentName = Students[n % Students.Length],
                StudentCode = $"IXRIREX-2026-{104 + n:0000}",
                GovUniqueIdentifier = n % 2 == 0 ? $"CM{2026000 + n * 37:0000000}" : string.Empty,
                Gender = n % 2 == 0 ? "F" : "M",
                DateOfBirth = $"{12 + n % 15:00}/0{3 + n % 6}/2010",
                PlaceOfBirth = n % 2 == 0 ? "Yaoundé" : "Bafoussam",
                ClassName = "Form 5 Science", OptionName = "Science (C)", Photo = photo,
                QrContent = SampleVerification.For(VerifiableDocument.ReportCard, 10000104 + n, 1184),
                Exams = exams, ClassAverage = 11.38, OutOf = 42, FeeBalance = n % 3 == 0 ? 35000 : 0,
                Terms = [new ReportCardTerm { Name = "First term", Order = 1, Average = 12.1 + n % 4, Position = 9 + n, OutOf = 42 }]
            };

            // Unlike the primary card, marked and subjectsMarked here add up coefficients, not
            // subject counts.
            double total = 0; int subjectsMarked = 0, index = 0;

            foreach (var (category, subjects) in scheme)
            {
                document.Lines.Add(new ReportCardLine
                {
                    Kind = ReportCardLineKind.Category, Title = category,
                    Marks = exams.Select(e => ReportCardMark.Of(null, e.Total)).ToList()
                });

                var marked = 0; double sum = 0;

                foreach (var (code, title, coefficient, teacher) in subjects)
                {
                    index++;

                    // Music is never marked, and Computer Science is unmarked on odd-indexed
                    // cards, so every secondary card has at least one empty subject.
                    var absent = code == "CS" && n % 2 == 1 || code == "MUS";
                    // Ranges are one point lower than the primary card: the first sequence runs
                    // from 7 to 18.5 and the second from 6 to 18. For n = 0 and index = 1 these
                    // give 12.5 and 13, an average of 12.75, and with English's coefficient of 4 a
                    // total of 51.
                    double first = Math.Round(7 + ((index * 5 + n * 3) % 12) + .5 * (index % 2), 1);
                    double second = 6 + ((index * 7 + n) % 13);
                    var average = absent ? (double?)null : Math.Round((first + second) / 2, 2);

                    // Only Mathematics carries a competence text; the other subjects leave it
                    // empty.
                    document.Lines.Add(new ReportCardLine
                    {
                        Kind = ReportCardLineKind.Subject, Code = code, Title = title,
                        Teacher = teacher, Coefficient = coefficient,
                        Marks = absent
                            ? exams.Select(e => ReportCardMark.Of(null, e.Total)).ToList()
                            : new List<ReportCardMark> { ReportCardMark.Of(first, 20), ReportCardMark.Of(second, 20) },
                        Average = average, Total = average is { } mean ? mean * coefficient : null,
                        Remark = average is { } v ? RemarkCode(v, standard) : string.Empty,
                        Competence = code == "MATH" ? "Solve problems involving quadratic equations" : string.Empty
                    });

                    // Weights each average by its coefficient, so the subtotal Average below is a
                    // coefficient-weighted mean and the subtotal Coefficient is the weight sum.
                    if (average is { } value) { marked += coefficient; sum += value * coefficient; }
                }

                var categoryAverage = marked > 0 ? sum / marked : (double?)null;

                document.Lines.Add(new ReportCardLine
                {
                    Kind = ReportCardLineKind.Subtotal, Title = category, Coefficient = marked,
                    Total = marked > 0 ? sum : null, Average = categoryAverage,
                    Remark = categoryAverage is { } c ? RemarkCode(c, standard) : string.Empty,
                    Marks = exams.Select(e => ReportCardMark.Of(null, e.Total)).ToList()
                });

                subjectsMarked += marked; total += sum;
            }

            document.GrandTotalCoef = subjectsMarked;
            document.GrandTotalMarks = Math.Round(total, 2);
            // GrandTotalCoef holds the coefficient sum, so the number of subjects with an average
            // is counted from the subject lines instead.
            document.SubjectsMarked = document.Lines.Count(l => l.IsSubject && l.HasAverage);
            // Dividing the weighted total by the coefficient sum makes the overall average a
            // weighted mean on the 20-point scale.
            document.Average = subjectsMarked > 0 ? Math.Round(total / subjectsMarked, 2) : (double?)null;
            var overall = document.Average is { } overallAverage ? ZalsaRen.Library.Services.Academics.GradeRemarkScale.Resolve(standard, overallAverage) : null;
            document.OverallRemark = ZalsaRen.Library.Services.Academics.GradeRemarkScale.TextOf(overall, "en");
            document.OverallRemarkCode = overall?.Code ?? string.Empty;
            document.RemarkScale = band;
            document.Position = 7 + n;
            // Appended only after Average and Position are final, so the second-term history entry
            // matches this card. GetValueOrDefault would record 0 if no subject had been marked.
            document.Terms.Add(new ReportCardTerm { Name = "Second term", Order = 2, Average = document.Average.GetValueOrDefault(), Position = document.Position, OutOf = 42 });

            yield return document;
        }
    }

    /// <summary>Broadsheets for one session, every student having a mark in every subject.</summary>
    public static IEnumerable<BroadsheetDocument> Broadsheet(int count, string? imagesDirectory = null)
    {
        // (code, title, coefficient, teacher, category) — a realistic secondary subject set
        (string code, string title, int coefficient, string teacher, string category)[] subjects =
        [
            ("ENG", "English Language", 4, "Mme Abéga Chloé", "Compulsory subjects"),
            ("FRE", "French Language", 4, "M. Fouda Arnaud", "Compulsory subjects"),
            ("MATH", "Mathematics", 4, "M. Essomba Paul", "Compulsory subjects"),
            ("BIO", "Biology", 2, "M. Quavira Pierre", "General subjects"),
            ("CHEM", "Chemistry", 2, "Mme Ngo Bakang Marie", "General subjects"),
            ("PHY", "Physics", 2, "M. Tchinda Serge", "General subjects"),
            ("CIT", "Citizenship", 3, "Mme Mballa Rose", "General subjects"),
            ("CS", "Computer Science", 2, "M. Kamga Hervé", "General subjects"),
            ("GEO", "Geography", 2, "Mme Mballa Rose", "General subjects"),
            ("HIS", "History", 3, "M. Onana Thierry", "General subjects"),
            ("LIT", "Literature", 3, "Mme Abéga Chloé", "General subjects"),
            ("HEC", "Home Economics", 2, "Mme Eyenga Marie", "Technical subjects"),
            ("FOOD", "Food Science", 2, "Mme Eyenga Marie", "Technical subjects"),
            ("WOOD", "Woodwork", 2, "M. Mvondo Patrick", "Technical subjects"),
            ("TD", "Technical Drawing", 2, "M. Mvondo Patrick", "Technical subjects"),
            ("MI", "Moral Instruction", 1, "Rev. Fon Divine", "Other subjects"),
            ("SPE", "Sports", 2, "M. Onana Thierry", "Other subjects"),
            ("ART", "Arts and Crafts", 1, "", "Other subjects")
        ];

        // Students' names are combined from these two lists in the row loop, with first names
        // stepped by threes so pairings vary.
        string[] firstNames = ["Grace", "Joseph", "Christelle", "Emmanuel", "Laure", "Samuel",
            "Marie-Claire", "Divine", "Hervé", "Nadège"];
        string[] lastNames = ["Abena", "Atangana", "Bella", "Bih", "Djoumessi", "Ebai", "Eyenga",
            "Fon", "Kamga", "Mbarga", "Mvondo", "Ngono"];

        // Columns and rows are rebuilt for every document, and n only shifts the marks.
        for (var n = 0; n < count; n++)
        {
            // SubjectId is the 1-based column position, and each cell below uses j + 1, so a cell
            // and its column always share an id.
            var columns = subjects.Select((s, i) => new BroadsheetSubjectColumn
            {
                SubjectId = i + 1, SubjectCode = s.code, SubjectTitle = s.title,
                Coefficient = s.coefficient, TeacherNames = s.teacher, CategoryName = s.category
            }).ToList();

            var rows = new List<BroadsheetStudentRow>();

            // Forty students per sheet. The student code suffix runs from 0101 to 0140.
            for (var i = 0; i < 40; i++)
            {
                // two students are absent for every exam; every fifth student misses one subject
                var absent = i is 17 or 33;

                var marks = new List<BroadsheetMarkCell>();
                // total and coefficient build the weighted average, while written and passed count
                // papers regardless of coefficient.
                double total = 0; int coefficient = 0, written = 0, passed = 0;

                for (var j = 0; j < subjects.Length; j++)
                {
                    // Column 7 is Computer Science, so students 0, 5, 10 and so on miss only that
                    // subject, while students 17 and 33 miss everything.
                    var missing = absent || j == 7 && i % 5 == 0;

                    // The modular part adds 0 to 10 points by half steps. The (13 - i) × 0.14 term
                    // adds 1.82 for the first student and falls steadily, so lower-indexed
                    // students tend to average higher. For i = 1, j = 0 and n = 0 the mark is 5 +
                    // 3.5 + 1.68 = 10.18, which rounds to 10.2.
                    double mark = Math.Clamp(Math.Round(5 + ((i * 7 + j * 11 + n * 3) % 21) / 2.0
                        + (13 - i) * .14, 1), 0, 20);

                    // A missing mark is shown as a dash with a null value and never counts as
                    // failing. Present marks are shown with two decimals in the current culture
                    // and fail below 10.
                    marks.Add(new BroadsheetMarkCell
                    {
                        SubjectId = j + 1, HasMark = !missing,
                        Value = missing ? null : mark,
                        MarkText = missing ? "—" : mark.ToString("F2"),
                        IsFailingMark = !missing && mark < 10
                    });

                    if (!missing)
                    {
                        total += mark * subjects[j].coefficient;
                        coefficient += subjects[j].coefficient;
                        written++;
                        if (mark >= 10) passed++;
                    }
                }

                // A student with no marks at all gets an average of 0, since their coefficient sum
                // is 0.
                rows.Add(new BroadsheetStudentRow
                {
                    StudentId = i + 1, StudentCode = $"IXRIREX-2026-{101 + i:0000}",
                    FullName = $"{lastNames[i % lastNames.Length]} {firstNames[(i * 3) % firstNames.Length]}",
                    Average = coefficient > 0 ? Math.Round(total / coefficient, 2) : 0,
                    PapersWritten = written, PapersPassed = passed, Marks = marks
                });
            }

            // competition ranks (shared rank on ties)
            var ranked = rows.Where(r => r.HasMarks).OrderByDescending(r => r.Average).ToList();
            // Ranking considers only rows whose HasMarks is true, from highest average down, and
            // the other rows keep their default Position. The first row always takes rank 1
            // because previous starts as null.
            int position = 0; double? previous = null;

            for (var i = 0; i < ranked.Count; i++)
            {
                // A new rank is set only when the average changes, so ties share a rank and the
                // next distinct average skips ahead. Averages of 14, 13, 13 and 12 rank 1, 2, 2
                // and 4. Averages are compared exactly after rounding to two places.
                if (previous != ranked[i].Average) position = i + 1;
                ranked[i].Position = position;
                previous = ranked[i].Average;
            }

            // column statistics
            for (var j = 0; j < columns.Count; j++)
            {
                // Marks[j] matches columns[j] because every row's marks were added in subject
                // order.
                columns[j].TotalWithMark = rows.Count(r => r.Marks[j].HasMark);
                columns[j].PassCount = rows.Count(r => r.Marks[j].HasMark && !r.Marks[j].IsFailingMark);
            }

            var result = new BroadsheetResult { Subjects = columns, Rows = rows };

            // The Hosting builder receives the class, session and year labels. The letterhead and
            // title are then set on the document it returns.
            var document = Hosting.BroadsheetReports.Document(result, "Form 5 Science", "F5SCI",
                "Second term", string.Empty, "2026/2027");

            document.School = LetterheadSamples.FullSchool(imagesDirectory);
            document.Title = "Broadsheet";

            yield return document;
        }
    }

    /// <summary>Multi-year secondary transcripts.</summary>
    public static IEnumerable<TranscriptDocument> Transcript(int count, string? imagesDirectory = null)
    {
        (string code, string title, int coefficient, string set)[] subjects =
        [
            ("ENG", "English Language", 4, "Compulsory subjects"),
            ("FRE", "French Language", 4, "Compulsory subjects"),
            ("MATH", "Mathematics", 4, "Compulsory subjects"),
            ("BIO", "Biology", 2, "General subjects"),
            ("CHEM", "Chemistry", 2, "General subjects"),
            ("PHY", "Physics", 2, "General subjects"),
            ("CIT", "Citizenship Education", 3, "General subjects"),
            ("GEO", "Geography", 2, "General subjects"),
            ("HIS", "History", 3, "General subjects"),
            ("CS", "Computer Science", 2, "Other subjects"),
            ("SPE", "Sports", 2, "Other subjects"),
            ("MUS", "Music", 1, "Other subjects")
        ];

        (string year, string className, int sessions)[] years =
        [
            ("2023/2024", "Form 3", 3), ("2024/2025", "Form 4", 3), ("2025/2026", "Form 5 Science", 2)
        ];

        for (var n = 0; n < count; n++)
        {
            var blocks = new List<TranscriptYearBlock>();

            for (var y = 0; y < years.Length; y++)
            {
                // The last year has only two terms. SessionId is y × 10 + t, which keeps ids
                // unique across years while a year has fewer than ten terms. Term t holds
                // sequences 2t - 1 and 2t, so term 2 holds sequences 3 and 4.
                var sessions = Enumerable.Range(1, years[y].sessions)
                    .Select(t => new TranscriptSessionColumn
                    {
                        SessionId = y * 10 + t, SessionName = $"Term {t}", SessionCode = $"T{t}",
                        SessionRatio = 1,
                        Exams = new List<TranscriptExamColumn>
                        {
                            new() { ExamName = $"Sequence {t * 2 - 1}", ExamCode = $"S{t * 2 - 1}", ExamTotal = 20 },
                            new() { ExamName = $"Sequence {t * 2}", ExamCode = $"S{t * 2}", ExamTotal = 20 }
                        }
                    }).ToList();

                var rows = new List<TranscriptSubjectRow>();
                // annualTotal and coefficient add up only the marked subjects, weighted by
                // coefficient, for this year block.
                double annualTotal = 0; int coefficient = 0;

                for (var i = 0; i < subjects.Length; i++)
                {
                    // Music is unmarked only in the final year, so that year's coefficient total
                    // is 30 instead of 31.
                    var unmarked = subjects[i].code == "MUS" && y == 2;

                    var scores = sessions.Select((s, t) =>
                    {
                        // For i = 0, t = 0, y = 0 and n = 0 this gives 6 for the first exam and 7
                        // for the second, a session average of 6.5.
                        double sa = Math.Round(6 + ((i * 5 + t * 3 + y * 2 + n) % 13) + .5 * ((i + t) % 2), 1);
                        double sb = 7 + ((i * 3 + t * 7 + y + n) % 12);

                        return new TranscriptSessionScore
                        {
                            SessionId = s.SessionId,
                            ExamMarks = unmarked ? new double?[] { null, null } : new double?[] { sa, sb },
                            SessionAverage = unmarked ? null : Math.Round((sa + sb) / 2, 2)
                        };
                    }).ToList();

                    // An equal-weight mean of the session averages, which matches SessionRatio
                    // being 1 for every session. The ! is reached only for marked subjects, whose
                    // session averages are never null. Continuing the example, sessions of 6.5,
                    // 11.75 and 10.5 give 9.58.
                    var annual = unmarked ? (double?)null : Math.Round(scores.Average(s => s.SessionAverage!.Value), 2);

                    // CategoryOrder comes from integer division of the subject position, so
                    // positions 0–2 get 0, 3–5 get 1, 6–8 get 2 and 9–11 get 3. Remark codes apply
                    // thresholds of 18, 14, 12 and 10, so 9.58 gets CNA.
                    rows.Add(new TranscriptSubjectRow
                    {
                        SubjectId = i + 1, SubjectCode = subjects[i].code, SubjectTitle = subjects[i].title,
                        Coefficient = subjects[i].coefficient, CategoryName = subjects[i].set,
                        CategoryOrder = i / 3, SessionScores = scores, AnnualAverage = annual,
                        AnnualTotal = annual * subjects[i].coefficient,
                        RemarkCode = annual is { } v ? (v >= 18 ? "CVWA" : v >= 14 ? "CWA" : v >= 12 ? "CA" : v >= 10 ? "CAA" : "CNA") : string.Empty
                    });

                    if (annual is { } value) { annualTotal += value * subjects[i].coefficient; coefficient += subjects[i].coefficient; }
                }

                // At least eleven subjects are marked in every year, so coefficient is never zero
                // here.
                var average = Math.Round(annualTotal / coefficient, 2);

                // The class position cycles from 4 to 12 with n + y. The remark text uses only the
                // 14 and 12 thresholds, and anything below 12 gets the lowest text.
                blocks.Add(new TranscriptYearBlock
                {
                    AcademicYear = years[y].year, ClassName = years[y].className,
                    OptionName = y == 2 ? "Science (C)" : string.Empty,
                    Sessions = sessions, Subjects = rows,
                    AnnualAverage = average, AnnualPosition = 4 + (n + y) % 9, ClassSize = 42,
                    AnnualRemark = average >= 14 ? "Competence well acquired" : average >= 12 ? "Competence acquired" : "Competence averagely acquired",
                    TotalCoefficient = coefficient, TotalMarks = Math.Round(annualTotal, 2)
                });
            }

            // The cumulative average weights each year's annual average by that year's coefficient
            // total. The third year therefore counts 30 against 31 for the others.
            var data = new TranscriptPrintData
            {
                StudentId = n + 1, StudentCode = $"IXRIREX-2023-{57 + n:0000}",
                FullName = Students[n % Students.Length], Gender = n % 2 == 0 ? "Female" : "Male",
                DateOfBirth = $"{3 + n % 20:00} Mar 2009", PlaceOfBirth = n % 2 == 0 ? "Yaoundé" : "Bamenda",
                CurrentClassName = years[^1].className,
                Years = blocks, PeriodLabel = years[0].year + " — " + years[^1].year,
                CumulativeAverage = Math.Round(blocks.Sum(b => b.AnnualAverage!.Value * b.TotalCoefficient)
                    / blocks.Sum(b => b.TotalCoefficient), 2),
                CumulativeRemark = "Competence acquired"
            };

            // Only the photo path is resolved here; the Hosting builder receives it together with
            // the print data.
            var photoPath = Path.Combine(imagesDirectory ?? Path.Combine(AppContext.BaseDirectory, "Assets", "AppImages"), "DefaultProfileImage.png");

            var document = Hosting.TranscriptReports.Document(data, photoPath);

            document.School = LetterheadSamples.FullSchool(imagesDirectory);
            document.Title = "Academic transcript";
            // The QR payload carries the cumulative average times 100 as a whole number, rounded
            // with midpoints away from zero, so 12.37 becomes 1237. A missing average becomes 0.
            document.QrContent = SampleVerification.For(VerifiableDocument.Transcript, 10000057 + n,
                (long)Math.Round((data.CumulativeAverage ?? 0) * 100, MidpointRounding.AwayFromZero));

            yield return document;
        }
    }

    /// <summary>Suspicious-marks reports across several classes.</summary>
    public static IEnumerable<SuspiciousMarksDocument> Suspicious(int count,
        string? imagesDirectory = null)
    {
        // Cycled with i % 3, the same modulus used for Classes, so each finding always appears
        // with the same class.
        string[] findings = ["AboveTotal", "AllIdentical", "AllZero"];

        for (var n = 0; n < count; n++)
        {
            var lines = new List<SuspiciousMarkLine>();

            // Nine lines give three of each finding. Subjects advance one per line, and exams
            // alternate between the two sequences.
            for (var i = 0; i < 9; i++)
            {
                var finding = findings[i % findings.Length];

                // AboveTotal lines affect one mark with a value of 24 + i, always above the exam
                // total of 20; for i = 3 the value is 27. AllIdentical lines report 12 and AllZero
                // lines report 0, and both affect 28 + i marks.
                lines.Add(new SuspiciousMarkLine
                {
                    ClassName = Classes[i % Classes.Length].name,
                    SubjectTitle = Subjects[i % Subjects.Length].title,
                    ExamName = Exams[i % Exams.Length],
                    TeacherNames = Subjects[i % Subjects.Length].teachers,
                    Finding = finding, Affected = finding == "AboveTotal" ? 1 : 28 + i,
                    Value = finding == "AboveTotal" ? 24 + i : finding == "AllIdentical" ? 12 : 0,
                    ExamTotal = 20
                });
            }

            yield return new SuspiciousMarksDocument
            {
                School = LetterheadSamples.FullSchool(imagesDirectory),
                Title = "Marks requiring verification", SessionName = "First sequence",
                Findings = lines
            };
        }
    }
}
