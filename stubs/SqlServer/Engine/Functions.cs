// Stand-in for SQL Server: the built-in scalar functions of the engine (string, number, date, error and session
// functions); catalog, transaction, cursor and user functions go to the relational part (CallOther).
using System.Data.SqlTypes;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

public sealed partial class Executor
{
    private Val Call(FunctionCall f, Scope scope, IRowSource? row)
    {
        string name = f.FunctionName.Value.ToUpperInvariant();
        if (f.CallTarget is null && Builtin(name, f.Parameters, scope, row) is { } v) return v;
        var args = f.Parameters.Select(p => Eval(p, scope, row)).ToArray();
        return CallOther(name, f, args, scope);
    }

    /// <summary>A built-in function's value, or null when the name is not one the core knows.</summary>
    private Val? Builtin(string name, IList<ScalarExpression> ps, Scope scope, IRowSource? row)
    {
        Val A(int i) => Eval(ps[i], scope, row);
        int I(int i) => ToInt(A(i));
        bool AnyNull(params Val[] vs) => vs.Any(v => v.IsNull);
        Val Str(string? s, SqlType like) => new(s is null ? null : (object)new SqlString(s), Types.IsString(like) ? like with { Length = like.Length < 0 ? -1 : Math.Max(like.Length, 1) } : Types.NVarChar(4000));
        var err = CaughtError;
        var now = DateTime.Now;
        switch (name)
        {
            // session and error state
            case "ROWCOUNT_BIG": return Val.Of(Session.RowCount);
            case "ERROR_NUMBER": return new(err is null ? null : new SqlInt32(err.Number), Types.Int);
            case "ERROR_SEVERITY": return new(err is null ? null : new SqlInt32(err.Class), Types.Int);
            case "ERROR_STATE": return new(err is null ? null : new SqlInt32(err.State), Types.Int);
            case "ERROR_LINE": return new(err is null ? null : new SqlInt32(err.Line), Types.Int);
            case "ERROR_MESSAGE": return Val.Of(err?.Message, 4000);
            case "ERROR_PROCEDURE": return Val.Of(string.IsNullOrEmpty(err?.Procedure) ? null : err.Procedure, 128);
            case "DB_NAME" when ps.Count == 0: return Val.Of(Session.Database, 128);
            // This always gives sa, whatever the login; SQL Server returns the name of the current
            // login.
            case "SUSER_SNAME" or "SUSER_NAME" or "SYSTEM_USER" or "ORIGINAL_LOGIN": return Val.Of("sa", 128);
            // This always gives dbo, and USER_NAME ignores any user id passed; SQL Server returns
            // the current database user, or the user with that id.
            case "USER_NAME" or "CURRENT_USER" or "SESSION_USER" or "USER": return Val.Of("dbo", 128);
            case "NEWID": return new(new SqlGuid(Guid.NewGuid()), Types.Guid);
            // null handling
            case "ISNULL":
            {
                var a = A(0);
                return a.IsNull ? Values.Convert(A(1), a.Type) : a;
            }
            // strings
            case "LEN":
            {
                var a = A(0);
                return a.IsNull ? Val.Null(Types.Int) : Val.Of(Values.ToText(a).TrimEnd(' ').Length);
            }
            case "UPPER" or "LOWER" or "LTRIM" or "RTRIM" or "TRIM" or "REVERSE":
            {
                var a = A(0);
                if (a.IsNull) return Str(null, a.Type);
                var s = Values.ToText(a);
                return Str(name switch
                {
                    "UPPER" => s.ToUpperInvariant(), "LOWER" => s.ToLowerInvariant(), "LTRIM" => s.TrimStart(' '), "RTRIM" => s.TrimEnd(' '),
                    "TRIM" => s.Trim(' '), _ => new string(s.Reverse().ToArray()),
                }, a.Type);
            }
            case "SUBSTRING" or "LEFT" or "RIGHT":
            {
                var a = A(0);
                var n = name == "SUBSTRING" ? [A(1), A(2)] : new[] { A(1) };
                if (a.IsNull || AnyNull(n)) return Str(null, a.Type);
                var s = Values.ToText(a);
                // A negative length gives an empty string here, while SQL Server raises an invalid
                // length error for a negative length in LEFT or RIGHT.
                if (name == "LEFT") return Str(s[..Math.Clamp(ToInt(n[0]), 0, s.Length)], a.Type);
                if (name == "RIGHT") return Str(s[(s.Length - Math.Clamp(ToInt(n[0]), 0, s.Length))..], a.Type);
                int start = ToInt(n[0]), len = ToInt(n[1]);
                if (len < 0) throw Errors.Raise(537, "Invalid length parameter passed to the LEFT or SUBSTRING function.");
                int from = Math.Max(start, 1), to = Math.Min((long)start + len, s.Length + 1) is var e ? (int)e : 0;
                return Str(to > from ? s[(from - 1)..(to - 1)] : "", a.Type);
            }
            case "REPLACE":
            {
                var a = A(0);
                Val f = A(1), r = A(2);
                if (AnyNull(a, f, r)) return Str(null, a.Type);
                var find = Values.ToText(f);
                var s = Values.ToText(a);
                return Str(find.Length == 0 ? s : s.Replace(find, Values.ToText(r), StringComparison.OrdinalIgnoreCase), Types.NVarChar(-1) with { Name = Types.IsUnicode(a.Type) ? "nvarchar" : "varchar", Length = a.Type.Length < 0 ? -1 : 8000 });
            }
            case "CHARINDEX":
            {
                Val f = A(0), a = A(1);
                if (AnyNull(f, a)) return Val.Null(Types.Int);
                int start = ps.Count > 2 ? Math.Max(I(2), 1) : 1;
                var s = Values.ToText(a);
                return Val.Of(start > s.Length ? 0 : s.IndexOf(Values.ToText(f), start - 1, StringComparison.OrdinalIgnoreCase) + 1);
            }
            case "CONCAT":
            {
                var vs = ps.Select((_, i) => A(i)).ToList();
                return new(new SqlString(string.Concat(vs.Select(v => Values.ToText(v)))), vs.Any(v => Types.IsUnicode(v.Type)) ? Types.NVarChar(4000) : Types.VarChar(8000));
            }
            // numbers
            case "POWER":
            {
                Val a = A(0), b = A(1);
                if (AnyNull(a, b)) return Val.Null(Types.Float);
                var r = new Val(new SqlDouble(Math.Pow(Values.ToDouble(Values.Convert(a, Types.Float)), Values.ToDouble(Values.Convert(b, Types.Float)))), Types.Float);
                return Types.IsExact(a.Type) ? Values.Convert(r, Types.IsInteger(a.Type) ? (a.Type.Name == "bigint" ? Types.BigInt : Types.Int) : a.Type) : r;
            }
            case "ABS" or "CEILING" or "FLOOR" or "SIGN":
            {
                var a = A(0);
                if (a.IsNull) return a;
                if (Types.IsString(a.Type)) a = Values.Convert(a, Types.Float);
                if (a.Data is SqlDouble or SqlSingle)
                {
                    double d = Values.ToDouble(a);
                    return Values.Convert(new(new SqlDouble(name switch { "ABS" => Math.Abs(d), "CEILING" => Math.Ceiling(d), "FLOOR" => Math.Floor(d), _ => Math.Sign(d) }), Types.Float), a.Type);
                }
                var m = Values.ToDecimal(a);
                var r = name switch { "ABS" => SqlDecimal.Abs(m), "CEILING" => SqlDecimal.Ceiling(m), "FLOOR" => SqlDecimal.Floor(m), _ => new SqlDecimal(SqlDecimal.Sign(m).Value) };
                var t = a.Type.Name is "numeric" or "decimal" && name != "ABS" ? a.Type with { Scale = 0, Precision = (byte)Math.Max(1, a.Type.Precision - a.Type.Scale + (name == "SIGN" ? 0 : 1)) } : a.Type;
                try { return Values.Convert(new(r, Types.Numeric(38, Math.Min((int)r.Scale, 38))), a.Type.Name == "bit" ? Types.Int : t); }
                catch (TsqlException) when (name == "ABS") { throw Errors.Overflow(a.Type.Name); }
            }
            case "ROUND":
            {
                var a = A(0);
                var d = A(1);
                if (AnyNull(a, d)) return a;
                int places = ToInt(d);
                bool truncate = ps.Count > 2 && I(2) != 0;
                if (a.Data is SqlDouble or SqlSingle)
                {
                    double x = Values.ToDouble(a), f = Math.Pow(10, places);
                    return Values.Convert(new(new SqlDouble(truncate ? Math.Truncate(x * f) / f : Math.Round(x * f, MidpointRounding.AwayFromZero) / f), Types.Float), a.Type);
                }
                var m = Values.ToDecimal(a);
                var r = truncate ? SqlDecimal.Truncate(m, places) : SqlDecimal.Round(m, places);
                return Values.Convert(new(r, Types.Numeric(38, r.Scale)), a.Type.Name == "bit" ? Types.Int : a.Type);
            }
            // dates
            case "GETDATE" or "CURRENT_TIMESTAMP": return new(new SqlDateTime(now), Types.DateTime);
            case "GETUTCDATE": return new(new SqlDateTime(DateTime.UtcNow), Types.DateTime);
            case "SYSDATETIME": return new(now, Types.DateTime2());
            case "SYSUTCDATETIME": return new(DateTime.UtcNow, Types.DateTime2());
            case "SYSDATETIMEOFFSET": return new(DateTimeOffset.Now, new SqlType("datetimeoffset", 0, 0, 7));
            case "YEAR" or "MONTH" or "DAY" or "DATEPART":
            {
                var d = A(name == "DATEPART" ? 1 : 0);
                return d.IsNull ? Val.Null(Types.Int) : Val.Of(DatePart(name == "DATEPART" ? Part(ps[0]) : name.ToLowerInvariant(), Moment(d)));
            }
            case "DATEADD":
            {
                var n = A(1);
                var d = A(2);
                if (AnyNull(n, d)) return Val.Null(d.Type);
                if (Types.IsString(d.Type)) d = Values.Convert(d, Types.DateTime);
                string part = Part(ps[0]);
                long k = ((SqlInt64)Values.Convert(n, Types.BigInt).Data!).Value;
                var m = Moment(d);
                try
                {
                    m = part switch
                    {
                        "year" or "yy" or "yyyy" => m.AddYears((int)k), "quarter" or "qq" or "q" => m.AddMonths((int)k * 3),
                        "month" or "mm" or "m" => m.AddMonths((int)k), "day" or "dd" or "d" or "dayofyear" or "dy" or "y" or "weekday" or "dw" or "w" => m.AddDays(k),
                        "week" or "wk" or "ww" => m.AddDays(7 * k), "hour" or "hh" => m.AddHours(k), "minute" or "mi" or "n" => m.AddMinutes(k),
                        "second" or "ss" or "s" => m.AddSeconds(k), "millisecond" or "ms" => m.AddMilliseconds(k),
                        _ => throw Errors.Raise(155, $"'{part}' is not a recognized dateadd option.", 1, 15),
                    };
                }
                catch (ArgumentOutOfRangeException) { throw Errors.Raise(517, "Adding a value to a 'datetime' column caused an overflow."); }
                return Values.Convert(new(m, Types.DateTime2()), d.Type);
            }
            case "DATEDIFF":
            {
                Val a = A(1), b = A(2);
                if (AnyNull(a, b)) return Val.Null(Types.Int);
                DateTime x = Moment(a), y = Moment(b);
                string part = Part(ps[0]);
                long diff = part switch
                {
                    "year" or "yy" or "yyyy" => y.Year - x.Year, "quarter" or "qq" or "q" => (y.Year - x.Year) * 4 + (y.Month - 1) / 3 - (x.Month - 1) / 3,
                    "month" or "mm" or "m" => (y.Year - x.Year) * 12 + y.Month - x.Month,
                    "day" or "dd" or "d" or "dayofyear" or "dy" or "y" => (long)(y.Date - x.Date).TotalDays,
                    "week" or "wk" or "ww" => (long)((y.Date.AddDays(-(int)y.DayOfWeek) - x.Date.AddDays(-(int)x.DayOfWeek)).TotalDays / 7),
                    "hour" or "hh" => (long)(Trunc(y, TimeSpan.TicksPerHour) - Trunc(x, TimeSpan.TicksPerHour)) / TimeSpan.TicksPerHour,
                    "minute" or "mi" or "n" => (Trunc(y, TimeSpan.TicksPerMinute) - Trunc(x, TimeSpan.TicksPerMinute)) / TimeSpan.TicksPerMinute,
                    "second" or "ss" or "s" => (Trunc(y, TimeSpan.TicksPerSecond) - Trunc(x, TimeSpan.TicksPerSecond)) / TimeSpan.TicksPerSecond,
                    "millisecond" or "ms" => (Trunc(y, TimeSpan.TicksPerMillisecond) - Trunc(x, TimeSpan.TicksPerMillisecond)) / TimeSpan.TicksPerMillisecond,
                    _ => throw Errors.Raise(155, $"'{part}' is not a recognized datediff option.", 1, 15),
                };
                if (diff is > int.MaxValue or < int.MinValue)
                    throw Errors.Raise(535, "The datediff function resulted in an overflow. The number of dateparts separating two date/time instances is too large. Try to use datediff with a less precise datepart.");
                return Val.Of((int)diff);
            }
            default:
                return null;
        }
    }

