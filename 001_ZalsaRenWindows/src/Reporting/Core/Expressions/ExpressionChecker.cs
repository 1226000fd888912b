/*
 * Assigns a SchemaType to every node by recursive descent, adding errors to one shared list rather
 * than throwing. Error, Expect and Strings are internal so Functions.Check, which receives this
 * checker for calls, reports into the same list. A node in error yields Any, and Any is passed on
 * quietly, so one bad name does not set off a chain of follow-on errors. An unknown name or field
 * gets a nearest-spelling hint from the names in scope.
 */
using ZalsaRen.Windows.Reporting.Core.Binding;

namespace ZalsaRen.Windows.Reporting.Core.Expressions;

/// <summary>
/// The second pass over an expression: walks the tree against a <see cref="TypeScope"/> and works out
/// the type of every node, so a wrong name is reported in the designer before anything is printed, and
/// a place that needs a number is not handed text.
/// </summary>
/// <remarks>
/// Unknown names, bad operands, an unknown function or the wrong number of arguments are errors. They are
/// collected rather than thrown, and a node in error comes back as <see cref="SchemaType.Any"/> so the
/// check goes on.
/// </remarks>
public sealed class ExpressionChecker
{
    /// <summary>
    /// Grows with every Check call on this instance, so a checker is meant for a single expression.
    /// </summary>
    private readonly List<ExpressionDiagnostic> _diagnostics = [];

    public ExpressionChecker(IReportStrings? strings = null)
    {
        Strings = strings;
    }

    internal IReportStrings? Strings { get; }

    public IReadOnlyList<ExpressionDiagnostic> Diagnostics => _diagnostics;

    /// <summary>Records an error at a span of the expression.</summary>
    internal void Error(string message, SourceSpan span) => _diagnostics.Add(new ExpressionDiagnostic(message, span));

    /// <summary>Checks a node and returns the type it produces.</summary>
    public SchemaType Check(ExprNode node, TypeScope scope)
    {
        switch (node)
        {
            case LiteralNode literal:
                // Only decimal literals count as numbers; any other literal value type becomes
                // Any.
                return literal.Value switch
                {
                    null => SchemaType.Null,
                    string => SchemaType.Text,
                    bool => SchemaType.Boolean,
                    decimal => SchemaType.Number,
                    _ => SchemaType.Any,
                };

            case IdentifierNode id:
                if (scope.TryResolve(id.Name, out var type))
                {
                    return type;
                }

                Error($"Unknown name '{id.Name}'{Suggest(id.Name, scope.AllNames())}", id.Span);
                return SchemaType.Any;

            case MemberNode member:
                return CheckMember(member, scope);

            case IndexNode index:
            {
                // The index is checked even when the target fails, so both errors are reported
                // together.
                var target = Check(index.Target, scope);
                Expect(index.Index, Check(index.Index, scope), SchemaType.Number, "A list index");

                if (target.Kind == SchemaKind.Collection)
                {
                    return target.Element!;
                }

                // An Any target has already been reported, or is unknown, so it is not reported
                // again.
                if (!target.IsAny)
                {
                    Error($"Only lists can be indexed, not {target}", index.Target.Span);
                }

                return SchemaType.Any;
            }

            case CallNode call:
                // Functions.Check gets this checker so argument errors reach the same list.
                return Functions.Check(call, this, scope);

            case LambdaNode lambda:
                // A lambda that reaches Check by itself, outside a call handled by
                // Functions.Check, is always an error.
                Error("'=>' can only be used inside a function such as sum(Items, x => x.Amount)", lambda.Span);
                return SchemaType.Any;

            case UnaryNode unary:
            {
                var operand = Check(unary.Operand, scope);

                // Any operator other than "!" is checked as unary minus.
                if (unary.Operator == "!")
                {
                    Expect(unary.Operand, operand, SchemaType.Boolean, "'!'");
                    return SchemaType.Boolean;
                }

                Expect(unary.Operand, operand, SchemaType.Number, "'-'");
                return SchemaType.Number;
            }

            case BinaryNode binary:
                return CheckBinary(binary, scope);

            case ConditionalNode conditional:
            {
                Expect(conditional.Condition, Check(conditional.Condition, scope), SchemaType.Boolean, "The condition before '?'");
                var whenTrue = Check(conditional.WhenTrue, scope);
                var whenFalse = Check(conditional.WhenFalse, scope);
                // The two arms are unified, so "Number : Null" gives Number and "Number : Text"
                // gives Text.
                return Unify(whenTrue, whenFalse);
            }

            default:
                Error("Unsupported expression", node.Span);
                return SchemaType.Any;
        }
    }

    private SchemaType CheckMember(MemberNode member, TypeScope scope)
    {
        var target = Check(member.Target, scope);

        // An Any target passes Any on without an error, so an unknown root name is reported once.
        if (target.IsAny)
        {
            return SchemaType.Any;
        }

        if (target.Kind == SchemaKind.Object)
        {
            if (target.Object!.TryGetField(member.Member, out var field))
            {
                return field.Type;
            }

            Error($"'{target.Object.Name}' has no field '{member.Member}'{Suggest(member.Member, target.Object.Fields.Keys)}", member.Span);
            return SchemaType.Any;
        }

        // every list has a Count
        if (target.Kind == SchemaKind.Collection && member.Member == "Count")
        {
            return SchemaType.Number;
        }

        if (target.Kind == SchemaKind.Text && member.Member == "Length")
        {
            return SchemaType.Number;
        }

        Error($"{target} has no field '{member.Member}'", member.Span);
        return SchemaType.Any;
    }

