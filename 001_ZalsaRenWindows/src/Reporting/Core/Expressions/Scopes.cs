/*
 * The names an expression can use, as layered scopes: each scope holds its own definitions and
 * falls back to its parent. The root scope of a document serves the document's fields by name,
 * and the report's print details as Report. TypeScope carries the types the checker works with;
 * ValueScope the values the evaluator reads, normalised as the schema promises.
 */
using ZalsaRen.Windows.Reporting.Core.Binding;

namespace ZalsaRen.Windows.Reporting.Core.Expressions;

/// <summary>The names in scope while an expression is checked, with their types.</summary>
public sealed class TypeScope(TypeScope? parent = null)
{
    /// <summary>The name the report's <see cref="ReportInfo"/> is read by.</summary>
    public const string ReportName = "Report";

    private readonly Dictionary<string, SchemaType> _names = new(StringComparer.Ordinal);
    private ObjectSchema? _document;

    /// <summary>A root scope holding the document's fields and <see cref="ReportName"/>.</summary>
    public static TypeScope ForDocument(ObjectSchema schema)
        => new TypeScope { _document = schema }.Define(ReportName, SchemaType.ObjectOf(ObjectSchema.For<ReportInfo>()));

    public TypeScope Define(string name, SchemaType type)
    {
        _names[name] = type;
        return this;
    }

    public bool TryResolve(string name, out SchemaType type)
    {
        if (_names.TryGetValue(name, out type!))
            return true;
        if (_document is not null && _document.TryGetField(name, out var field))
        {
            type = field.Type;
            return true;
        }
        if (parent is not null)
            return parent.TryResolve(name, out type);
        type = SchemaType.Any;
        return false;
    }

    /// <summary>Every name this scope can resolve, for spelling hints.</summary>
    public IEnumerable<string> AllNames()
        => _names.Keys.Concat(_document?.Fields.Keys ?? []).Concat(parent?.AllNames() ?? []).Distinct();
}

/// <summary>The names in scope while an expression is evaluated, with their values.</summary>
public sealed class ValueScope(ValueScope? parent = null)
{
    private readonly Dictionary<string, object?> _values = new(StringComparer.Ordinal);
    private object? _document;

    /// <summary>A root scope holding the document's fields and the report's details.</summary>
    public static ValueScope ForDocument(object document, ReportInfo info)
        => new ValueScope { _document = document }.Define(TypeScope.ReportName, info);

    /// <summary>Numbers are kept as decimals and dates as DateTime, as the schema promises.</summary>
    public ValueScope Define(string name, object? value)
    {
        _values[name] = ObjectSchema.Normalise(value);
        return this;
    }

    public bool TryResolve(string name, out object? value)
    {
        if (_values.TryGetValue(name, out value))
            return true;
        if (_document is not null && ObjectSchema.For(_document.GetType()).TryGetField(name, out var field))
        {
            value = field.Getter(_document);
            return true;
        }
        if (parent is not null)
            return parent.TryResolve(name, out value);
        value = null;
        return false;
    }
}
