// Stand-in for SQL Server: transactions of a session — BEGIN/COMMIT/ROLLBACK with nesting, the undo log that a
// ROLLBACK plays back over base and #temp tables, XACT_STATE and the doomed (uncommittable) state.
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

public sealed partial class Session
{
    private int _tranCount;
    private bool _doomed;

    internal partial int TranCount() => _tranCount;

    internal partial void RollbackAll()
    {
        for (int i = _log.Count - 1; i >= 0; i--)
            if (_log[i].Tran) _log[i].Undo();
        _log.Clear();
        _tranCount = 0;
        _doomed = false;
    }

    internal partial void Doom() => _doomed = _tranCount > 0;

    /// <summary>XACT_STATE(): 0 without a transaction, −1 when it can only be rolled back, else 1.</summary>
    internal int XactState => _tranCount == 0 ? 0 : _doomed ? -1 : 1;

    /// <summary>Raises 3930 when a doomed transaction is asked to write.</summary>
    internal void CheckWritable()
    {
        if (_doomed)
            throw Errors.Raise(3930, "The current transaction cannot be committed and cannot support operations that write to the log file. Roll back the transaction.");
    }
}

public sealed partial class Executor
{
    private void Transaction(TSqlStatement s)
    {
        switch (s)
        {
            case BeginTransactionStatement:
                Session.BeginTran();
                break;
            case CommitTransactionStatement:
                Session.Commit();
                break;
            case RollbackTransactionStatement r:
                if (r.Name is not null && Session.TranCount() > 0)
                    throw Errors.NotSupported("ROLLBACK to a savepoint");
                if (Session.TranCount() == 0)
                    throw Errors.Raise(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                Session.RollbackAll();
                break;
            default:
                throw Errors.NotSupported(s);
        }
        Session.RowCount = 0;
    }
}

public sealed partial class Session
{
    internal void BeginTran()
    {
        CheckWritable();
        _tranCount++;
    }

    internal void Commit()
    {
        if (_tranCount == 0)
            throw Errors.Raise(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        CheckWritable();
        if (--_tranCount == 0) _log.Clear();
    }
}
