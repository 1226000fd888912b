/*
 * The last pass over an expression: works a checked tree out against a ValueScope. Missing values
 * pass through as null rather than failing, so a blank field prints blank: a member of null is
 * null, and arithmetic on null or a division by zero gives null. Each evaluation may take at most
 * the context's MaxSteps nodes; a name or field that is not there, or a runaway expression, throws
 * ExpressionException, which the layout turns into a warning.
 */
using System.Collections;
using ZalsaRen.Windows.Reporting.Core.Binding;

namespace ZalsaRen.Windows.Reporting.Core.Expressions;

/// <summary>Evaluates expressions for one report run, with its formatter and strings.</summary>
public sealed class ExpressionEvaluator(ReportContext context)
{
    private int _steps;

    public ReportContext Context { get; } = context;

    /// <summary>Works <paramref name="node"/> out, starting a fresh step budget.</summary>
    public object? Evaluate(ExprNode node, ValueScope scope)
    {
        _steps = 0;
        return Eval(node, scope);
    }

    internal object? Eval(ExprNode node, ValueScope scope)
    {
        if (++_steps > Context.MaxSteps)
            throw new ExpressionException("The expression takes too many steps to work out", node.Span);

        switch (node)
        {
            case LiteralNode literal:
                return literal.Value;

            case IdentifierNode id:
                return scope.TryResolve(id.Name, out var value)
                    ? value
                    : throw new ExpressionException($"Unknown name '{id.Name}'", id.Span);

            case MemberNode member:
                return Member(Eval(member.Target, scope), member);

            case IndexNode index:
            {
                var target = Eval(index.Target, scope);
                if (target is not IEnumerable list || target is string || Eval(index.Index, scope) is not decimal at)
                    return null;
                var position = (int)Math.Floor(at);
                return position < 0 ? null : ObjectSchema.Normalise(list.Cast<object?>().ElementAtOrDefault(position));
            }

            case CallNode call:
                return Functions.Invoke(call, this, scope);

            case UnaryNode unary:
            {
                var operand = Eval(unary.Operand, scope);
                return unary.Operator == "!" ? !IsTrue(operand) : operand is decimal n ? -n : null;
            }

            case BinaryNode binary:
                return Binary(binary, scope);

            case ConditionalNode conditional:
                return IsTrue(Eval(conditional.Condition, scope))
                    ? Eval(conditional.WhenTrue, scope)
                    : Eval(conditional.WhenFalse, scope);

            default:
                throw new ExpressionException("Unsupported expression", node.Span);
        }
    }

    private static object? Member(object? target, MemberNode member)
    {
        switch (target)
        {
            case null:
                return null;
            case string text when member.Member == "Length":
                return (decimal)text.Length;
            case IEnumerable list and not string when member.Member == "Count":
                return (decimal)list.Cast<object?>().Count();
        }

        return ObjectSchema.For(target.GetType()).TryGetField(member.Member, out var field)
            ? field.Getter(target)
            : throw new ExpressionException($"'{target.GetType().Name}' has no field '{member.Member}'", member.Span);
    }

    private object? Binary(BinaryNode binary, ValueScope scope)
    {
        // The logical operators and ?? look at their right side only when they need it.
        switch (binary.Operator)
        {
            case "&&":
                return IsTrue(Eval(binary.Left, scope)) && IsTrue(Eval(binary.Right, scope));
            case "||":
                return IsTrue(Eval(binary.Left, scope)) || IsTrue(Eval(binary.Right, scope));
            case "??":
                return Eval(binary.Left, scope) ?? Eval(binary.Right, scope);
        }

        var left = Eval(binary.Left, scope);
        var right = Eval(binary.Right, scope);

        switch (binary.Operator)
        {
            case "+" when left is string || right is string:
                return Context.Formatter.Format(left) + Context.Formatter.Format(right);
            case "==":
                return AreEqual(left, right);
            case "!=":
                return !AreEqual(left, right);
            case "<":
                return Compare(left, right) < 0;
            case ">":
                return Compare(left, right) > 0;
            case "<=":
                return Compare(left, right) <= 0;
            case ">=":
                return Compare(left, right) >= 0;
        }

        if (left is not decimal a || right is not decimal b)
            return null;

        return binary.Operator switch
        {
            "+" => a + b,
            "-" => a - b,
            "*" => a * b,
            "/" => b == 0 ? null : a / b,
            "%" => b == 0 ? null : a % b,
            _ => throw new ExpressionException($"Unknown operator '{binary.Operator}'", binary.Span),
        };
    }

    /// <summary>Only a real <c>true</c> counts as true; null and anything else are false.</summary>
    public static bool IsTrue(object? value) => value is true;

    /// <summary>
    /// Orders two numbers, dates or texts of the same kind; null when they cannot be ordered, so
    /// every comparison with them is false.
    /// </summary>
    public static int? Compare(object? left, object? right) => (left, right) switch
    {
        (decimal a, decimal b) => a.CompareTo(b),
        (DateTime a, DateTime b) => a.CompareTo(b),
        (string a, string b) => string.Compare(a, b, StringComparison.CurrentCulture),
        _ => null,
    };

    private static bool AreEqual(object? left, object? right) => (left, right) switch
    {
        (null, null) => true,
        (null, _) or (_, null) => false,
        (string a, string b) => string.Equals(a, b, StringComparison.Ordinal),
        _ => Equals(left, right),
    };
}
