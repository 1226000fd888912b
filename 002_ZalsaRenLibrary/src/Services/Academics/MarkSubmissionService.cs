/*
 * Turns a list of classes and subjects still short of marks into reminder letter text, builds a
 * chat link that carries that text, maps a school level to a weighting rule, and records a mark
 * deadline. Compose fills the Wording templates with invariant-culture formatting, so numbers and
 * the closing date look the same on every server. A MarkDeadline remembers which ClosesAt value
 * was announced and which was reminded, so a moved deadline shows up again as needing both.
 */
using Dapper;
using MySqlConnector;
using ZalsaRen.Library.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;

namespace ZalsaRen.Library.Services.Academics
{
    /// <summary>
    /// A letter to the teachers who still owe us grades.  Says for which class and subject
    /// they owe, how many marks are in and how many are expected.
    /// </summary>
    public static class MarkQueryLetter
    {
        /// <summary>
        /// The words around the list.
        ///
        /// <c>Greeting</c>: <c>{0}</c> the teacher's name.  <c>Opening</c>: <c>{0}</c> the period.
        /// <c>GroupLine</c>: <c>{0}</c> the class, <c>{1}</c> the subject, <c>{2}</c> the marks entered,
        /// <c>{3}</c> the marks expected.  <c>Deadline</c>: <c>{0}</c> the closing date and time.
        /// </summary>
        public sealed record Wording(string Greeting, string Opening, string GroupLine, string Deadline, string Closing, string Signature);

        /// <summary>The letter itself.  The deadline line is left out when there is none — a letter
        /// that warns against a date there is no date for does that teacher no kindness.</summary>
        public static string Compose(Wording wording,
                                     string teacherName,
                                     string period,
                                     IReadOnlyCollection<Owing> owing,
                                     DateTime? closesAt)
        {
            // Only wording is checked. A null owing list is treated as empty, and a null
            // teacherName or period formats as empty text.
            ArgumentNullException.ThrowIfNull(wording);

            var sb = new StringBuilder();
            sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, wording.Greeting, teacherName));
            sb.AppendLine();
            sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, wording.Opening, period));
            // Groups are ordered by Entered divided by Expected, lowest first. A group with
            // Expected of zero counts as 0.0, so it sorts among those with nothing entered. For
            // example, 2 of 10 (0.2) is listed before 9 of 10 (0.9), and ties keep their input
            // order.
            sb.AppendLine();

            // The worst off first — a teacher short by a handful is a nudge, one missing
            // everything is a phone call.
            foreach (var r in (owing ?? []).OrderBy(g => g.Expected == 0 ? 0.0 : (double)g.Entered / g.Expected))
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, wording.GroupLine,
                                            r.ClassName, r.SubjectTitle, r.Entered, r.Expected));

            // The date is written as dd/MM/yyyy HH:mm on a 24-hour clock, whatever the server's
            // culture is.
            if (closesAt.HasValue)
            {
                sb.AppendLine();
                sb.AppendLine(string.Format(System.Globalization.CultureInfo.InvariantCulture, wording.Deadline,
                                            closesAt.Value.ToString("dd/MM/yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture)));
            }

            sb.AppendLine();
            sb.AppendLine(wording.Closing);
            sb.AppendLine();
            // Append rather than AppendLine is used here, so the text ends at the signature with
            // no trailing line break.
            sb.Append(wording.Signature);
            return sb.ToString();
        }

        /// <summary>A wa.me link that opens a chat with the letter filled in, or null when the
        /// number has fewer than seven digits.</summary>
        public static string? WhatsAppLink(string number, string message)
        {
            // Every non-digit is dropped, including spaces, plus signs, dashes and brackets. A
            // null number therefore yields an empty digit string and so null.
            var digits = new string((number ?? string.Empty).Where(char.IsDigit).ToArray());
            if (digits.Length < 7)
                return null;
            // EscapeDataString percent-encodes the whole message, so line breaks and ampersands
            // survive in the query. A null message makes it throw.
            return "https://wa.me/" + digits + "?text=" + Uri.EscapeDataString(message);
        }

        /// <summary>
        /// One class and subject still short of marks — how many are entered and how many
        /// are expected.
        /// </summary>
        public sealed record Owing(string ClassName, string SubjectTitle, int Entered, int Expected);
    }

    /// <summary>
    /// Chooses how subject marks are weighted from the school's level text.
    /// </summary>
    public static class MarkWeightingPolicy
    {
        /// <summary>
        /// The level is trimmed and compared ignoring case. Only "Primary" gives EqualSubjects;
        /// anything else, including null or empty, gives ByCoefficient.
        /// </summary>
        public static MarkWeighting ForLevel(string schoolLevel) =>
            string.Equals(schoolLevel?.Trim(), "Primary", StringComparison.OrdinalIgnoreCase) ? MarkWeighting.EqualSubjects : MarkWeighting.ByCoefficient;
    }

    /// <summary>
    /// The closing date for keying the marks of one exam, with who set it and for which
    /// value of it the announcement and the reminder went out.
    /// </summary>
    public sealed record MarkDeadline(long Id, long SchoolId, long ExamId, DateTime ClosesAt,
                               string? Note = null, long? SetBy = null, DateTime? SetAt = null,
                               DateTime? AnnouncedFor = null, DateTime? RemindedFor = null)
    {
        /// <summary>Whether the teachers have been told about <em>this</em> value of the line — a line
        /// moved after the letters went out is told again.</summary>
        public bool NeedsAnnouncing => AnnouncedFor is not DateTime d || d != ClosesAt;
        /// <summary>
        /// This is true when no reminder is recorded, or when the recorded one was for a different
        /// ClosesAt. Moving the deadline therefore asks for a fresh reminder, just as it asks for a
        /// fresh announcement.
        /// </summary>
        public bool NeedsReminding  => RemindedFor  is not DateTime d || d != ClosesAt;
    }
}
