/*
 * Turns expression source into a parsed tree, a result type and a list of diagnostics, and never
 * throws for a syntax or type error. TextTemplate scans a caption character by character,
 * splitting it into literal runs and holes. It compiles each hole through
 * CompiledExpression.Compile and shifts that hole's diagnostic positions onto the whole caption.
 * Rendering joins the literals with each hole's value, formatted by the evaluator context's
 * formatter. A broken hole still gets a segment, and it prints as nothing because Evaluate returns
 * null.
 */
using System.Text;
using ZalsaRen.Windows.Reporting.Core.Binding;

namespace ZalsaRen.Windows.Reporting.Core.Expressions;

/// <summary>A parsed and checked expression, ready to evaluate against a <see cref="ValueScope"/>.</summary>
public sealed class CompiledExpression
{
    private CompiledExpression(string source, ExprNode? root, SchemaType type, IReadOnlyList<ExpressionDiagnostic> diagnostics)
    {
        Source = source;
        Root = root;
        Type = type;
        Diagnostics = diagnostics;
    }

    public string Source { get; }

    /// <summary>The parsed tree, or <c>null</c> when the expression is not valid.</summary>
    public ExprNode? Root { get; }

    public SchemaType Type { get; }

    public IReadOnlyList<ExpressionDiagnostic> Diagnostics { get; }

    /// <summary>
    /// A parse failure leaves Root null, while a type error keeps the tree but adds diagnostics, so
    /// both conditions are needed.
    /// </summary>
    public bool IsValid => Root is not null && Diagnostics.Count == 0;

    /// <summary>
    /// Parses and checks <paramref name="source"/> against the scope, never throwing: a broken expression
    /// comes back as one that is not <see cref="IsValid"/>, so the designer can show every problem at once.
    /// </summary>
    public static CompiledExpression Compile(string source, TypeScope scope, IReportStrings? strings = null)
    {
        ExprNode root;
        try
        {
            root = Parser.Parse(source);
        }
        catch (ExpressionException ex)
        {
            // Only ExpressionException is turned into a diagnostic; any other exception still
            // propagates. The type is Any because nothing was checked.
            return new CompiledExpression(source, null, SchemaType.Any, [new ExpressionDiagnostic(ex.Message, ex.Span)]);
        }

        // A fresh checker per compile, since a checker's diagnostic list only grows.
        var checker = new ExpressionChecker(strings);
        var type = checker.Check(root, scope);

        return new CompiledExpression(source, root, type, checker.Diagnostics);
    }

    /// <summary>Evaluates against a row, or returns <c>null</c> when the expression is not valid.</summary>
    public object? Evaluate(ValueScope scope, ExpressionEvaluator evaluator)
        => IsValid ? evaluator.Evaluate(Root!, scope) : null;
}

/// <summary>
/// A run of text with <c>{expression}</c> holes in it, such as a caption. The expressions are compiled
/// once when the layout loads, so printing does no parsing.
/// </summary>
public sealed class TextTemplate
{
    private readonly List<Segment> _segments;

    private TextTemplate(string source, List<Segment> segments, List<ExpressionDiagnostic> diagnostics)
    {
        Source = source;
        _segments = segments;
        Diagnostics = diagnostics;
    }

    public string Source { get; }

    public IReadOnlyList<ExpressionDiagnostic> Diagnostics { get; }

    /// <summary>
    /// Errors inside holes are already copied into Diagnostics, so this covers the holes as well as
    /// the braces.
    /// </summary>
    public bool IsValid => Diagnostics.Count == 0;

    /// <summary>True when the template has no expressions in it, so it is just literal text.</summary>
    public bool IsConstant => _segments.All(s => s.Expression is null);

    public IEnumerable<CompiledExpression> Expressions
        => _segments.Where(s => s.Expression is not null).Select(s => s.Expression!);

