// Stand-in for SQL Server: the in-memory storage of the engine — databases, tables (base, #temp and table
// variables) with their columns, identity and keys, modules, object ids and the undo log of a session.
using System.Data.SqlTypes;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

public sealed class TableColumn(string name, SqlType type)
{
    public string Name { get; } = name;
    public SqlType Type { get; } = type;
    public bool Nullable { get; set; } = true;
    public bool Identity { get; set; }
    public SqlDecimal Seed { get; set; } = 1;
    public SqlDecimal Increment { get; set; } = 1;
    public ScalarExpression? Default { get; set; }
}

/// <summary>A table's rows in insertion order. Base tables, #temp tables, table variables and the rows of a
/// catalog view or derived table all take this form.</summary>
public sealed class Table(string name, List<TableColumn> columns)
{
    public string Name { get; } = name;
    public string Schema { get; init; } = "dbo";
    public string Database { get; init; } = "";
    public int ObjectId { get; init; }
    public List<TableColumn> Columns { get; } = columns;
    public List<object?[]> Rows { get; set; } = [];
    /// <summary>The primary key's column indexes (empty without one).</summary>
    public int[] Key { get; set; } = [];
    public string KeyName { get; set; } = "";
    public SqlDecimal? LastIdentity { get; set; }
    public bool IsVariable { get; init; }
    public bool IsTemp => Name.StartsWith('#');
    /// <summary>The module call that created a #temp table (dropped when it ends); null for the session.</summary>
    public Scope? Owner { get; init; }
    public DateTime Created { get; } = DateTime.Now;

    public int IdentityIndex => Columns.FindIndex(c => c.Identity);
    public int Find(string column) => Columns.FindIndex(c => string.Equals(c.Name, column, StringComparison.OrdinalIgnoreCase));
    /// <summary>The name errors about the table carry: db.dbo.t, or @t for a table variable.</summary>
    public string FullName => IsVariable ? Name : $"{(IsTemp ? "tempdb" : Database)}.{Schema}.{Name}";
}

/// <summary>A procedure (P), scalar function (FN) or view (V), its definition stored verbatim.</summary>
public sealed class SqlModule
{
    public required string Name { get; init; }
    public required string Database { get; init; }
    public required int ObjectId { get; init; }
    public required string Type { get; init; }
    public string Schema { get; init; } = "dbo";
    public required string Definition { get; set; }
    /// <summary>The definition parsed: a procedure or function body, or a view.</summary>
    public required TSqlStatement Statement { get; set; }
    /// <summary>The session's QUOTED_IDENTIFIER and ANSI_NULLS when the module was created.</summary>
    public bool QuotedIdentifier { get; set; } = true;
    public bool AnsiNulls { get; set; } = true;
    public DateTime Created { get; } = DateTime.Now;
    public DateTime Modified { get; set; } = DateTime.Now;
}

public sealed class Database(string name, int id)
{
    public string Name { get; } = name;
    public int Id { get; } = id;
    public Dictionary<string, Table> Tables { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, SqlModule> Modules { get; } = new(StringComparer.OrdinalIgnoreCase);
    public bool Exists(string name) => Tables.ContainsKey(name) || Modules.ContainsKey(name);
}

public sealed partial class SqlEngine
{
    public Dictionary<string, Database> Databases { get; } = new(StringComparer.OrdinalIgnoreCase);
    private int _objectIds = 245575913;
    private int _databaseIds = 4;

    internal int NewObjectId() => _objectIds += 16;

    partial void Initialize()
    {
        Databases["master"] = new Database("master", 1);
        Databases["tempdb"] = new Database("tempdb", 2);
        CreateDatabase(DefaultDatabase);
    }

    partial void CreateDatabase(string name)
    {
        if (!Databases.ContainsKey(name)) Databases[name] = new Database(name, ++_databaseIds);
    }

    internal Database? DatabaseById(int id) => Databases.Values.FirstOrDefault(d => d.Id == id);
}

public sealed partial class Session
{
    /// <summary>The session's #temp tables; a later one of the same name (made by a module) hides an earlier one.</summary>
    internal List<Table> Temps { get; } = [];

    private readonly List<(Action Undo, bool Tran)> _log = [];
    private int _atomic;

    internal Database CurrentDb => Engine.Databases[Database];

    /// <summary>Records how to undo a change. Changes of table variables are undone only with their failing
    /// statement, never by ROLLBACK.</summary>
    internal void Log(Action undo, bool tran = true)
    {
        // Outside a transaction and outside a statement's all-or-nothing run nothing can undo a change.
        if (_tranCount > 0 || _atomic > 0) _log.Add((undo, tran));
    }

    /// <summary>Runs one statement's changes all or nothing: a failure undoes what it did so far.</summary>
    internal void Atomic(Action work)
    {
        int mark = _log.Count;
        _atomic++;
        try { work(); }
        catch
        {
            for (int i = _log.Count - 1; i >= mark; i--) _log[i].Undo();
            if (mark < _log.Count) _log.RemoveRange(mark, _log.Count - mark);
            throw;
        }
        finally
        {
            if (--_atomic == 0 && _tranCount == 0) _log.Clear();
        }
    }

    internal Table? Temp(string name) => Temps.LastOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Drops the #temp tables a module call created (a scope ended).</summary>
    internal void DropTemps(Scope owner) => Temps.RemoveAll(t => t.Owner == owner);

    partial void OnClose()
    {
        if (_tranCount > 0) RollbackAll();
        Temps.Clear();
        Cursors.Clear();
    }
}

public sealed partial class Scope
{
    /// <summary>The table variables declared in this scope.</summary>
    public Dictionary<string, Table> Tables { get; } = new(StringComparer.OrdinalIgnoreCase);
}
