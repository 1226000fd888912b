/*
 * Builds the warning shown before a pupil moves class, worded from a ClassTransferPlan, and turns
 * the button pressed into a ClassChangeAnswer. The text opens with who moves from where to where.
 * Only when the plan holds money does it add the amount received and the fee lines that move or
 * stay; any marks that stay behind follow. With money the box offers Yes, No and Cancel, meaning
 * transfer, class only and nothing; without money it offers OK or Cancel. Every sentence comes
 * from the localizer with an English fallback and is formatted in the current culture.
 */
using System.Text;
using ZalsaRen.Library.Services.Students;
using ZalsaRen.Windows.Services;

namespace ZalsaRen.Windows.Infrastructure;

/// <summary>
/// The one way a change-of-class warning is worded.
///
/// Three answers are on offer: both class and money, the class alone, or
/// nothing at all.
/// </summary>
public static class ClassChangePrompt
{
    public static ClassChangeAnswer
        Ask(
        ClassTransferPlan plan,
        string studentName,
        string fromClass,
        string toClass,
        ILocalizationService localization,
        System.Windows.Window? owner = null)
    {
        // A null plan or localizer throws ArgumentNullException before any text is built; the
        // three names may be anything string.Format accepts.
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(localization);

        // An empty plan shows no box and answers ClassOnly, so the caller moves the pupil without
        // asking.
        if (plan.IsEmpty)
        {
            // There is nothing to warn about.
            return ClassChangeAnswer.ClassOnly;
        }

        var culture = System.Globalization.CultureInfo.CurrentCulture;
        var text = new StringBuilder();

        // A translated pattern must only use placeholders {0} to {2}; string.Format throws
        // FormatException for a higher index.
        text.AppendLine(string.Format(
            culture,
            localization.Translate("ClassChange_Moving", "{0} is moving from {1} to {2}."),
            studentName, fromClass, toClass));

        string caption;
        if (plan.HasMoney)
        {
            text.AppendLine();
            // Example: a received amount of 150000 under an English culture reads "150,000 FCFA".
            text.AppendLine(string.Format(
                culture,
                localization.Translate(
                    "ClassChange_Question",
                    "{0} FCFA has been received from this student in {1}. Transfer it to {2}?"),
                plan.ReceivedAmount.ToString("N0", culture),
                fromClass,
                toClass));

            // Fee lines are listed only inside the money branch, so a plan without money never
            // shows them.
            if (plan.Moves.Count > 0)
            {
                text.AppendLine();
                text.AppendLine(localization.Translate("ClassChange_Moves", "Moves across"));

                foreach (var line in plan.Moves)
                {
                    text.AppendLine(Describe(line, culture, localization.Translate));
                }
            }

            // The stays heading names both classes: the lines stay with the old class because the
            // new one has no matching charge.
            if (plan.Stays.Count > 0)
            {
                text.AppendLine();
                text.AppendLine(string.Format(
                    culture,
                    localization.Translate(
                        "ClassChange_Stays",
                        "Stays with {0}, which {1} does not charge for"),
                    fromClass,
                    toClass));

                foreach (var line in plan.Stays)
                {
                    text.AppendLine(Describe(line, culture, localization.Translate));
                }
            }
        }

        // The marks warning appears whether or not there is money, because marks stay with the old
        // class in either answer.
        if (plan.MarksStayBehind > 0)
        {
            text.AppendLine();
            text.AppendLine(string.Format(
                culture,
                localization.Translate(
                    "ClassChange_Marks",
                    "{0} mark(s) entered in {1} stay with {1}. Marks never move with a student, because they belong to that class's subjects and exams, so they will not appear on this student's {2} report card."),
                plan.MarksStayBehind.ToString("N0", culture),
                fromClass,
                toClass));
        }

        caption = localization.Translate("ClassChange_Title", "Change of class");

        // Reached for any non-empty plan without money, for instance one that only has marks left
        // behind.
        if (!plan.HasMoney)
        {
            // Nothing to transfer - the only question left is whether the
            // class itself should change.
            text.AppendLine();
            text.AppendLine(localization.Translate("ClassChange_MarksOnly", "Change the class anyway?"));

            // Pressing Cancel or closing the box both give something other than OK, so both
            // cancel.
            if (Show(text, caption, System.Windows.MessageBoxButton.OKCancel, owner) !=
                System.Windows.MessageBoxResult.OK)
            {
                return ClassChangeAnswer.Cancel;
            }

            return ClassChangeAnswer.ClassOnly;
        }

        text.AppendLine();
        text.AppendLine(localization.Translate(
            "ClassChange_Buttons",
            "Yes transfers the money with the student. No changes the class and leaves the money where it is. Cancel changes nothing."));

        // Closing the box with the window's close button comes back as Cancel and falls to the
        // default arm.
        return Show(text, caption, System.Windows.MessageBoxButton.YesNoCancel, owner) switch
        {
            System.Windows.MessageBoxResult.Yes => ClassChangeAnswer.Transfer,
            System.Windows.MessageBoxResult.No => ClassChangeAnswer.ClassOnly,
            _ => ClassChangeAnswer.Cancel
        };
    }

    private static System.Windows.MessageBoxResult Show(
        StringBuilder text,
        string title,
        System.Windows.MessageBoxButton buttons,
        System.Windows.Window? owner)
    {
        // When an owner is given, the box is shown as that window's owned dialog; otherwise it is
        // shown without an owner.
        return owner != null
            ? System.Windows.MessageBox.Show(owner, text.ToString(), title, buttons, System.Windows.MessageBoxImage.Question)
            : System.Windows.MessageBox.Show(text.ToString(), title, buttons, System.Windows.MessageBoxImage.Question);
    }

    /// <summary>
    /// Produces one indented bullet per plan line. Kinds that have a name wrap it in a translated
    /// pattern, Other uses a fixed label and ignores the name, and any other kind shows the bare
    /// name.
    /// </summary>
    private static string Describe(
        ClassTransferLine line,
        System.Globalization.CultureInfo culture,
        Func<string, string, string> T)
    {
        var name = line.Kind switch
        {
            ClassTransferKind.Discount => string.Format(
                culture, T("ClassChange_Kind_Discount", "{0} (discount)"), line.Name),
            ClassTransferKind.ServicePayment => string.Format(
                culture, T("ClassChange_Kind_Service", "{0} (service)"), line.Name),
            ClassTransferKind.ServiceSignUp => string.Format(
                culture, T("ClassChange_Kind_SignUp", "{0} (service sign-up)"), line.Name),
            ClassTransferKind.OtherPayment => T(
                "ClassChange_Kind_Other", "Payments on no particular fee"),
            _ => line.Name
        };

        // A blank result, for example an unlisted kind with no name, is shown as Unnamed.
        if (string.IsNullOrWhiteSpace(name))
        {
            name = T("ClassChange_Kind_Unnamed", "Unnamed");
        }

        // Example: a service named Bus with amount 25000 reads "    • Bus (service) — 25,000"
        // under an English culture; an amount of zero drops the dash and figure.
        return line.Amount == 0
            ? $"    • {name}"
            : $"    • {name} — {line.Amount.ToString("N0", culture)}";
    }
}
