// Stand-in for SQL Server: TDS 7.4 data types — TYPE_INFO and values of result columns (written) and
// of sp_executesql parameters (read), as System.Data.SqlTypes values.
using System.Data.SqlTypes;
using System.Globalization;
using System.Text;

namespace SqlServerStandIn.Tds;

/// <summary>
/// Maps declared types to TDS TYPE_INFO and encodes row values to match, and decodes sp_executesql
/// parameters into SqlTypes values paired with a SqlType. TokenSink runs Normalize before both
/// WriteTypeInfo and WriteValue, so the metadata and every row agree on name, length and precision.
/// The decimal byte length, the time byte length and the 10^(7 - scale) tick divisor are shared by
/// the writer and the reader.
/// </summary>
internal static class TdsTypes
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>SQL_Latin1_General_CP1_CI_AS: LCID 0x0409, code page 1252 (all zeros would kill the connection).</summary>
    public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    public static readonly Encoding Ansi;

    static TdsTypes()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Ansi = Encoding.GetEncoding(1252);
    }

    /// <summary>Fills in what the declared type leaves open (sysname, precision, lengths).</summary>
    public static SqlType Normalize(SqlType t)
    {
        string n = t.Name.ToLowerInvariant();
        // text, ntext, image and xml columns go out as the (max) string and binary types, whereas
        // SQL Server sends them with their own TEXT, NTEXT, IMAGE and XML type tokens.
        return n switch
        {
            "sysname" => new("nvarchar", 128),
            "decimal" or "numeric" => t with { Name = n, Precision = t.Precision == 0 ? (byte)18 : t.Precision },
            "nvarchar" or "varchar" or "varbinary" when t.Length == 0 => new(n, n == "nvarchar" ? 4000 : 8000),
            "nchar" or "char" or "binary" when t.Length <= 0 => new(n, 1),
            "text" => new("varchar", -1),
            "ntext" or "xml" => new("nvarchar", -1),
            "image" => new("varbinary", -1),
            _ => t with { Name = n },
        };
    }

    private static bool IsNull(object? v) => v is null or DBNull || v is INullable { IsNull: true };

    private static int TimeLength(int scale) => scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
    private static int DecimalLength(int precision) => precision <= 9 ? 5 : precision <= 19 ? 9 : precision <= 28 ? 13 : 17;

    public static void WriteTypeInfo(BinaryWriter w, SqlType t)
    {
        switch (t.Name)
        {
            case "int": w.Write([0x26, 4]); break;
            case "bigint": w.Write([0x26, 8]); break;
            case "smallint": w.Write([0x26, 2]); break;
            case "tinyint": w.Write([0x26, 1]); break;
            case "bit": w.Write([0x68, 1]); break;
            case "decimal" or "numeric": w.Write([0x6A, (byte)DecimalLength(t.Precision), t.Precision, t.Scale]); break;
            case "money": w.Write([0x6E, 8]); break;
            case "smallmoney": w.Write([0x6E, 4]); break;
            case "float": w.Write([0x6D, 8]); break;
            case "real": w.Write([0x6D, 4]); break;
            case "datetime": w.Write([0x6F, 8]); break;
            case "smalldatetime": w.Write([0x6F, 4]); break;
            case "date": w.Write((byte)0x28); break;
            case "time": w.Write([0x29, t.Scale]); break;
            case "datetime2": w.Write([0x2A, t.Scale]); break;
            case "datetimeoffset": w.Write([0x2B, t.Scale]); break;
            case "uniqueidentifier": w.Write([0x24, 16]); break;
            case "nvarchar" or "nchar":
                w.Write(t.Name == "nvarchar" ? (byte)0xE7 : (byte)0xEF);
                w.Write(t.Length < 0 ? (ushort)0xFFFF : (ushort)(t.Length * 2));
                // Every character column is described with this one collation, whatever the column
                // declares, while SQL Server sends each column's own collation.
                w.Write(Collation);
                break;
            case "varchar" or "char":
                w.Write(t.Name == "varchar" ? (byte)0xA7 : (byte)0xAF);
                w.Write(t.Length < 0 ? (ushort)0xFFFF : (ushort)t.Length);
                w.Write(Collation);
                break;
            case "varbinary" or "binary":
                w.Write(t.Name == "varbinary" ? (byte)0xA5 : (byte)0xAD);
                w.Write(t.Length < 0 ? (ushort)0xFFFF : (ushort)t.Length);
                break;
            default: throw new NotSupportedException($"the stand-in cannot send a column of type {t.Name}");
        }
    }

    /// <summary>The value of a SqlTypes struct as its CLR value (SqlDecimal stays, it may not fit a decimal).</summary>
    private static object Clr(object v) => v switch
    {
        SqlInt32 x => x.Value, SqlInt64 x => x.Value, SqlInt16 x => x.Value, SqlByte x => x.Value,
        SqlBoolean x => x.Value, SqlMoney x => x.Value, SqlDouble x => x.Value, SqlSingle x => x.Value,
        SqlString x => x.Value, SqlDateTime x => x.Value, SqlGuid x => x.Value, SqlBinary x => x.Value,
        SqlDecimal x when x.Precision <= 28 => x.Value,
        _ => v,
    };

    private static DateTime Date(object v) => v switch { DateTimeOffset o => o.DateTime, _ => Convert.ToDateTime(Clr(v), Inv) };

    public static void WriteValue(BinaryWriter w, SqlType t, object? v)
    {
        bool plp = t.Length < 0 && t.Name is "nvarchar" or "varchar" or "varbinary";
        if (IsNull(v))
        {
            if (plp) w.Write(ulong.MaxValue);
            else if (t.Name is "nvarchar" or "nchar" or "varchar" or "char" or "varbinary" or "binary") w.Write((ushort)0xFFFF);
            else w.Write((byte)0);
            return;
        }
        object c = Clr(v!);
        switch (t.Name)
        {
            case "int": w.Write((byte)4); w.Write(Convert.ToInt32(c, Inv)); break;
            case "bigint": w.Write((byte)8); w.Write(Convert.ToInt64(c, Inv)); break;
            case "smallint": w.Write((byte)2); w.Write(Convert.ToInt16(c, Inv)); break;
            case "tinyint": w.Write((byte)1); w.Write(Convert.ToByte(c, Inv)); break;
            case "bit": w.Write((byte)1); w.Write(Convert.ToBoolean(c, Inv)); break;
            case "float": w.Write((byte)8); w.Write(Convert.ToDouble(c, Inv)); break;
            case "real": w.Write((byte)4); w.Write(Convert.ToSingle(c, Inv)); break;
            case "decimal" or "numeric":
                {
                    var d = SqlDecimal.ConvertToPrecScale(v is SqlDecimal x ? x : new SqlDecimal(Convert.ToDecimal(c, Inv)), t.Precision, t.Scale);
                    int len = DecimalLength(t.Precision);
                    w.Write((byte)len);
                    w.Write(d.IsPositive ? (byte)1 : (byte)0);
                    for (int i = 0; i < (len - 1) / 4; i++) w.Write(d.Data[i]);
                    break;
                }
            case "money" or "smallmoney":
                {
                    long units = (long)Math.Round(Convert.ToDecimal(c, Inv) * 10000m);
                    if (t.Name == "money") { w.Write((byte)8); w.Write((int)(units >> 32)); w.Write((uint)units); }
                    else { w.Write((byte)4); w.Write((int)units); }
                    break;
                }
            case "datetime" or "smalldatetime":
                {
                    var d = v is SqlDateTime x ? x : new SqlDateTime(Date(v!));
                    if (t.Name == "datetime") { w.Write((byte)8); w.Write(d.DayTicks); w.Write(d.TimeTicks); }
                    else { w.Write((byte)4); w.Write((ushort)d.DayTicks); w.Write((ushort)Math.Round(d.TimeTicks / (300.0 * 60))); }
                    break;
                }
            case "date": w.Write((byte)3); WriteDate(w, Date(v!)); break;
            case "time":
                w.Write((byte)TimeLength(t.Scale));
                WriteTime(w, c is TimeSpan ts ? ts : Date(v!).TimeOfDay, t.Scale);
                break;
            case "datetime2":
                {
                    var d = Date(v!);
                    w.Write((byte)(TimeLength(t.Scale) + 3)); WriteTime(w, d.TimeOfDay, t.Scale); WriteDate(w, d);
                    break;
                }
            case "datetimeoffset":
                {
                    var o = c is DateTimeOffset x ? x : new DateTimeOffset(Date(v!), TimeSpan.Zero);
                    var u = o.UtcDateTime;
                    w.Write((byte)(TimeLength(t.Scale) + 5)); WriteTime(w, u.TimeOfDay, t.Scale); WriteDate(w, u);
                    w.Write((short)o.Offset.TotalMinutes);
                    break;
                }
            case "uniqueidentifier":
                w.Write((byte)16); w.Write((c is Guid g ? g : Guid.Parse(Convert.ToString(c, Inv)!)).ToByteArray());
                break;
            default:
                {
                    byte[] bytes = t.Name switch
                    {
                        "nvarchar" or "nchar" => Encoding.Unicode.GetBytes(Pad(Convert.ToString(c, Inv)!, t)),
                        "varchar" or "char" => Ansi.GetBytes(Pad(Convert.ToString(c, Inv)!, t)),
                        _ => c is byte[] b ? (t.Name == "binary" && b.Length < t.Length ? [.. b, .. new byte[t.Length - b.Length]] : b)
                            : throw new InvalidCastException($"{v!.GetType().Name} is no {t.Name}"),
                    };
                    if (!plp) { w.Write((ushort)bytes.Length); w.Write(bytes); break; }
                    w.Write((ulong)bytes.Length);
                    if (bytes.Length > 0) { w.Write(bytes.Length); w.Write(bytes); }
                    w.Write(0);
                    break;
                }
        }
    }

    private static string Pad(string s, SqlType t) => t.Name is "char" or "nchar" && s.Length < t.Length ? s.PadRight(t.Length) : s;

    private static void WriteDate(BinaryWriter w, DateTime d)
    {
        int days = (int)(d.Date - DateTime.MinValue).TotalDays;
        w.Write([(byte)days, (byte)(days >> 8), (byte)(days >> 16)]);
    }

    private static void WriteTime(BinaryWriter w, TimeSpan t, int scale)
    {
        long units = t.Ticks / (long)Math.Pow(10, 7 - scale);
        for (int i = 0; i < TimeLength(scale); i++) w.Write((byte)(units >> (8 * i)));
    }

    // ---- reading sp_executesql parameters ----

    public static RpcParameter ReadParameter(BinaryReader r)
    {
        string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
        // The by-reference (OUTPUT) flag is dropped, so no RETURNVALUE token ever goes back,
        // unlike SQL Server, which returns output parameter values.
        r.ReadByte(); // status flags (by-reference / default value)
        byte type = r.ReadByte();
        switch (type)
        {
            // fixed-length types
            case 0x30: return new(name, new("tinyint"), new SqlByte(r.ReadByte()));
            case 0x32: return new(name, new("bit"), new SqlBoolean(r.ReadByte() != 0));
            case 0x34: return new(name, new("smallint"), new SqlInt16(r.ReadInt16()));
            case 0x38: return new(name, new("int"), new SqlInt32(r.ReadInt32()));
            case 0x7F: return new(name, new("bigint"), new SqlInt64(r.ReadInt64()));
            case 0x3B: return new(name, new("real"), new SqlSingle(r.ReadSingle()));
            case 0x3E: return new(name, new("float"), new SqlDouble(r.ReadDouble()));
            case 0x3C: return new(name, new("money"), Money(r, 8));
            case 0x7A: return new(name, new("smallmoney"), Money(r, 4));
            case 0x3D: return new(name, new("datetime"), DateTimeValue(r, 8));
            case 0x3A: return new(name, new("smalldatetime"), DateTimeValue(r, 4));
            // nullable fixed types: TYPE_INFO length, then a length-prefixed value
            case 0x26 or 0x68 or 0x6D or 0x6E or 0x6F or 0x24:
                {
                    byte max = r.ReadByte();
                    SqlType t = (type, max) switch
                    {
                        (0x26, 1) => new("tinyint"), (0x26, 2) => new("smallint"), (0x26, 4) => new("int"), (0x26, _) => new("bigint"),
                        (0x68, _) => new("bit"), (0x6D, 4) => new("real"), (0x6D, _) => new("float"),
                        (0x6E, 4) => new("smallmoney"), (0x6E, _) => new("money"),
                        (0x6F, 4) => new("smalldatetime"), (0x6F, _) => new("datetime"), _ => new("uniqueidentifier"),
                    };
                    int len = r.ReadByte();
                    if (len == 0) return new(name, t, null);
                    object value = t.Name switch
                    {
                        "tinyint" => new SqlByte(r.ReadByte()), "smallint" => new SqlInt16(r.ReadInt16()),
                        "int" => new SqlInt32(r.ReadInt32()), "bigint" => new SqlInt64(r.ReadInt64()),
                        "bit" => new SqlBoolean(r.ReadByte() != 0), "real" => new SqlSingle(r.ReadSingle()),
                        "float" => new SqlDouble(r.ReadDouble()),
                        "money" or "smallmoney" => Money(r, len), "datetime" or "smalldatetime" => DateTimeValue(r, len),
                        _ => new SqlGuid(r.ReadBytes(16)),
                    };
                    return new(name, t, value);
                }
            case 0x6A or 0x6C:
                {
                    r.ReadByte();
                    byte precision = r.ReadByte(), scale = r.ReadByte();
                    var t = new SqlType(type == 0x6A ? "decimal" : "numeric", 0, precision, scale);
                    int len = r.ReadByte();
                    if (len == 0) return new(name, t, null);
                    bool positive = r.ReadByte() == 1;
                    var data = new int[4];
                    for (int i = 0; i < (len - 1) / 4; i++) data[i] = r.ReadInt32();
                    return new(name, t, new SqlDecimal(precision, scale, positive, data));
                }
            case 0x28:
                return new(name, new("date"), r.ReadByte() == 0 ? null : ReadDate(r));
            case 0x29 or 0x2A or 0x2B:
                {
                    byte scale = r.ReadByte();
                    var t = new SqlType(type == 0x29 ? "time" : type == 0x2A ? "datetime2" : "datetimeoffset", 0, 0, scale);
                    if (r.ReadByte() == 0) return new(name, t, null);
                    var time = ReadTime(r, scale);
                    if (type == 0x29) return new(name, t, time);
                    var at = ReadDate(r).Add(time);
                    if (type == 0x2A) return new(name, t, at);
                    var offset = TimeSpan.FromMinutes(r.ReadInt16());
                    return new(name, t, new DateTimeOffset(at + offset, offset));
                }
            case 0xE7 or 0xEF or 0xA7 or 0xAF or 0xA5 or 0xAD:
                {
                    int max = r.ReadUInt16();
                    bool unicode = type is 0xE7 or 0xEF, binary = type is 0xA5 or 0xAD;
                    if (!binary) r.ReadBytes(5); // collation
                    string tn = type switch { 0xE7 => "nvarchar", 0xEF => "nchar", 0xA7 => "varchar", 0xAF => "char", 0xA5 => "varbinary", _ => "binary" };
                    var t = new SqlType(tn, max == 0xFFFF ? -1 : unicode ? max / 2 : max);
                    byte[]? bytes;
                    if (max == 0xFFFF) bytes = ReadPlp(r);
                    else { int len = r.ReadUInt16(); bytes = len == 0xFFFF ? null : r.ReadBytes(len); }
                    return new(name, t, Text(bytes, unicode, binary));
                }
            case 0x63 or 0x23 or 0x22: // ntext, text, image
                {
                    r.ReadInt32();
                    if (type != 0x22) r.ReadBytes(5);
                    int len = r.ReadInt32();
                    byte[]? bytes = len == -1 ? null : r.ReadBytes(len);
                    var t = new SqlType(type == 0x63 ? "nvarchar" : type == 0x23 ? "varchar" : "varbinary", -1);
                    return new(name, t, Text(bytes, type == 0x63, type == 0x22));
                }
            default: throw new NotSupportedException($"the stand-in cannot read a parameter of TDS type 0x{type:X2}");
        }
    }

    private static object? Text(byte[]? bytes, bool unicode, bool binary) =>
        bytes is null ? null : binary ? new SqlBinary(bytes) : new SqlString((unicode ? Encoding.Unicode : Ansi).GetString(bytes));

    private static byte[]? ReadPlp(BinaryReader r)
    {
        if (r.ReadUInt64() == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        for (int len = r.ReadInt32(); len != 0; len = r.ReadInt32()) ms.Write(r.ReadBytes(len));
        return ms.ToArray();
    }

    private static SqlMoney Money(BinaryReader r, int len) =>
        new((len == 4 ? r.ReadInt32() : ((long)r.ReadInt32() << 32) | r.ReadUInt32()) / 10000m);

    private static SqlDateTime DateTimeValue(BinaryReader r, int len) =>
        len == 4 ? new SqlDateTime(r.ReadUInt16(), r.ReadUInt16() * 60 * 300) : new SqlDateTime(r.ReadInt32(), r.ReadInt32());

    private static DateTime ReadDate(BinaryReader r)
    {
        var b = r.ReadBytes(3);
        return DateTime.MinValue.AddDays(b[0] | b[1] << 8 | b[2] << 16);
    }

    private static TimeSpan ReadTime(BinaryReader r, int scale)
    {
        long units = 0;
        int len = TimeLength(scale);
        for (int i = 0; i < len; i++) units |= (long)r.ReadByte() << (8 * i);
        return TimeSpan.FromTicks(units * (long)Math.Pow(10, 7 - scale));
    }
}
