namespace ZalsaRen.Library.Services.Imports;

/// <summary>
/// One employment type as it appears in the template: its stable Id, and the
/// word the user recognises — in either language.
/// </summary>
public sealed record EmploymentType(int Id, TemplateWord Word)
{
    /// <summary>Locale-independent identifier, e.g. <c>"Full-Time"</c>.</summary>
    public string Key => Word.Key;

    /// <summary>The word shown in <paramref name="language"/>.</summary>
    public string In(Models.Language language) => Word.In(language);
}

/// <summary>
/// The employment-type vocabulary — accepted in <i>either</i> language, and
/// identified by a stable Id.
/// </summary>
public static class EmploymentTypes
{
    /// <summary>Every type, in catalogue order.</summary>
    public static IReadOnlyList<EmploymentType> All { get; } =
    [
        new EmploymentType(1, new TemplateWord("Full-Time", "Full-time",  "Temps plein")),
        new EmploymentType(2, new TemplateWord("Part-Time", "Part-time",  "Temps partiel")),
        new EmploymentType(3, new TemplateWord("Contract",  "Contract",   "Contrat")),
        new EmploymentType(4, new TemplateWord("Intern",    "Intern",     "Stagiaire")),
    ];

    /// <summary>The type a written word means, in <b>either</b> language. Null when it means none.</summary>
    public static EmploymentType For(string written) =>
        All.FirstOrDefault(type => type.Word.Matches(written));

    /// <summary>The type with this Id, whatever the writing language. Null for none.</summary>
    public static EmploymentType ById(int? id) =>
        id is { } value ? All.FirstOrDefault(type => type.Id == value) : null;
}
