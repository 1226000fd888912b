/*
 * Checks and evaluates the built-in function calls of report expressions. Check runs while a
 * layout is edited: it validates argument counts and types through the ExpressionChecker, reports
 * problems as errors, and returns the call's result type so that checking of the surrounding
 * expression can go on. Invoke runs at print time through the ExpressionEvaluator and the
 * context's formatter and string table. It assumes a call has already passed Check, since it
 * indexes arguments and casts selectors without testing them. List functions share Items and
 * Apply, which bind each element to the selector's parameter in a new scope.
 */
using ZalsaRen.Windows.Reporting.Core.Binding;

namespace ZalsaRen.Windows.Reporting.Core.Expressions;

/// <summary>
/// The functions an expression may call.  A closed catalogue, shared by the
/// checker and the evaluator so that a function can never be known to one and
/// missing from the other.
/// </summary>
public static class Functions
{
    /// <summary>Every function, for the designer's help panel.</summary>
    public static readonly IReadOnlyList<FunctionInfo> All = new[]
    {
        new FunctionInfo("format", "format(value, pattern)",
            "Formats a number or date, e.g. format(Average, '0.00') or " +
            "format(BirthDate, 'dd MMMM yyyy')."),

        new FunctionInfo("money", "money(amount)",
            "An amount in CFA francs, e.g. 25 000 FCFA."),

        new FunctionInfo("words", "words(amount)",
            "An amount spelled out in the report language, e.g. " +
            "Vingt-cinq mille francs CFA."),

        new FunctionInfo("t", "t('Key') or t('Key', 'fr')",
            "A translated label from the report string table, in the report " +
            "language or the one given (for bilingual layouts)."),

        new FunctionInfo("upper",  "upper(text)",  "Text in capitals."),
        new FunctionInfo("lower",  "lower(text)",  "Text in lower case."),
        new FunctionInfo("trim",   "trim(text)",   "Text without leading or trailing spaces."),

        new FunctionInfo("isEmpty", "isEmpty(value)",
            "True when the value is missing, blank text or an empty list."),

        new FunctionInfo("round", "round(number, digits)",
            "Rounds to the given number of decimal places."),

        new FunctionInfo("count", "count(list) or count(list, x => condition)",
            "How many items (that match the condition)."),

        new FunctionInfo("sum", "sum(list, x => x.Field)",
            "Total of a field over a list."),

        new FunctionInfo("avg", "avg(list, x => x.Field)",
            "Average of a field over a list; empty when the list is empty."),

        new FunctionInfo("min", "min(list, x => x.Field)",
            "Smallest value of a field over a list."),

        new FunctionInfo("max", "max(list, x => x.Field)",
            "Largest value of a field over a list."),

        new FunctionInfo("join", "join(list, x => x.Field, ', ')",
            "The field of every item, joined into one text."),

        new FunctionInfo("line", "line(a, b, c, …)",
            "The values that are not blank, joined with a middle dot: " +
            "line(School.Address, School.Phone) gives " +
            "'BP 1234 Yaoundé  ·  +237 6 99' or just one of them."),
    };

