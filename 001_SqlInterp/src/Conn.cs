/*
 * Opens a SQL Server connection, runs T-SQL batches on it and sorts everything a batch returns
 * into an outcome. Info messages and rows-affected counts arrive through event handlers into two
 * lists that share the lock on _msgs; RunAsync clears the lists first and reads them after the
 * reader is done. The first result set whose first column is __dbg__ splits the batch: earlier
 * results are user results, its first row becomes a name-keyed readback, and later ones become
 * tables. Sql turns SqlTypes values into T-SQL literals or invariant-culture text and numbers.
 */
using Microsoft.Data.SqlClient;
namespace SqlInterp;

public sealed class Conn : IAsyncDisposable
{
    /// <summary>
    /// Assigned only in OpenAsync and left null until then, so instances are meant to come from
    /// OpenAsync.
    /// </summary>
    public SqlConnection Connection { get; private set; } = null!;
    private readonly List<SqlError> _msgs = new(); // every error and info message of the current batch
    private readonly List<string> _notes = new();   // message text and rows-affected lines, in arrival order

    public static async Task<Conn> OpenAsync(string cs, CancellationToken ct = default)
    {
        var c = new Conn();
        // With this flag set, user errors of severity 16 or lower reach InfoMessage rather than
        // throwing, so a batch keeps running and its errors land in _msgs.
        c.Connection = new SqlConnection(cs) { FireInfoMessageEventOnUserErrors = true };
        // Each error of the event becomes both a raw entry and a formatted note, and _notes is
        // written under the same _msgs lock.
        c.Connection.InfoMessage += (_, e) => { lock (c._msgs) foreach (SqlError i in e.Errors) { c._msgs.Add(i); c._notes.Add(Note(i)); } };
        try { await c.Connection.OpenAsync(ct); }
        catch { await c.Connection.DisposeAsync(); throw; }
        return c;
    }

    private static string Note(SqlError err) =>
        err.Class < 11 ? err.Message : $"Msg {err.Number}, Level {err.Class}, State {err.State}, Line {err.LineNumber}\n{err.Message}";

    /// <summary>Run sql as a batch. Each result becomes a ResultSet; messages and rows-affected counts become notes. Errors at Class>=11 split out.</summary>
    public async Task<BatchOutcome> RunAsync(string sql)
    {
        // Both lists are cleared so that no notes or errors from the previous batch leak into this
        // outcome.
        lock (_msgs) { _msgs.Clear(); _notes.Clear(); }
        var outcome = new BatchOutcome();
        try
        {
            // A timeout of 0 lets the batch run without limit.
            using var cmd = new SqlCommand(sql, Connection) { CommandTimeout = 0 };
            // A count of 1 gives the singular form, and 3 gives "(3 rows affected)".
            cmd.StatementCompleted += (_, e) => { lock (_msgs) _notes.Add(e.RecordCount == 1 ? "(1 row affected)" : $"({e.RecordCount} rows affected)"); };
            await using var r = await cmd.ExecuteReaderAsync();
            bool readbackSeen = false;
            do
            {
                // In a do-while, continue jumps to NextResultAsync, so a result with no columns is
                // skipped rather than ending the loop.
                if (r.FieldCount == 0) continue;
                string[] cols = Enumerable.Range(0, r.FieldCount).Select(r.GetName).ToArray();
                string[] types = Enumerable.Range(0, r.FieldCount).Select(i => r.GetDataTypeName(i).ToLowerInvariant()).ToArray();
                // readback: first result whose first column is named __dbg__
                if (!readbackSeen && cols[0] == "__dbg__")
                    lock (_msgs) outcome.UserNotes = _notes.Count;
                var rows = new List<object?[]>();
                while (await r.ReadAsync())
                {
                    var row = new object?[r.FieldCount];
                    for (int i = 0; i < row.Length; i++)
                    {
                        // GetSqlValue yields SqlTypes values, and both DBNull and a SqlType whose
                        // IsNull is true become plain null, which Literal and Format render as
                        // NULL.
                        var v = r.GetSqlValue(i);
                        row[i] = v is DBNull or null || (v is System.Data.SqlTypes.INullable n && n.IsNull) ? null : v;
                    }
                    rows.Add(row);
                }
                var rs = new ResultSet(cols, types, rows);
                // readbackSeen changes only inside this branch, so this test agrees with the
                // earlier one for the same result.
                if (!readbackSeen && cols[0] == "__dbg__")
                {
                    readbackSeen = true;
                    outcome.Readback = new(StringComparer.OrdinalIgnoreCase);
                    // Readback lookups ignore case, each entry pairs a first-row value with its
                    // lowercased type name, and a repeated column name keeps the later value.
                    for (int i = 0; i < cols.Length; i++) outcome.Readback[cols[i]] = (rows[0][i], types[i]);
                }
                else if (readbackSeen)
                    outcome.Tables.Add(rs);
                else
                    outcome.UserResults.Add(rs);
            } while (await r.NextResultAsync());
        }
        catch (SqlException ex)
        {
            // Errors that do throw are recorded like event messages, and results read before the
            // failure stay in the outcome.
            lock (_msgs) foreach (SqlError e in ex.Errors) { _msgs.Add(e); _notes.Add(Note(e)); }
        }
        lock (_msgs)
        {
            // Class 11 and above counts as an error; lower classes keep only their message text.
            foreach (SqlError e in _msgs)
                if (e.Class >= 11) outcome.Errors.Add(e);
                else outcome.Messages.Add(e.Message);
            outcome.Notes.AddRange(_notes);
            // Without a readback, every note is counted as user output.
            if (outcome.Readback is null) outcome.UserNotes = outcome.Notes.Count;
        }
        return outcome;
    }

