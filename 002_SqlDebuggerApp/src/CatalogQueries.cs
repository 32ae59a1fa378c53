namespace SqlDebugger.App;

/// <summary>
/// The Object Explorer's reads of the server catalog: the databases, then per database its objects,
/// columns, primary-key columns and parameters. Plain text without WPF, so the tests run it too.
/// </summary>
public static class CatalogQueries
{
    /// <summary>name, database_id, state (0 online), has_access (1 when the login may use it).</summary>
    public const string Databases =
        "SELECT name, database_id, state, HAS_DBACCESS(name) AS has_access FROM sys.databases ORDER BY name;";

    /// <summary>
    /// Four result sets of one database, read where the session is and then switched back to
    /// <paramref name="back"/> (the session's database), so the debugged connection stays where it was:
    /// objects (object_id, schema, name, type, parent_object_id, no_definition), columns (object_id,
    /// column_id, name, type, max_length, precision, scale, is_nullable, is_identity), primary-key
    /// columns (object_id, column_id) and parameters (object_id, name, type, max_length, precision,
    /// scale, is_output).
    /// </summary>
    public static string ForDatabase(string database, string back)
    {
        const string reads =
            "SELECT o.object_id, OBJECT_SCHEMA_NAME(o.object_id) AS schema_name, o.name, o.type, o.parent_object_id,\n" +
            "       CASE WHEN m.definition IS NULL THEN 1 ELSE 0 END AS no_definition\n" +
            "FROM sys.objects o LEFT JOIN sys.sql_modules m ON m.object_id = o.object_id\n" +
            "WHERE o.type IN ('U', 'V', 'P', 'FN', 'IF', 'TF', 'TR') AND o.is_ms_shipped = 0\n" +
            "ORDER BY o.name;\n" +
            "SELECT c.object_id, c.column_id, c.name, t.name AS type_name, c.max_length, c.precision, c.scale, c.is_nullable, c.is_identity\n" +
            "FROM sys.columns c JOIN sys.types t ON t.user_type_id = c.user_type_id\n" +
            "ORDER BY c.object_id, c.column_id;\n" +
            "SELECT ic.object_id, ic.column_id\n" +
            "FROM sys.indexes i JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id\n" +
            "WHERE i.is_primary_key = 1;\n" +
            "SELECT p.object_id, p.name, t.name AS type_name, p.max_length, p.precision, p.scale, p.is_output\n" +
            "FROM sys.parameters p JOIN sys.types t ON t.user_type_id = p.user_type_id\n" +
            "WHERE p.parameter_id > 0\n" +
            "ORDER BY p.object_id, p.parameter_id;\n";
        // The database name goes in bracket-quoted, as everywhere else; there is no other value.
        return string.Equals(database, back, StringComparison.OrdinalIgnoreCase)
            ? reads
            : "USE " + Bracket(database) + ";\n" + reads + "USE " + Bracket(back) + ";\n";
    }

    public static string Bracket(string name) => "[" + name.Replace("]", "]]") + "]";

    /// <summary>A type as it is declared: nvarchar(50), varchar(max), decimal(10,2), datetime2(7), int.</summary>
    public static string TypeText(string type, int maxLength, int precision, int scale) => type.ToLowerInvariant() switch
    {
        "char" or "varchar" or "binary" or "varbinary" => $"{type}({(maxLength == -1 ? "max" : maxLength)})",
        // sys.columns counts bytes: two per character of the n types.
        "nchar" or "nvarchar" => $"{type}({(maxLength == -1 ? "max" : maxLength / 2)})",
        "decimal" or "numeric" => $"{type}({precision},{scale})",
        "datetime2" or "time" or "datetimeoffset" => $"{type}({scale})",
        _ => type,
    };
}
