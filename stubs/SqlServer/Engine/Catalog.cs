// Stand-in for SQL Server: name resolution (tables, #temp tables, views, catalog views, OBJECT_ID with 1–3 part
// names and tempdb..#t), the catalog views computed from the databases (sys.objects, sys.sql_modules, sys.schemas,
// sys.columns, sys.types, sys.parameters, sys.indexes, sys.index_columns, sys.databases, sys.messages) and USE.
using System.Data.SqlTypes;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

public sealed partial class Executor
{
    private Table ResolveTable(SchemaObjectName n, Scope scope) =>
        FindTable(n) ?? throw Errors.InvalidObject(string.Join(".", n.Identifiers.Select(i => i.Value)));

    /// <summary>A table, #temp table, view or catalog view by its 1–3 part name, or null.</summary>
    private Table? FindTable(SchemaObjectName n)
    {
        string name = n.BaseIdentifier.Value;
        if (name.StartsWith('#')) return Session.Temp(name);
        if (n.Count == 1 && Cte(name) is { } cte) return cte;
        if (n.DatabaseIdentifier is { } d && !Session.Engine.Databases.ContainsKey(d.Value)) return null;
        var db = DatabaseOf(n);
        // Only the dbo and sys schemas resolve in this stub: a name in any other schema gives
        // null, while SQL Server finds objects in every schema of the database.
        string schema = n.SchemaIdentifier?.Value is { Length: > 0 } s ? s : "dbo";
        if (Same(schema, "sys")) return SysView(name, db);
        if (!Same(schema, "dbo")) return null;
        if (db.Tables.TryGetValue(name, out var t)) return t;
        return db.Modules.TryGetValue(name, out var m) && m.Type == "V" ? ViewTable(m) : null;
    }

    private static SchemaObjectName? ParseName(string text)
    {
        var n = new TSql170Parser(true).ParseSchemaObjectName(new StringReader(text), out var errors);
        return errors.Count == 0 ? n : null;
    }

    private Table? ResolveTable(string text) => ParseName(text) is { } n ? FindTable(n) : null;

    /// <summary>OBJECT_ID(name [, type]).</summary>
    private int? ObjectId(string text, string? type)
    {
        if (ParseName(text) is not { } n) return null;
        string name = n.BaseIdentifier.Value;
        int? id = null;
        string? kind = null;
        if (name.StartsWith('#'))
            (id, kind) = (Session.Temp(name)?.ObjectId, "U");
        else if (n.DatabaseIdentifier is null || Session.Engine.Databases.ContainsKey(n.DatabaseIdentifier.Value))
        {
            var db = DatabaseOf(n);
            // Here OBJECT_ID finds only dbo tables, modules and #temp tables, so a sys name such
            // as sys.objects gives null, where SQL Server returns the catalog view's id.
            if (n.SchemaIdentifier?.Value is { Length: > 0 } s && !Same(s, "dbo")) return null;
            if (db.Tables.TryGetValue(name, out var t)) (id, kind) = (t.ObjectId, "U");
            else if (db.Modules.TryGetValue(name, out var m)) (id, kind) = (m.ObjectId, m.Type);
        }
        return type is null || Same(type.Trim(), kind ?? "") ? id : null;
    }

    private (string? Name, string? Schema) ObjectById(Database db, int id)
    {
        if (db.Tables.Values.FirstOrDefault(t => t.ObjectId == id) is { } t) return (t.Name, "dbo");
        if (db.Modules.Values.FirstOrDefault(m => m.ObjectId == id) is { } m) return (m.Name, "dbo");
        if (db.Name == "tempdb" && Session.Temps.FirstOrDefault(x => x.ObjectId == id) is { } x) return (x.Name, "dbo");
        return (null, null);
    }

    private void Use(string name)
    {
        if (!Session.Engine.Databases.TryGetValue(name, out var db))
            throw Errors.Raise(911, $"Database '{name}' does not exist. Make sure that the name is entered correctly.");
        string old = Session.Database;
        Session.Database = db.Name;
        Sink.DatabaseChanged(old, db.Name);
        Sink.Message(5701, 2, 0, $"Changed database context to '{db.Name}'.", "", 0);
        Session.RowCount = 0;
    }

