/*
 * The first pass over an expression: splits the source into tokens and builds the node tree by
 * recursive descent, one method per precedence level, lowest first: ?:, ??, ||, &&, == and !=,
 * the orderings, + and -, *, / and %, the prefixes ! and -, then member access, indexing and
 * calls. A selector (x => x.Amount) is read only as a call's argument. Numbers are decimals and
 * text is quoted with ' or ", with backslash escapes. Any syntax error is thrown as an
 * ExpressionException carrying the span of the offending text.
 */
using System.Globalization;
using System.Text;

namespace ZalsaRen.Windows.Reporting.Core.Expressions;

/// <summary>A stretch of an expression's source: where it starts and how many characters it covers.</summary>
public readonly record struct SourceSpan(int Start, int Length);

/// <summary>One problem in an expression, at the span it concerns.</summary>
public sealed record ExpressionDiagnostic(string Message, SourceSpan Span)
{
    /// <summary>The message with the 1-based column it starts at.</summary>
    public override string ToString() => $"{Message} (at {Span.Start + 1})";
}

/// <summary>An expression that cannot be read or worked out.</summary>
public sealed class ExpressionException(string message, SourceSpan span) : Exception(message)
{
    public SourceSpan Span { get; } = span;
}

/// <summary>Reads expression source into an <see cref="ExprNode"/> tree.</summary>
public sealed class Parser
{
    private static readonly string[] Symbols =
        ["=>", "==", "!=", "<=", ">=", "&&", "||", "??", "+", "-", "*", "/", "%", "<", ">", "!", "?", ":", ".", ",", "(", ")", "[", "]"];

    private readonly List<Token> _tokens;
    private int _next;

    private Parser(List<Token> tokens) => _tokens = tokens;

    /// <summary>Parses a whole expression; anything left over after it is an error.</summary>
    public static ExprNode Parse(string source)
    {
        var parser = new Parser(Tokenise(source));
        var root = parser.Conditional();
        var rest = parser.Peek;
        if (rest.Kind != TokenKind.End)
            throw new ExpressionException($"Unexpected '{rest.Text}'", rest.Span);
        return root;
    }

    private Token Peek => _tokens[_next];

    private bool IsSymbol(string symbol, int ahead = 0)
        => _next + ahead < _tokens.Count && _tokens[_next + ahead] is { Kind: TokenKind.Symbol } t && t.Text == symbol;

    private Token Take() => _tokens[_next++];

    private Token Expect(string symbol)
    {
        if (!IsSymbol(symbol))
            throw new ExpressionException($"'{symbol}' expected", Peek.Span);
        return Take();
    }

    private static SourceSpan Join(SourceSpan from, SourceSpan to) => new(from.Start, to.Start + to.Length - from.Start);

    private ExprNode Conditional()
    {
        var condition = Coalesce();
        if (!IsSymbol("?"))
            return condition;
        Take();
        var whenTrue = Conditional();
        Expect(":");
        var whenFalse = Conditional();
        return new ConditionalNode(condition, whenTrue, whenFalse, Join(condition.Span, whenFalse.Span));
    }

    private ExprNode Coalesce()
    {
        var left = Binary(0);
        if (!IsSymbol("??"))
            return left;
        Take();
        var right = Coalesce();
        return new BinaryNode("??", left, right, Join(left.Span, right.Span));
    }

    /// <summary>The left-associative binary levels, lowest precedence first.</summary>
    private static readonly string[][] Levels =
        [["||"], ["&&"], ["==", "!="], ["<", ">", "<=", ">="], ["+", "-"], ["*", "/", "%"]];

    private ExprNode Binary(int level)
    {
        if (level == Levels.Length)
            return Unary();
        var left = Binary(level + 1);
        while (Peek.Kind == TokenKind.Symbol && Levels[level].Contains(Peek.Text))
        {
            var op = Take().Text;
            var right = Binary(level + 1);
            left = new BinaryNode(op, left, right, Join(left.Span, right.Span));
        }
        return left;
    }

    private ExprNode Unary()
    {
        if (IsSymbol("!") || IsSymbol("-"))
        {
            var op = Take();
            var operand = Unary();
            return new UnaryNode(op.Text, operand, Join(op.Span, operand.Span));
        }
        return Postfix();
    }

