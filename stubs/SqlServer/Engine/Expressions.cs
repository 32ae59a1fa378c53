// Stand-in for SQL Server: evaluates scalar and boolean expressions with T-SQL types, arithmetic and NULL logic.
using System.Data.SqlTypes;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

public sealed partial class Executor
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>The value of an expression; column references read <paramref name="row"/>.</summary>
    public Val Eval(ScalarExpression e, Scope scope, IRowSource? row = null)
    {
        switch (e)
        {
            case NullLiteral: return Val.Null(Types.Null);
            case IntegerLiteral i:
                // An integer constant takes part in decimal arithmetic with the precision of its digits.
                return int.TryParse(i.Value, NumberStyles.None, Inv, out var n)
                    ? new(new SqlInt32(n), Types.Int with { Precision = (byte)i.Value.TrimStart('0').Length })
                    : Decimal(i.Value);
            case NumericLiteral d: return Decimal(d.Value);
            case RealLiteral r: return new(new SqlDouble(double.Parse(r.Value, NumberStyles.Float, Inv)), Types.Float);
            case MoneyLiteral m: return new(new SqlMoney(decimal.Parse(m.Value.TrimStart('$', '£', '€', '¥'), NumberStyles.Number, Inv)), Types.Money);
            case StringLiteral s:
                return new(new SqlString(s.Value), s.IsNational ? Types.NVarChar(Math.Max(1, s.Value.Length)) : Types.VarChar(Math.Max(1, s.Value.Length)));
            case BinaryLiteral b:
            {
                var hex = b.Value[2..];
                var bytes = Convert.FromHexString(hex.Length % 2 == 1 ? "0" + hex : hex);
                return new(new SqlBinary(bytes), Types.VarBinary(Math.Max(1, bytes.Length)));
            }
            case VariableReference v: return Var(scope, v.Name).Val;
            case GlobalVariableExpression g: return Global(g.Name.ToUpperInvariant(), scope);
            case ColumnReferenceExpression c:
                return row is not null ? row.Column(c) : throw Errors.InvalidColumn(string.Join(".", c.MultiPartIdentifier?.Identifiers.Select(x => x.Value) ?? ["*"]));
            case ParenthesisExpression p: return Eval(p.Expression, scope, row);
            case UnaryExpression u: return Unary(u.UnaryExpressionType, Eval(u.Expression, scope, row));
            case BinaryExpression b: return Arithmetic(b.BinaryExpressionType, Eval(b.FirstExpression, scope, row), Eval(b.SecondExpression, scope, row));
            case CastCall c: return Values.Convert(Eval(c.Parameter, scope, row), Types.Of(c.DataType, true), ConvertKind.Explicit);
            case ConvertCall c:
                return Values.Convert(Eval(c.Parameter, scope, row), Types.Of(c.DataType, true), ConvertKind.Explicit, c.Style is null ? null : ToInt(Eval(c.Style, scope, row)));
            case TryCastCall c:
                return Try(() => Values.Convert(Eval(c.Parameter, scope, row), Types.Of(c.DataType, true), ConvertKind.Explicit), Types.Of(c.DataType, true));
            case TryConvertCall c:
                return Try(() => Values.Convert(Eval(c.Parameter, scope, row), Types.Of(c.DataType, true), ConvertKind.Explicit, c.Style is null ? null : ToInt(Eval(c.Style, scope, row))), Types.Of(c.DataType, true));
            // In this stub each branch returns its value in its own type, and a CASE with no ELSE
            // that matches nothing gives a NULL typed int; this holds here and in the simple CASE
            // below. SQL Server instead gives every outcome of a CASE one type, the one of highest
            // precedence among the THEN and ELSE expressions.
            case SearchedCaseExpression c:
                foreach (var w in c.WhenClauses)
                    if (Test(w.WhenExpression, scope, row).IsTrue) return Eval(w.ThenExpression, scope, row);
                return c.ElseExpression is null ? Val.Null(Types.Int) : Eval(c.ElseExpression, scope, row);
            case SimpleCaseExpression c:
            {
                var input = Eval(c.InputExpression, scope, row);
                foreach (var w in c.WhenClauses)
                    if (Compare(BooleanComparisonType.Equals, input, Eval(w.WhenExpression, scope, row)).IsTrue) return Eval(w.ThenExpression, scope, row);
                return c.ElseExpression is null ? Val.Null(Types.Int) : Eval(c.ElseExpression, scope, row);
            }
            // The first non-NULL argument comes back in its own type in this stub, and an all-NULL
            // list gives the last argument's value. SQL Server instead types COALESCE by the
            // argument of highest data type precedence, so COALESCE(int_col, 1.5) is decimal there
            // even when the int argument is returned.
            case CoalesceExpression c:
            {
                Val last = default;
                foreach (var x in c.Expressions)
                    if (!(last = Eval(x, scope, row)).IsNull) return last;
                return last;
            }
            case NullIfExpression ni:
            {
                var a = Eval(ni.FirstExpression, scope, row);
                return Compare(BooleanComparisonType.Equals, a, Eval(ni.SecondExpression, scope, row)).IsTrue ? Val.Null(a.Type) : a;
            }
            // IIF returns only the chosen branch's value and type in this stub. SQL Server types
            // IIF like the CASE it expands to: the result takes the higher-precedence type of the
            // two branches.
            case IIfCall i: return Eval(Test(i.Predicate, scope, row).IsTrue ? i.ThenExpression : i.ElseExpression, scope, row);
            case ScalarSubquery q:
            {
                var rs = Query(q.QueryExpression, scope, row);
                if (rs.Rows.Count > 1)
                    throw Errors.Raise(512, "Subquery returned more than 1 value. This is not permitted when the subquery follows =, !=, <, <= , >, >= or when the subquery is used as an expression.");
                return new(rs.Rows.Count == 0 ? null : rs.Rows[0][0], rs.Columns[0].Type);
            }
            case FunctionCall f:
                if (row is not null && row.TryEval(f, out var agg)) return agg;
                return Call(f, scope, row);
            case LeftFunctionCall l: return Builtin("LEFT", l.Parameters, scope, row)!.Value;
            case RightFunctionCall r: return Builtin("RIGHT", r.Parameters, scope, row)!.Value;
            // Every parameterless call other than CURRENT_TIMESTAMP gives the fixed sysname 'dbo'
            // in this stub. SQL Server returns the login name for SYSTEM_USER and the current
            // database user for USER, CURRENT_USER and SESSION_USER.
            case ParameterlessCall p:
                return p.ParameterlessCallType == ParameterlessCallType.CurrentTimestamp
                    ? new(new SqlDateTime(DateTime.Now), Types.DateTime)
                    : new(new SqlString("dbo"), Types.SysName);
            default:
                throw Errors.NotSupported(e);
        }
    }

    private static Val Decimal(string text)
    {
        int dot = text.IndexOf('.');
        int scale = dot < 0 ? 0 : text.Length - dot - 1;
        int whole = (dot < 0 ? text : text[..dot]).TrimStart('0').Length;
        var t = Types.Numeric(Math.Clamp(whole + scale, Math.Max(1, scale), 38), scale);
        return new(Values.Fit(SqlDecimal.Parse(text), t), t);
    }

    private static Val Try(Func<Val> f, SqlType t)
    {
        try { return f(); }
        catch (TsqlException) { return Val.Null(t); }
    }

    internal static int ToInt(Val v) => v.IsNull ? 0 : ((SqlInt32)Values.Convert(v, Types.Int).Data!).Value;

    private Val Global(string name, Scope scope) => name switch
    {
        "@@OPTIONS" => Val.Of(Session.Options),
        "@@ERROR" => Val.Of(Session.Error),
        "@@ROWCOUNT" => Val.Of((int)Session.RowCount),
        "@@LOCK_TIMEOUT" => Val.Of(Session.LockTimeout),
        "@@SPID" => new(new SqlInt16((short)Session.Spid), Types.SmallInt),
        "@@NESTLEVEL" => Val.Of(scope.NestLevel),
        "@@PROCID" => Val.Of(0),
        "@@MAX_PRECISION" => new(new SqlByte(38), Types.TinyInt),
        "@@DATEFIRST" => new(new SqlByte(7), Types.TinyInt),
        "@@LANGUAGE" => Val.Of("us_english", 128),
        "@@SERVERNAME" => Val.Of(Environment.MachineName, 128),
        "@@SERVICENAME" => Val.Of("MSSQLSERVER", 128),
        "@@VERSION" => Val.Of("Microsoft SQL Server 2022 (stand-in) - 16.0.1000.6 (X64)", 300),
        "@@TEXTSIZE" => Val.Of(2147483647),
        _ => GlobalOther(name, scope),
    };

    // ── Operators ───────────────────────────────────────────────────────────────

    private Val Unary(UnaryExpressionType op, Val v)
    {
        if (op == UnaryExpressionType.Positive) return v;
        if (Types.IsString(v.Type)) v = Values.Convert(v, Types.Float);
        if (v.IsNull) return v;
        try
        {
            return new(op == UnaryExpressionType.Negative
                ? v.Data switch
                {
                    SqlInt32 i => (object)-i, SqlInt64 i => -i, SqlInt16 i => -i, SqlByte b => -new SqlInt16(b.Value),
                    SqlDecimal d => -d, SqlMoney m => -m, SqlDouble d => -d, SqlSingle f => -f,
                    _ => throw Incompatible(v.Type, "-", null),
                }
                : v.Data switch
                {
                    SqlInt32 i => (object)~i, SqlInt64 i => ~i, SqlInt16 i => ~i, SqlByte b => ~b, SqlBoolean b => !b,
                    _ => throw Incompatible(v.Type, "~", null),
                }, v.Data is SqlByte && op == UnaryExpressionType.Negative ? Types.SmallInt : v.Type);
        }
        catch (OverflowException) { throw Errors.Overflow(v.Type.Name); }
    }

    private static TsqlException Incompatible(SqlType a, string op, SqlType? b) => b is null
        ? Errors.Raise(8117, $"Operand data type {a.Name} is invalid for {op} operator.")
        : Errors.Raise(402, $"The data types {a.Name} and {b.Name} are incompatible in the {op} operator.");

    private static string OpName(BinaryExpressionType op) => op switch
    {
        BinaryExpressionType.Add => "add", BinaryExpressionType.Subtract => "subtract", BinaryExpressionType.Multiply => "multiply",
        BinaryExpressionType.Divide => "divide", BinaryExpressionType.Modulo => "modulo", BinaryExpressionType.BitwiseAnd => "boolean AND",
        BinaryExpressionType.BitwiseOr => "boolean OR", _ => "boolean XOR",
    };

    /// <summary>+ − * / % &amp; | ^ with T-SQL's result types: the operand of higher precedence wins, strings
    /// concatenate, integer division truncates, decimals follow SQL Server's precision and scale rules.</summary>
    public Val Arithmetic(BinaryExpressionType op, Val a, Val b)
    {
        if (a.Type == Types.Null) a = Val.Null(b.Type);
        if (b.Type == Types.Null) b = Val.Null(a.Type);
        if (Types.IsString(a.Type) && Types.IsString(b.Type))
        {
            if (op != BinaryExpressionType.Add) throw Incompatible(a.Type, OpName(op), b.Type);
            bool unicode = Types.IsUnicode(a.Type) || Types.IsUnicode(b.Type);
            int cap = unicode ? 4000 : 8000;
            int len = a.Type.Length < 0 || b.Type.Length < 0 ? -1 : Math.Min(cap, a.Type.Length + b.Type.Length);
            var t = new SqlType(unicode ? "nvarchar" : "varchar", len);
            if ((a.IsNull || b.IsNull) && Session.ConcatNullYieldsNull) return Val.Null(t);
            return new(new SqlString(Values.ToText(a) + Values.ToText(b)), t);
        }
        var hi = Types.Rank(a.Type) >= Types.Rank(b.Type) ? a.Type : b.Type;
        if (Types.IsBinary(hi) || hi.Name is "uniqueidentifier" or "xml" or "sql_variant" || Types.IsString(hi))
            throw Incompatible(a.Type, OpName(op), b.Type);
        if (Types.IsDate(hi))
            return DateArithmetic(op, a, b, hi);
        bool bitwise = op is BinaryExpressionType.BitwiseAnd or BinaryExpressionType.BitwiseOr or BinaryExpressionType.BitwiseXor;
        if (bitwise && !(Types.IsInteger(a.Type) || Types.IsString(a.Type)) | !(Types.IsInteger(b.Type) || Types.IsString(b.Type)))
            throw Incompatible(a.Type, OpName(op), b.Type);
        if (hi.Name == "bit" && !bitwise) hi = Types.Int;
        if (Types.IsInteger(hi)) hi = new(hi.Name);
        Val x, y;
        if (hi.Name is "numeric" or "decimal")
        {
            SqlType ta = Operand(a.Type), tb = Operand(b.Type);
            hi = DecimalResult(op, ta, tb);
            x = Values.Convert(a, ta);
            y = Values.Convert(b, tb);
        }
        else
        {
            x = Values.Convert(a, hi);
            y = Values.Convert(b, hi);
        }
        if (x.IsNull || y.IsNull) return Val.Null(hi);
        try
        {
            object r = (x.Data, y.Data) switch
            {
                (SqlInt32 p, SqlInt32 q) => Int(op, p, q),
                (SqlInt64 p, SqlInt64 q) => Int(op, p, q),
                (SqlInt16 p, SqlInt16 q) => Int(op, p, q),
                (SqlByte p, SqlByte q) => Int(op, p, q),
                (SqlBoolean p, SqlBoolean q) => op switch { BinaryExpressionType.BitwiseAnd => p & q, BinaryExpressionType.BitwiseOr => p | q, _ => p ^ q },
                (SqlDecimal p, SqlDecimal q) => Values.Fit(op switch
                {
                    BinaryExpressionType.Add => p + q, BinaryExpressionType.Subtract => p - q, BinaryExpressionType.Multiply => p * q,
                    BinaryExpressionType.Divide => q.ToDouble() == 0 ? throw new DivideByZeroException() : p / q,
                    BinaryExpressionType.Modulo => q.ToDouble() == 0 ? throw new DivideByZeroException() : p - SqlDecimal.Truncate(p / q, 0) * q,
                    _ => throw Incompatible(a.Type, OpName(op), b.Type),
                }, hi),
                (SqlMoney p, SqlMoney q) => op switch
                {
                    BinaryExpressionType.Add => p + q, BinaryExpressionType.Subtract => p - q, BinaryExpressionType.Multiply => p * q,
                    BinaryExpressionType.Divide => q.Value == 0 ? throw new DivideByZeroException() : new SqlMoney(Math.Round(p.Value / q.Value, 4)),
                    BinaryExpressionType.Modulo => q.Value == 0 ? throw new DivideByZeroException() : new SqlMoney(p.Value % q.Value),
                    _ => throw Incompatible(a.Type, OpName(op), b.Type),
                },
                (SqlDouble p, SqlDouble q) => Float(op, p.Value, q.Value, a, b),
                (SqlSingle p, SqlSingle q) => new SqlSingle((float)((SqlDouble)Float(op, p.Value, q.Value, a, b)).Value),
                _ => throw Incompatible(a.Type, OpName(op), b.Type),
            };
            return new(r, hi);
        }
        catch (DivideByZeroException) { throw Errors.DivideByZero(); }
        catch (OverflowException) { throw Errors.Overflow(hi.Name); }
    }

    /// <summary>The decimal type an operand takes part in decimal arithmetic with.</summary>
    private static SqlType Operand(SqlType t) => Types.IsExact(t) ? Types.AsNumeric(t) : Types.Numeric(38, 10);

    private object Float(BinaryExpressionType op, double p, double q, Val a, Val b)
    {
        double r = op switch
        {
            BinaryExpressionType.Add => p + q, BinaryExpressionType.Subtract => p - q, BinaryExpressionType.Multiply => p * q,
            BinaryExpressionType.Divide => q == 0 ? throw new DivideByZeroException() : p / q,
            _ => throw Incompatible(a.Type, OpName(op), b.Type),
        };
        return double.IsInfinity(r) ? throw new OverflowException() : new SqlDouble(r);
    }

    private static object Int(BinaryExpressionType op, SqlInt64 p, SqlInt64 q) => op switch
    {
        BinaryExpressionType.Add => p + q, BinaryExpressionType.Subtract => p - q, BinaryExpressionType.Multiply => p * q,
        BinaryExpressionType.Divide => p / q, BinaryExpressionType.Modulo => p % q,
        BinaryExpressionType.BitwiseAnd => p & q, BinaryExpressionType.BitwiseOr => p | q, _ => p ^ q,
    };

    private static object Int(BinaryExpressionType op, SqlInt32 p, SqlInt32 q) => op switch
    {
        BinaryExpressionType.Add => p + q, BinaryExpressionType.Subtract => p - q, BinaryExpressionType.Multiply => p * q,
        BinaryExpressionType.Divide => p / q, BinaryExpressionType.Modulo => p % q,
        BinaryExpressionType.BitwiseAnd => p & q, BinaryExpressionType.BitwiseOr => p | q, _ => p ^ q,
    };

    private static object Int(BinaryExpressionType op, SqlInt16 p, SqlInt16 q) => op switch
    {
        BinaryExpressionType.Add => p + q, BinaryExpressionType.Subtract => p - q, BinaryExpressionType.Multiply => p * q,
        BinaryExpressionType.Divide => p / q, BinaryExpressionType.Modulo => p % q,
        BinaryExpressionType.BitwiseAnd => p & q, BinaryExpressionType.BitwiseOr => p | q, _ => p ^ q,
    };

    private static object Int(BinaryExpressionType op, SqlByte p, SqlByte q) => op switch
    {
        BinaryExpressionType.Add => p + q, BinaryExpressionType.Subtract => p - q, BinaryExpressionType.Multiply => p * q,
        BinaryExpressionType.Divide => p / q, BinaryExpressionType.Modulo => p % q,
        BinaryExpressionType.BitwiseAnd => p & q, BinaryExpressionType.BitwiseOr => p | q, _ => p ^ q,
    };

    /// <summary>SQL Server's precision and scale of a decimal operation, capped at 38 keeping at least 6 decimals.</summary>
    private static SqlType DecimalResult(BinaryExpressionType op, SqlType a, SqlType b)
    {
        int p1 = a.Precision, s1 = a.Scale, p2 = b.Precision, s2 = b.Scale, p, s;
        switch (op)
        {
            case BinaryExpressionType.Multiply: p = p1 + p2 + 1; s = s1 + s2; break;
            case BinaryExpressionType.Divide: s = Math.Max(6, s1 + p2 + 1); p = p1 - s1 + s2 + s; break;
            case BinaryExpressionType.Modulo: s = Math.Max(s1, s2); p = Math.Min(p1 - s1, p2 - s2) + s; break;
            default: s = Math.Max(s1, s2); p = Math.Max(p1 - s1, p2 - s2) + s + 1; break;
        }
        if (p > 38)
        {
            s = Math.Max(38 - (p - s), Math.Min(s, 6));
            p = 38;
        }
        return Types.Numeric(p, s);
    }

    private static Val DateArithmetic(BinaryExpressionType op, Val a, Val b, SqlType hi)
    {
        if (hi.Name is not ("datetime" or "smalldatetime") || op is not (BinaryExpressionType.Add or BinaryExpressionType.Subtract))
            throw Incompatible(a.Type, OpName(op), b.Type);
        var x = Values.Convert(a, Types.DateTime);
        var y = Values.Convert(b, Types.DateTime);
        if (x.IsNull || y.IsNull) return Val.Null(hi);
        var baseDay = new DateTime(1900, 1, 1);
        var t = ((SqlDateTime)x.Data!).Value - baseDay;
        var u = ((SqlDateTime)y.Data!).Value - baseDay;
        return Values.Convert(new(new SqlDateTime(baseDay + (op == BinaryExpressionType.Add ? t + u : t - u)), Types.DateTime), hi);
    }

    // ── Predicates ──────────────────────────────────────────────────────────────

    /// <summary>The truth of a predicate: True, False or Null (unknown).</summary>
    public SqlBoolean Test(BooleanExpression b, Scope scope, IRowSource? row = null)
    {
        switch (b)
        {
            case BooleanComparisonExpression c:
                return Compare(c.ComparisonType, Eval(c.FirstExpression, scope, row), Eval(c.SecondExpression, scope, row));
            case BooleanBinaryExpression bb:
            {
                var x = Test(bb.FirstExpression, scope, row);
                if (bb.BinaryExpressionType == BooleanBinaryExpressionType.And)
                    return x.IsFalse ? SqlBoolean.False : x & Test(bb.SecondExpression, scope, row);
                return x.IsTrue ? SqlBoolean.True : x | Test(bb.SecondExpression, scope, row);
            }
            case BooleanNotExpression n: return !Test(n.Expression, scope, row);
            case BooleanParenthesisExpression p: return Test(p.Expression, scope, row);
            case BooleanIsNullExpression n: return new SqlBoolean(Eval(n.Expression, scope, row).IsNull != n.IsNot);
            case BooleanTernaryExpression t:
            {
                var v = Eval(t.FirstExpression, scope, row);
                var r = Compare(BooleanComparisonType.GreaterThanOrEqualTo, v, Eval(t.SecondExpression, scope, row))
                        & Compare(BooleanComparisonType.LessThanOrEqualTo, v, Eval(t.ThirdExpression, scope, row));
                return t.TernaryExpressionType == BooleanTernaryExpressionType.NotBetween ? !r : r;
            }
            case InPredicate i:
            {
                var v = Eval(i.Expression, scope, row);
                IEnumerable<Val> list = i.Subquery is not null
                    ? Query(i.Subquery.QueryExpression, scope, row) is var rs ? rs.Rows.Select(r => new Val(r[0], rs.Columns[0].Type)) : []
                    : i.Values.Select(x => Eval(x, scope, row));
                var result = SqlBoolean.False;
                foreach (var x in list)
                {
                    result |= Compare(BooleanComparisonType.Equals, v, x);
                    if (result.IsTrue) break;
                }
                return i.NotDefined ? !result : result;
            }
            case ExistsPredicate e:
                return new SqlBoolean(Query(e.Subquery.QueryExpression, scope, row).Rows.Count > 0);
            case LikePredicate l:
            {
                var v = Eval(l.FirstExpression, scope, row);
                var pattern = Eval(l.SecondExpression, scope, row);
                var escape = l.EscapeExpression is null ? null : Values.ToText(Eval(l.EscapeExpression, scope, row));
                if (v.IsNull || pattern.IsNull) return SqlBoolean.Null;
                bool m = Like(Values.ToText(Values.Convert(v, Types.NVarChar(-1))), Values.ToText(pattern), escape);
                return new SqlBoolean(m != l.NotDefined);
            }
            default:
                throw Errors.NotSupported(b);
        }
    }

    /// <summary>A comparison in the operands' common type; NULL gives unknown (with ANSI_NULLS OFF, = NULL is a test for NULL).</summary>
    public SqlBoolean Compare(BooleanComparisonType op, Val a, Val b)
    {
        if (a.IsNull || b.IsNull)
        {
            if (!Session.AnsiNulls && op is BooleanComparisonType.Equals or BooleanComparisonType.NotEqualToBrackets or BooleanComparisonType.NotEqualToExclamation)
                return new SqlBoolean((a.IsNull && b.IsNull) == (op == BooleanComparisonType.Equals));
            return SqlBoolean.Null;
        }
        int c = Values.Compare(a, b)!.Value;
        return new SqlBoolean(op switch
        {
            BooleanComparisonType.Equals => c == 0,
            BooleanComparisonType.NotEqualToBrackets or BooleanComparisonType.NotEqualToExclamation => c != 0,
            BooleanComparisonType.GreaterThan => c > 0,
            BooleanComparisonType.LessThan => c < 0,
            BooleanComparisonType.GreaterThanOrEqualTo or BooleanComparisonType.NotLessThan => c >= 0,
            BooleanComparisonType.LessThanOrEqualTo or BooleanComparisonType.NotGreaterThan => c <= 0,
            _ => throw Errors.NotSupported("the comparison " + op),
        });
    }

    /// <summary>LIKE with %, _, [set], [^set] and an ESCAPE character; case-insensitive, trailing blanks of the value ignored.</summary>
    public static bool Like(string value, string pattern, string? escape)
    {
        var sb = new StringBuilder("^");
        for (int i = 0; i < pattern.Length; i++)
        {
            char ch = pattern[i];
            if (escape is { Length: > 0 } && ch == escape[0] && i + 1 < pattern.Length) { sb.Append(Regex.Escape(pattern[++i].ToString())); continue; }
            switch (ch)
            {
                case '%': sb.Append(".*"); break;
                case '_': sb.Append('.'); break;
                case '[':
                    int end = pattern.IndexOf(']', i + 1);
                    if (end < 0) { sb.Append(@"\["); break; }
                    var set = pattern[(i + 1)..end];
                    sb.Append('[').Append(set.StartsWith('^') ? "^" + Regex.Escape(set[1..]).Replace(@"\-", "-") : Regex.Escape(set).Replace(@"\-", "-")).Append(']');
                    i = end;
                    break;
                default: sb.Append(Regex.Escape(ch.ToString())); break;
            }
        }
        // Matching here is always case-insensitive and culture-invariant. In SQL Server, whether
        // LIKE ignores case depends on the collation of its operands, so under a case-sensitive
        // collation 'abc' LIKE 'A%' is false there but true in this stub.
        return Regex.IsMatch(value.TrimEnd(' '), sb.Append(@" *$").ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
    }
}