    /// <summary>Checks a call and works out what it returns.</summary>
    internal static SchemaType Check(CallNode call, ExpressionChecker checker, TypeScope scope)
    {
        var arguments = call.Arguments;

        // Every case returns its own result type, and unknown names fall through to the error
        // below the switch. When the argument count is wrong, a case still returns the type the
        // function would give, so one mistake does not cascade into type errors further out.
        switch (call.Function)
        {
            case "format":
                if (!Arity(call, checker, 2)) return SchemaType.Text;
                checker.Check(arguments[0], scope);
                // The value being formatted is checked only for its own errors, so any type may be
                // formatted, but the pattern must be text.
                checker.Expect(arguments[1], checker.Check(arguments[1], scope), SchemaType.Text,
                    "The pattern of format()");
                return SchemaType.Text;

            case "money":
            case "words":
                if (!Arity(call, checker, 1)) return SchemaType.Text;
                checker.Expect(arguments[0], checker.Check(arguments[0], scope), SchemaType.Number,
                    call.Function + "()");
                return SchemaType.Text;

            case "t":
                // The language must be a written literal, not a computed value, so every language
                // a layout uses is known when it is designed.
                if (arguments.Count is < 1 or > 2) return WrongArity(call, checker, "1 or 2");
                if (arguments.Count == 2 && arguments[1] is not LiteralNode { Value: "en" or "fr" })
                    checker.Error("The language of t() must be 'en' or 'fr'", arguments[1].Span);
                // A computed key is rejected outright, because a label that is not written down
                // can never be looked up in the string table ahead of printing.
                if (arguments[0] is LiteralNode { Value: string key })
                {
                    // The string table is server data, so the designer may not know it yet
                    // (Strings is null).  A key is checked only when the table is.
                    if (checker.Strings is not null && !checker.Strings.Contains(key))
                        checker.Error($"There is no label '{key}' in the report strings", arguments[0].Span);
                }
                else
                    checker.Error("t() needs the label key written in quotes, e.g. t('Lbl_Name')",
                        arguments[0].Span);
                return SchemaType.Text;

            case "upper":
            case "lower":
            case "trim":
                if (!Arity(call, checker, 1)) return SchemaType.Text;
                checker.Expect(arguments[0], checker.Check(arguments[0], scope), SchemaType.Text,
                    call.Function + "()");
                return SchemaType.Text;

            // Any type is accepted, because emptiness is decided at print time for null, text and
            // lists alike.
            case "isEmpty":
                if (!Arity(call, checker, 1)) return SchemaType.Boolean;
                checker.Check(arguments[0], scope);
                return SchemaType.Boolean;

            case "round":
                if (!Arity(call, checker, 2)) return SchemaType.Number;
                checker.Expect(arguments[0], checker.Check(arguments[0], scope), SchemaType.Number, "round()");
                checker.Expect(arguments[1], checker.Check(arguments[1], scope), SchemaType.Number,
                    "The digits of round()");
                return SchemaType.Number;

            case "count":
                if (arguments.Count is < 1 or > 2) return WrongArity(call, checker, "1 or 2");
                // If the list argument is not a list, CheckList returns Any, so the condition is
                // still checked with its parameter typed as Any.
                var countElement = CheckList(arguments[0], checker, scope, call.Function);
                if (arguments.Count == 2)
                    checker.Expect(arguments[1], CheckLambda(arguments[1], countElement, checker, scope, call.Function),
                        SchemaType.Boolean, "The condition of count()");
                return SchemaType.Number;

            case "sum":
            case "avg":
                if (!Arity(call, checker, 2)) return SchemaType.Number;
                var element = CheckList(arguments[0], checker, scope, call.Function);
                // The selector's body must give a number, and its parameter is typed as the list's
                // element, so x => x.Amount is checked against the element's fields.
                checker.Expect(arguments[1], CheckLambda(arguments[1], element, checker, scope, call.Function),
                    SchemaType.Number, "The field of " + call.Function + "()");
                return SchemaType.Number;

            case "min":
            case "max":
                if (!Arity(call, checker, 2)) return SchemaType.Any;
                var items = CheckList(arguments[0], checker, scope, call.Function);
                var selected = CheckLambda(arguments[1], items, checker, scope, call.Function);
                // Only these kinds can be ordered, and Any passes because an unknown type cannot
                // be judged yet.
                if (selected.Kind is SchemaKind.Any or SchemaKind.Text or SchemaKind.Number or SchemaKind.Date)
                { /* comparable */ }
                else
                    checker.Error($"{call.Function}() works on numbers, dates or text, not {selected}",
                        arguments[1].Span);
                // The result takes the selector's type, so max over a date field is a Date and can
                // feed format() with a date pattern.
                return selected;

            case "line":
                // null, an empty string or nothing at all are dropped, like a missing address or
                // phone; what is left is joined so that a reader scanning the band reads one thought.
                // Fewer than two arguments is plain concatenation, and is allowed.
                if (arguments.Count == 0) return WrongArity(call, checker, "at least 1");
                foreach (var piece in arguments) checker.Check(piece, scope);
                return SchemaType.Text;

            case "join":
                if (!Arity(call, checker, 3)) return SchemaType.Text;
                // The selector may give any type, because each value is turned into text by the
                // formatter when the report prints.
                var joined = CheckList(arguments[0], checker, scope, call.Function);
                CheckLambda(arguments[1], joined, checker, scope, call.Function);
                checker.Expect(arguments[2], checker.Check(arguments[2], scope), SchemaType.Text,
                    "The separator of join()");
                return SchemaType.Text;
        }

        // Arguments are still checked, so errors inside them are reported too. Lambdas are skipped
        // because an unknown function offers no element type to bind their parameter to.
        checker.Error($"Unknown function '{call.Function}'", call.Span);

        foreach (var argument in arguments.Where(a => a is not LambdaNode))
            checker.Check(argument, scope);

        return SchemaType.Any;
    }

