/*
 * Builds a single advisory sentence from a raw server error and a table name. Describe names the
 * record through RecordName, then checks the error against groups of phrases, ignoring case, in a
 * fixed order. The first group that matches chooses the sentence, so an error containing words
 * from two groups gets the earlier group's advice. A null or empty error means the change has not
 * been sent yet.
 */
namespace ZalsaRen.Library.Services;

/// <summary>
/// Turns a <see cref="SyncProblemRow"/> — which has the raw server error and a table name — into
/// something a bookkeeper can act on.
/// </summary>
public static class SyncProblemExplainer
{
    /// <summary>One sentence for what went wrong and what the bookkeeper can do about it.</summary>
    public static string Describe(string entityName, string error)
    {
        var what = RecordName(entityName);
        // A null error is treated as empty, which leads to the "not sent yet" sentence.
        var e = error ?? string.Empty;

        if (e.Length == 0) return $"This {what} has not been sent yet.";

        // Order matters here. For example, "Duplicate entry ... foreign key" matches this group
        // before the duplicate check, and "Incorrect value ... timeout" gets the "too long" advice
        // rather than "busy".
        if (Mentions(e, "foreign key", "no referenced row", "a child row"))
            return $"This {what} refers to another record the server has not received yet. It will go through once that one does — look for a failed record above this one.";

        if (Mentions(e, "duplicate", "already exists"))
            return $"The server already has a {what} with this reference. It was probably sent from another computer first.";

        if (Mentions(e, "unknown column", "no such table", "doesn't exist", "does not exist"))
            return $"The server does not recognise part of this {what}. It is running an older version than this computer — the server needs updating.";

        if (Mentions(e, "too long", "out of range", "truncated", "incorrect"))
            return $"Part of this {what} is longer or larger than the server accepts. It needs correcting here before it can be sent.";

        if (Mentions(e, "deadlock", "lock wait", "timeout"))
            return $"The server was busy when this {what} was sent. It will be tried again on its own.";

        if (Mentions(e, "not in the allowed list", "server-managed", "does not belong"))
            return $"The server refused this {what}. It is not a change a school's computer may make.";

        // Broad phrases such as "network" and "ssl" are checked last, so an earlier group wins
        // when both appear. This sentence leaves out the record name.
        if (Mentions(e, "unreachable", "could not connect", "no such host", "network", "ssl"))
            return $"The server could not be reached when this was last tried. It will be tried again on its own.";

        // No recognised cause, so say no more than that something was refused.
        return $"The server refused this {what}. The details are below.";
    }

    /// <summary>The change kind in the words a member of staff would use.</summary>
    /// <remarks>
    /// An unrecognised table name is called "record" rather than being passed through.
    /// </remarks>
    public static string RecordName(string? entityName) => (entityName ?? "").ToLowerInvariant() switch
    {
        "students" => "student", "studentregistration" => "student registration",
        "classes" => "class", "employees" => "member of staff", "users" => "user account",
        "collections" => "payment", "payments" => "payment", "discounts" => "discount",
        "schoolfees" => "school fee", "fees" => "fee", "courseenrollment" => "mark",
        "subjectregistration" => "subject", "subjects" => "subject",
        "examinations" => "examination", "examregistration" => "examination",
        "serviceenrollment" => "service sign-up", "serviceregistration" => "service", "services" => "service",
        "parents" => "parent", "accounts" => "account", "timetableentries" => "timetable entry",
        "payrollentries" => "payroll entry", "promotionrules" => "promotion rule",
        "graderemarks" => "grade remark", "posts" => "notice", _ => "record",
    };

    /// <summary>
    /// Matching is a plain substring test, so "incorrect" or "ssl" match anywhere in the text,
    /// including inside longer words.
    /// </summary>
    private static bool Mentions(string text, params string[] words) =>
        words.Any(w => text.Contains(w, StringComparison.OrdinalIgnoreCase));
}