    /// <summary>
    /// Compiles the template, with <c>{{</c> and <c>}}</c> as literal braces, and collects every problem in
    /// it: both the braces themselves and whatever is wrong inside a hole.
    /// </summary>
    public static TextTemplate Compile(string source, TypeScope scope, IReportStrings? strings = null)
    {
        var segments = new List<Segment>();
        var diagnostics = new List<ExpressionDiagnostic>();
        var text = new StringBuilder();

        // Each branch advances i itself, by one or two characters, or jumps past a closing brace.
        for (int i = 0; i < source.Length;)
        {
            char c = source[i];

            // Doubled braces are tested before single ones, so "{{x}}" prints as the literal "{x}"
            // and opens no hole.
            if (c == '{' && i + 1 < source.Length && source[i + 1] == '{')
            {
                text.Append('{');
                i += 2;
                continue;
            }

            if (c == '}' && i + 1 < source.Length && source[i + 1] == '}')
            {
                text.Append('}');
                i += 2;
                continue;
            }

            // A stray '}' is reported and dropped, and the scan goes on so later problems are
            // found too.
            if (c == '}')
            {
                diagnostics.Add(new ExpressionDiagnostic("A '}' has no matching '{' (write '}}' for a literal brace)", new SourceSpan(i, 1)));
                i++;
                continue;
            }

            if (c != '{')
            {
                text.Append(c);
                i++;
                continue;
            }

            int close = FindClosingBrace(source, i + 1);

            if (close < 0)
            {
                // The error spans from the open brace to the end. Nothing after it is kept as
                // text, though earlier buffered text is still flushed after the loop.
                diagnostics.Add(new ExpressionDiagnostic("A '{' is never closed", new SourceSpan(i, source.Length - i)));
                break;
            }

            // Buffered text is flushed before the hole, so segments keep the order of the source.
            if (text.Length > 0)
            {
                segments.Add(new Segment(text.ToString(), null, 0));
                text.Clear();
            }

            string hole = source[(i + 1)..close];

            if (string.IsNullOrWhiteSpace(hole))
            {
                // An empty hole is reported and adds no segment.
                diagnostics.Add(new ExpressionDiagnostic("Empty '{}' in text", new SourceSpan(i, close - i + 1)));
            }
            else
            {
                // In "Total: {x +}" the hole starts at index 8. An error the parser places at hole
                // index 2 is therefore reported at 10 in the caption.
                var compiled = CompiledExpression.Compile(hole, scope, strings);

                // the spans are moved from the hole to the whole text, so the designer marks the right place
                diagnostics.AddRange(compiled.Diagnostics.Select(d => d with
                {
                    Span = new SourceSpan(d.Span.Start + i + 1, d.Span.Length)
                }));
                segments.Add(new Segment(null, compiled, i + 1));
            }

            // Scanning resumes just after the closing brace.
            i = close + 1;
        }

        if (text.Length > 0)
        {
            segments.Add(new Segment(text.ToString(), null, 0));
        }

        return new TextTemplate(source, segments, diagnostics);
    }

    /// <summary>Evaluates every hole against the row and formats it like any other value on the form.</summary>
    public string Render(ValueScope scope, ExpressionEvaluator evaluator)
    {
        // the overwhelmingly common case: a caption with nothing in it to evaluate
        if (_segments.Count == 1 && _segments[0].Literal is { } constant)
        {
            // A template with no segments falls through the loop and renders as an empty string.
            return constant;
        }

        var text = new StringBuilder();

        foreach (var segment in _segments)
        {
            if (segment.Literal is not null)
            {
                text.Append(segment.Literal);
                continue;
            }

            // An invalid hole evaluates to null, and Format prints null as nothing.
            text.Append(evaluator.Context.Formatter.Format(segment.Expression!.Evaluate(scope, evaluator)));
        }

        return text.ToString();
    }

    /// <summary>
    /// The brace that closes the hole that starts before <paramref name="from"/>, skipping any brace inside
    /// a string, so a caption can quote one.
    /// </summary>
    private static int FindClosingBrace(string source, int from)
    {
        // '\0' means the scan is not inside a quoted string.
        char quote = '\0';

        for (int i = from; i < source.Length; i++)
        {
            char c = source[i];

            if (quote != '\0')
            {
                // A backslash skips the next character, so an escaped quote does not end the
                // string.
                if (c == '\\') i++;
                else if (c == quote) quote = '\0';
                continue;
            }

            // The first '}' outside quotes closes the hole, with no nesting. In {"a}b"} the brace
            // inside the string is skipped and the last one closes.
            if (c == '"' || c == '\'') quote = c;
            else if (c == '}') return i;
        }

        // -1 tells the caller the hole was never closed.
        return -1;
    }

    /// <summary>
    /// Exactly one of Literal or Expression is set. Offset is where a hole's expression starts in
    /// the caption and is 0 for literals.
    /// </summary>
    private readonly record struct Segment(string? Literal, CompiledExpression? Expression, int Offset);
}
