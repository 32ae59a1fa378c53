// Stand-in for SQL Server: cursors — DECLARE c CURSOR [LOCAL|GLOBAL] … FOR SELECT (the variables it reads are taken
// at DECLARE), OPEN (the rows are taken then), FETCH NEXT/FIRST/PRIOR/LAST [INTO], @@FETCH_STATUS, CLOSE,
// DEALLOCATE and CURSOR_STATUS; global cursors live with the session, local ones with their batch or module call.
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

public sealed class Cursor(QueryExpression query, Scope scope)
{
    public QueryExpression Query { get; } = query;
    /// <summary>The variables and table variables of the declaring scope, as they were at DECLARE.</summary>
    public Scope Scope { get; } = scope;
    /// <summary>Null while closed.</summary>
    public RowSet? Rows { get; set; }
    public int Current { get; set; } = -1;
}

public sealed partial class Session
{
    public Dictionary<string, Cursor> Cursors { get; } = new(StringComparer.OrdinalIgnoreCase);
    public int FetchStatus { get; set; } = -1;
    public int CursorRows { get; set; }
}

public sealed partial class Scope
{
    public Dictionary<string, Cursor> Cursors { get; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed partial class Executor
{
    partial void OnScopeEnd(Scope scope)
    {
        if (scope.NestLevel > 0) Session.DropTemps(scope);
    }

    private Dictionary<string, Cursor>? Holder(CursorId id, Scope scope) =>
        !id.IsGlobal && scope.Cursors.ContainsKey(id.Name.Value) ? scope.Cursors
        : Session.Cursors.ContainsKey(id.Name.Value) ? Session.Cursors : null;

    private Cursor Find(CursorId id, Scope scope) =>
        Holder(id, scope)?[id.Name.Value] ?? throw Errors.Raise(16916, $"A cursor with the name '{id.Name.Value}' does not exist.");

    private void CursorStatement(TSqlStatement s, Scope scope)
    {
        switch (s)
        {
            case DeclareCursorStatement d:
            {
                bool local = d.CursorDefinition.Options.Any(o => o.OptionKind == CursorOptionKind.Local);
                var holder = local ? scope.Cursors : Session.Cursors;
                if (holder.ContainsKey(d.Name.Value)) throw Errors.Raise(16915, $"A cursor with the name '{d.Name.Value}' already exists.");
                var snapshot = new Scope(scope.Procedure, scope.NestLevel);
                foreach (var v in scope.Vars.Values) snapshot.Declare(v.Name, v.Type, v.Value);
                foreach (var (name, t) in scope.Tables) snapshot.Tables[name] = t;
                holder[d.Name.Value] = new Cursor(d.CursorDefinition.Select.QueryExpression, snapshot);
                break;
            }
            case OpenCursorStatement o:
            {
                var c = Find(o.Cursor, scope);
                if (c.Rows is not null) throw Errors.Raise(16905, "The cursor is already open.");
                c.Rows = Query(c.Query, c.Scope, null);
                c.Current = -1;
                Session.CursorRows = c.Rows.Rows.Count;
                break;
            }
            case FetchCursorStatement f:
            {
                var c = Find(f.Cursor, scope);
                var rs = c.Rows ?? throw Errors.Raise(16917, "Cursor is not open.");
                // Only NEXT, PRIOR, FIRST and LAST work, whatever the cursor's options: ABSOLUTE
                // and RELATIVE fail as unsupported, and PRIOR is allowed on a cursor declared
                // without SCROLL, which SQL Server refuses.
                c.Current = (f.FetchType?.Orientation ?? FetchOrientation.Next) switch
                {
                    FetchOrientation.Next => Math.Min(c.Current + 1, rs.Rows.Count),
                    FetchOrientation.Prior => Math.Max(c.Current - 1, -1),
                    FetchOrientation.First => 0,
                    FetchOrientation.Last => rs.Rows.Count - 1,
                    _ => throw Errors.NotSupported(f),
                };
                bool found = c.Current >= 0 && c.Current < rs.Rows.Count;
                if (f.IntoVariables.Count > 0)
                {
                    if (f.IntoVariables.Count != rs.Columns.Count)
                        throw Errors.Raise(16924, "Cursorfetch: The number of variables declared in the INTO list must match that of selected columns.");
                    if (found)
                        for (int i = 0; i < rs.Columns.Count; i++)
                            Assign(Var(scope, f.IntoVariables[i].Name), new Val(rs.Rows[c.Current][i], rs.Columns[i].Type));
                }
                else
                    Send(rs.Columns, found ? [rs.Rows[c.Current]] : []);
                // @@FETCH_STATUS is only 0 or -1 here; the -2 that SQL Server gives for a missing
                // row never occurs, because the rows are fixed at OPEN.
                Session.FetchStatus = found ? 0 : -1;
                Session.RowCount = found ? 1 : 0;
                break;
            }
            case CloseCursorStatement cl:
            {
                var c = Find(cl.Cursor, scope);
                if (c.Rows is null) throw Errors.Raise(16917, "Cursor is not open.");
                c.Rows = null;
                break;
            }
            case DeallocateCursorStatement da:
                if (Holder(da.Cursor, scope) is not { } h) throw Errors.Raise(16916, $"A cursor with the name '{da.Cursor.Name.Value}' does not exist.");
                h.Remove(da.Cursor.Name.Value);
                break;
        }
    }

    /// <summary>CURSOR_STATUS: −3 no such cursor, −1 closed, 0 open and empty, 1 open with rows.</summary>
    private int CursorStatus(string kind, string name, Scope scope)
    {
        // Only 'global' and 'local' are looked up; 'variable', which SQL Server accepts, gives -3.
        var holder = kind.ToLowerInvariant() switch { "global" => Session.Cursors, "local" => scope.Cursors, _ => null };
        if (holder is null || !holder.TryGetValue(name, out var c)) return -3;
        return c.Rows is null ? -1 : c.Rows.Rows.Count > 0 ? 1 : 0;
    }
}
