// Stand-in for SQL Server: queries over tables — FROM with joins and derived tables, WHERE, GROUP BY with the
// aggregates, HAVING, DISTINCT, ORDER BY, TOP, UNION — and the SELECT statements that read tables (result sets,
// assignments to variables, SELECT … INTO).
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

public sealed partial class Executor
{
    /// <summary>A table in a FROM clause under the name the query gives it.</summary>
    private sealed record Binding(string? Alias, Table Table)
    {
        public bool Matches(IReadOnlyList<string> quals) => Alias is not null
            ? quals.Count == 1 && Same(quals[0], Alias)
            : Same(quals[^1], Table.Name) && (quals.Count < 2 || Same(quals[^2], Table.Schema));
    }

    /// <summary>
    /// Names compare case-insensitively here whatever the collation; under a case-sensitive
    /// collation SQL Server matches identifiers by case.
    /// </summary>
    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>The current row of each table of a FROM clause (null where an outer join found none) and, in an
    /// aggregate query, the rows of the current group.</summary>
    private sealed class RowCtx(Executor x, Scope scope, List<Binding> bindings, IRowSource? outer) : IRowSource
    {
        public object?[]?[] Row = new object?[]?[bindings.Count];
        public List<object?[]?[]>? Group;
        public List<Binding> Bindings => bindings;

        public RowCtx At(object?[]?[] row, List<object?[]?[]>? group = null) => new(x, scope, bindings, outer) { Row = row, Group = group };

        public Val Column(ColumnReferenceExpression c)
        {
            if (TryColumn(c, out var v, out var error)) return v;
            return outer is not null ? outer.Column(c) : throw error!;
        }

        public bool TryColumn(ColumnReferenceExpression c, out Val v, out TsqlException? error)
        {
            v = default;
            error = null;
            var ids = c.MultiPartIdentifier?.Identifiers.Select(i => i.Value).ToList();
            if (ids is null) { error = Errors.NotSupported(c); return false; }
            var quals = ids.Take(ids.Count - 1).ToList();
            int found = -1, col = -1;
            bool qualified = false;
            for (int b = 0; b < bindings.Count; b++)
            {
                if (quals.Count > 0 && !bindings[b].Matches(quals)) continue;
                qualified = true;
                int k = bindings[b].Table.Find(ids[^1]);
                if (k < 0) continue;
                if (found >= 0) { error = Errors.Raise(209, $"Ambiguous column name '{ids[^1]}'."); return false; }
                (found, col) = (b, k);
            }
            if (found < 0)
            {
                error = quals.Count > 0 && !qualified
                    ? Errors.Raise(4104, $"The multi-part identifier \"{string.Join(".", ids)}\" could not be bound.")
                    : Errors.InvalidColumn(ids[^1]);
                return false;
            }
            v = new Val(Row[found]?[col], bindings[found].Table.Columns[col].Type);
            return true;
        }

        public bool TryEval(ScalarExpression e, out Val v)
        {
            v = default;
            if (Group is null || e is not FunctionCall { CallTarget: null } f || !Aggregates.Contains(f.FunctionName.Value)) return false;
            string name = f.FunctionName.Value.ToUpperInvariant();
            if (f.Parameters.Count == 1 && f.Parameters[0] is ColumnReferenceExpression { ColumnType: ColumnType.Wildcard })
            {
                v = name == "COUNT" ? Val.Of(Group.Count) : Val.Of((long)Group.Count);
                return true;
            }
            var type = x.Eval(f.Parameters[0], scope, At(new object?[]?[bindings.Count])).Type;
            var values = Group.Select(r => x.Eval(f.Parameters[0], scope, At(r))).Where(a => !a.IsNull).ToList();
            if (f.UniqueRowFilter == UniqueRowFilter.Distinct)
                values = values.Aggregate(new List<Val>(), (l, a) => { if (!l.Any(y => Values.Equal(y, a))) l.Add(a); return l; });
            switch (name)
            {
                case "COUNT": v = Val.Of(values.Count); break;
                case "COUNT_BIG": v = Val.Of((long)values.Count); break;
                case "MIN" or "MAX":
                    v = Val.Null(type);
                    foreach (var a in values)
                        if (v.IsNull || (Values.Compare(a, v) * (name == "MIN" ? -1 : 1)) > 0) v = a;
                    break;
                default:
                    if (values.Count == 0) { v = Val.Null(type.Name is "tinyint" or "smallint" ? Types.Int : type); break; }
                    var sum = values.Skip(1).Aggregate(Types.IsInteger(values[0].Type) && values[0].Type.Name != "bigint" ? Values.Convert(values[0], Types.Int) : values[0],
                        (s, a) => x.Arithmetic(BinaryExpressionType.Add, s, a));
                    // SUM and AVG of a decimal are decimal(38, s).
                    if (sum.Type.Name is "numeric" or "decimal") sum = Values.Convert(sum, Types.Numeric(38, sum.Type.Scale));
                    v = name == "SUM" ? sum : Values.Convert(x.Arithmetic(BinaryExpressionType.Divide, sum, Val.Of(values.Count)), name == "AVG" && sum.Type.Name == "numeric" ? Types.Numeric(38, Math.Max((int)sum.Type.Scale, 6)) : sum.Type);
                    break;
            }
            return true;
        }
    }