    private SchemaType CheckBinary(BinaryNode binary, TypeScope scope)
    {
        var left = Check(binary.Left, scope);
        var right = Check(binary.Right, scope);

        switch (binary.Operator)
        {
            case "+":
                // '+' also joins text, so "code: " + column prints instead of failing
                if (left.Kind == SchemaKind.Text || right.Kind == SchemaKind.Text)
                {
                    return SchemaType.Text;
                }

                if (left.IsAny || right.IsAny)
                {
                    return SchemaType.Any;
                }

                Expect(binary.Left, left, SchemaType.Number, $"'{binary.Operator}'");
                Expect(binary.Right, right, SchemaType.Number, $"'{binary.Operator}'");
                return SchemaType.Number;

            case "-":
            case "*":
            case "/":
            case "%":
                Expect(binary.Left, left, SchemaType.Number, $"'{binary.Operator}'");
                Expect(binary.Right, right, SchemaType.Number, $"'{binary.Operator}'");
                return SchemaType.Number;

            case "<":
            case ">":
            case "<=":
            case ">=":
                // only numbers, dates and text of the same kind can be ordered
                if (!left.IsAny && !right.IsAny && left.Kind != SchemaKind.Null && right.Kind != SchemaKind.Null)
                {
                    if (left.Kind != right.Kind)
                    {
                        Error($"Cannot compare {left} with {right}", binary.Span);
                    }
                    else if (left.Kind != SchemaKind.Text && left.Kind != SchemaKind.Number && left.Kind != SchemaKind.Date)
                    {
                        Error($"'{binary.Operator}' works on numbers, dates and text, not {left}", binary.Span);
                    }
                }

                return SchemaType.Boolean;

            case "==":
            case "!=":
                // Equality accepts operands of any type.
                return SchemaType.Boolean;

            case "&&":
            case "||":
                Expect(binary.Left, left, SchemaType.Boolean, $"'{binary.Operator}'");
                Expect(binary.Right, right, SchemaType.Boolean, $"'{binary.Operator}'");
                return SchemaType.Boolean;

            case "??":
                // A Null left side takes the right side's type, so null ?? Number is Number, and
                // Number ?? Text unifies to Text.
                return left.Kind == SchemaKind.Null ? right : Unify(left, right);

            default:
                Error($"Unknown operator '{binary.Operator}'", binary.Span);
                return SchemaType.Any;
        }
    }

    internal void Expect(ExprNode node, SchemaType actual, SchemaType expected, string what)
    {
        // Whether Any or Null satisfies a number or boolean place is decided by IsAssignableTo.
        if (!actual.IsAssignableTo(expected))
        {
            Error($"{what} needs {expected}, but this is {actual}", node.Span);
        }
    }

    /// <summary>
    /// Null yields the other type, and the same scalar kind keeps a. Two objects or two lists give
    /// Any even when alike, and a mismatch such as Number with Boolean also gives Any unless one
    /// side is text.
    /// </summary>
    private static SchemaType Unify(SchemaType a, SchemaType b)
    {
        if (a.Kind == SchemaKind.Null)
        {
            return b;
        }

        if (b.Kind == SchemaKind.Null)
        {
            return a;
        }

        if (a.Kind == b.Kind && a.Kind is not SchemaKind.Object and not SchemaKind.Collection)
        {
            return a;
        }

        // text and a number in the two arms of a choice become text
        if (a.Kind == SchemaKind.Text || b.Kind == SchemaKind.Text)
        {
            return SchemaType.Text;
        }

        return SchemaType.Any;
    }

    private static string Suggest(string name, IEnumerable<string> candidates)
    {
        // Names are compared without case. The allowed distance is the larger of 2 and a third of
        // the name's length, so a 7-letter name allows 2 edits and a 9-letter name 3. On a tie the
        // stable sort keeps the first candidate.
        var nearest = candidates
            .Select(c => (Name: c, Distance: Distance(name.ToLowerInvariant(), c.ToLowerInvariant())))
            .Where(x => x.Distance <= Math.Max(2, name.Length / 3))
            .OrderBy(x => x.Distance)
            .FirstOrDefault();

        // With no match the default tuple has a null Name, and no hint is added.
        return nearest.Name is null ? string.Empty : $". Did you mean '{nearest.Name}'?";
    }

    /// <summary>
    /// Edit distance by insertions, deletions and substitutions, keeping only two rows. "nmae"
    /// against "name" gives 2, since a swap counts as two substitutions.
    /// </summary>
    private static int Distance(string a, string b)
    {
        var previous = new int[b.Length + 1];
        var current = new int[b.Length + 1];

        for (int j = 0; j <= b.Length; j++)
        {
            previous[j] = j;
        }

        for (int i = 1; i <= a.Length; i++)
        {
            current[0] = i;

            for (int j = 1; j <= b.Length; j++)
            {
                current[j] = Math.Min(
                    Math.Min(current[j - 1] + 1, previous[j] + 1),
                    previous[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            }

            (previous, current) = (current, previous);
        }

        // After the final swap the last computed row sits in previous. An empty a returns b's
        // length.
        return previous[b.Length];
    }
}
