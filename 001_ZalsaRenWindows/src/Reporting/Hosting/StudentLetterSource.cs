namespace ZalsaRen.Windows.Reporting.Hosting;

/// <summary>One student, already flattened out of the data model, as the letter wizard's picker produced it.</summary>
/// <param name="FullName">Name.</param>
/// <param name="StudentCode">Matricule.</param>
/// <param name="ClassName">Class label as the picker shows it.</param>
/// <param name="OptionName">Option, when known (profile and ID cards show it).</param>
/// <param name="DateOfBirth">Date of birth, text as the row holds it.</param>
/// <param name="PlaceOfBirth">Place of birth.</param>
/// <param name="GovUniqueId">UNIK.</param>
/// <param name="Gender">Gender letter.</param>
/// <param name="PhotoPath">Photo file, optional.</param>
/// <param name="StudentId">Student id; 0 means host preview, no verification code is stamped.</param>
public sealed record StudentLetterSource(
    string FullName, string StudentCode, string ClassName,
    string? OptionName = null, string? DateOfBirth = null, string? PlaceOfBirth = null,
    string? GovUniqueId = null, string? Gender = null, string? PhotoPath = null,
    long StudentId = 0);
