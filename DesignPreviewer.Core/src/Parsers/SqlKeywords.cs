/*
 * The fixed SQL words that SqliteReader compares with while it reads a database's schema: the type
 * that marks a table's row in sqlite_schema, and the first words of a CREATE TABLE definition that
 * start a table constraint rather than name a column. The keywords are upper case, because
 * AddColumnCell upper-cases a definition's first word before comparing.
 */
namespace DesignPreviewer.Core.Parsers;

/// <summary>
/// Constants SqliteReader compares schema rows and CREATE TABLE definitions with.
/// </summary>
internal static class SqlKeywords
{
    /// <summary>The sqlite_schema type of a table's row.</summary>
    internal const string TableType = "table";

    /// <summary>Keywords that open a table constraint in CREATE TABLE.</summary>
    internal const string Constraint = "CONSTRAINT";
    internal const string Primary = "PRIMARY";
    internal const string Unique = "UNIQUE";
    internal const string Check = "CHECK";
    internal const string Foreign = "FOREIGN";
}
