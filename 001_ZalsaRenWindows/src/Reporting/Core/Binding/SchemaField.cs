/*
 * Describes which parts of a CLR object graph a report template can bind to, and how to read them.
 * ObjectSchema.For caches one schema per type. That schema's field table is built on first access
 * by reflecting over readable, non-indexed public properties, keeping only those MapType can
 * classify. Each SchemaField pairs a deferred classification with a compiled getter whose result
 * passes through Normalise. SchemaType is the closed set of kinds fields map to, and its object
 * and collection cases point back into ObjectSchema. ReportImage is the one non-scalar leaf a
 * binding can reach.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Cryptography;

namespace ZalsaRen.Windows.Reporting.Core.Binding;

/// <summary>
/// A CLR type as the reporting engine sees it: a set of named, typed, read-only fields.
/// </summary>
/// <remarks>
/// Fields are derived by reflection over *public instance properties* that can be read and are
/// not indexers. Constructed only by <see cref="ObjectSchema"/>, which caches per type so that
/// reflection stays out of the hot path of every evaluation.
/// </remarks>
public sealed class SchemaField
{
    /// <summary>
    /// BuildFields has already called MapType once to check the property is mappable. This Lazy
    /// repeats the call on first read of Type, in Lazy's default thread-safe mode, so concurrent
    /// readers share one instance.
    /// </summary>
    private readonly Lazy<SchemaType> _type;

    /// <summary>
    /// Only BuildFields constructs fields, and it passes a getter that already runs through
    /// Normalise.
    /// </summary>
    internal SchemaField(string name, string label, string? description, Func<SchemaType> type, Func<object, object?> getter)
    {
        Name = name;
        Label = label;
        Description = description;
        _type = new Lazy<SchemaType>(type);
        Getter = getter;
    }

    /// <summary>The CLR member name. This is what a template's bindings reference, so it does not change.</summary>
    public string Name { get; }

    /// <summary>
    /// Human-facing label: the property's <see cref="DisplayNameAttribute"/> when it has one,
    /// otherwise the member name.
    /// </summary>
    public string Label { get; }

    /// <summary>Tooltip text for the field picker; <c>null</c> shows none.</summary>
    public string? Description { get; }

    /// <summary>
    /// The schema of the *value*. For object members this triggers recursion into that type's
    /// schema, hence deferred: constructing an <see cref="ObjectSchema"/> must not eagerly walk
    /// its entire object graph.
    /// </summary>
    public SchemaType Type => _type.Value;

    /// <summary>
    /// Extracts the value from a snapshot. Takes and returns <c>object?</c> because members
    /// differ in type.
    /// </summary>
    public Func<object, object?> Getter { get; }
}

/// <summary>The fields reachable on a CLR type, built once per type and cached.</summary>
public sealed class ObjectSchema
{
    /// <summary>
    /// For can hand out a schema without reflecting. Because For caches one instance per type,
    /// BuildFields runs at most once per type, on the first read of Fields.
    /// </summary>
    private readonly Lazy<IReadOnlyDictionary<string, SchemaField>> _fields;

    private ObjectSchema(Type type)
    {
        ClrType = type;
        Name = type.Name;
        // The constructor itself does no reflection, which is why MapType can call For on a type
        // that refers to itself without looping.
        _fields = new Lazy<IReadOnlyDictionary<string, SchemaField>>(() => BuildFields(type));
    }

    /// <summary>The type's short name.</summary>
    public string Name { get; }

    /// <summary>The CLR type these fields were reflected from.</summary>
    public Type ClrType { get; }

    /// <summary>Every field, keyed by CLR member name.</summary>
    public IReadOnlyDictionary<string, SchemaField> Fields => _fields.Value;

    /// <summary>
    /// Returns the cached schema for a type. Takes a plain <c>Type</c> because the binding type
    /// often arrives as one.
    /// </summary>
    public static ObjectSchema For(Type type) => Cache.GetOrAdd(type, static t => new ObjectSchema(t));

    /// <summary>Generic convenience over <see cref="For(Type)"/>.</summary>
    public static ObjectSchema For<T>() => For(typeof(T));

    /// <summary>
    /// Look a field up by name, for the resolver: a binding names a member and then recursion
    /// happens through <see cref="SchemaField.Type"/>.
    /// </summary>
    public bool TryGetField(string name, out SchemaField field) => Fields.TryGetValue(name, out field!);

    /// <summary>
    /// Maps a CLR type to the closed set of things a template binding can be: scalars, image,
    /// object, collection. <c>null</c> means *not addressable* — not an error, because object
    /// graphs legitimately contain things templates must never reach.
    /// </summary>
    public static SchemaType? MapType(Type type)
    {
        // Nullable<T> and T are the same field for binding purposes: "this is often null" is not
        // a type.
        var t = Nullable.GetUnderlyingType(type) ?? type;

        // Checks run top to bottom and the first match wins. A char or enum property is Text, and
        // Normalise later turns its value into a string to match.
        if (t == typeof(string) || t == typeof(char) || t.IsEnum)
        {
            // Enums are text *by name*; the label is what belongs on a report.
            return SchemaType.Text;
        }
        // Only bool and bool? map here.
        if (t == typeof(bool))
        {
            return SchemaType.Boolean;
        }
        // Example: an int? property is unwrapped to int above and maps to Number. Normalise then
        // turns a read of 42 into 42m.
        if (t == typeof(decimal) || t == typeof(double) || t == typeof(float) ||
            t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte) ||
            t == typeof(uint) || t == typeof(ulong) || t == typeof(ushort))
        {
            // Normalised to decimal at extraction time, so the formatter sees one number kind.
            return SchemaType.Number;
        }
        // All three map to Date. Normalise turns DateOnly into a DateTime at midnight and
        // DateTimeOffset into local time, so the formatter only ever sees DateTime.
        if (t == typeof(DateTime) || t == typeof(DateOnly) || t == typeof(DateTimeOffset))
        {
            return SchemaType.Date;
        }
        // This test must come before the class test below. ReportImage is a class outside System,
        // so without it ReportImage would map to an Object.
        if (t == typeof(ReportImage))
        {
            return SchemaType.Image;
        }
        // Arrays, List<T> and other IEnumerable<T> types end up here. Example: List<List<int>>
        // becomes a collection of a collection of Number.
        if (t != typeof(string) && typeof(IEnumerable).IsAssignableFrom(t))
        {
            // IEnumerable<T>, never the non-generic IEnumerable: it has no element type to
            // recurse into, so admitting it would create a collection of `any`.
            var element = ElementType(t);
            // A collection whose elements cannot be mapped is itself unmappable. Example:
            // List<object> has element object, which maps to null, so the property is dropped. A
            // Dictionary<string,int> yields KeyValuePair elements, a System struct, and is dropped
            // the same way.
            var elementSchema = element is null ? null : MapType(element);
            return elementSchema is null ? null : SchemaType.CollectionOf(elementSchema);
        }
        // Structs other than those listed fail IsClass and return null. A class in the global
        // namespace has a null Namespace, so the test passes and it is admitted.
        if (t.IsClass && t != typeof(object) &&
            t.Namespace?.StartsWith("System", StringComparison.Ordinal) != true)
        {
            // Objects *outside* System — our records. The namespace test keeps the recursion
            // pointed at our object graph rather than walking List<T> internals.
            return SchemaType.ObjectOf(For(t));
        }
        // Returning null here makes BuildFields skip the property entirely.
        return null;
    }

    /// <summary>
    /// Normalises an extracted value to the shape its <see cref="SchemaType"/> promised, so the
    /// formatter can trust the pairing.
    /// </summary>
    public static object? Normalise(object? value) => value switch
    {
        null => null,
        decimal d => d,
        int i => (decimal)i,
        long l => (decimal)l,
        double d => double.IsFinite(d) ? (decimal?)(decimal)d : null,
        float f => float.IsFinite(f) ? (decimal?)(decimal)f : null,
        short s => (decimal)s,
        byte b => (decimal)b,
        uint u => (decimal)u,
        ulong u => (decimal)u,
        ushort u => (decimal)u,
        DateOnly d => d.ToDateTime(TimeOnly.MinValue),
        DateTimeOffset d => d.LocalDateTime,
        char c => c.ToString(),
        Enum e => e.ToString(),
        _ => value,
    };

    /// <summary>
    /// Arrays report their element type directly. Otherwise the type's interfaces plus the type
    /// itself are searched for IEnumerable&lt;T&gt;, so a property declared as IEnumerable&lt;T&gt;
    /// also yields T. A non-generic sequence gives null.
    /// </summary>
    private static Type? ElementType(Type t) =>
        t.IsArray
            ? t.GetElementType()
            : t.GetInterfaces().Append(t).FirstOrDefault(
                i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))?.GetGenericArguments()[0];

    /// <summary>
    /// Called once per type through the Lazy in ObjectSchema. The getters are compiled here,
    /// eagerly, while each field's type mapping waits for its own Lazy.
    /// </summary>
    private static IReadOnlyDictionary<string, SchemaField> BuildFields(Type type)
    {
        // Ordinal comparison means a binding must match the member name's exact case.
        var fields = new Dictionary<string, SchemaField>(StringComparer.Ordinal);

        // Public inherited properties are included, because GetProperties returns them along with
        // declared ones.
        foreach (var prop in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // Write-only properties and indexers cannot be read as a single value, so they are
            // skipped.
            if (!prop.CanRead || prop.GetIndexParameters().Length > 0)
            {
                continue;
            }
            // Unmappable types are dropped rather than placeholdered: a field that can never
            // match anything is worse in a picker than an absent one.
            if (MapType(prop.PropertyType) is null)
            {
                continue;
            }

            // DisplayNameAttribute only changes the picker label. Bindings still use prop.Name.
            var nameAttr = prop.GetCustomAttribute<DisplayNameAttribute>();
            var label = nameAttr?.DisplayName ?? prop.Name;
            var description = prop.GetCustomAttribute<System.ComponentModel.DescriptionAttribute>()?.Description;
            // The deferred type lambda reads this local later, on the first access to
            // SchemaField.Type.
            var captured = prop;
            fields[prop.Name] = new SchemaField(prop.Name, label, description,
                () => MapType(captured.PropertyType)!, CompileGetter(prop));
        }
        return fields;
    }

    /// <summary>
    /// Compiles a typed property reader into a <c>Func&lt;object, object?&gt;</c> once, so
    /// extraction is a direct call rather than <c>PropertyInfo.GetValue</c> per field per
    /// snapshot. The read is passed through <see cref="Normalise(object?)"/>.
    /// </summary>
    private static Func<object, object?> CompileGetter(PropertyInfo prop)
    {
        // The compiled shape is o => (object)((DeclaringType)o).Property. Passing an object of
        // another type throws InvalidCastException from the convert.
        var param = Expression.Parameter(typeof(object), "o");
        // The outer convert to object boxes value-type results, so one delegate type fits every
        // property.
        var cast = Expression.Convert(Expression.Property(Expression.Convert(param, prop.DeclaringType!), prop), typeof(object));
        // Compilation happens once per property, while BuildFields runs.
        var raw = Expression.Lambda<Func<object, object?>>(cast, param).Compile();
        // Example: for an int Age, raw returns a boxed 12 and the getter yields 12m.
        return o => Normalise(raw(o));
    }

    // Static: these types are fixed and finite, so one schema per type for the process lifetime.
    private static readonly ConcurrentDictionary<Type, ObjectSchema> Cache = new();
}

/// <summary>
/// An image for a report: either a file on disk or inline bytes.
/// </summary>
/// <remarks>
/// A path is stored as given and read by whoever renders it. Inline bytes are addressed by a
/// content hash unless the caller supplies its own key.
/// </remarks>
public sealed class ReportImage
{
    /// <summary>
    /// Only the two factories call this, and each sets exactly one of path and bytes.
    /// </summary>
    private ReportImage(string? path, byte[]? bytes, string cacheKey)
    {
        Path = path;
        Bytes = bytes;
        CacheKey = cacheKey;
    }

    /// <summary>The file, when there is one, as passed to <see cref="FromFile"/>.</summary>
    public string? Path { get; }

    /// <summary>Inline bytes, when there are any.</summary>
    public byte[]? Bytes { get; }

    /// <summary>
    /// Addresses the image for render caching. A path keys off the full path rather than content,
    /// since the file may change between the picker and the render.
    /// </summary>
    public string CacheKey { get; }

    /// <summary>Wraps a file on disk. No I/O; a missing file surfaces where it is drawn.</summary>
    public static ReportImage? FromFile(string? path) =>
        string.IsNullOrWhiteSpace(path) ? null : new ReportImage(path, bytes: null, "file:" + System.IO.Path.GetFullPath(path));

    /// <summary>
    /// Wraps inline bytes, keyed by their SHA-256 unless the caller already has a better key.
    /// </summary>
    public static ReportImage? FromBytes(byte[]? bytes, string? cacheKey = null)
    {
        // Null or empty bytes give no image at all, rather than an image with nothing to draw.
        if (bytes is null || bytes.Length == 0)
        {
            return null;
        }
        // Identical bytes hash to the same uppercase hex key, so two snapshots carrying the same
        // picture share one cache entry. A caller-supplied key is used exactly as given.
        return new ReportImage(null, bytes, cacheKey ?? "sha256:" + Convert.ToHexString(SHA256.HashData(bytes)));
    }

    /// <summary>
    /// Shows the path for file images and the cache key for inline ones.
    /// </summary>
    public override string ToString() => Path ?? CacheKey;
}

/// <summary>
/// The closed set of things a template binding can be, deliberately without function types.
/// </summary>
/// <remarks>
/// There is no <c>Function</c> case and none is expressible in a template, because closures
/// cannot be serialised. Derived values are declared on the model instead (the fields' getters),
/// which keeps templates inert.
/// </remarks>
public sealed class SchemaType
{
    /// <summary>
    /// Only the static instances and ObjectOf and CollectionOf create values. Scalar kinds are
    /// shared singletons, but every ObjectOf or CollectionOf call makes a new instance, so compare
    /// by Kind, not by reference.
    /// </summary>
    private SchemaType(SchemaKind kind, ObjectSchema? obj = null, SchemaType? element = null)
    {
        Kind = kind;
        Object = obj;
        Element = element;
    }

    /// <summary>Which case this is.</summary>
    public SchemaKind Kind { get; }

    /// <summary>For <see cref="SchemaKind.Object"/>; <c>null</c> otherwise.</summary>
    public ObjectSchema? Object { get; }

    /// <summary>For <see cref="SchemaKind.Collection"/>; <c>null</c> otherwise.</summary>
    public SchemaType? Element { get; }

    // Shared instances for the scalar cases.
    public static readonly SchemaType Any = new(SchemaKind.Any);
    /// <summary>
    /// MapType never produces Any or Null. IsAssignableTo compares only Kind, never the element or
    /// object schema, so any Object matches any Object.
    /// </summary>
    public static readonly SchemaType Null = new(SchemaKind.Null);
    public static readonly SchemaType Text = new(SchemaKind.Text);
    public static readonly SchemaType Number = new(SchemaKind.Number);
    public static readonly SchemaType Boolean = new(SchemaKind.Boolean);
    public static readonly SchemaType Date = new(SchemaKind.Date);
    public static readonly SchemaType Image = new(SchemaKind.Image);

    /// <summary>An object with known fields.</summary>
    public static SchemaType ObjectOf(ObjectSchema schema) => new(SchemaKind.Object, obj: schema);

    /// <summary>A collection of <paramref name="element"/> values.</summary>
    public static SchemaType CollectionOf(SchemaType element) => new(SchemaKind.Collection, element: element);

    /// <summary>Opaque. See <see cref="SchemaKind.Any"/> for when this is synthesised.</summary>
    public bool IsAny => Kind == SchemaKind.Any;

    /// <summary>
    /// Whether a value of this type is acceptable where <paramref name="expected"/> is expected:
    /// either side is <c>Any</c>, this is <c>Null</c>, or the kinds match.
    /// </summary>
    public bool IsAssignableTo(SchemaType expected) =>
        expected.Kind == SchemaKind.Any ||
        Kind == SchemaKind.Any ||
        Kind == SchemaKind.Null ||
        Kind == expected.Kind;

    /// <summary>
    /// Example: a collection of Student objects prints "list of Student", and a list of integers
    /// prints "list of number".
    /// </summary>
    public override string ToString() => Kind switch
    {
        SchemaKind.Object => Object!.Name,
        SchemaKind.Collection => $"list of {Element}",
        _ => Kind.ToString().ToLowerInvariant(),
    };
}
