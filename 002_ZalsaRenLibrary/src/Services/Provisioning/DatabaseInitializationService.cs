/*
 * Prepares the local SQLite database at startup, using the password held under the
 * Database:Password configuration key. The work runs as a thread-pool task that callers can await
 * without blocking. The password check comes before any database call, so a missing key fails the
 * task before DatabaseHelper is touched. Logging is optional.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using ZalsaRen.Library.Infrastructure;

namespace ZalsaRen.Library.Services.Provisioning;

/// <summary>
/// Bootstraps the application's embedded SQLite database on startup.
/// </summary>
public sealed class DatabaseInitializationService : IDatabaseInitializationService
{
    private readonly IConfiguration _configuration;
    private readonly ILogger<DatabaseInitializationService>? _logger;

    public DatabaseInitializationService(
        IConfiguration configuration,
        ILogger<DatabaseInitializationService>? logger = null)
    {
        // Configuration is required, but the logger may be null, so every log call uses the
        // null-conditional operator.
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _logger = logger;
    }

    /// <summary>
    /// Runs all blocking SQLite work off the caller's thread.
    /// </summary>
    public Task InitializeAsync() => Task.Run(() =>
    {
        var password = _configuration["Database:Password"];
        if (password is null)
            throw new InvalidOperationException(
                "Database:Password is not configured in appsettings.json.");

        _logger?.LogInformation("Initialising local database…");

        // Runs before InitializeDatabase, which then receives the password.
        DatabaseHelper.EnsureBatteriesInitialized();
        DatabaseHelper.InitializeDatabase(password);

        _logger?.LogInformation(
            "Local database is ready at {Path}.", DatabaseHelper.DatabasePath);
    });
}
