// Stand-in for SQL Server: the seam between the TDS layer (Tds/) and the in-memory T-SQL engine (Engine/).
using System.Data.SqlTypes;

namespace SqlServerStandIn;

/// <summary>A declared type as the wire describes it: Name is the lower-case T-SQL type name
/// (int, numeric, nvarchar, datetime2, …); Length is in characters/bytes, -1 for max;
/// Precision/Scale for numeric/decimal, Scale also for time/datetime2/datetimeoffset.</summary>
public sealed record SqlType(string Name, int Length = 0, byte Precision = 0, byte Scale = 0);

public sealed record ResultColumn(string Name, SqlType Type, bool Nullable = true);

/// <summary>A parameter of an RPC call of sp_executesql (Name with its @).</summary>
public sealed record RpcParameter(string Name, SqlType Type, object? Value);

/// <summary>What the engine reports while it runs a batch; the TDS layer turns it into tokens.
/// Values in a row are null for NULL, else a System.Data.SqlTypes value (SqlInt32, SqlDecimal,
/// SqlString, SqlBoolean, SqlMoney, SqlDouble, SqlSingle, SqlByte, SqlInt16, SqlInt64, SqlDateTime,
/// SqlGuid, SqlBinary) or DateTime (date, datetime2), TimeSpan (time), DateTimeOffset.</summary>
public interface IBatchSink
{
    /// <summary>Starts a result set (COLMETADATA).</summary>
    void Columns(IReadOnlyList<ResultColumn> columns);
    void Row(object?[] values);
    /// <summary>Ends one statement: DONE (DONEINPROC when inProc) with DONE_COUNT when rowCount is
    /// not null. The TDS layer sets DONE_ERROR when an error was reported since the last Done.</summary>
    void Done(long? rowCount, bool inProc = false);
    /// <summary>Class 0–10 becomes an INFO token, 11 and above an ERROR token. Line is 1-based in
    /// the batch (or in the module's text); procedure is empty for ad-hoc text.</summary>
    void Message(int number, byte state, byte @class, string text, string procedure, int line);
    /// <summary>ENVCHANGE type 1 after USE.</summary>
    void DatabaseChanged(string oldDatabase, string newDatabase);
}

/// <summary>The one server: every database and its objects, shared by all sessions.
/// Batches run one at a time under <see cref="Lock"/>.</summary>
public sealed partial class SqlEngine
{
    public object Lock { get; } = new();
    public string DefaultDatabase { get; }

    public SqlEngine(string defaultDatabase)
    {
        DefaultDatabase = defaultDatabase;
        Initialize();
    }

    /// <summary>Sets up master, tempdb and the default user database (Engine/ fills it).</summary>
    partial void Initialize();

    /// <summary>Adds an empty user database unless one has that name (the tests take a fresh one each).</summary>
    public void AddDatabase(string name) { lock (Lock) CreateDatabase(name); }

    /// <summary>Engine/ fills it (also for CREATE DATABASE if it has one).</summary>
    partial void CreateDatabase(string name);
}

/// <summary>One connection's state: current database, SET options, @@TRANCOUNT, #temp tables, cursors, …</summary>
public sealed partial class Session
{
    public SqlEngine Engine { get; }
    public int Spid { get; }
    public string Database { get; set; }

    public Session(SqlEngine engine, int spid, string database)
    {
        Engine = engine;
        Spid = spid;
        Database = database;
    }

    /// <summary>Runs one batch (SQL_BATCH, or sp_executesql with its parameters); never throws for
    /// a T-SQL error: those go to the sink as messages. Cancellation (ATTENTION) ends the batch.</summary>
    public void ExecuteBatch(string sql, IReadOnlyList<RpcParameter> parameters, IBatchSink sink, CancellationToken cancel)
    {
        lock (Engine.Lock) Run(sql, parameters, sink, cancel);
    }

    /// <summary>The connection ended: drop #temp tables, roll back an open transaction, free cursors.</summary>
    public void Close()
    {
        lock (Engine.Lock) End();
    }

    partial void Run(string sql, IReadOnlyList<RpcParameter> parameters, IBatchSink sink, CancellationToken cancel);
    partial void End();
}