    /// <summary>First cell of the first user result, or null.</summary>
    public async Task<object?> ScalarAsync(string sql)
    {
        var o = await RunAsync(sql);
        // Gives null when there is no user result or it has no rows; errors are not thrown here
        // and are dropped along with the outcome.
        return o.UserResults.FirstOrDefault()?.Rows.FirstOrDefault()?[0];
    }

    public ValueTask DisposeAsync() => Connection.DisposeAsync();
}

/// <summary>T-SQL literal formatting and plain-text conversion of server values.</summary>
public static class Sql
{
    /// <summary>
    /// The invariant culture keeps "." as the decimal separator and fixed date digits whatever the
    /// machine locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>Formats a value as a T-SQL literal; type selects the money, smalldatetime and date forms.</summary>
    public static string Literal(object? v, string type) => v is null ? "NULL" : (type = type.ToLowerInvariant()) switch
    {
        _ when v is System.Data.SqlTypes.SqlBoolean b => b.Value ? "CAST(1 AS bit)" : "CAST(0 AS bit)",
        _ when v is System.Data.SqlTypes.SqlByte or System.Data.SqlTypes.SqlInt16 or System.Data.SqlTypes.SqlInt32 => Format(v),
        _ when v is System.Data.SqlTypes.SqlInt64 i => "CAST(" + i.Value.ToString(Inv) + " AS bigint)",
        _ when v is System.Data.SqlTypes.SqlDecimal d => d.ToString()!,
        _ when v is System.Data.SqlTypes.SqlMoney m => $"CAST({m.Value.ToString(Inv)} AS {(type == "smallmoney" ? "smallmoney" : "money")})",
        _ when v is System.Data.SqlTypes.SqlDouble f => "CAST(" + f.Value.ToString("E16", Inv) + " AS float)",
        _ when v is System.Data.SqlTypes.SqlSingle s => "CAST(" + s.Value.ToString("E8", Inv) + " AS real)",
        _ when v is System.Data.SqlTypes.SqlString str => "N'" + str.Value.Replace("'", "''") + "'",
        _ when v is System.Data.SqlTypes.SqlGuid g => $"CAST('{g.Value}' AS uniqueidentifier)",
        _ when v is System.Data.SqlTypes.SqlBinary bin => "0x" + Convert.ToHexString(bin.Value),
        _ when v is System.Data.SqlTypes.SqlXml x => "CAST(N'" + x.Value.Replace("'", "''") + "' AS xml)",
        _ when v is System.Data.SqlTypes.SqlDateTime dt => $"CONVERT({(type == "smalldatetime" ? "smalldatetime" : "datetime")}, '{dt.Value.ToString("yyyy-MM-ddTHH:mm:ss.fff", Inv)}', 126)",
        _ when v is DateTime dt && type == "date" => "CONVERT(date, '" + dt.ToString("yyyy-MM-dd", Inv) + "', 23)",
        _ when v is DateTime dt => "CONVERT(datetime2(7), '" + dt.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", Inv) + "', 126)",
        _ when v is TimeSpan ts => "CAST('" + ts.ToString(@"hh\:mm\:ss\.fffffff", Inv) + "' AS time(7))",
        _ when v is DateTimeOffset o => "CAST('" + o.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz", Inv) + "' AS datetimeoffset(7))",
        _ => throw new NotSupportedException($"no literal for {type} ({v.GetType().Name})"),
    };

    /// <summary>
    /// Floating values use round-trip "R" text, and SqlDateTime is padded to seven fraction digits;
    /// types without a case fall back to Convert.ToString.
    /// </summary>
    public static string Format(object? v) => v switch
    {
        null => "NULL",
        System.Data.SqlTypes.SqlByte i => i.Value.ToString(Inv),
        System.Data.SqlTypes.SqlInt16 i => i.Value.ToString(Inv),
        System.Data.SqlTypes.SqlInt32 i => i.Value.ToString(Inv),
        System.Data.SqlTypes.SqlInt64 i => i.Value.ToString(Inv),
        System.Data.SqlTypes.SqlMoney m => m.Value.ToString(Inv),
        System.Data.SqlTypes.SqlDouble d => d.Value.ToString("R", Inv),
        System.Data.SqlTypes.SqlSingle f => f.Value.ToString("R", Inv),
        System.Data.SqlTypes.SqlBinary b => "0x" + Convert.ToHexString(b.Value),
        System.Data.SqlTypes.SqlDateTime dt => dt.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", Inv),
        DateTime d => d.ToString("O", Inv),
        DateTimeOffset o => o.ToString("O", Inv),
        TimeSpan t => t.ToString("c", Inv),
        System.Data.SqlTypes.SqlXml x => x.Value,
        _ => Convert.ToString(v, Inv) ?? "",
    };

    /// <summary>
    /// Parsing goes through Format text: SqlInt16 7 gives "7" and then 7, while a float such as 2.5
    /// throws FormatException.
    /// </summary>
    public static int ToInt(object? v) => v is null ? 0 : int.Parse(Format(v), Inv);
    public static long ToLong(object? v) => v is null ? 0 : long.Parse(Format(v), Inv);
    public static decimal ToDecimal(object? v) => decimal.Parse(Format(v), Inv);
}
