/*
 * Kinds a binding schema checks paths against. Any imposes nothing and Null marks a null value.
 * Text through Image are scalar kinds, while Object and Collection hold other values.
 */
namespace ZalsaRen.Windows.Reporting.Core.Binding;

/// <summary>
/// The shape a path's value must have for an expression to use it, and the
/// kind a field must be to claim the path. Object and Collection are
/// containers rather than scalars.
/// </summary>
public enum SchemaKind
{
    /// <summary>Any scalar; an expression imposes nothing.</summary>
    Any,

    /// <summary>The value is null.</summary>
    Null,
    Text,
    Number,
    Boolean,
    Date,
    Image,
    Object,
    Collection,
}