    /// <summary>A view's rows, computed from its query now.</summary>
    private Table ViewTable(SqlModule m)
    {
        var v = (ViewStatementBody)m.Statement;
        var rs = Query(v.SelectStatement.QueryExpression, new Scope(), null);
        var cols = rs.Columns.Select((c, i) => new TableColumn(v.Columns.Count > i ? v.Columns[i].Value : c.Name, c.Type)).ToList();
        return new Table(m.Name, cols) { Rows = rs.Rows, Database = m.Database };
    }

    // ── Catalog views ──────────────────────────────────────────────────────────────

    private static readonly (string Name, int Id, short Length, byte Precision, byte Scale)[] SystemTypes =
    [
        ("image", 34, 16, 0, 0), ("text", 35, 16, 0, 0), ("uniqueidentifier", 36, 16, 0, 0), ("date", 40, 3, 10, 0),
        ("time", 41, 5, 16, 7), ("datetime2", 42, 8, 27, 7), ("datetimeoffset", 43, 10, 34, 7), ("tinyint", 48, 1, 3, 0),
        ("smallint", 52, 2, 5, 0), ("int", 56, 4, 10, 0), ("smalldatetime", 58, 4, 16, 0), ("real", 59, 4, 24, 0),
        ("money", 60, 8, 19, 4), ("datetime", 61, 8, 23, 3), ("float", 62, 8, 53, 0), ("sql_variant", 98, 8016, 0, 0),
        ("ntext", 99, 16, 0, 0), ("bit", 104, 1, 1, 0), ("decimal", 106, 17, 38, 38), ("numeric", 108, 17, 38, 38),
        ("smallmoney", 122, 4, 10, 4), ("bigint", 127, 8, 19, 0), ("varbinary", 165, 8000, 0, 0), ("varchar", 167, 8000, 0, 0),
        ("binary", 173, 8000, 0, 0), ("char", 175, 8000, 0, 0), ("timestamp", 189, 8, 0, 0), ("nvarchar", 231, 8000, 0, 0),
        ("nchar", 239, 8000, 0, 0), ("xml", 241, -1, 0, 0),
    ];

    /// <summary>type id, max_length, precision and scale of a declared type, as sys.columns/sys.parameters show them.</summary>
    private static object?[] TypeColumns(SqlType t)
    {
        string name = t.Name == "rowversion" ? "timestamp" : t.Name;
        var s = SystemTypes.FirstOrDefault(x => x.Name == name);
        short length = name switch
        {
            "nvarchar" or "nchar" => (short)(t.Length < 0 ? -1 : t.Length * 2),
            "varchar" or "char" or "varbinary" or "binary" => (short)t.Length,
            "numeric" or "decimal" => (short)(t.Precision <= 9 ? 5 : t.Precision <= 19 ? 9 : t.Precision <= 28 ? 13 : 17),
            "time" or "datetime2" or "datetimeoffset" => (short)(s.Length - (t.Scale <= 2 ? 2 : t.Scale <= 4 ? 1 : 0)),
            _ => s.Length,
        };
        byte precision = name is "numeric" or "decimal" ? t.Precision : name is "time" or "datetime2" or "datetimeoffset" ? (byte)(s.Precision - 7 + t.Scale) : s.Precision;
        byte scale = name is "numeric" or "decimal" or "time" or "datetime2" or "datetimeoffset" ? t.Scale : s.Scale;
        return [new SqlByte((byte)s.Id), new SqlInt32(s.Id), new SqlInt16(length), new SqlByte(precision), new SqlByte(scale)];
    }

    private static readonly string[] TypeColumnNames = ["system_type_id", "user_type_id", "max_length", "precision", "scale"];
    private static readonly SqlType[] TypeColumnTypes = [Types.TinyInt, Types.Int, Types.SmallInt, Types.TinyInt, Types.TinyInt];

    private static Table View(string name, string columns, IEnumerable<object?[]> rows)
    {
        var cols = columns.Split(", ").Select(c => c.Split(' ')).Select(p => new TableColumn(p[0], Types.Parse(p[1]))).ToList();
        return new Table(name, cols) { Schema = "sys", Rows = rows.ToList() };
    }

