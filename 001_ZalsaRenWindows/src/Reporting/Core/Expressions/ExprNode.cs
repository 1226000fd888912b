/*
 * Sealed positional records, one per expression form, each passing its Span to the ExprNode base;
 * children nest to form the tree.
 */
using System;
using System.Collections.Generic;

namespace ZalsaRen.Windows.Reporting.Core.Expressions;

/// <summary>A node of a parsed expression, with the stretch of source it came from.</summary>
public abstract record ExprNode(SourceSpan Span);
/// <summary>
/// A written value: a decimal number, text, true, false or null.
/// </summary>
public sealed record LiteralNode(object? Value, SourceSpan Span) : ExprNode(Span);
public sealed record IdentifierNode(string Name, SourceSpan Span) : ExprNode(Span);
public sealed record MemberNode(ExprNode Target, string Member, SourceSpan Span) : ExprNode(Span);
public sealed record IndexNode(ExprNode Target, ExprNode Index, SourceSpan Span) : ExprNode(Span);
/// <summary>
/// Record equality compares Arguments with the list's own Equals, so separate but matching lists
/// may make calls unequal.
/// </summary>
public sealed record CallNode(string Function, IReadOnlyList<ExprNode> Arguments, SourceSpan Span) : ExprNode(Span);
/// <summary>
/// One Parameter, so each lambda takes exactly one argument.
/// </summary>
public sealed record LambdaNode(string Parameter, ExprNode Body, SourceSpan Span) : ExprNode(Span);
public sealed record UnaryNode(string Operator, ExprNode Operand, SourceSpan Span) : ExprNode(Span);
public sealed record BinaryNode(string Operator, ExprNode Left, ExprNode Right, SourceSpan Span) : ExprNode(Span);
public sealed record ConditionalNode(ExprNode Condition, ExprNode WhenTrue, ExprNode WhenFalse, SourceSpan Span) : ExprNode(Span);