    private static readonly HashSet<string> Aggregates = new(["COUNT", "COUNT_BIG", "SUM", "MIN", "MAX", "AVG"], StringComparer.OrdinalIgnoreCase);

    /// <summary>Column references and aggregate calls of a query, outside its subqueries.</summary>
    private sealed class QueryRefs : TSqlFragmentVisitor
    {
        public List<ColumnReferenceExpression> Columns { get; } = [];
        public bool Aggregate { get; private set; }
        public override void ExplicitVisit(ScalarSubquery node) { }
        public override void ExplicitVisit(QueryDerivedTable node) { }
        public override void Visit(ColumnReferenceExpression node) { if (node.ColumnType == ColumnType.Regular) Columns.Add(node); }
        public override void Visit(FunctionCall node) { if (node.CallTarget is null && Aggregates.Contains(node.FunctionName.Value)) Aggregate = true; }
    }

    internal partial RowSet QueryOther(QueryExpression q, Scope scope, IRowSource? outer)
    {
        switch (q)
        {
            case QuerySpecification spec:
            {
                var (items, project, names) = Prepare(spec, scope, outer);
                var rows = items.Select(c => project.Select(p => p(c)).ToArray()).ToList();
                if (spec.UniqueRowFilter == UniqueRowFilter.Distinct) Distinct(items, rows);
                Order(spec.OrderByClause, scope, names, items, rows);
                Top(spec.TopRowFilter, scope, items, rows);
                return Result(names, rows, () =>
                {
                    var empty = NullRow(spec, scope, outer);
                    return project.Select(p => { try { return p(empty); } catch (TsqlException) { return Val.Null(Types.Int); } }).ToArray();
                });
            }
            case BinaryQueryExpression b:
            {
                var left = Query(b.FirstQueryExpression, scope, outer);
                var right = Query(b.SecondQueryExpression, scope, outer);
                if (left.Columns.Count != right.Columns.Count)
                    throw Errors.Raise(205, "All queries combined using a UNION, INTERSECT or EXCEPT operator must have an equal number of expressions in their target lists.");
                Val[] Vals(RowSet s, object?[] r) => r.Select((d, i) => new Val(d, s.Columns[i].Type)).ToArray();
                bool In(RowSet s, Val[] r) => s.Rows.Any(o => Vals(s, o).Zip(r).All(p => Values.Equal(p.First, p.Second)));
                var rows = b.BinaryQueryExpressionType switch
                {
                    BinaryQueryExpressionType.Union => left.Rows.Select(r => Vals(left, r)).Concat(right.Rows.Select(r => Vals(right, r))).ToList(),
                    BinaryQueryExpressionType.Except => left.Rows.Select(r => Vals(left, r)).Where(r => !In(right, r)).ToList(),
                    _ => left.Rows.Select(r => Vals(left, r)).Where(r => In(right, r)).ToList(),
                };
                var dummy = rows.Select(_ => (RowCtx)null!).ToList();
                if (!b.All || b.BinaryQueryExpressionType != BinaryQueryExpressionType.Union) Distinct(dummy, rows);
                var names = left.Columns.Select(c => c.Name).ToList();
                Order(b.OrderByClause, scope, names, dummy, rows);
                return Result(names, rows, () => left.Columns.Select(c => Val.Null(c.Type)).ToArray());
            }
            case QueryParenthesisExpression p:
                return Query(p.QueryExpression, scope, outer);
            default:
                throw Errors.NotSupported(q);
        }
    }

