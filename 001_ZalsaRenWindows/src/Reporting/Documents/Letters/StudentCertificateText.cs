/*
 * Composes the bilingual wording of admission and attendance certificates from plain string
 * pieces. The school level selects a Wording: who signs, how the learner is named, and the word
 * placed before the class. University and Primary have their own wording, and any other level
 * falls back to Principal or Proviseur. Body builds the statement clause by clause in one fixed
 * order, skipping optional clauses whose data is blank. Title and Reference depend only on the
 * kind, and for Reference also on the student code and year.
 */
using System.Text;

namespace ZalsaRen.Windows.Reporting.Documents.Letters;

/// <summary>
/// Wording for the certificate of admission and the certificate of attendance.
/// </summary>
public static class StudentCertificateText {

    /// <summary>Who signs: the given title, or the usual head of a school at that level.</summary>
    public static string Undersigned(string? signatoryTitle, string level, bool french) =>
        string.IsNullOrWhiteSpace(signatoryTitle) ? Words(level, french).Head : signatoryTitle;

    /// <summary>The title across the top.</summary>
    public static string Title(StudentCertificateKind kind, string level, bool french) {
        // The level argument is not used here: only the kind and language choose the title.
        if (kind == StudentCertificateKind.Admission) return french ? "Certificat d'admission" : "Certificate of admission";
        return french ? "Certificat de scolarité" : "Certificate of attendance";
    }

    /// <summary>Along the left margin, above the QR code.</summary>
    public static string Reference(StudentCertificateKind kind, string studentCode, string academicYear) =>
        $"{studentCode}/{(kind == StudentCertificateKind.Admission ? "ADM" : "ATT")}/{academicYear}";

    /// <summary>
    /// The statement body.
    /// </summary>
    /// <remarks>
    /// Sentence building through a StringBuilder that is assembled once, in order,
    /// where each clause earns its place only when there is data to put in it.
    /// </remarks>
    public static string Body(StudentCertificateKind kind, StudentCertificateDetails student,
                              string schoolName, string level, string academicYear, bool french) {

        // Only University and Primary are matched exactly, so any other value, including an empty
        // one, gets the secondary-school wording.
        var w = Words(level, french);
        var sb = new StringBuilder();

        // The two branches mirror each other clause for clause. A new clause has to be added to
        // both, or the English and French bodies stop matching.
        if (french) {
            sb.Append($"Le/La soussigné(e), {w.Head} de l'établissement {schoolName}, certifie que {w.Learner} {student.FullName}");

            // The date gates the place: a place of birth without a date is never printed, because
            // it would read oddly without "born on".
            if (!string.IsNullOrWhiteSpace(student.DateOfBirth)) {
                sb.Append($", né(e) le {student.DateOfBirth}");
                if (!string.IsNullOrWhiteSpace(student.PlaceOfBirth)) sb.Append($" à {student.PlaceOfBirth}");
            }
            // Each optional clause starts with its own comma, so leaving one out does not leave a
            // stray comma behind.
            if (!string.IsNullOrWhiteSpace(student.GovUniqueId))
                sb.Append($", titulaire du numéro national {student.GovUniqueId}");

            // The trailing space here leads into the kind-specific sentence that follows.
            sb.Append($", immatriculé(e) sous le numéro {student.StudentCode}, ");
            // For a Primary pupil in "Form 5" with option "Science", this reads "en la classe de
            // Form 5 (Science)".
            sb.Append(kind == StudentCertificateKind.Admission
                ? $"a été régulièrement admis(e) dans cet établissement en {w.Group} {Group(student)} pour l'année académique {academicYear}."
                : $"est régulièrement inscrit(e) et fréquente les cours en {w.Group} {Group(student)} au titre de l'année académique {academicYear}.");

            // Attendance sentences begin with the learner, so the lowercase wording is
            // capitalised, for example "l'élève" becomes "L'élève".
            sb.Append(kind == StudentCertificateKind.Admission
                ? $" La direction souhaite à {w.LearnerShort} plein succès dans sa scolarité."
                : $" {Capitalise(w.LearnerShort)} est assidu(e) aux cours et de bonne conduite.");

            sb.Append(" Le présent certificat est délivré pour servir et valoir ce que de droit.");
        } else {
            // For the default level this starts "The undersigned, Principal of", followed by the
            // school name.
            sb.Append($"The undersigned, {w.Head} of {schoolName}, hereby certifies that {w.Learner} {student.FullName}");

            if (!string.IsNullOrWhiteSpace(student.DateOfBirth)) {
                sb.Append($", born on {student.DateOfBirth}");
                if (!string.IsNullOrWhiteSpace(student.PlaceOfBirth)) sb.Append($" at {student.PlaceOfBirth}");
            }
            if (!string.IsNullOrWhiteSpace(student.GovUniqueId))
                sb.Append($", holder of national identification number {student.GovUniqueId}");

            sb.Append($", registered under number {student.StudentCode}, ");
            // At University level the group word is "the programme", giving "in the programme Form
            // 5 (Science)".
            sb.Append(kind == StudentCertificateKind.Admission
                ? $"has been duly admitted to this institution in {w.Group} {Group(student)} for the {academicYear} academic year."
                : $"is duly enrolled and attending classes in {w.Group} {Group(student)} for the {academicYear} academic year.");

            // Here too the attendance sentence capitalises the learner, turning "the student" into
            // "The student".
            sb.Append(kind == StudentCertificateKind.Admission
                ? $" The school management welcomes {w.LearnerShort} and wishes every success in their studies."
                : $" {Capitalise(w.LearnerShort)} attends regularly and is of good conduct.");

            sb.Append(" This certificate is issued to serve and avail as of right.");
        }

        return sb.ToString();
    }

    /// <summary>"Form 5 (Science)" - the option in brackets only where there is one.</summary>
    static string Group(StudentCertificateDetails student) =>
        string.IsNullOrWhiteSpace(student.OptionName) ? student.ClassName : $"{student.ClassName} ({student.OptionName})";

    /// <summary>Who signs, and how the learner is referred to.</summary>
    static Wording Words(string level, bool french) => level switch {
        "University" => french
            ? new Wording("Recteur", "l'étudiant(e)", "l'étudiant(e)", "la filière")
            : new Wording("Vice-Chancellor", "the student", "the student", "the programme"),
        "Primary" => french
            ? new Wording("Directeur/Directrice", "l'élève", "l'élève", "la classe de")
            : new Wording("Head Teacher", "the pupil", "the pupil", "class"),
        _ => french
            ? new Wording("Proviseur", "l'élève", "l'élève", "la classe de")
            : new Wording("Principal", "the student", "the student", "class"),
    };

    /// <summary>
    /// An empty string comes back unchanged, which avoids indexing the first character. Only the
    /// first character is upper-cased, with the invariant culture, so the result does not depend on
    /// the machine's language settings.
    /// </summary>
    static string Capitalise(string value) =>
        value.Length == 0 ? value : char.ToUpper(value[0], System.Globalization.CultureInfo.InvariantCulture) + value[1..];

    // A record, so the wording cannot be changed halfway through a certificate.
    private record Wording(string Head, string Learner, string LearnerShort, string Group);
}
