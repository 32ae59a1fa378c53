// Stand-in for SQL Server: turns what the engine reports while a batch runs into TDS tokens
// (COLMETADATA, ROW, DONE/DONEINPROC/DONEPROC, INFO, ERROR, ENVCHANGE, RETURNSTATUS).
using System.Text;

namespace SqlServerStandIn.Tds;

/// <summary>
/// Buffers the tokens of one reply. Each Done is held in _pending and written with DONE_MORE only
/// once another token follows, so Finish can close the reply with a final DONE without it, or with
/// RETURNSTATUS and DONEPROC for RPC, or with DONE_ATTN.
/// </summary>
internal sealed class TokenSink : IBatchSink
{
    private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttn = 0x20;
    private const byte TokDone = 0xFD, TokDoneProc = 0xFE, TokDoneInProc = 0xFF;

    private readonly MemoryStream _buffer = new();
    private readonly BinaryWriter _w;
    private readonly bool _rpc;
    private SqlType[] _types = [];
    private bool _error, _resultSet;
    // The last DONE waits until something follows it: then it gets DONE_MORE; the final one goes out without.
    private (byte Token, ushort Status, ushort Command, long Count)? _pending;

    /// <param name="rpc">Statements run inside sp_executesql: DONEINPROC each, then RETURNSTATUS and DONEPROC.</param>
    public TokenSink(bool rpc)
    {
        _rpc = rpc;
        _w = new BinaryWriter(_buffer, Encoding.Unicode);
    }

    public void Columns(IReadOnlyList<ResultColumn> columns)
    {
        Flush();
        _types = [.. columns.Select(c => TdsTypes.Normalize(c.Type))];
        if (columns.Count == 0) return;
        _resultSet = true;
        _w.Write((byte)0x81);
        _w.Write((ushort)columns.Count);
        for (int i = 0; i < columns.Count; i++)
        {
            _w.Write(0);                                          // user type
            _w.Write((ushort)(columns[i].Nullable ? 0x09 : 0x08)); // nullable, updatable unknown
            TdsTypes.WriteTypeInfo(_w, _types[i]);
            BVarChar(columns[i].Name);
        }
    }

    public void Row(object?[] values)
    {
        Flush();
        _w.Write((byte)0xD1);
        for (int i = 0; i < _types.Length; i++) TdsTypes.WriteValue(_w, _types[i], i < values.Length ? values[i] : null);
    }

    public void Done(long? rowCount, bool inProc = false)
    {
        Flush();
        ushort status = (ushort)((rowCount is null ? 0 : DoneCount) | (_error ? DoneError : 0));
        _pending = (inProc || _rpc ? TokDoneInProc : TokDone, status, (ushort)(_resultSet ? 0xC1 : 0), rowCount ?? 0);
        _error = _resultSet = false;
    }

    public void Message(int number, byte state, byte @class, string text, string procedure, int line)
    {
        Flush();
        if (@class >= 11) _error = true;
        Token(@class >= 11 ? (byte)0xAA : (byte)0xAB, w =>
        {
            w.Write(number);
            w.Write(state);
            w.Write(@class);
            w.Write((ushort)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
            // Errors and messages name the server SQLSTANDIN here, where SQL Server puts its own
            // server name.
            BVarChar(w, "SQLSTANDIN");
            BVarChar(w, procedure);
            w.Write(line);
        });
    }

    public void DatabaseChanged(string oldDatabase, string newDatabase)
    {
        Flush();
        EnvChange(1, newDatabase, oldDatabase);
    }

    /// <summary>ENVCHANGE with B_VARCHAR values (database 1, packet size 4).</summary>
    public void EnvChange(byte type, string newValue, string oldValue) =>
        Token(0xE3, w => { w.Write(type); BVarChar(w, newValue); BVarChar(w, oldValue); });

    /// <summary>ENVCHANGE with B_VARBYTE values (collation 7, reset-connection acknowledgement 18).</summary>
    public void EnvChange(byte type, byte[] newValue) =>
        Token(0xE3, w => { w.Write(type); w.Write((byte)newValue.Length); w.Write(newValue); w.Write((byte)0); });

    public void LoginAck(string program, byte major, byte minor, ushort build) => Token(0xAD, w =>
    {
        w.Write((byte)1);                         // interface: T-SQL
        w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
        BVarChar(w, program);
        w.Write([major, minor, (byte)(build >> 8), (byte)build]);
    });

    /// <summary>The message's end: the final DONE (DONEPROC after sp_executesql) without DONE_MORE;
    /// after an ATTENTION a DONE with DONE_ATTN.</summary>
    public byte[] Finish(bool attention = false)
    {
        if (attention) { Flush(); WriteDone(TokDone, DoneAttn, 0, 0); }
        else if (_rpc)
        {
            Flush();
            _w.Write((byte)0x79); _w.Write(0); // RETURNSTATUS 0
            WriteDone(TokDoneProc, (ushort)(_error ? DoneError : 0), 0, 0);
        }
        else if (_pending is { Token: TokDone } p) { WriteDone(p.Token, p.Status, p.Command, p.Count); _pending = null; }
        else { Flush(); WriteDone(TokDone, (ushort)(_error ? DoneError : 0), 0, 0); }
        _w.Flush();
        return _buffer.ToArray();
    }

    private void Flush()
    {
        if (_pending is not { } p) return;
        WriteDone(p.Token, (ushort)(p.Status | DoneMore), p.Command, p.Count);
        _pending = null;
    }

    private void WriteDone(byte token, ushort status, ushort command, long count)
    {
        _w.Write(token);
        _w.Write(status);
        _w.Write(command);
        _w.Write(count);
    }

    private void Token(byte type, Action<BinaryWriter> body)
    {
        var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms, Encoding.Unicode, true)) body(w);
        _w.Write(type);
        _w.Write((ushort)ms.Length);
        _w.Write(ms.ToArray());
    }

    private void BVarChar(string s) => BVarChar(_w, s);

    private static void BVarChar(BinaryWriter w, string s)
    {
        if (s.Length > 255) s = s[..255];
        w.Write((byte)s.Length);
        w.Write(Encoding.Unicode.GetBytes(s));
    }
}
