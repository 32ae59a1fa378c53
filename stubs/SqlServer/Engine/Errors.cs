// Stand-in for SQL Server: the T-SQL error model of the in-memory engine.
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

/// <summary>How far an error reaches when no TRY catches it.</summary>
public enum ErrorKind
{
    /// <summary>Ends the statement; the batch goes on with @@ERROR set (unless XACT_ABORT is on).</summary>
    Statement,
    /// <summary>Ends the batch; an open transaction stays.</summary>
    Batch,
    /// <summary>Ends the batch and rolls the transaction back (conversion errors).</summary>
    BatchRollback,
    /// <summary>Name resolution: ends the scope it occurs in (batch or module) and is not caught by a
    /// TRY of that scope; the transaction stays.</summary>
    Compile,
}

/// <summary>A T-SQL error as SQL Server raises it.</summary>
public sealed class TsqlException(int number, string message, byte state = 1, byte @class = 16) : Exception(message)
{
    public int Number { get; } = number;
    public byte State { get; } = state;
    public byte Class { get; } = @class;
    public ErrorKind Kind { get; set; } = Errors.KindOf(number);
    /// <summary>1-based line in the batch or module text; 0 until the executor fills it in.</summary>
    public int Line { get; set; }
    /// <summary>Null until the executor fills it in; "" for ad-hoc text.</summary>
    public string? Procedure { get; set; }
    /// <summary>RAISERROR: XACT_ABORT does not make it end the batch.</summary>
    public bool IgnoresXactAbort { get; init; }
    /// <summary>The scope a Compile error ends; a TRY of that scope lets it pass.</summary>
    internal Scope? CompileScope { get; set; }
}

public static class Errors
{
    public static ErrorKind KindOf(int number) => number switch
    {
        245 or 241 or 8114 or 8169 or 242 => ErrorKind.BatchRollback,
        207 or 208 or 209 or 4104 or 213 => ErrorKind.Compile,
        _ => ErrorKind.Statement,
    };

    public static TsqlException Raise(int number, string message, byte state = 1, byte @class = 16) => new(number, message, state, @class);

    /// <summary>Anything the stand-in does not evaluate: a Class 16 error that ends the batch.</summary>
    public static TsqlException NotSupported(TSqlFragment f) =>
        new(40515, "The SQL Server stand-in does not support " + Describe(f) + ".") { Kind = ErrorKind.Batch, Line = f.StartLine };

    public static TsqlException NotSupported(string what) => new(40515, "The SQL Server stand-in does not support " + what + ".") { Kind = ErrorKind.Batch };

    private static string Describe(TSqlFragment f) => f.GetType().Name.Replace("Statement", " statement");

    public static TsqlException DivideByZero() => Raise(8134, "Divide by zero error encountered.");

    public static TsqlException Overflow(string type) => Raise(8115, $"Arithmetic overflow error converting expression to data type {type}.");

    public static TsqlException UnknownVariable(string name, bool table = false) =>
        new(table ? 1087 : 137, $"Must declare the {(table ? "table" : "scalar")} variable \"{name}\".", table ? (byte)1 : (byte)2, 15) { Kind = ErrorKind.Compile };

    public static TsqlException InvalidColumn(string name) => Raise(207, $"Invalid column name '{name}'.");

    public static TsqlException InvalidObject(string name) => Raise(208, $"Invalid object name '{name}'.");
}
