// Stand-in for SQL Server: table definitions and changes — CREATE/DROP TABLE (base and #temp), DECLARE @t TABLE,
// INSERT (VALUES, SELECT, DEFAULT VALUES) with identity and defaults, UPDATE, DELETE, TRUNCATE; NOT NULL (515) and
// PRIMARY KEY (2627) enforced; every change logged for the statement and the transaction.
using System.Data.SqlTypes;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

public sealed partial class Executor
{
    private Table TableVariable(string name, Scope scope) =>
        scope.Tables.TryGetValue(name, out var t) ? t : throw Errors.UnknownVariable(name, true);

    private Table Target(TableReference r, Scope scope) => Writable(r switch
    {
        NamedTableReference n => ResolveTable(n.SchemaObject, scope),
        VariableTableReference v => TableVariable(v.Variable.Name, scope),
        _ => throw Errors.NotSupported(r),
    });

    private Table Writable(Table t)
    {
        // Changing a view raises a not-supported error in this stub, while SQL Server can insert,
        // update and delete through an updatable view.
        if (t.Schema == "sys" || (t.ObjectId == 0 && !t.IsVariable)) throw Errors.NotSupported("changing a catalog view or a view");
        if (!t.IsVariable) Session.CheckWritable();
        return t;
    }

    /// <summary>Columns and primary key of a CREATE TABLE or a table variable.</summary>
    private (List<TableColumn> Columns, int[] Key) Define(TableDefinition def)
    {
        var cols = new List<TableColumn>();
        var key = new List<int>();
        foreach (var c in def.ColumnDefinitions)
        {
            // Any computed column raises a not-supported error in this stub, unlike SQL Server,
            // which accepts computed columns in CREATE TABLE and in table variables.
            if (c.DataType is null || c.ComputedColumnExpression is not null) throw Errors.NotSupported("computed columns");
            var col = new TableColumn(c.ColumnIdentifier.Value, Types.Of(c.DataType))
            {
                Nullable = (Session.Options & 0x800) == 0,
                Default = c.DefaultConstraint?.Expression,
            };
            if (c.IdentityOptions is { } io)
            {
                col.Identity = true;
                col.Nullable = false;
                if (io.IdentitySeed is not null) col.Seed = Values.Fit(Values.ToDecimal(Eval(io.IdentitySeed, new Scope())), Types.Numeric(38, 0));
                if (io.IdentityIncrement is not null) col.Increment = Values.Fit(Values.ToDecimal(Eval(io.IdentityIncrement, new Scope())), Types.Numeric(38, 0));
            }
            // Only NULL, NOT NULL and PRIMARY KEY constraints take effect here; UNIQUE, CHECK and
            // FOREIGN KEY constraints are passed over without a check, whereas SQL Server enforces
            // them on every change.
            foreach (var k in c.Constraints)
                if (k is NullableConstraintDefinition n) col.Nullable = n.Nullable;
                else if (k is UniqueConstraintDefinition { IsPrimaryKey: true }) { key.Add(cols.Count); col.Nullable = false; }
            cols.Add(col);
        }
        foreach (var k in def.TableConstraints.OfType<UniqueConstraintDefinition>().Where(u => u.IsPrimaryKey))
            foreach (var kc in k.Columns)
            {
                string name = kc.Column.MultiPartIdentifier.Identifiers[^1].Value;
                int i = cols.FindIndex(x => Same(x.Name, name));
                if (i < 0) throw Errors.Raise(1911, $"Column name '{name}' does not exist in the target table or view.");
                key.Add(i);
                cols[i].Nullable = false;
            }
        return (cols, key.ToArray());
    }

    private void DeclareTable(DeclareTableVariableBody b, Scope scope)
    {
        // A DECLARE inside a loop declares once, as the batch is compiled once.
        if (scope.Tables.ContainsKey(b.VariableName.Value)) return;
        var (cols, key) = Define(b.Definition);
        scope.Tables[b.VariableName.Value] = new Table(b.VariableName.Value, cols) { IsVariable = true, Key = key, KeyName = "PK__" + b.VariableName.Value.TrimStart('@') };
    }

    private void CreateTable(CreateTableStatement c, Scope scope)
    {
        var (cols, key) = Define(c.Definition);
        var t = CreateTable(c.SchemaObjectName, cols, scope);
        t.Key = key;
        Session.RowCount = 0;
    }

