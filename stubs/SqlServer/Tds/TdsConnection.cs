// Stand-in for SQL Server: one client connection speaking TDS 7.4 — PRELOGIN (no encryption), LOGIN7,
// SQL_BATCH, RPC of sp_executesql and ATTENTION — over its own Session of the shared engine.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn.Tds;

/// <summary>
/// Reads client messages packet by packet and answers prelogin and login at once. Each batch or
/// sp_executesql call runs on a background task against the connection's one Session, so an
/// ATTENTION that arrives meanwhile can cancel it. _gate decides whether the reply with DONE_ATTN
/// comes from the cancelled batch or from the read loop. Every reply is cut into tabular packets of
/// the negotiated size.
/// </summary>
internal sealed class TdsConnection(TcpClient client, SqlEngine engine, Func<int> nextSpid) : IDisposable
{
    private const byte SqlBatch = 1, Rpc = 3, Tabular = 4, Attention = 6, Login7 = 16, PreLogin = 18;
    private const byte StatusEom = 0x01, StatusReset = 0x08, StatusResetSkipTran = 0x10;

    private readonly NetworkStream _stream = client.GetStream();
    private readonly object _gate = new();
    private int _packetSize = 4096, _spid;
    private string _loginDatabase = engine.DefaultDatabase;
    private Session? _session;
    private Task _current = Task.CompletedTask;
    private CancellationTokenSource? _cancel;
    private bool _running, _attention;

    public async Task RunAsync(CancellationToken stop)
    {
        try
        {
            while (await ReadMessageAsync(stop) is var (type, status, payload))
            {
                switch (type)
                {
                    case PreLogin: Send(PreLoginResponse()); break;
                    case Login7: Login(payload); break;
                    case SqlBatch or Rpc:
                        await _current;
                        Start(type == Rpc, payload, (status & (StatusReset | StatusResetSkipTran)) != 0);
                        break;
                    case Attention:
                        bool running;
                        lock (_gate) { running = _running; _attention = running; }
                        if (running) _cancel?.Cancel();
                        await _current;
                        if (!running) Send(new TokenSink(false).Finish(attention: true));
                        break;
                    default:
                        var sink = new TokenSink(false);
                        sink.Message(40000, 1, 16, $"The SQL Server stand-in does not take TDS messages of type {type}.", "", 1);
                        Send(sink.Finish());
                        break;
                }
            }
        }
        catch (Exception) { } // the client went away or the server stops
        finally
        {
            _cancel?.Cancel();
            try { await _current; } catch (Exception) { }
            _session?.Close();
            client.Dispose();
        }
    }

    public void Dispose() => client.Dispose();

    /// <summary>One message: the payloads of its packets up to the one marked end-of-message; null at the end of the stream.</summary>
    private async Task<(byte Type, byte Status, byte[] Payload)?> ReadMessageAsync(CancellationToken stop)
    {
        var header = new byte[8];
        var payload = new MemoryStream();
        byte type = 0, status = 0;
        for (bool first = true; ; first = false)
        {
            if (!await ReadExactAsync(header, stop)) return null;
            if (first) { type = header[0]; status = header[1]; }
            var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            if (!await ReadExactAsync(body, stop)) return null;
            payload.Write(body);
            if ((header[1] & StatusEom) != 0) return (type, status, payload.ToArray());
        }
    }

    private async Task<bool> ReadExactAsync(byte[] buffer, CancellationToken stop)
    {
        try { await _stream.ReadExactlyAsync(buffer, stop); return true; }
        catch (EndOfStreamException) { return false; }
    }

