/*
 * Composes the display forms of a person's two names: the full name, and the initials of the
 * non-blank names upper-cased.
 */
namespace ZalsaRen.Library.Models
{
    public static class PersonName
    {
        /// <summary>"First Last", or the first name alone when there is no last name.</summary>
        public static string Full(string firstName, string? lastName) =>
            string.IsNullOrWhiteSpace(lastName) ? firstName : firstName + " " + lastName;

        /// <summary>"ann" and "lee" give "AL"; a blank last name gives "A".</summary>
        public static string Initials(string? firstName, string? lastName) =>
            string.Concat(new[] { firstName, lastName }
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(name => char.ToUpperInvariant(name!.Trim()[0])));
    }
}