    private Table CreateTable(SchemaObjectName n, List<TableColumn> cols, Scope scope)
    {
        Session.CheckWritable();
        string name = n.BaseIdentifier.Value;
        if (cols.GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1) is { } dup)
            throw Errors.Raise(2705, $"Column names in each table must be unique. Column name '{dup.Key}' in table '{name}' is specified more than once.");
        Table t;
        if (name.StartsWith('#'))
        {
            var owner = scope.NestLevel > 0 ? scope : null;
            if (Session.Temps.Any(x => Same(x.Name, name) && x.Owner == owner))
                throw Errors.Raise(2714, $"There is already an object named '{name}' in the database.");
            t = new Table(name, cols) { ObjectId = -Session.Engine.NewObjectId(), Database = "tempdb", Owner = owner };
            Session.Temps.Add(t);
            Session.Log(() => Session.Temps.Remove(t));
        }
        else
        {
            var db = DatabaseOf(n);
            // Any schema other than dbo raises 2760 in this stub, while SQL Server accepts any
            // existing schema the user may use.
            if (n.SchemaIdentifier is { } s && !Same(s.Value, "dbo"))
                throw Errors.Raise(2760, $"The specified schema name \"{s.Value}\" either does not exist or you do not have permission to use it.");
            if (db.Exists(name)) throw Errors.Raise(2714, $"There is already an object named '{name}' in the database.");
            t = new Table(name, cols) { ObjectId = Session.Engine.NewObjectId(), Database = db.Name };
            db.Tables[name] = t;
            Session.Log(() => db.Tables.Remove(name));
        }
        t.KeyName = $"PK__{name.TrimStart('#')}__{t.ObjectId & 0xFFFFFFF:X8}";
        return t;
    }

    private Database DatabaseOf(SchemaObjectName n) =>
        n.DatabaseIdentifier is null ? Session.CurrentDb
        : Session.Engine.Databases.TryGetValue(n.DatabaseIdentifier.Value, out var db) ? db
        : throw Errors.Raise(911, $"Database '{n.DatabaseIdentifier.Value}' does not exist. Make sure that the name is entered correctly.");

    private void DropTable(DropTableStatement d)
    {
        foreach (var n in d.Objects)
        {
            var t = FindTable(n);
            if (t is null || t.ObjectId == 0 || t.Schema == "sys")
            {
                if (d.IsIfExists) continue;
                throw Errors.Raise(3701, $"Cannot drop the table '{string.Join(".", n.Identifiers.Select(i => i.Value))}', because it does not exist or you do not have permission.");
            }
            Session.CheckWritable();
            if (t.IsTemp)
            {
                int at = Session.Temps.IndexOf(t);
                Session.Temps.RemoveAt(at);
                Session.Log(() => Session.Temps.Insert(at, t));
            }
            else
            {
                var db = Session.Engine.Databases[t.Database];
                db.Tables.Remove(t.Name);
                Session.Log(() => db.Tables[t.Name] = t);
            }
        }
        Session.RowCount = 0;
    }

    private void Insert(InsertSpecification spec, Scope scope)
    {
        // An OUTPUT clause raises a not-supported error in this stub, unlike SQL Server, which
        // returns or stores the changed rows.
        if (spec.OutputClause is not null || spec.OutputIntoClause is not null) throw Errors.NotSupported("OUTPUT");
        var t = Target(spec.Target, scope);
        var cols = spec.Columns.Count == 0
            ? Enumerable.Range(0, t.Columns.Count).Where(k => !t.Columns[k].Identity && t.Columns[k].Type.Name != "rowversion").ToList()
            : spec.Columns.Select(c => t.Find(c.MultiPartIdentifier.Identifiers[^1].Value) is >= 0 and var k ? k : throw Errors.InvalidColumn(c.MultiPartIdentifier.Identifiers[^1].Value)).ToList();
        // Listing an identity column always raises 544 in this stub, because SET IDENTITY_INSERT
        // is never consulted; SQL Server accepts explicit values while IDENTITY_INSERT is ON for
        // the table.
        if (cols.FirstOrDefault(k => t.Columns[k].Identity, -1) >= 0)
            throw Errors.Raise(544, $"Cannot insert explicit value for identity column in table '{t.Name}' when IDENTITY_INSERT is set to OFF.");
        // Every source row is read before the first one is added (INSERT t SELECT … FROM t).
        List<Val?[]> source;
        switch (spec.InsertSource)
        {
            case ValuesInsertSource { IsDefaultValues: true }:
                cols = [];
                source = [[]];
                break;
            case ValuesInsertSource v:
                source = v.RowValues.Select(r => r.ColumnValues.Count != cols.Count
                    ? throw (r.ColumnValues.Count > cols.Count
                        ? Errors.Raise(110, "There are fewer columns in the INSERT statement than values specified in the VALUES clause. The number of values in the VALUES clause must match the number of columns specified in the INSERT statement.", 1, 15)
                        : Errors.Raise(109, "There are more columns in the INSERT statement than values specified in the VALUES clause. The number of values in the VALUES clause must match the number of columns specified in the INSERT statement.", 1, 15))
                    : r.ColumnValues.Select(e => e is DefaultLiteral ? (Val?)null : Eval(e, scope)).ToArray()).ToList();
                break;
            case SelectInsertSource s:
            {
                var rs = Query(s.Select, scope, null);
                if (rs.Columns.Count != cols.Count)
                    throw Errors.Raise(rs.Columns.Count > cols.Count ? 121 : 120, $"The select list for the INSERT statement contains {(rs.Columns.Count > cols.Count ? "more" : "fewer")} items than the insert list. The number of SELECT values must match the number of INSERT columns.", 1, 15);
                source = rs.Rows.Select(r => r.Select((d, i) => (Val?)new Val(d, rs.Columns[i].Type)).ToArray()).ToList();
                break;
            }
            default:
                // Any other source, such as INSERT … EXECUTE, raises a not-supported error in this
                // stub, while SQL Server accepts it.
                throw Errors.NotSupported(spec.InsertSource);
        }
        int identity = t.IdentityIndex;
        SqlDecimal? last = null;
        foreach (var values in source)
        {
            var row = new object?[t.Columns.Count];
            for (int k = 0; k < row.Length; k++)
            {
                var col = t.Columns[k];
                int at = cols.IndexOf(k);
                Val v;
                if (k == identity)
                {
                    last = t.LastIdentity = t.LastIdentity is { } prev ? prev + col.Increment : col.Seed;
                    v = Val.Of(last);
                }
                else if (at >= 0 && values[at] is { } given) v = given;
                else v = col.Default is null ? Val.Null(col.Type) : Eval(col.Default, scope);
                row[k] = Values.Convert(v, col.Type, ConvertKind.Store).Data;
            }
            AddRow(t, row, "INSERT");
        }
        if (last is { } id)
        {
            scope.ScopeIdentity = id;
            Session.Identity = id;
        }
        Affected(source.Count);
    }

    /// <summary>Adds a row after the NOT NULL and PRIMARY KEY checks.</summary>
    private void AddRow(Table t, object?[] row, string verb = "INSERT")
    {
        CheckNulls(t, row, verb);
        CheckKey(t, row, t.Rows);
        t.Rows.Add(row);
        Session.Log(() => t.Rows.Remove(row), !t.IsVariable);
    }

    private static void CheckNulls(Table t, object?[] row, string verb)
    {
        for (int k = 0; k < row.Length; k++)
            if (row[k] is null && !t.Columns[k].Nullable)
                throw Errors.Raise(515, $"Cannot insert the value NULL into column '{t.Columns[k].Name}', table '{t.FullName}'; column does not allow nulls. {verb} fails.", 2);
    }

    private static void CheckKey(Table t, object?[] row, IEnumerable<object?[]> others)
    {
        if (t.Key.Length == 0) return;
        bool SameKey(object?[] r) => t.Key.All(k => Values.Equal(new Val(r[k], t.Columns[k].Type), new Val(row[k], t.Columns[k].Type)));
        if (others.Any(r => r != row && SameKey(r)))
            throw Errors.Raise(2627, $"Violation of PRIMARY KEY constraint '{t.KeyName}'. Cannot insert duplicate key in object '{(t.IsVariable ? t.Name : t.Schema + "." + t.Name)}'. The duplicate key value is ({string.Join(", ", t.Key.Select(k => Values.ToText(new Val(row[k], t.Columns[k].Type))))}).", 1, 14);
    }

    /// <summary>The rows of the target an UPDATE or DELETE reaches through its FROM and WHERE (each once).</summary>
    private (Table Table, List<(object?[] Row, RowCtx Ctx)> Rows) Reach(TableReference target, FromClause? from, WhereClause? where, TopRowFilter? top, Scope scope)
    {
        var (ctx, rows) = From(from?.TableReferences ?? [target], scope, null);
        // The target may name a table of the FROM clause by its alias.
        string? alias = target is NamedTableReference { SchemaObject.Count: 1 } n ? n.SchemaObject.BaseIdentifier.Value : null;
        int slot = ctx.Bindings.FindIndex(b => alias is not null && b.Alias is not null && Same(b.Alias, alias));
        var t = slot >= 0 ? Writable(ctx.Bindings[slot].Table) : Target(target, scope);
        if (slot < 0) slot = ctx.Bindings.FindIndex(b => b.Table == t);
        if (slot < 0) throw Errors.NotSupported("an UPDATE or DELETE whose target is not in its FROM clause");
        if (where?.SearchCondition is { } w) rows = rows.Where(r => Test(w, scope, ctx.At(r)).IsTrue).ToList();
        var hits = new List<(object?[], RowCtx)>();
        foreach (var r in rows)
            if (r[slot] is { } row && !hits.Any(h => h.Item1 == row)) hits.Add((row, ctx.At(r)));
        // TOP PERCENT and WITH TIES are not read, so the value is always taken as a row count; SQL
        // Server applies TOP (n) PERCENT to UPDATE and DELETE as a share of the qualifying rows.
        if (top is not null && ToInt(Eval(top.Expression, scope)) is var n2 && n2 < hits.Count) hits.RemoveRange(n2, hits.Count - n2);
        return (t, hits);
    }

    private void Update(UpdateSpecification u, Scope scope)
    {
        if (u.OutputClause is not null || u.OutputIntoClause is not null) throw Errors.NotSupported("OUTPUT");
        var (t, hits) = Reach(u.Target, u.FromClause, u.WhereClause, u.TopRowFilter, scope);
        var sets = u.SetClauses.Select(c => c as AssignmentSetClause ?? throw Errors.NotSupported(c)).ToList();
        foreach (var s in sets)
            if (s.Column is { } c && t.Find(c.MultiPartIdentifier.Identifiers[^1].Value) is var k)
            {
                if (k < 0) throw Errors.InvalidColumn(c.MultiPartIdentifier.Identifiers[^1].Value);
                if (t.Columns[k].Identity) throw Errors.Raise(8102, $"Cannot update identity column '{t.Columns[k].Name}'.");
            }
        // Every new value is computed from the rows as they were before the statement.
        var changes = hits.Select(h => (h.Row, Values: sets.Select(s =>
        {
            var v = Eval(s.NewValue, scope, h.Ctx);
            if (s.Column is { } c)
            {
                int k = t.Find(c.MultiPartIdentifier.Identifiers[^1].Value);
                if (s.AssignmentKind != AssignmentKind.Equals)
                {
                    var tmp = new Variable("", t.Columns[k].Type) { Value = h.Row[k] };
                    Assign(tmp, v, s.AssignmentKind);
                    v = tmp.Val;
                }
                v = Values.Convert(v, t.Columns[k].Type, ConvertKind.Store);
            }
            if (s.Variable is { } var) { Assign(Var(scope, var.Name), v, s.Column is null ? s.AssignmentKind : AssignmentKind.Equals); v = Var(scope, var.Name).Val; }
            return v;
        }).ToList())).ToList();
        foreach (var (row, values) in changes)
        {
            var old = (object?[])row.Clone();
            Session.Log(() => Array.Copy(old, row, old.Length), !t.IsVariable);
            for (int i = 0; i < sets.Count; i++)
                if (sets[i].Column is { } c) row[t.Find(c.MultiPartIdentifier.Identifiers[^1].Value)] = values[i].Data;
            CheckNulls(t, row, "UPDATE");
        }
        foreach (var (row, _) in changes) CheckKey(t, row, t.Rows);
        Affected(changes.Count);
    }

    private void Delete(DeleteSpecification d, Scope scope)
    {
        if (d.OutputClause is not null || d.OutputIntoClause is not null) throw Errors.NotSupported("OUTPUT");
        var (t, hits) = Reach(d.Target, d.FromClause, d.WhereClause, d.TopRowFilter, scope);
        foreach (var (row, _) in hits)
        {
            int at = t.Rows.IndexOf(row);
            t.Rows.RemoveAt(at);
            Session.Log(() => t.Rows.Insert(at, row), !t.IsVariable);
        }
        Affected(hits.Count);
    }

    private void Truncate(TruncateTableStatement s, Scope scope)
    {
        var t = Target(new NamedTableReference { SchemaObject = s.TableName }, scope);
        var rows = t.Rows;
        t.Rows = [];
        Session.Log(() => t.Rows = rows);
        if (t.IdentityIndex >= 0) t.LastIdentity = null;
        Session.RowCount = 0;
    }
}