    /// <summary>FROM, WHERE, GROUP BY and HAVING of a query: one context per row (or group), and the select list
    /// as functions of a context with the output names.</summary>
    private (List<RowCtx> Items, List<Func<RowCtx, Val>> Project, List<string> Names) Prepare(QuerySpecification q, Scope scope, IRowSource? outer)
    {
        var (ctx, rows) = From(q.FromClause?.TableReferences ?? [], scope, outer);
        var bindings = ctx.Bindings;

        var project = new List<Func<RowCtx, Val>>();
        var names = new List<string>();
        foreach (var e in q.SelectElements)
            switch (e)
            {
                case SelectStarExpression star:
                    var quals = star.Qualifier?.Identifiers.Select(i => i.Value).ToList();
                    var matched = bindings.Select((b, i) => (b, i)).Where(p => quals is null || p.b.Matches(quals)).ToList();
                    if (matched.Count == 0) throw Errors.Raise(4104, $"The multi-part identifier \"{string.Join(".", quals!)}\" could not be bound.");
                    foreach (var (b, i) in matched)
                        for (int k = 0; k < b.Table.Columns.Count; k++)
                        {
                            int bi = i, ki = k;
                            names.Add(b.Table.Columns[k].Name);
                            project.Add(c => new Val(c.Row[bi]?[ki], b.Table.Columns[ki].Type));
                        }
                    break;
                case SelectScalarExpression s:
                    names.Add(s.ColumnName?.Value ?? (s.Expression as ColumnReferenceExpression)?.MultiPartIdentifier?.Identifiers[^1].Value ?? "");
                    project.Add(c => Eval(s.Expression, scope, c));
                    break;
                case SelectSetVariable sv:
                    names.Add("");
                    project.Add(c => Eval(sv.Expression, scope, c));
                    break;
                default:
                    throw Errors.NotSupported(e);
            }

        // Names are resolved before any row is read, so an unknown column fails even over an empty table.
        var found = new QueryRefs();
        q.Accept(found);
        // A name that equals an output column name passes this check anywhere in the query, so a
        // WHERE that names a select-list alias is not rejected here, while SQL Server rejects it
        // before reading any rows.
        foreach (var c in found.Columns)
            if (!ctx.TryColumn(c, out _, out var error) && !(c.MultiPartIdentifier.Count == 1 && names.Any(n => Same(n, c.MultiPartIdentifier[0].Value))))
            {
                if (outer is null) throw error!;
                outer.Column(c);
            }

        if (q.WhereClause?.SearchCondition is { } where)
            rows = rows.Where(r => Test(where, scope, ctx.At(r)).IsTrue).ToList();
        if (!found.Aggregate && q.GroupByClause is null)
            return (rows.Select(r => ctx.At(r)).ToList(), project, names);

        // Only plain expressions can be grouping keys here; ROLLUP, CUBE and GROUPING SETS throw
        // as unsupported, though SQL Server supports them.
        var keys = q.GroupByClause?.GroupingSpecifications.Select(g => g is ExpressionGroupingSpecification eg ? eg.Expression : throw Errors.NotSupported(g)).ToList() ?? [];
        var groups = new List<(Val[] Key, List<object?[]?[]> Rows)>();
        foreach (var r in rows)
        {
            var key = keys.Select(k => Eval(k, scope, ctx.At(r))).ToArray();
            var g = groups.FirstOrDefault(x => x.Key.Zip(key).All(p => Values.Equal(p.First, p.Second)));
            if (g.Rows is null) groups.Add(g = (key, []));
            g.Rows.Add(r);
        }
        // Without GROUP BY an aggregate query has one row even over no rows.
        if (groups.Count == 0 && keys.Count == 0) groups.Add(([], []));
        var items = groups.Select(g => ctx.At(g.Rows.Count > 0 ? g.Rows[0] : new object?[]?[bindings.Count], g.Rows)).ToList();
        if (q.HavingClause?.SearchCondition is { } having)
            items = items.Where(c => Test(having, scope, c).IsTrue).ToList();
        return (items, project, names);
    }

