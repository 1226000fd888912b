/*
 * The SQL dialect a sync replay writes in: SQLite on a computer, MySQL on the central database.
 */
namespace ZalsaRen.Library.Services;

public enum DbDialect
{
    SQLite,
    MySQL
}
