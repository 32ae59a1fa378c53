/*
 * Data types shared by the interpreter: variables and table variables holding values and rows,
 * modules describing a procedure or function with its parameters, source and parsed body, and
 * frames holding per-call state. A frame links to its parent and records its depth, locals, table
 * variables, name maps for temp tables and cursors, a catch stack and result counters. SqlRunError
 * carries an error number, severity, state, line and procedure name, while the other exception
 * types carry no data beyond an optional wrapped error. RunOutput gathers result sets, error
 * numbers and messages for a run.
 */
using Microsoft.SqlServer.TransactSql.ScriptDom;
using System.Data.SqlTypes;
using static System.Char;
using static System.Globalization.CultureInfo;
using static System.Math;
using static System.StringComparer;

namespace SqlInterp;

public sealed record Column(string Name, bool Insertable);

// ── Variables ────────────────────────────────────────────────────

public sealed class Variable(string name, string type)
{
    public string Name { get; } = name;
    public string Type { get; } = type;
    public object Value { get; set; }
    /// <summary>
    /// Starts as an empty string, not null, while Value starts as null.
    /// </summary>
    public string ValueType { get; set; } = "";
}

public sealed class TableVariable
{
    public required string Name { get; init; }
    public required string Declaration { get; init; }
    public required List<Column> Columns { get; init; }
    /// <summary>
    /// Defaults to -1, which is not a valid column index; Seed and Increment both default to 1.
    /// </summary>
    public int IdentityIndex { get; init; } = -1;
    public (int Start, int Length) IdentitySpan { get; init; }
    public decimal Seed { get; init; } = 1;
    public decimal Increment { get; init; } = 1;
    public decimal? LastIdentity { get; set; }
    public List<object[]> Rows { get; set; } = [];
    public string[] Types { get; set; } = Array.Empty<string>();
}

// ── Modules ──────────────────────────────────────────────────────

public sealed record Param(string Name, string Type, string Default, bool Output);

public sealed class Module
{
    public required string Name { get; init; }
    public required string QuotedName { get; init; }
    public required string Database { get; init; }
    public required string ErrorName { get; init; }
    public required bool CursorDefaultLocal { get; init; }
    public required int ObjectId { get; init; }
    public required string Source { get; init; }
    public ProcedureStatementBodyBase Body { get; set; }
    public Code Code { get; set; }
    public bool IsFunction { get; set; }
    public string ReturnType { get; set; }
    public List<Param> Params { get; set; }
    public bool QuotedIdentifier { get; set; }
    public bool AnsiNulls { get; set; }
}

public sealed record CallSite(ExecuteStatement Statement, ExecuteParameter[] Map);

// ── Frames ───────────────────────────────────────────────────────
public sealed class Frame
{
    public required int Id { get; init; }
    public Frame Parent { get; init; }
    public Module Module { get; set; }                     // null for the batch
    public required string Source { get; set; }
    public int Pc { get; set; }                           // next statement to execute
    public CallSite CallSite { get; set; }

    // call/return
    public int Depth { get; init; }

    /// <summary>
    /// With no module, which the comment above marks as the batch, these yield null and 0.
    /// </summary>
    public string ObjectName => Module?.Name;
    public int ObjectId => Module?.ObjectId ?? 0;

    // result state
    public long RowCount { get; set; }                    // @@ROWCOUNT
    public int Error { get; set; }                        // @@ERROR
    public SqlDecimal? ScopeIdentity { get; set; }
    public int? ReturnValue { get; set; }
    public (object Value, string Type) FunctionResult { get; set; }

    // state on entry
    public int EntryTranCount { get; set; }
    public int EntryOptions { get; set; }
    public int EntryLockTimeout { get; set; }

    public Code Code { get; set; } = new();

    /// <summary>
    /// This and the other name-keyed dictionaries use ordinal case-insensitive keys, so names that
    /// differ only in letter case map to the same entry.
    /// </summary>
    public Dictionary<string, Variable> Vars { get; } = new(OrdinalIgnoreCase);

    public Dictionary<string, TableVariable> Tables { get; } = new(OrdinalIgnoreCase);

    public Dictionary<string, string> TempMap { get; } = new(OrdinalIgnoreCase);

    public Dictionary<string, string> CursorMap { get; } = new(OrdinalIgnoreCase);

    public List<string> CreatedTemps { get; } = [];

    /// <summary>
    /// Entries pair a TryRegion with a pending SqlRunError; as a stack, the most recently pushed
    /// pair is read first.
    /// </summary>
    public Stack<(TryRegion Region, SqlRunError Pending)> Catch { get; set; } = new();

    public Dictionary<string, string> LastSeen { get; set; } = new(OrdinalIgnoreCase);
}

// ── Errors and signals ───────────────────────────────────────────

public sealed class SqlRunError(int number, string message, int severity, int state, int line, string procedure) : Exception(message)
{
    /// <summary>
    /// The message goes to the base Exception; these properties hold the remaining constructor
    /// arguments unchanged.
    /// </summary>
    public int Number { get; } = number;
    public int Severity { get; } = severity;
    public int State { get; } = state;
    public int Line { get; } = line;
    public string Procedure { get; } = procedure;
}
public sealed class BatchAbortedException : Exception { }

public sealed class ScopeAbortException(SqlRunError error) : Exception { public SqlRunError Error { get; } = error; }

public sealed class RetrySignal : Exception;

public sealed class SkipSignal : Exception;

public sealed class RewindSignal : Exception;

public sealed class RunOutput
{
    public List<ResultSet> Results { get; init; } = [];
    /// <summary>
    /// Holds error numbers only; the text of messages is kept separately in Messages.
    /// </summary>
    public List<int> Errors { get; init; } = [];
    public List<string> Messages { get; init; } = [];
    public bool Aborted { get; set; }
}
