/*
 * Generates sample ID cards lazily for previewing the template. A fixed sample school is built
 * first, and one photo is loaded and reused for all cards. Each card then derives its name, code,
 * class, birth details and national ID from its index through modular arithmetic, so the values
 * vary but repeat on a fixed cycle. The QR payload comes from SampleVerification with a per-card
 * number and an expiry day.
 */
using ZalsaRen.Library.Services.Verification;
using ZalsaRen.Windows.Reporting.Core.Binding;
using ZalsaRen.Windows.Reporting.Documents.Common;

namespace ZalsaRen.Windows.Reporting.Documents.IdCards;

/// <summary>
/// Sample cards, for designing the template and for previewing it with realistic data.
/// </summary>
public static class StudentIdCardSamples {
    static readonly string[] FirstNames = { "Ngono", "Tchouaméni", "Fotso", "Mbarga", "Éloundou", "Nkoulou", "Abéga", "Kamgang" };
    static readonly string[] LastNames = { "Jean-Baptiste", "Françoise", "Hélène", "Emmanuel", "Josué", "Chloé", "Aïcha", "Loïc Désiré" };
    static readonly string[] Classes = { "Form 1A", "6ème B", "Lower Sixth Science", "Terminale C" };

    /// <summary>
    /// Builds a new school identity on each call. The logo is left null when AppIcon.png is absent
    /// from the assets directory.
    /// </summary>
    public static SchoolIdentity School(string? assetsDirectory = null) {
        // The caller's directory is used for the logo, and otherwise the application's
        // Assets/AppImages folder.
        assetsDirectory ??= Path.Combine(AppContext.BaseDirectory, "Assets", "AppImages");
        string logo = Path.Combine(assetsDirectory, "AppIcon.png");

        return new SchoolIdentity {
            Name = "Collège Bilingue Saint-François d'Assise de Yaoundé",
            ShortName = "CBSFA",
            Motto = "Discipline – Travail – Succès",
            Address = "BP 1234 Yaoundé",
            Phone = "+237 6 99 12 34 56",
            Email = "contact@college.example",
            Logo = File.Exists(logo) ? ReportImage.FromFile(logo) : null,
            SignatoryName = "M. Essomba Paul",
        };
    }

    public static IEnumerable<StudentIdCardDocument> Create(int count, string? assetsDirectory = null) {
        SchoolIdentity school = School(assetsDirectory);
        // The photo is looked for in the same directory as the logo.
        string? photoPath = assetsDirectory ?? Path.Combine(AppContext.BaseDirectory, "Assets", "AppImages");
        ReportImage? photo = ReportImage.FromFile(Path.Combine(photoPath, "DefaultProfileImage.png"));

        // First names change with every card and last names every three cards, so index 4 is
        // "Éloundou Françoise". The code pads the index to four digits: index 7 gives
        // CBSF20260007. The birth day is capped at 28, so every month and day pair is a valid
        // date; index 13 gives 2009, month 2, day 14.
        for (int index = 0; index < count; index++) {
            // The QR number is 10_000_000 plus the index, and its expiry day is 31 August of the
            // year after the current one. The national ID is omitted on every fourth card (indices
            // 3, 7, …); index 2 gives 20260000 + 74, printed as CM-MINESEC-20260074.
            yield return new StudentIdCardDocument {
                School = school,
                AcademicYear = "2026/2027",
                ValidUntil = new DateTime(2027, 8, 31),
                QrContent = SampleVerification.For(VerifiableDocument.StudentIdCard, 10_000_000 + index, DocumentCode.DayNumber(new DateOnly(DateTime.Today.Year + 1, 8, 31))),
                EmergencyPhone = "+237 6 99 12 34 56",
                Student = new StudentCardDetails {
                    FullName = $"{FirstNames[index % FirstNames.Length]} {LastNames[index / 3 % LastNames.Length]}",
                    Matricule = $"CBSF2026{index:D4}",
                    ClassName = Classes[index % Classes.Length],
                    DateOfBirth = new DateTime(2008 + index % 6, 1 + index % 12, 1 + index % 28),
                    PlaceOfBirth = index % 4 == 1 ? "Ebolowa, Région du Sud" : "Yaoundé",
                    Gender = index % 2 == 0 ? "M" : "F",
                    GovUniqueId = index % 4 == 3 ? null : $"CM-MINESEC-{20260000 + 37 * index:D8}",
                    Photo = photo,
                },
            };
        }
    }
}
