/*
 * Builds the plain-text letter handed to someone whose password was reset. It contains a
 * salutation, the school name if known, the user name, the temporary password and a closing line.
 * For picks French or English and appends the lines in a fixed order. Addressed chooses the
 * salutation from the holder's gender.
 */
using System.Text;
using ZalsaRen.Library.Models;
using ZalsaRen.Library.Models.DTOs.Platform;

namespace ZalsaRen.Library.Services.Platform;

/// <summary>
/// Writes the message to send someone whose password was just reset: who they are, their sign-in
/// name, and the new password, together with a line telling them what to do with it. Put these three
/// things in front of the owner and they pass them on; no one has to remember to do it.
/// </summary>
public static class PasswordHandoverMessage
{
    /// <summary>
    /// <paramref name="language"/> is ‘fr’ for a French letter and anything else for English.
    /// </summary>
    public static string For(IssuedPasswordRow issued, string language)
    {
        ArgumentNullException.ThrowIfNull(issued);

        // Null counts as English. Any value beginning with "fr", such as "fr-CA" or "FR", gives
        // French.
        bool french = (language ?? string.Empty).StartsWith("fr", StringComparison.OrdinalIgnoreCase);

        var b = new StringBuilder();
        b.AppendLine(Addressed(issued, french));
        // The "of"/"de" school line is left out entirely when the row has no school name.
        if (!string.IsNullOrWhiteSpace(issued.SchoolName))
            b.AppendLine(french ? "de " + issued.SchoolName : "of " + issued.SchoolName);
        b.AppendLine();
        b.AppendLine(french
            ? "Votre mot de passe a ete reinitialise. Voici vos nouveaux identifiants :"
            : "Your password has been reset. These are your new sign-in details:");
        b.AppendLine();
        b.AppendLine(french ? "Nom d'utilisateur : " + issued.UserName : "User name: " + issued.UserName);
        b.AppendLine(french ? "Mot de passe : "       + issued.TempPassword : "Password: " + issued.TempPassword);
        b.AppendLine();
        // Append rather than AppendLine, so the letter ends without a trailing line break.
        b.Append(french
            ? "Des votre connexion, vous pourrez changer ce mot de passe, ou le garder s'il vous convient."
            : "Once you sign in you can change this password, or keep it if you are happy with it.");

        return b.ToString();
    }

    // Addresses the account holder as M. or Mme in French and Mr. or Madam in English when the
    // letter knows their gender, and by name alone when it does not.
    private static string Addressed(IssuedPasswordRow issued, bool french)
    {
        string name = issued.FullName;
        if (Genders.IsMale(issued.Gender))   return french ? "M. "   + name : "Mr. " + name;
        if (Genders.IsFemale(issued.Gender)) return french ? "Mme " + name : "Madam " + name;
        return name;
    }
}