    /// <summary>
    /// Returns false after reporting, and the caller then returns its fallback type without
    /// touching arguments it may not have.
    /// </summary>
    private static bool Arity(CallNode call, ExpressionChecker checker, int expected)
    {
        if (call.Arguments.Count == expected)
            return true;

        WrongArity(call, checker, expected.ToString());
        return false;
    }

    /// <summary>
    /// Returns Any so that callers with a range of counts, such as t, count and line, can report
    /// and return in one step.
    /// </summary>
    private static SchemaType WrongArity(CallNode call, ExpressionChecker checker, string expected)
    {
        checker.Error($"{call.Function}() takes {expected} argument(s), not {call.Arguments.Count}", call.Span);
        return SchemaType.Any;
    }

    /// <summary>The element a list is over, reporting a list that is not one.</summary>
    private static SchemaType CheckList(
        ExprNode node, ExpressionChecker checker, TypeScope scope, string function)
    {
        // Kinds other than Collection are reported, except Any, which passes quietly so an error
        // found earlier is not reported a second time.
        var type = checker.Check(node, scope);

        if (type.Kind == SchemaKind.Collection)
            return type.Element!;

        if (!type.IsAny)
            checker.Error($"The first argument of {function}() must be a list, not {type}", node.Span);

        // Any lets the selector still be checked when the first argument is not a list.
        return SchemaType.Any;
    }

    /// <summary>Checks the selector of a list function against the element it is given.</summary>
    private static SchemaType CheckLambda(
        ExprNode node, SchemaType element, ExpressionChecker checker, TypeScope scope, string function)
    {
        // When the argument is not a selector, the error is reported and the node is still
        // checked, so mistakes inside it appear as well.
        if (node is not LambdaNode lambda)
        {
            checker.Error($"{function}() needs a field selector such as x => x.Amount", node.Span);
            checker.Check(node, scope);
            return SchemaType.Any;
        }

        // The parameter is defined in a new scope built on the current one, so x inside the body
        // has the list's element type.
        return checker.Check(lambda.Body, new TypeScope(scope).Define(lambda.Parameter, element));
    }

    /// <summary>Works a function out.</summary>
    internal static object? Invoke(CallNode call, ExpressionEvaluator ev, ValueScope scope)
    {
        var arguments = call.Arguments;
        // The formatter supplies the culture and the number, date and money formats used by
        // several cases below.
        var fmt = ev.Context.Formatter;