    private static Table WithTypes(string name, string columns, IEnumerable<(object?[] Head, SqlType Type, object?[] Tail)> rows, string tail)
    {
        var t = View(name, columns, rows.Select(r => r.Head.Concat(TypeColumns(r.Type)).Concat(r.Tail).ToArray()));
        t.Columns.AddRange(TypeColumnNames.Select((n, i) => new TableColumn(n, TypeColumnTypes[i])));
        t.Columns.AddRange(View("", tail, []).Columns);
        return t;
    }

    private static object? N(string? s) => s is null ? null : new SqlString(s);
    private static SqlBoolean B(bool b) => new(b);

    private const string Messages266 = "Transaction count after EXECUTE indicates a mismatching number of BEGIN and COMMIT statements. Previous count = %ld, current count = %ld.";

    private static readonly (int Id, byte Severity, string Text)[] MessageTexts =
    [
        (266, 16, Messages266),
        (3930, 16, "The current transaction cannot be committed and cannot support operations that write to the log file. Roll back the transaction."),
        (3998, 16, "Uncommittable transaction is detected at the end of the batch. The transaction is rolled back."),
    ];

    private Table? SysView(string name, Database db)
    {
        // #temp tables appear in tempdb's views under their plain #names, while SQL Server pads
        // those names with underscores and a suffix.
        var tables = db.Tables.Values.Concat(db.Name == "tempdb" ? Session.Temps : []).ToList();
        var modules = db.Modules.Values.ToList();
        var views = modules.Where(m => m.Type == "V").Select(m => (m.ObjectId, Table: TryView(m))).Where(v => v.Table is not null).ToList();
        var columns = tables.Select(t => (t.ObjectId, Table: t)).Concat(views.Select(v => (v.ObjectId, Table: v.Table!)));
        // Any module type other than V or P is described as SQL_SCALAR_FUNCTION, while SQL Server
        // gives each kind of function its own description.
        string TypeDesc(string type) => type switch { "U" => "USER_TABLE", "V" => "VIEW", "P" => "SQL_STORED_PROCEDURE", _ => "SQL_SCALAR_FUNCTION" };
        object?[] Obj(int id, string n, string type, DateTime created, DateTime modified) =>
            [new SqlInt32(id), N(n), null, new SqlInt32(1), new SqlInt32(0), N(type.PadRight(2)), N(TypeDesc(type)), new SqlDateTime(created), new SqlDateTime(modified), B(false)];
        // Unlike SQL Server, these views hold only the database's user objects: all_objects equals
        // objects, no constraints are listed, and tables, procedures and views carry just the
        // sys.objects columns. schemas is a fixed four rows without the role schemas. databases
        // gives every database the same state, compatibility level and collation. messages holds
        // three messages in one language. types lacks hierarchyid, geometry and geography. indexes
        // shows at most one index per table, its primary key or a heap, so other indexes never
        // appear.
        return name.ToLowerInvariant() switch
        {
            "objects" or "all_objects" or "tables" or "procedures" or "views" => View(name,
                "object_id int, name nvarchar(128), principal_id int, schema_id int, parent_object_id int, type char(2), type_desc nvarchar(60), create_date datetime, modify_date datetime, is_ms_shipped bit",
                tables.Select(t => Obj(t.ObjectId, t.Name, "U", t.Created, t.Created))
                    .Concat(modules.Select(m => Obj(m.ObjectId, m.Name, m.Type, m.Created, m.Modified)))
                    .Where(r => name.ToLowerInvariant() switch { "tables" => r[5]!.ToString() == "U ", "procedures" => r[5]!.ToString() == "P ", "views" => r[5]!.ToString() == "V ", _ => true })),
            "sql_modules" => View(name, "object_id int, definition nvarchar(max), uses_ansi_nulls bit, uses_quoted_identifier bit, is_schema_bound bit",
                modules.Select(m => new object?[] { new SqlInt32(m.ObjectId), N(m.Definition), B(m.AnsiNulls), B(m.QuotedIdentifier), B(false) })),
            "schemas" => View(name, "name nvarchar(128), schema_id int, principal_id int",
                new[] { ("dbo", 1), ("guest", 2), ("INFORMATION_SCHEMA", 3), ("sys", 4) }.Select(s => new object?[] { N(s.Item1), new SqlInt32(s.Item2), new SqlInt32(1) })),
            "databases" => View(name, "name nvarchar(128), database_id int, state tinyint, state_desc nvarchar(60), is_local_cursor_default bit, compatibility_level tinyint, collation_name nvarchar(128)",
                Session.Engine.Databases.Values.OrderBy(d => d.Id).Select(d => new object?[] { N(d.Name), new SqlInt32(d.Id), new SqlByte(0), N("ONLINE"), B(false), new SqlByte(160), N("SQL_Latin1_General_CP1_CI_AS") })),
            "messages" => View(name, "message_id int, language_id smallint, severity tinyint, is_event_logged bit, text nvarchar(2048)",
                MessageTexts.Select(m => new object?[] { new SqlInt32(m.Id), new SqlInt16(1033), new SqlByte(m.Severity), B(false), N(m.Text) })),
            "types" => View(name, "name nvarchar(128), system_type_id tinyint, user_type_id int, schema_id int, max_length smallint, precision tinyint, scale tinyint, is_nullable bit, is_user_defined bit",
                SystemTypes.Select(x => new object?[] { N(x.Name), new SqlByte((byte)x.Id), new SqlInt32(x.Id), new SqlInt32(4), new SqlInt16(x.Length), new SqlByte(x.Precision), new SqlByte(x.Scale), B(true), B(false) })
                    .Append([N("sysname"), new SqlByte(231), new SqlInt32(256), new SqlInt32(4), new SqlInt16(256), new SqlByte(0), new SqlByte(0), B(false), B(false)])),
            "columns" or "all_columns" => WithTypes(name, "object_id int, name nvarchar(128), column_id int",
                columns.SelectMany(o => o.Table.Columns.Select((c, i) => (new object?[] { new SqlInt32(o.ObjectId), N(c.Name), new SqlInt32(i + 1) }, c.Type,
                    new object?[] { B(c.Nullable), B(c.Identity), B(false) }))),
                "is_nullable bit, is_identity bit, is_computed bit"),
            "parameters" or "all_parameters" => WithTypes(name, "object_id int, name nvarchar(128), parameter_id int",
                modules.SelectMany(m => Parameters(m).Select(p => (new object?[] { new SqlInt32(m.ObjectId), N(p.Name), new SqlInt32(p.Id) }, p.Type,
                    new object?[] { B(p.Output), B(p.Default) }))),
                "is_output bit, has_default_value bit"),
            "indexes" => View(name, "object_id int, name nvarchar(128), index_id int, type tinyint, type_desc nvarchar(60), is_unique bit, is_primary_key bit",
                tables.Select(t => t.Key.Length > 0
                    ? new object?[] { new SqlInt32(t.ObjectId), N(t.KeyName), new SqlInt32(1), new SqlByte(1), N("CLUSTERED"), B(true), B(true) }
                    : [new SqlInt32(t.ObjectId), null, new SqlInt32(0), new SqlByte(0), N("HEAP"), B(false), B(false)])),
            "index_columns" => View(name, "object_id int, index_id int, index_column_id int, column_id int, key_ordinal tinyint, is_descending_key bit",
                tables.SelectMany(t => t.Key.Select((k, i) => new object?[] { new SqlInt32(t.ObjectId), new SqlInt32(1), new SqlInt32(i + 1), new SqlInt32(k + 1), new SqlByte((byte)(i + 1)), B(false) }))),
            _ => null,
        };
    }

    /// <summary>
    /// A view whose query fails now is left out of sys.columns here, while SQL Server still lists
    /// the columns it stored when the view was created.
    /// </summary>
    private Table? TryView(SqlModule m)
    {
        try { return ViewTable(m); }
        catch (TsqlException) { return null; }
    }

    /// <summary>A module's parameters as sys.parameters lists them (a function's return value is parameter 0).</summary>
    private static IEnumerable<(string Name, int Id, SqlType Type, bool Output, bool Default)> Parameters(SqlModule m)
    {
        if (m.Statement is not ProcedureStatementBodyBase body) yield break;
        if (body is FunctionStatementBody { ReturnType: ScalarFunctionReturnType rt })
            yield return ("", 0, Types.Of(rt.DataType), true, false);
        int id = 0;
        foreach (var p in body.Parameters)
            yield return (p.VariableName.Value, ++id, Types.Of(p.DataType), p.Modifier == ParameterModifier.Output, p.Value is not null);
    }
}