    /// <summary>The rows of a FROM clause (the tables side by side, joined).</summary>
    private (RowCtx Ctx, List<object?[]?[]> Rows) From(IList<TableReference> refs, Scope scope, IRowSource? outer)
    {
        var bindings = new List<Binding>();
        var ranges = new Dictionary<TableReference, (int Start, int Count)>();
        foreach (var r in refs) Bind(r, bindings, ranges, scope, outer);
        var ctx = new RowCtx(this, scope, bindings, outer);
        var rows = new List<object?[]?[]> { new object?[]?[bindings.Count] };
        foreach (var r in refs) rows = Join(rows, Rows(r, ranges, ctx, scope), ranges[r], null, QualifiedJoinType.Inner, ctx, scope);
        return (ctx, rows);
    }

    private RowCtx NullRow(QuerySpecification q, Scope scope, IRowSource? outer)
    {
        var bindings = new List<Binding>();
        foreach (var r in q.FromClause?.TableReferences ?? []) Bind(r, bindings, [], scope, outer);
        return new RowCtx(this, scope, bindings, outer) { Group = [] };
    }

    private void Bind(TableReference r, List<Binding> bindings, Dictionary<TableReference, (int, int)> ranges, Scope scope, IRowSource? outer)
    {
        int start = bindings.Count;
        switch (r)
        {
            case NamedTableReference n:
                bindings.Add(new(n.Alias?.Value, ResolveTable(n.SchemaObject, scope)));
                break;
            case VariableTableReference v:
                bindings.Add(new(v.Alias?.Value, TableVariable(v.Variable.Name, scope)));
                break;
            case QueryDerivedTable d:
            {
                var rs = Query(d.QueryExpression, scope, outer);
                var cols = rs.Columns.Select((c, i) => new TableColumn(d.Columns.Count > i ? d.Columns[i].Value : c.Name, c.Type)).ToList();
                bindings.Add(new(d.Alias?.Value, new Table(d.Alias?.Value ?? "", cols) { Rows = rs.Rows }));
                break;
            }
            case QualifiedJoin j:
                Bind(j.FirstTableReference, bindings, ranges, scope, outer);
                Bind(j.SecondTableReference, bindings, ranges, scope, outer);
                break;
            // Only CROSS JOIN is bound among the unqualified joins; CROSS APPLY and OUTER APPLY
            // throw as unsupported, while SQL Server runs them.
            case UnqualifiedJoin { UnqualifiedJoinType: UnqualifiedJoinType.CrossJoin } u:
                Bind(u.FirstTableReference, bindings, ranges, scope, outer);
                Bind(u.SecondTableReference, bindings, ranges, scope, outer);
                break;
            case JoinParenthesisTableReference p:
                Bind(p.Join, bindings, ranges, scope, outer);
                break;
            default:
                throw Errors.NotSupported(r);
        }
        ranges[r] = (start, bindings.Count - start);
    }

    /// <summary>The rows of one table reference, each spread over the whole FROM clause's slots.</summary>
    private List<object?[]?[]> Rows(TableReference r, Dictionary<TableReference, (int Start, int Count)> ranges, RowCtx ctx, Scope scope)
    {
        var (start, _) = ranges[r];
        switch (r)
        {
            case QualifiedJoin j:
                return Join(Rows(j.FirstTableReference, ranges, ctx, scope), Rows(j.SecondTableReference, ranges, ctx, scope),
                    ranges[j.SecondTableReference], j.SearchCondition, j.QualifiedJoinType, ctx, scope);
            case UnqualifiedJoin u:
                return Join(Rows(u.FirstTableReference, ranges, ctx, scope), Rows(u.SecondTableReference, ranges, ctx, scope),
                    ranges[u.SecondTableReference], null, QualifiedJoinType.Inner, ctx, scope);
            case JoinParenthesisTableReference p:
                return Rows(p.Join, ranges, ctx, scope);
            default:
                return ctx.Bindings[start].Table.Rows.Select(row =>
                {
                    var all = new object?[]?[ctx.Bindings.Count];
                    all[start] = row;
                    return all;
                }).ToList();
        }
    }