    private ExprNode Postfix()
    {
        var node = Primary();
        while (true)
        {
            if (IsSymbol("."))
            {
                Take();
                var name = Peek;
                if (name.Kind != TokenKind.Identifier)
                    throw new ExpressionException("A field name is expected after '.'", name.Span);
                Take();
                node = new MemberNode(node, name.Text, Join(node.Span, name.Span));
            }
            else if (IsSymbol("["))
            {
                Take();
                var index = Conditional();
                var close = Expect("]");
                node = new IndexNode(node, index, Join(node.Span, close.Span));
            }
            else
                return node;
        }
    }

    private ExprNode Primary()
    {
        var token = Take();
        switch (token.Kind)
        {
            case TokenKind.Number:
            case TokenKind.Text:
                return new LiteralNode(token.Value, token.Span);
            case TokenKind.Identifier:
                switch (token.Text)
                {
                    case "true": return new LiteralNode(true, token.Span);
                    case "false": return new LiteralNode(false, token.Span);
                    case "null": return new LiteralNode(null, token.Span);
                }
                if (!IsSymbol("("))
                    return new IdentifierNode(token.Text, token.Span);
                Take();
                var arguments = new List<ExprNode>();
                while (!IsSymbol(")"))
                {
                    arguments.Add(Argument());
                    if (!IsSymbol(","))
                        break;
                    Take();
                }
                var close = Expect(")");
                return new CallNode(token.Text, arguments, Join(token.Span, close.Span));
            case TokenKind.Symbol when token.Text == "(":
                var inner = Conditional();
                Expect(")");
                return inner;
            case TokenKind.End:
                throw new ExpressionException("The expression ends too soon", token.Span);
            default:
                throw new ExpressionException($"Unexpected '{token.Text}'", token.Span);
        }
    }

    /// <summary>A call's argument: a selector such as <c>x => x.Amount</c>, or any expression.</summary>
    private ExprNode Argument()
    {
        if (Peek.Kind == TokenKind.Identifier && IsSymbol("=>", 1))
        {
            var parameter = Take();
            Take();
            var body = Conditional();
            return new LambdaNode(parameter.Text, body, Join(parameter.Span, body.Span));
        }
        return Conditional();
    }

    private static List<Token> Tokenise(string source)
    {
        var tokens = new List<Token>();
        var i = 0;
        while (i < source.Length)
        {
            var c = source[i];
            if (char.IsWhiteSpace(c))
            {
                i++;
                continue;
            }

            var start = i;
            if (char.IsDigit(c))
            {
                while (i < source.Length && char.IsDigit(source[i])) i++;
                if (i + 1 < source.Length && source[i] == '.' && char.IsDigit(source[i + 1]))
                {
                    i++;
                    while (i < source.Length && char.IsDigit(source[i])) i++;
                }
                var text = source[start..i];
                tokens.Add(new Token(TokenKind.Number, text, decimal.Parse(text, CultureInfo.InvariantCulture), new SourceSpan(start, i - start)));
            }
            else if (char.IsLetter(c) || c == '_')
            {
                while (i < source.Length && (char.IsLetterOrDigit(source[i]) || source[i] == '_')) i++;
                tokens.Add(new Token(TokenKind.Identifier, source[start..i], null, new SourceSpan(start, i - start)));
            }
            else if (c is '\'' or '"')
            {
                var value = new StringBuilder();
                i++;
                while (true)
                {
                    if (i >= source.Length)
                        throw new ExpressionException("The text is never closed", new SourceSpan(start, source.Length - start));
                    var d = source[i++];
                    if (d == c)
                        break;
                    if (d == '\\' && i < source.Length)
                    {
                        var e = source[i++];
                        value.Append(e switch { 'n' => '\n', 't' => '\t', _ => e });
                    }
                    else
                        value.Append(d);
                }
                tokens.Add(new Token(TokenKind.Text, source[start..i], value.ToString(), new SourceSpan(start, i - start)));
            }
            else
            {
                var symbol = Symbols.FirstOrDefault(s => string.CompareOrdinal(source, i, s, 0, s.Length) == 0)
                    ?? throw new ExpressionException($"Unexpected '{c}'", new SourceSpan(i, 1));
                i += symbol.Length;
                tokens.Add(new Token(TokenKind.Symbol, symbol, null, new SourceSpan(start, symbol.Length)));
            }
        }
        tokens.Add(new Token(TokenKind.End, "", null, new SourceSpan(source.Length, 0)));
        return tokens;
    }

    private enum TokenKind { Number, Text, Identifier, Symbol, End }

    private sealed record Token(TokenKind Kind, string Text, object? Value, SourceSpan Span);
}