    private static long Trunc(DateTime d, long unit) => d.Ticks / unit * unit;

    /// <summary>A date part argument: written as a bare word (parsed as a column name) or a string.</summary>
    private string Part(ScalarExpression e) => (e switch
    {
        ColumnReferenceExpression c => c.MultiPartIdentifier.Identifiers[^1].Value,
        IdentifierLiteral i => i.Value,
        _ => Values.ToText(Eval(e, new Scope())),
    }).ToLowerInvariant();

    private static DateTime Moment(Val v) => Values.Convert(v.Data is SqlString ? Values.Convert(v, Types.DateTime2()) : v, Types.DateTime2()).Data is DateTime d ? d : DateTime.MinValue;

    /// <summary>
    /// Here weekday always counts Sunday as 1 and week numbers always start weeks on Sunday,
    /// whatever SET DATEFIRST says; SQL Server follows the session's DATEFIRST setting for both.
    /// </summary>
    private static int DatePart(string part, DateTime m) => part switch
    {
        "year" or "yy" or "yyyy" => m.Year, "quarter" or "qq" or "q" => (m.Month - 1) / 3 + 1, "month" or "mm" or "m" => m.Month,
        "dayofyear" or "dy" or "y" => m.DayOfYear, "day" or "dd" or "d" => m.Day, "week" or "wk" or "ww" => Inv.Calendar.GetWeekOfYear(m, System.Globalization.CalendarWeekRule.FirstDay, DayOfWeek.Sunday),
        "weekday" or "dw" or "w" => (int)m.DayOfWeek + 1, "hour" or "hh" => m.Hour, "minute" or "mi" or "n" => m.Minute, "second" or "ss" or "s" => m.Second,
        "millisecond" or "ms" => m.Millisecond,
        _ => throw Errors.Raise(155, $"'{part}' is not a recognized datepart option.", 1, 15),
    };
}