        switch (call.Function)
        {
            case "format":
                // A pattern that is not text reaches the formatter as null.
                return fmt.Format(ev.Eval(arguments[0], scope), ev.Eval(arguments[1], scope) as string);

            case "money":
                // Only a decimal is formatted. Null or any other value gives an empty string, so a
                // missing amount prints as blank rather than failing.
                return ev.Eval(arguments[0], scope) is decimal money ? fmt.Money(money, "FCFA") : string.Empty;

            case "words":
                return ev.Eval(arguments[0], scope) is decimal amount ? fmt.AmountInWords(amount) : string.Empty;

            case "t":
            {
                // The report's language, or the one a bilingual report asks for directly.
                var strings = ev.Context.Strings;
                // A key that is not text becomes an empty string. A language argument that is not
                // text falls back to the report language.
                var key = ev.Eval(arguments[0], scope) as string ?? "";
                var language = arguments.Count == 2
                    ? ev.Eval(arguments[1], scope) as string ?? ev.Context.Info.Language
                    : ev.Context.Info.Language;

                return strings.Get(key, language);
            }

            case "upper":
                // upper and lower use the formatter's culture for case mapping. A value that is
                // not text gives null.
                return (ev.Eval(arguments[0], scope) as string)?.ToUpper(fmt.Culture);

            case "lower":
                return (ev.Eval(arguments[0], scope) as string)?.ToLower(fmt.Culture);

            case "trim":
                return (ev.Eval(arguments[0], scope) as string)?.Trim();

            case "isEmpty":
            {
                var value = ev.Eval(arguments[0], scope);
                // The string case comes before IEnumerable, so text made only of spaces counts as
                // empty rather than being read as a list of characters.
                return value switch
                {
                    null => true,
                    string s => string.IsNullOrWhiteSpace(s),
                    System.Collections.IEnumerable many => !many.Cast<object?>().Any(),
                    _ => false,
                };
            }

            case "round":
                // Non-numeric input gives null, which leaves the result empty instead of failing.
                if (ev.Eval(arguments[0], scope) is not decimal n || ev.Eval(arguments[1], scope) is not decimal digits)
                    return null;
                // The digit count is clamped to 0–10 and then truncated to an integer.
                // round(2.345, 2) gives 2.35 because midpoints round away from zero, and
                // round(12.5, 0) gives 13. Digits of 15 become 10, and −1 becomes 0.
                return Math.Round(n, (int)Math.Clamp(digits, 0, 10), MidpointRounding.AwayFromZero);

            case "count":
            {
                var items = Items(ev.Eval(arguments[0], scope));
                if (arguments.Count == 1)
                    return (decimal)items.Count();
                var lambda = (LambdaNode)arguments[1];
                // Each item is run through the condition in its own scope, and only items whose
                // result IsTrue accepts are counted.
                return (decimal)items.Count(item => ExpressionEvaluator.IsTrue(Apply(lambda, item, ev, scope)));
            }

            case "sum":
            case "avg":
            {
                var lambda = (LambdaNode)arguments[1];
                // OfType<decimal> drops nulls and any non-numeric results. For selected values 10,
                // null and 14, sum gives 24 and avg gives 12.
                var values = Items(ev.Eval(arguments[0], scope))
                    .Select(item => Apply(lambda, item, ev, scope))
                    .OfType<decimal>()
                    .ToList();

                // An empty list gives 0 for sum but null for avg, so an average with no data
                // prints blank instead of zero.
                return call.Function == "sum"
                    ? values.Sum()
                    : values.Count == 0 ? null : (object?)values.Average();
            }

            case "min":
            case "max":
            {
                var lambda = (LambdaNode)arguments[1];
                object? best = null;

                // Null values are skipped. The first non-null value becomes best, and later values
                // replace it only when Compare says they are smaller (min) or larger (max). For
                // max over 12, null, 15, 9 the result is 15.
                foreach (var item in Items(ev.Eval(arguments[0], scope)))
                {
                    var value = Apply(lambda, item, ev, scope);
                    if (value is null)
                        continue;

                    var comparison = best is null ? (int?)null : ExpressionEvaluator.Compare(value, best);
                    // A value that Compare cannot set against the current best, shown by a null
                    // result, is skipped rather than stopping the loop.
                    if (best is not null && comparison is null)
                        continue;

                    if (best is null || (call.Function == "min" ? comparison!.Value < 0 : comparison!.Value > 0))
                        best = value;
                }

                // Null when the list is empty, is not a list, or all of its values are null.
                return best;
            }

            case "line":
                // Each piece is formatted without a pattern and trimmed, and pieces that are then
                // empty are dropped. Only what remains is joined, so no separator is ever left
                // dangling.
                return string.Join("  ·  ", arguments
                    .Select(a => fmt.Format(ev.Eval(a, scope), null).Trim())
                    .Where(s => s.Length > 0));

            case "join":
            {
                var lambda = (LambdaNode)arguments[1];
                // A separator that is not text joins with nothing between the items.
                var separator = ev.Eval(arguments[2], scope) as string ?? "";
                // Unlike line, pieces here are not trimmed, so only values that format to an empty
                // string are dropped and a value of spaces stays in.
                return string.Join(separator, Items(ev.Eval(arguments[0], scope))
                    .Select(item => fmt.Format(Apply(lambda, item, ev, scope), null))
                    .Where(s => s.Length > 0));
            }

            default:
                // Reached only for a call that never passed Check, since Check reports unknown
                // names while the layout is edited.
                throw new ExpressionException($"Unknown function '{call.Function}'", call.Span);
        }
    }

    /// <summary>
    /// Text is not treated as a list of characters, and a null or non-list value gives no items, so
    /// the list functions give 0, null or an empty string rather than failing.
    /// </summary>
    private static IEnumerable<object?> Items(object? value)
        => value is System.Collections.IEnumerable many and not string
            ? many.Cast<object?>()
            : [];

    /// <summary>
    /// A new scope built on the current one binds the selector's parameter to the item, so the body
    /// can still read outer names while each item keeps its own binding.
    /// </summary>
    private static object? Apply(LambdaNode lambda, object? item, ExpressionEvaluator ev, ValueScope scope)
        => ev.Eval(lambda.Body, new ValueScope(scope).Define(lambda.Parameter, item));
}
