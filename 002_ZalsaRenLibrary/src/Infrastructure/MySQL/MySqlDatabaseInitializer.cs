/*
 * Creates the central MySQL database if it is absent, then applies four embedded SQL scripts in a
 * fixed order: schema, seed, central schema, report catalog. EnsureDatabaseExistsAsync must run
 * first on a server-level connection, because the later connection names the database and cannot
 * open until it exists. Every script runs as one batch on a single shared connection. The first
 * failure stops the sequence and leaves earlier scripts applied.
 */
using System.Reflection;
using MySqlConnector;

namespace ZalsaRen.Library.Infrastructure.MySQL;

/// <summary>
/// Creates the central database — schema and seed data — on a MySQL server.
/// </summary>
/// <remarks>
/// The scripts are embedded in the library rather than shipped alongside the application.
/// </remarks>
public static class MySqlDatabaseInitializer
{
    /// <summary>
    /// These manifest names must match the embedded resource names exactly, or ReadResource throws.
    /// </summary>
    private const string SchemaResource  = "ZalsaRen.Library.Scripts.mysql_schema.sql";
    private const string SeedResource    = "ZalsaRen.Library.Scripts.mysql_seed.sql";
    private const string CentralResource = "ZalsaRen.Library.Scripts.mysql_central_schema.sql";
    private const string CatalogResource = "ZalsaRen.Library.Scripts.system_report_catalog.sql";

    public static async Task InitializeAsync(
        string connectionString,
        Action<string>? log = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);

        var builder = new MySqlConnectionStringBuilder(connectionString);
        // This is the database the rest of the method creates and targets. An empty value is
        // rejected just below.
        string database = builder.Database;

        if (string.IsNullOrWhiteSpace(database))
            throw new InvalidOperationException(
                "The connection string does not name a database, so the central schema cannot be created.");

        await EnsureDatabaseExistsAsync(builder, database, log, cancellationToken);

        // User variables ('SET @name') in the scripts need this enabled.
        builder.AllowUserVariables = true;

        await using var connection = new MySqlConnection(builder.ConnectionString);
        await connection.OpenAsync(cancellationToken);

        Assembly assembly = typeof(MySqlDatabaseInitializer).Assembly;

        // Awaited one after another on the same connection, so a throw from any script skips all
        // the scripts after it.
        await RunScriptAsync(connection, assembly, SchemaResource, log, cancellationToken);
        await RunScriptAsync(connection, assembly, SeedResource, log, cancellationToken);
        await RunScriptAsync(connection, assembly, CentralResource, log, cancellationToken);
        await RunScriptAsync(connection, assembly, CatalogResource, log, cancellationToken);

        log?.Invoke($"Central database '{database}' is ready.");
    }

    /// <summary>
    /// Connects to the server without naming a database, which is how the statement
    /// can run even when the database does not exist yet.
    /// </summary>
    private static async Task EnsureDatabaseExistsAsync(
        MySqlConnectionStringBuilder builder,
        string database,
        Action<string>? log,
        CancellationToken cancellationToken)
    {
        // MySqlConnector cannot parameterise an identifier, so the name is validated to a
        // strict shape before it is spliced into the statement. Anything outside
        // letters/digits/underscore/dollar is rejected rather than escaped.
        if (!IsSafeDatabaseName(database))
            throw new InvalidOperationException(
                $"Database name '{database}' contains characters that cannot be used safely. " +
                "Use letters, digits, underscores and dollar signs only.");

        // Copied with Database cleared, so the caller's builder still names the database for the
        // later connection.
        var serverBuilder = new MySqlConnectionStringBuilder(builder.ConnectionString)
        {
            Database = string.Empty
        };

        await using var connection = new MySqlConnection(serverBuilder.ConnectionString);
        await connection.OpenAsync(cancellationToken);

        await using var command = connection.CreateCommand();
        // The backticks quote the identifier, and the validated name cannot contain a backtick
        // that would close them early.
        command.CommandText =
            $"CREATE DATABASE IF NOT EXISTS `{database}` " +
            "CHARACTER SET utf8mb4 COLLATE utf8mb4_0900_ai_ci;";

        // MySQL reports one affected row when it creates the database and zero when it already
        // existed, so only a positive result is logged.
        int result = await command.ExecuteNonQueryAsync(cancellationToken);

        if (result > 0)
            log?.Invoke($"Central database '{database}' did not exist and was created.");
    }

    /// <summary>
    /// Executes a whole .sql resource as a single batch.
    /// </summary>
    private static async Task RunScriptAsync(
        MySqlConnection connection,
        Assembly assembly,
        string resourceName,
        Action<string>? log,
        CancellationToken cancellationToken)
    {
        string sql = ReadResource(assembly, resourceName);

        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        // In seconds, which gives each whole script up to five minutes.
        command.CommandTimeout = 300;

        try
        {
            await command.ExecuteNonQueryAsync(cancellationToken);
            log?.Invoke($"Applied {resourceName}.");
        }
        catch (Exception exception)
        {
            // Every exception, cancellation included, is rethrown with the resource name, so the
            // message shows which script failed.
            throw new InvalidOperationException(
                $"Failed to apply '{resourceName}' to the central database. " +
                $"Underlying error: {exception.Message}", exception);
        }
    }

    private static string ReadResource(Assembly assembly, string resourceName)
    {
        using Stream stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException(
                $"Embedded resource '{resourceName}' was not found in {assembly.GetName().Name}. " +
                "Check that the .sql file is marked as an EmbeddedResource in the project file.");

        using var reader = new StreamReader(stream);
        // StreamReader defaults to UTF-8 and honours a byte-order mark.
        return reader.ReadToEnd();
    }

    /// <summary>
    /// char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII. "school_central"
    /// passes, and "school-central" fails on '-'. 64 is MySQL's identifier length limit. An empty
    /// name would pass here, but InitializeAsync has already rejected it.
    /// </summary>
    private static bool IsSafeDatabaseName(string name) =>
        name.Length <= 64
        && name.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '$');
}
