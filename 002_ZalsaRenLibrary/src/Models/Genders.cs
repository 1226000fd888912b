/*
 * The two stored gender values, and how a gender written in English or French, in any case or
 * accent, or as its initial (M/F), is recognised and turned into the stored value.
 */
using ZalsaRen.Library.Services.Imports;

namespace ZalsaRen.Library.Models
{
    public static class Genders
    {
        private static readonly TemplateWord Male = new("Male", "Male", "Masculin");
        private static readonly TemplateWord Female = new("Female", "Female", "Féminin");

        public static bool IsMale(string? gender) => Male.Matches(gender ?? string.Empty) || IsInitial(gender, "M");

        public static bool IsFemale(string? gender) => Female.Matches(gender ?? string.Empty) || IsInitial(gender, "F");

        private static bool IsInitial(string? gender, string initial) =>
            string.Equals(gender?.Trim(), initial, StringComparison.OrdinalIgnoreCase);

        /// <summary>"Male" or "Female" for a recognised word, otherwise null.</summary>
        public static string? Store(string? written) =>
            IsMale(written) ? Male.Key : IsFemale(written) ? Female.Key : null;
    }
}
