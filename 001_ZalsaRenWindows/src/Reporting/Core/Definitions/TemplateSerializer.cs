/*
 * Converts report templates between JSON text and ReportTemplate objects. On load the text becomes
 * a mutable JSON tree, its schemaVersion is read (a missing one counts as 1), a newer version is
 * refused, and older ones are stepped up through Migrations one version at a time before the tree
 * is bound with the shared options. Any parse or binding error surfaces as
 * TemplateFormatException. On save the version is stamped to the current one first, so a written
 * file always states the format it was written in.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ZalsaRen.Windows.Reporting.Core.Definitions;

/// <summary>
/// Reads and writes <see cref="ReportTemplate"/> to the <c>.smtpl</c> file format.
/// </summary>
/// <remarks>
/// Two things matter about this format:
///
/// 1. It is <b>human-editable</b>. Enums are written as camelCase names rather than numbers,
///    so a template can be reviewed and corrected in a text editor.
///
/// 2. It is <b>versioned</b>, and old files keep working. Every template carries the version it
///    was saved with; on load, anything older is run through the migration chain first
///    (<c>Migrations</c>); on save the version is stamped to the current one.
///    Forward-incompatible files (a version number higher than this build knows) are rejected
///    with a clear message rather than being half-read.
///    </remarks>
public static class TemplateSerializer
{
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Deserialize and Serialize share these options so reading and writing agree on names.
    /// allowIntegerValues lets a file holding numeric enum values still load, while writing always
    /// emits names.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        AllowOutOfOrderMetadataProperties = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
    };

    /// <summary>
    /// Upgrades a template one schema version at a time: <c>Migrations[n]</c> takes a version-
    /// <c>n</c> document to version <c>n+1</c>. Empty today (version 1 is the first). The key is
    /// the version the migration <i>starts from</i>.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, Func<JsonObject, JsonObject>> Migrations = new Dictionary<int, Func<JsonObject, JsonObject>>();

    public static ReportTemplate Deserialize(string json)
    {
        try
        {
            // The text is parsed to a JsonNode rather than straight to ReportTemplate so
            // migrations can rewrite the raw tree before binding. The comment and trailing-comma
            // leniency is repeated here because JsonNode.Parse takes document options, not the
            // serializer options.
            var node = JsonNode.Parse(json, documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });

            if (node is not JsonObject obj)
            {
                throw new TemplateFormatException("The template is not a JSON object.");
            }

            // A schemaVersion that is not an integer makes GetValue throw, and the filter below
            // turns that into TemplateFormatException.
            var version = obj["schemaVersion"]?.GetValue<int>() ?? 1;

            if (version > CurrentSchemaVersion)
            {
                throw new TemplateFormatException($"This template was made by a newer version of ZalsaRen " +
                                                  $"(format {version}). Update the application to open it.");
            }

            // Suppose CurrentSchemaVersion were 3 and a file were at 1. Migrations[1] runs and
            // version 2 is written back, then Migrations[2] runs, ending at 3. A gap in the chain
            // stops the load rather than binding a half-upgraded tree.
            while (version < CurrentSchemaVersion)
            {
                if (!Migrations.TryGetValue(version, out var migrate))
                {
                    throw new TemplateFormatException($"No upgrade path from template format {version}.");
                }

                obj = migrate(obj);
                // The version is stamped after every step, so the tree always states the version
                // it is now in and a migration need not set it itself.
                obj["schemaVersion"] = ++version;
            }

            return JsonSerializer.Deserialize<ReportTemplate>(obj, Options) ?? throw new TemplateFormatException("The template is empty.");
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException or FormatException)
        {
            // TemplateFormatException thrown inside the try is none of the filtered types, so it
            // passes through unchanged. Other parser errors keep the original as the inner
            // exception.
            throw new TemplateFormatException("The template is not valid: " + ex.Message, ex);
        }
    }

    public static ReportTemplate Load(string path) => Deserialize(File.ReadAllText(path));

    public static string Serialize(ReportTemplate template)
    {
        // This mutates the caller's template, so after saving its SchemaVersion reads as current.
        template.SchemaVersion = CurrentSchemaVersion;
        return JsonSerializer.Serialize(template, Options);
    }
}

/// <summary>
/// A template file that cannot be read as-is.
/// </summary>
/// <remarks>
/// The message is meant to be shown to the person opening the file, so it says what went wrong
/// in plain words rather than in parser internals.
/// </remarks>
public sealed class TemplateFormatException : Exception
{
    public TemplateFormatException(string message, Exception? inner = null) : base(message, inner) { }
}
