// Stand-in for SQL Server: a connection's session state (SET options, counters) and running one batch.
using System.Data.SqlTypes;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using SO = Microsoft.SqlServer.TransactSql.ScriptDom.SetOptions;

namespace SqlServerStandIn;

public sealed partial class Session
{
    /// <summary>@@OPTIONS as a SqlClient connection starts: ANSI_WARNINGS, ANSI_PADDING, ANSI_NULLS, QUOTED_IDENTIFIER,
    /// ANSI_NULL_DFLT_ON and CONCAT_NULL_YIELDS_NULL.</summary>
    public int Options { get; set; } = 5432;
    public int LockTimeout { get; set; } = -1;
    /// <summary>@@ROWCOUNT and ROWCOUNT_BIG() of the last statement.</summary>
    public long RowCount { get; set; }
    /// <summary>@@ERROR of the last statement.</summary>
    public int Error { get; set; }
    /// <summary>@@IDENTITY: the last identity value inserted in the session, in any scope.</summary>
    public SqlDecimal? Identity { get; set; }

    public bool NoCount => (Options & 0x200) != 0;
    public bool XactAbort => (Options & 0x4000) != 0;
    public bool AnsiNulls => (Options & 0x20) != 0;
    public bool QuotedIdentifier => (Options & 0x100) != 0;
    public bool ConcatNullYieldsNull => (Options & 0x1000) != 0;

    partial void Run(string sql, IReadOnlyList<RpcParameter> parameters, IBatchSink sink, CancellationToken cancel)
    {
        var script = (TSqlScript)new TSql170Parser(QuotedIdentifier).Parse(new StringReader(sql), out var errors);
        if (errors.Count > 0)
        {
            // SQL Server compiles the whole batch first: a syntax error runs nothing.
            var e = errors[0];
            sink.Message(102, 1, 15, e.Message, "", e.Line);
            sink.Done(null);
            return;
        }
        foreach (var batch in script.Batches)
        {
            var exec = new Executor(this, sink, sql, cancel);
            try { exec.RunBatch(batch.Statements, parameters); }
            catch (OperationCanceledException) { return; }
        }
    }

    partial void End() => OnClose();

    /// <summary>The relational part's cleanup when the connection ends (#temp tables, transaction, cursors).</summary>
    partial void OnClose();

    /// <summary>SET of an option that @@OPTIONS reports.</summary>
    internal void SetOptions(SO options, bool on)
    {
        foreach (var (flag, bit) in Bits)
            if (options.HasFlag(flag))
            {
                Options = on ? Options | bit : Options & ~bit;
                // ANSI_NULL_DFLT_ON and ANSI_NULL_DFLT_OFF exclude each other.
                if (on && bit == 0x400) Options &= ~0x800;
                if (on && bit == 0x800) Options &= ~0x400;
            }
        if (options.HasFlag(SO.AnsiDefaults))
            SetOptions(SO.AnsiNulls | SO.AnsiNullDfltOn
                       | SO.AnsiPadding | SO.AnsiWarnings
                       | SO.CursorCloseOnCommit | SO.ImplicitTransactions
                       | SO.QuotedIdentifier, on);
    }

    private static readonly (SO Flag, int Bit)[] Bits =
    [
        (SO.ImplicitTransactions, 0x2),
        (SO.CursorCloseOnCommit, 0x4),
        (SO.AnsiWarnings, 0x8),
        (SO.AnsiPadding, 0x10),
        (SO.AnsiNulls, 0x20),
        (SO.ArithAbort, 0x40),
        (SO.ArithIgnore, 0x80),
        (SO.QuotedIdentifier, 0x100),
        (SO.NoCount, 0x200),
        (SO.AnsiNullDfltOn, 0x400),
        (SO.AnsiNullDfltOff, 0x800),
        (SO.ConcatNullYieldsNull, 0x1000),
        (SO.NumericRoundAbort, 0x2000),
        (SO.XactAbort, 0x4000),
    ];
}