    private List<object?[]?[]> Join(List<object?[]?[]> left, List<object?[]?[]> right, (int Start, int Count) r, BooleanExpression? on,
        QualifiedJoinType type, RowCtx ctx, Scope scope)
    {
        var result = new List<object?[]?[]>();
        var used = new bool[right.Count];
        foreach (var l in left)
        {
            bool matched = false;
            for (int i = 0; i < right.Count; i++)
            {
                var m = (object?[]?[])l.Clone();
                Array.Copy(right[i], r.Start, m, r.Start, r.Count);
                if (on is not null && !Test(on, scope, ctx.At(m)).IsTrue) continue;
                result.Add(m);
                matched = used[i] = true;
            }
            if (!matched && type is QualifiedJoinType.LeftOuter or QualifiedJoinType.FullOuter) result.Add(l);
        }
        if (type is QualifiedJoinType.RightOuter or QualifiedJoinType.FullOuter)
            for (int i = 0; i < right.Count; i++)
                if (!used[i]) result.Add(right[i]);
        return result;
    }

    private static void Distinct(List<RowCtx> items, List<Val[]> rows)
    {
        for (int i = rows.Count - 1; i > 0; i--)
            if (Enumerable.Range(0, i).Any(j => rows[j].Zip(rows[i]).All(p => Values.Equal(p.First, p.Second))))
            { rows.RemoveAt(i); items.RemoveAt(i); }
    }

    /// <summary>ORDER BY over output rows: a position, an output column's name, or an expression over the row.</summary>
    private void Order(OrderByClause? order, Scope scope, List<string> names, List<RowCtx> items, List<Val[]> rows)
    {
        if (order is null || rows.Count < 2) return;
        var keys = rows.Select((row, i) => order.OrderByElements.Select(o => o.Expression switch
        {
            IntegerLiteral n => row[int.Parse(n.Value) - 1],
            ColumnReferenceExpression { MultiPartIdentifier.Count: 1 } c when names.FindIndex(n => Same(n, c.MultiPartIdentifier[0].Value)) is >= 0 and var k => row[k],
            var e => Eval(e, scope, items[i]),
        }).ToArray()).ToList();
        var index = Enumerable.Range(0, rows.Count).OrderBy(i => i, Comparer<int>.Create((a, b) =>
        {
            for (int k = 0; k < order.OrderByElements.Count; k++)
            {
                var (x, y) = (keys[a][k], keys[b][k]);
                int c = x.IsNull ? (y.IsNull ? 0 : -1) : y.IsNull ? 1 : Values.Compare(x, y)!.Value;
                if (c != 0) return order.OrderByElements[k].SortOrder == SortOrder.Descending ? -c : c;
            }
            return 0;
        })).ToList();
        var (r, it) = (rows.ToList(), items.ToList());
        for (int i = 0; i < index.Count; i++) (rows[i], items[i]) = (r[index[i]], it[index[i]]);
    }

    /// <summary>
    /// WITH TIES is ignored, so rows that tie with the last row kept are dropped; SQL Server
    /// returns them as well.
    /// </summary>
    private void Top(TopRowFilter? top, Scope scope, List<RowCtx> items, List<Val[]> rows)
    {
        if (top is null) return;
        var n = Eval(top.Expression, scope);
        long count = top.Percent ? (long)Math.Ceiling(Values.ToDouble(n) * rows.Count / 100) : ToInt(n);
        if (count < rows.Count) { rows.RemoveRange((int)count, rows.Count - (int)count); items.RemoveRange((int)count, items.Count - (int)count); }
    }

