/*
 * Defines TemplateWord, a word known by a key and by English and French spellings, which picks the
 * spelling for a language and recognises a written value in either language; beside it sits an
 * exception type that carries an ImportTemplateProblem value.
 */
using ZalsaRen.Library.Infrastructure;

namespace ZalsaRen.Library.Services.Imports;
public sealed class ImportTemplateException : Exception
{
    /// <summary>What went wrong, as a stable value the caller can branch on.</summary>
    public ImportTemplateProblem Problem { get; }

    public ImportTemplateException(ImportTemplateProblem problem) : base(problem.ToString()) => Problem = problem;
}
/// <summary>
/// One literal word in the template, known in both of this template's
/// languages — English and French — and by a locale-invariant
/// <see cref="Key"/>.
/// </summary>
/// <remarks>
/// A value that is a <i>word</i> rather than data — <i>Part-time</i> /
/// <i>Temps partiel</i> — can be written in either language; see
/// <see cref="In"/> for the word to show and <see cref="Matches"/> for
/// reading one back.
/// </remarks>
public sealed record TemplateWord(string Key, string English, string French)
{
    /// <summary>The word shown in <paramref name="language"/>.</summary>
    public string In(Models.Language language) =>
        language == Models.Language.French ? French : English;

    /// <summary>
    /// Is <paramref name="written"/> a spelling of this word, in either
    /// language, or of the key itself? Surrounding space is ignored, and
    /// both sides are compared after folding with
    /// <see cref="AccentFoldedText"/>.
    /// </summary>
    public bool Matches(string written)
    {
        // Null, empty or whitespace input never matches, so lookups built on this, such as
        // EmploymentTypes.For, return null for blank cells.
        if (String.IsNullOrWhiteSpace(written)) return false;

        var folded = AccentFoldedText.Flatten(written.Trim());

        // Comparison is exact after folding; e.g. ' Temps partiel ' matches the Part-Time word
        // through its French spelling. Every call folds all three spellings again.
        return folded == AccentFoldedText.Flatten(English)
            || folded == AccentFoldedText.Flatten(French)
            || folded == AccentFoldedText.Flatten(Key);
    }
}
