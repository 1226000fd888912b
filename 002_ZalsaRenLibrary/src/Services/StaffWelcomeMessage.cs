/*
 * Builds a plain-text welcome body from per-language wording supplied by the caller plus the
 * account's user name, password and sign-in link. The Wording record carries every label, and
 * Compose writes them in a fixed order: intro, credentials, sign-in link, then the change-password
 * line. A group section is added only when a group link is given.
 */
namespace ZalsaRen.Library.Services
{
    using System.Text;

    /// <summary>
    /// Composes the welcome message sent when notifying a staff member of their
    /// new account. Pure composition (no side effects, no data access) so
    /// it's testable and translation-friendly.
    ///
    /// <para>
    /// The caller passes the actual user name and password along with the
    /// per-language wording, then calls <see cref="Compose"/> to get the
    /// final body.
    /// </para>
    /// </summary>
    public static class StaffWelcomeMessage
    {
        /// <summary>Pluggable language strings for the message body.</summary>
        public sealed record Wording(
            string Intro,
            string UserNameLabel,
            string PasswordLabel,
            string SignIn,
            string ChangePassword,
            string Group);

        /// <summary>
        /// Builds the full welcome message. The optional <paramref name="groupUrl"/>
        /// is appended only when it's non-blank.
        /// </summary>
        public static string Compose(
            Wording wording,
            string userName,
            string password,
            string signInUrl,
            string? groupUrl = null)
        {
            // Only wording is checked, because every label comes from it; a null userName or
            // password still renders, showing just the label and ": ".
            ArgumentNullException.ThrowIfNull(wording);

            var sb = new StringBuilder();
            sb.AppendLine(wording.Intro);
            sb.AppendLine();
            sb.AppendLine($"{wording.UserNameLabel}: {userName}");
            sb.AppendLine($"{wording.PasswordLabel}: {password}");
            sb.AppendLine();
            sb.AppendLine(wording.SignIn);
            sb.AppendLine(signInUrl);
            sb.AppendLine();
            // Append rather than AppendLine, so the body has no trailing newline when there is no
            // group section; that section adds its own blank-line separator first.
            sb.Append(wording.ChangePassword);
            if (!string.IsNullOrWhiteSpace(groupUrl))
            {
                sb.AppendLine();
                sb.AppendLine();
                sb.AppendLine(wording.Group);
                // The IsNullOrWhiteSpace check above guarantees groupUrl is non-null here;
                // trimming drops stray whitespace around the link.
                sb.Append(groupUrl!.Trim());
            }
            return sb.ToString();
        }
    }
}