    /// <summary>The result set: each column takes the first row's type (the longest string's length), the other
    /// rows are converted to it; without rows the types come from the select list over a row of NULLs.</summary>
    private static RowSet Result(List<string> names, List<Val[]> rows, Func<Val[]> empty)
    {
        // Column types come from the first row, not from type precedence across all rows and UNION
        // branches as in SQL Server; if the first row holds an int and a later row 2.5, the column
        // stays int here and 2.5 is converted to int, where SQL Server gives a numeric column.
        var first = rows.Count > 0 ? rows[0] : empty();
        var types = first.Select((v, i) =>
        {
            var t = v.Type.Length == -2 ? Types.Int : Types.IsInteger(v.Type) || v.Type.Name is "float" or "real" or "money" ? new SqlType(v.Type.Name) : v.Type;
            if (Types.IsString(t) || Types.IsBinary(t))
                foreach (var r in rows)
                    if (r[i].Type.Name == t.Name && t.Length >= 0 && (r[i].Type.Length < 0 || r[i].Type.Length > t.Length)) t = t with { Length = r[i].Type.Length };
            return t;
        }).ToArray();
        var data = rows.Select(r => r.Select((v, i) => v.IsNull ? null
            : v.Type.Name == types[i].Name && (v.Type.Name is not ("numeric" or "decimal") || (v.Type.Precision, v.Type.Scale) == (types[i].Precision, types[i].Scale)) ? v.Data
            : Values.Convert(v, types[i], ConvertKind.Explicit).Data).ToArray()).ToList();
        return new RowSet(names.Select((n, i) => new ResultColumn(n, types[i])).ToList(), data);
    }

    /// <summary>The common table expressions of the running statements, innermost last.</summary>
    private readonly List<Dictionary<string, Table>> _ctes = [];

    private Table? Cte(string name) => _ctes.Select(d => d.GetValueOrDefault(name)).LastOrDefault(t => t is not null);

    /// <summary>Runs a statement with its WITH clause's tables computed first (not recursive).</summary>
    private void WithCtes(WithCtesAndXmlNamespaces? with, Scope scope, Action run)
    {
        if (with is null) { run(); return; }
        var ctes = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
        _ctes.Add(ctes);
        try
        {
            foreach (var c in with.CommonTableExpressions)
            {
                // Each common table expression is computed once before the statement runs and its
                // rows are reused at every reference; SQL Server evaluates the query at each
                // reference, so nondeterministic values such as NEWID can differ between
                // references there.
                var rs = Query(c.QueryExpression, scope, null);
                var cols = rs.Columns.Select((x, i) => new TableColumn(c.Columns.Count > i ? c.Columns[i].Value : x.Name, x.Type)).ToList();
                ctes[c.ExpressionName.Value] = new Table(c.ExpressionName.Value, cols) { Rows = rs.Rows };
            }
            run();
        }
        finally { _ctes.Remove(ctes); }
    }

    private void SelectStatement(SelectStatement s, Scope scope) => WithCtes(s.WithCtesAndXmlNamespaces, scope, () => Select(s, scope));

    private void Select(SelectStatement s, Scope scope)
    {
        var q = s.QueryExpression;
        while (q is QueryParenthesisExpression p) q = p.QueryExpression;
        if (q is QuerySpecification spec && spec.SelectElements.Any(e => e is SelectSetVariable))
        {
            if (!spec.SelectElements.All(e => e is SelectSetVariable))
                throw Errors.Raise(141, "A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.", 1, 15);
            var (items, _, names) = Prepare(spec, scope, null);
            var rows = items.Select(_ => Array.Empty<Val>()).ToList();
            Order(spec.OrderByClause, scope, names, items, rows);
            Top(spec.TopRowFilter, scope, items, rows);
            // Each row assigns in turn, so an expression reading the variable sees the previous row's value.
            foreach (var c in items)
                foreach (SelectSetVariable sv in spec.SelectElements)
                    Assign(Var(scope, sv.Variable.Name), Eval(sv.Expression, scope, c), sv.AssignmentKind);
            Session.RowCount = items.Count;
            return;
        }
        var rs = Query(q, scope, null);
        if (s.Into is null) { Send(rs.Columns, rs.Rows); return; }
        Session.Atomic(() =>
        {
            var t = CreateTable(s.Into, rs.Columns.Select(c => new TableColumn(c.Name, c.Type)).ToList(), scope);
            foreach (var r in rs.Rows) AddRow(t, r);
        });
        Affected(rs.Rows.Count);
    }
}
