/*
 * Composes the one display label of a class from its code and name; a blank part is left out.
 */
namespace ZalsaRen.Library.Models
{
    public static class ClassLabel
    {
        public static string Format(string? classCode, string? className) =>
            string.IsNullOrWhiteSpace(classCode) ? className ?? string.Empty
            : string.IsNullOrWhiteSpace(className) ? classCode
            : $"{classCode} – {className}";
    }
}