    /// <summary>Writes a message as tabular-result packets of the negotiated size.</summary>
    private void Send(byte[] payload)
    {
        int max = _packetSize - 8, id = 1;
        var message = new MemoryStream();
        for (int at = 0; at < payload.Length || at == 0; at += max)
        {
            int len = Math.Min(max, payload.Length - at);
            var header = new byte[8];
            header[0] = Tabular;
            header[1] = at + len >= payload.Length ? StatusEom : (byte)0;
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(2), (ushort)(len + 8));
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(4), (ushort)_spid);
            header[6] = (byte)id++;
            message.Write(header);
            message.Write(payload, at, len);
            if (len == 0) break;
        }
        lock (_stream) _stream.Write(message.GetBuffer(), 0, (int)message.Length);
    }

    /// <summary>VERSION, ENCRYPTION = ENCRYPT_NOT_SUP, INSTOPT, MARS off.</summary>
    private static byte[] PreLoginResponse()
    {
        (byte Option, byte[] Data)[] options = [(0, [16, 0, 0x03, 0xE8, 0, 0]), (1, [2]), (2, [0]), (4, [0])];
        var ms = new MemoryStream();
        int offset = options.Length * 5 + 1;
        foreach (var (option, data) in options)
        {
            ms.Write([option, (byte)(offset >> 8), (byte)offset, 0, (byte)data.Length]);
            offset += data.Length;
        }
        ms.WriteByte(0xFF);
        foreach (var (_, data) in options) ms.Write(data);
        return ms.ToArray();
    }

    /// <summary>LOGIN7: any user and password; the database from the login record, else the engine's
    /// default. A database that does not exist refuses the login, as SQL Server does (4060, 18456).</summary>
    private void Login(byte[] login)
    {
        int requested = BitConverter.ToInt32(login, 8);
        if (requested is >= 512 and <= 32767) _packetSize = requested;
        int dbOffset = BitConverter.ToUInt16(login, 68), dbLength = BitConverter.ToUInt16(login, 70);
        if (dbLength > 0) _loginDatabase = Encoding.Unicode.GetString(login, dbOffset, dbLength * 2);
        bool exists;
        lock (engine.Lock) exists = engine.Databases.ContainsKey(_loginDatabase);
        if (!exists)
        {
            int userOffset = BitConverter.ToUInt16(login, 40), userLength = BitConverter.ToUInt16(login, 42);
            var refused = new TokenSink(false);
            refused.Message(4060, 1, 11, $"Cannot open database \"{_loginDatabase}\" requested by the login. The login failed.", "", 1);
            refused.Message(18456, 1, 14, $"Login failed for user '{Encoding.Unicode.GetString(login, userOffset, userLength * 2)}'.", "", 1);
            Send(refused.Finish());
            return;
        }
        _spid = nextSpid();
        _session = new Session(engine, _spid, _loginDatabase);

        var sink = new TokenSink(false);
        sink.EnvChange(1, _loginDatabase, "master");
        sink.EnvChange(7, TdsTypes.Collation);
        // The version in LOGINACK is fixed at 16.0.1000 here, while SQL Server reports its own
        // build.
        sink.LoginAck("Microsoft SQL Server", 16, 0, 1000);
        sink.EnvChange(4, _packetSize.ToString(System.Globalization.CultureInfo.InvariantCulture), "4096");
        Send(sink.Finish());
    }

    private void Start(bool rpc, byte[] payload, bool reset)
    {
        var cancel = new CancellationTokenSource();
        _cancel = cancel;
        lock (_gate) { _running = true; _attention = false; }
        _current = Task.Run(() => Execute(rpc, payload, reset, cancel.Token));
    }

    private void Execute(bool rpc, byte[] payload, bool reset, CancellationToken cancel)
    {
        var sink = new TokenSink(rpc);
        try
        {
            if (_session is null) throw new InvalidOperationException("no login before the batch");
            if (reset)
            {
                // A pooled connection is reused: start over in the database of the login.
                _session.Close();
                _session = new Session(engine, _spid, _loginDatabase);
                sink.EnvChange(18, []);
            }
            var r = new BinaryReader(new MemoryStream(payload), Encoding.Unicode);
            int headers = r.ReadInt32(); // ALL_HEADERS (transaction descriptor, trace activity)
            r.BaseStream.Position = headers;
            if (!rpc)
                _session.ExecuteBatch(Encoding.Unicode.GetString(payload, headers, payload.Length - headers), [], sink, cancel);
            else if (ReadRpc(r, sink) is var (sql, parameters))
                _session.ExecuteBatch(sql, parameters, sink, cancel);
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            sink.Message(50000, 1, 16, "SQL Server stand-in: " + e.Message, "", 1);
        }
        bool attention;
        lock (_gate) { attention = _attention; _attention = _running = false; }
        try { Send(sink.Finish(attention)); } catch (Exception) { client.Dispose(); }
    }

    /// <summary>RPC: only sp_executesql (ProcID 10 or its name) — statement, parameter declarations, values.</summary>
    private static (string Sql, List<RpcParameter> Parameters)? ReadRpc(BinaryReader r, TokenSink sink)
    {
        int nameLength = r.ReadUInt16();
        string name = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "#proc")
            : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
        r.ReadUInt16(); // option flags
        if (!name.Split('.').Last().Trim('[', ']').Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            sink.Message(2812, 62, 16, $"Could not find stored procedure '{name}'.", "", 1);
            return null;
        }
        var parameters = new List<RpcParameter>();
        while (r.BaseStream.Position < r.BaseStream.Length && r.ReadByte() is var next && r.BaseStream.Seek(-1, SeekOrigin.Current) >= 0 && next is not (0x80 or 0xFF))
            parameters.Add(TdsTypes.ReadParameter(r));
        string sql = parameters.Count > 0 ? ((System.Data.SqlTypes.SqlString)parameters[0].Value!).Value : "";
        // parameters[1] is the declaration string (@a int, …); the values carry their types on the wire.
        return (sql, parameters.Skip(2).ToList());
    }
}
