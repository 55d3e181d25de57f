// SQL Server stand-in for the tests and the example: it speaks TDS 7.4 over loopback and runs the SQL on SQLite.
// This file: reading and writing TDS messages, and the SQL Server types of parameters and result columns
// (wire format, and conversion to and from the SQLite storage form: Guids as lowercase text, bits as 0/1,
// datetimes as 'yyyyMMdd HH:mm:ss.fff' text).
using System.Globalization;
using System.Net.Sockets;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

/// <summary>
/// Gives SQL Server column and parameter types their TDS wire form and converts values to and from
/// the SQLite storage form. SqlType writes TYPE_INFO and values into a TdsWriter, reads RPC
/// parameters from a TdsReader, and maps SQLite values to .NET values, raising TdsError when a
/// conversion fails. TdsWriter collects tokens in one buffer, and Send splits that buffer into
/// packets and then empties it.
/// </summary>
enum SqlKind { Int, BigInt, SmallInt, TinyInt, Bit, Float, Real, Decimal, Guid, DateTime, Date, DateTime2, Time, NVarChar, VarBinary }

/// <summary>A SQL Server column or parameter type. Length is in characters (nvarchar) or bytes (varbinary), -1 for max.</summary>
sealed class SqlType
{
    public SqlKind Kind;
    public int Length;
    public byte Precision, Scale;

    public SqlType(SqlKind kind, int length = 0, byte precision = 0, byte scale = 0)
    { Kind = kind; Length = length; Precision = precision; Scale = scale; }

    public static readonly SqlType Int = new(SqlKind.Int), BigInt = new(SqlKind.BigInt), Bit = new(SqlKind.Bit),
        Float = new(SqlKind.Float), Guid = new(SqlKind.Guid), DateTime = new(SqlKind.DateTime),
        NVarCharMax = new(SqlKind.NVarChar, -1), VarBinaryMax = new(SqlKind.VarBinary, -1),
        Identity = new(SqlKind.Decimal, 0, 38, 0);

    public bool IsMax => Length < 0;
    public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Type from a declared type name: SQLite's decltype of a column created through the stand-in
    /// ("nvarchar(-1)", "datetime text", "INTEGER", "decimal(18, 2)") or a T-SQL type ("nvarchar(max)"). Null if unknown.</summary>
    public static SqlType FromDeclared(string decl)
    {
        if (string.IsNullOrWhiteSpace(decl)) return null;
        decl = decl.Trim().ToLowerInvariant();
        var name = new string(decl.TakeWhile(c => char.IsLetterOrDigit(c) || c == '_').ToArray());
        var args = new List<int>();
        int open = decl.IndexOf('(');
        if (open >= 0)
            foreach (var a in decl.Substring(open + 1).TrimEnd(')', ' ').Split(','))
                args.Add(a.Trim() == "max" ? -1 : int.TryParse(a.Trim(), out var n) ? n : 0);
        int Arg(int i, int dflt) => i < args.Count ? args[i] : dflt;
        int Len(int dflt) { int n = Arg(0, dflt); return n < 0 || n > 4000 ? -1 : n; }
        switch (name)
        {
            case "int": case "integer": return Int;
            case "bigint": return BigInt;
            case "smallint": return new SqlType(SqlKind.SmallInt);
            case "tinyint": return new SqlType(SqlKind.TinyInt);
            case "bit": case "boolean": return Bit;
            case "float": case "double": return Float;
            case "real": return new SqlType(SqlKind.Real);
            case "decimal": case "numeric": return new SqlType(SqlKind.Decimal, 0, (byte)Arg(0, 18), (byte)Arg(1, 0));
            // money and smallmoney become decimal here, smalldatetime becomes datetime, and
            // varchar, char and nchar become nvarchar, unlike SQL Server, which keeps each as its
            // own type.
            case "money": return new SqlType(SqlKind.Decimal, 0, 19, 4);
            case "smallmoney": return new SqlType(SqlKind.Decimal, 0, 10, 4);
            case "uniqueidentifier": return Guid;
            case "datetime": case "smalldatetime": return DateTime;
            case "datetime2": return new SqlType(SqlKind.DateTime2, 0, 0, (byte)Arg(0, 7));
            case "date": return new SqlType(SqlKind.Date);
            case "time": return new SqlType(SqlKind.Time, 0, 0, (byte)Arg(0, 7));
            case "nvarchar": case "varchar": case "nchar": case "char": case "sysname":
                return new SqlType(SqlKind.NVarChar, name == "sysname" ? 128 : Len(1));
            case "ntext": case "text": case "xml": return NVarCharMax;
            case "varbinary": case "binary":
                { int n = Arg(0, 1); return new SqlType(SqlKind.VarBinary, n < 0 || n > 8000 ? -1 : n); }
            case "image": case "blob": return VarBinaryMax;
            default: return null;
        }
    }

    public string TypeName => Kind switch
    {
        SqlKind.Int => "int", SqlKind.BigInt => "bigint", SqlKind.SmallInt => "smallint", SqlKind.TinyInt => "tinyint",
        SqlKind.Bit => "bit", SqlKind.Float => "float", SqlKind.Real => "real", SqlKind.Decimal => "decimal",
        SqlKind.Guid => "uniqueidentifier", SqlKind.DateTime => "datetime", SqlKind.Date => "date",
        SqlKind.DateTime2 => "datetime2", SqlKind.Time => "time", SqlKind.NVarChar => "nvarchar", _ => "varbinary"
    };

    // ---- writing: TYPE_INFO and values (COLMETADATA, ROW, RETURNVALUE) ----

    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    public void WriteTypeInfo(TdsWriter w)
    {
        switch (Kind)
        {
            case SqlKind.Int: w.U8(0x26); w.U8(4); break;
            case SqlKind.BigInt: w.U8(0x26); w.U8(8); break;
            case SqlKind.SmallInt: w.U8(0x26); w.U8(2); break;
            case SqlKind.TinyInt: w.U8(0x26); w.U8(1); break;
            case SqlKind.Bit: w.U8(0x68); w.U8(1); break;
            case SqlKind.Float: w.U8(0x6D); w.U8(8); break;
            case SqlKind.Real: w.U8(0x6D); w.U8(4); break;
            case SqlKind.Decimal: w.U8(0x6A); w.U8(DecimalBytes); w.U8(Precision); w.U8(Scale); break;
            case SqlKind.Guid: w.U8(0x24); w.U8(16); break;
            case SqlKind.DateTime: w.U8(0x6F); w.U8(8); break;
            case SqlKind.Date: w.U8(0x28); break;
            case SqlKind.DateTime2: w.U8(0x2A); w.U8(Scale); break;
            case SqlKind.Time: w.U8(0x29); w.U8(Scale); break;
            case SqlKind.NVarChar: w.U8(0xE7); w.U16(IsMax ? 0xFFFF : Length * 2); w.Bytes(Collation); break;
            case SqlKind.VarBinary: w.U8(0xA5); w.U16(IsMax ? 0xFFFF : Length); break;
        }
    }

    byte DecimalBytes => (byte)(Precision <= 9 ? 5 : Precision <= 19 ? 9 : Precision <= 28 ? 13 : 17);

    /// <summary>Writes a value already converted by FromStorage (or a parameter value of the matching .NET type).</summary>
    public void WriteValue(TdsWriter w, object v)
    {
        if (Kind == SqlKind.NVarChar || Kind == SqlKind.VarBinary)
        {
            byte[] data = v == null ? null : v is byte[] b ? b : Encoding.Unicode.GetBytes((string)v);
            if (IsMax) w.Plp(data);
            else if (data == null) w.U16(0xFFFF);
            else { w.U16(data.Length); w.Bytes(data); }
            return;
        }
        if (v == null) { w.U8(0); return; }
        switch (Kind)
        {
            case SqlKind.Int: w.U8(4); w.I32(Convert.ToInt32(v)); break;
            case SqlKind.BigInt: w.U8(8); w.I64(Convert.ToInt64(v)); break;
            case SqlKind.SmallInt: w.U8(2); w.U16((ushort)Convert.ToInt16(v)); break;
            case SqlKind.TinyInt: w.U8(1); w.U8(Convert.ToByte(v)); break;
            case SqlKind.Bit: w.U8(1); w.U8(Convert.ToBoolean(v) ? 1 : 0); break;
            case SqlKind.Float: w.U8(8); w.Bytes(BitConverter.GetBytes(Convert.ToDouble(v))); break;
            case SqlKind.Real: w.U8(4); w.Bytes(BitConverter.GetBytes(Convert.ToSingle(v))); break;
            case SqlKind.Guid: w.U8(16); w.Bytes(((System.Guid)v).ToByteArray()); break;
            case SqlKind.Decimal:
                {
                    var d = Math.Round(Convert.ToDecimal(v), Scale, MidpointRounding.AwayFromZero);
                    var mag = BigInteger.Abs(new BigInteger(d * Pow10(Scale)));
                    int n = DecimalBytes;
                    w.U8(n); w.U8(d < 0 ? 0 : 1);
                    var bytes = mag.ToByteArray();
                    for (int i = 0; i < n - 1; i++) w.U8(i < bytes.Length ? bytes[i] : 0);
                    break;
                }
            case SqlKind.DateTime:
                {
                    var t = (System.DateTime)v;
                    w.U8(8); w.I32((t.Date - new System.DateTime(1900, 1, 1)).Days);
                    w.I32((int)Math.Round(t.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
                    break;
                }
            case SqlKind.Date: w.U8(3); Date3(w, (System.DateTime)v); break;
            case SqlKind.DateTime2:
                { var t = (System.DateTime)v; w.U8(TimeBytes + 3); Time(w, t.TimeOfDay); Date3(w, t); break; }
            case SqlKind.Time: w.U8(TimeBytes); Time(w, (TimeSpan)v); break;
        }
    }

    int TimeBytes => Scale <= 2 ? 3 : Scale <= 4 ? 4 : 5;
    static decimal Pow10(int n) { decimal p = 1; for (int i = 0; i < n; i++) p *= 10; return p; }
    static void Date3(TdsWriter w, System.DateTime t) { int days = (t.Date - System.DateTime.MinValue).Days; w.U8(days & 0xFF); w.U8((days >> 8) & 0xFF); w.U8((days >> 16) & 0xFF); }
    void Time(TdsWriter w, TimeSpan ts)
    {
        long units = ts.Ticks / (long)Math.Pow(10, 7 - Scale);
        for (int i = 0; i < TimeBytes; i++) w.U8((int)((units >> (8 * i)) & 0xFF));
    }

    // ---- conversions between SQLite storage values and .NET values ----

    public const string StoredDateFormat = "yyyyMMdd HH:mm:ss.fff";
    static readonly string[] DateFormats = {
        "yyyyMMdd HH:mm:ss.fff", "yyyyMMdd HH:mm:ss", "yyyyMMdd HH:mm", "yyyyMMdd",
        "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss",
        "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm", "dd.MM.yyyy", "d.M.yyyy H:mm:ss", "d.M.yyyy",
        "MM/dd/yyyy HH:mm:ss", "M/d/yyyy h:mm:ss tt", "M/d/yyyy H:mm:ss", "MM/dd/yyyy", "M/d/yyyy" };

    public static bool TryParseDate(string s, out System.DateTime d) =>
        System.DateTime.TryParseExact(s.Trim(), DateFormats, Inv, DateTimeStyles.AllowWhiteSpaces, out d)
        || System.DateTime.TryParse(s, Inv, DateTimeStyles.AllowWhiteSpaces, out d);

    /// <summary>A parameter value (or a value computed by the stand-in) in the form SQLite stores.</summary>
    public static object ToStorage(object v) => v switch
    {
        null or DBNull => null,
        System.Guid g => g.ToString("D"),
        System.DateTime d => d.ToString(StoredDateFormat, Inv),
        DateTimeOffset o => o.DateTime.ToString(StoredDateFormat, Inv),
        TimeSpan t => t.ToString("c", Inv),
        bool b => b ? 1L : 0L,
        decimal m => (double)m,
        float f => (double)f,
        byte or short or int => Convert.ToInt64(v),
        _ => v
    };

    /// <summary>A SQLite value (long, double, string, byte[] or null) as the .NET value of this type, as SQL Server would convert it.</summary>
    public object FromStorage(object v)
    {
        if (v == null) return null;
        switch (Kind)
        {
            case SqlKind.Int: case SqlKind.BigInt: case SqlKind.SmallInt: case SqlKind.TinyInt:
                return v switch { long l => l, double d => (long)Math.Truncate(d), string s => (long)ParseNumber(s, "int"), _ => Fail(v) };
            case SqlKind.Bit:
                if (v is string bs) { if (bool.TryParse(bs, out var b)) return b; return ParseNumber(bs, "bit") != 0; }
                return v is long l2 ? l2 != 0 : v is double d2 ? d2 != 0 : Fail(v);
            case SqlKind.Float: case SqlKind.Real:
                return v switch { long l => (double)l, double d => d, string s => (double)ParseNumber(s, "float"), _ => Fail(v) };
            // A decimal stored through ToStorage has already been turned into a double, so digits
            // beyond double precision are lost, unlike SQL Server's exact decimal.
            case SqlKind.Decimal:
                return v switch { long l => (decimal)l, double d => (decimal)d, string s => ParseNumber(s, "numeric"), _ => Fail(v) };
            case SqlKind.Guid:
                if (v is byte[] gb && gb.Length == 16) return new System.Guid(gb);
                if (v is string gs && System.Guid.TryParse(gs, out var g)) return g;
                throw new TdsError(8169, "Conversion failed when converting from a character string to uniqueidentifier.");
            case SqlKind.DateTime: case SqlKind.Date: case SqlKind.DateTime2:
                {
                    if (v is string ds && TryParseDate(ds, out var dt)) return Kind == SqlKind.Date ? dt.Date : dt;
                    throw new TdsError(241, "Conversion failed when converting date and/or time from character string.");
                }
            case SqlKind.Time:
                {
                    if (v is string ts && TimeSpan.TryParse(ts, Inv, out var span)) return span;
                    if (v is string ts2 && TryParseDate(ts2, out var dt2)) return dt2.TimeOfDay;
                    return Fail(v);
                }
            case SqlKind.NVarChar:
                return v switch { string s => s, long l => l.ToString(Inv), double d => d.ToString("R", Inv), byte[] b => Encoding.Unicode.GetString(b), _ => Fail(v) };
            default:
                return v switch { byte[] b => b, string s => Encoding.Unicode.GetBytes(s), long l => BitConverter.GetBytes(l).Reverse().ToArray(), _ => Fail(v) };
        }
    }

    decimal ParseNumber(string s, string type)
    {
        if (decimal.TryParse(s.Trim(), NumberStyles.Float, Inv, out var d)) return d;
        throw new TdsError(245, $"Conversion failed when converting the nvarchar value '{s}' to data type {type}.");
    }

    object Fail(object v) => throw new TdsError(257, $"Implicit conversion from {v.GetType().Name} to {TypeName} is not allowed.");

    /// <summary>The type SQL Server would give a column whose declared type is unknown, from the values it holds.</summary>
    public static SqlType FromValues(IEnumerable<object> values)
    {
        bool any = false, text = false, real = false, blob = false, big = false;
        foreach (var v in values)
        {
            if (v == null) continue;
            any = true;
            if (v is string) text = true; else if (v is double) real = true; else if (v is byte[]) blob = true;
            else if (v is long l && (l > int.MaxValue || l < int.MinValue)) big = true;
        }
        return !any ? Int : text ? NVarCharMax : blob ? VarBinaryMax : real ? Float : big ? BigInt : Int;
    }

    // ---- reading parameters of an RPC request ----

    /// <summary>Reads a parameter's TYPE_INFO and value; returns the type and the value as a .NET value (null for NULL).</summary>
    public static (SqlType, object) Read(TdsReader r)
    {
        byte code = r.U8();
        switch (code)
        {
            case 0x30: return (new SqlType(SqlKind.TinyInt), (long)r.U8());
            case 0x34: return (new SqlType(SqlKind.SmallInt), (long)r.I16());
            case 0x38: return (Int, (long)r.I32());
            case 0x7F: return (BigInt, r.I64());
            case 0x32: return (Bit, r.U8() != 0);
            case 0x3E: return (Float, BitConverter.ToDouble(r.Bytes(8)));
            case 0x3B: return (new SqlType(SqlKind.Real), (double)BitConverter.ToSingle(r.Bytes(4)));
            case 0x3D: return (DateTime, ReadDateTime(r, 8));
            case 0x26:
                {
                    int max = r.U8(), n = r.U8();
                    var t = max == 8 ? BigInt : max == 4 ? Int : max == 2 ? new SqlType(SqlKind.SmallInt) : new SqlType(SqlKind.TinyInt);
                    return (t, n == 0 ? null : n == 1 ? r.U8() : n == 2 ? r.I16() : n == 4 ? r.I32() : (object)r.I64());
                }
            case 0x68: { r.U8(); int n = r.U8(); return (Bit, n == 0 ? null : r.U8() != 0); }
            case 0x6D:
                {
                    int max = r.U8(), n = r.U8();
                    var t = max == 4 ? new SqlType(SqlKind.Real) : Float;
                    return (t, n == 0 ? null : n == 4 ? (double)BitConverter.ToSingle(r.Bytes(4)) : BitConverter.ToDouble(r.Bytes(8)));
                }
            case 0x6E:
                {
                    r.U8(); int n = r.U8();
                    object v = n == 0 ? null : n == 4 ? r.I32() / 10000m : (((long)r.I32() << 32) | r.U32()) / 10000m;
                    return (new SqlType(SqlKind.Decimal, 0, 19, 4), v);
                }
            case 0x6F: { r.U8(); int n = r.U8(); return (DateTime, n == 0 ? null : ReadDateTime(r, n)); }
            case 0x24: { r.U8(); int n = r.U8(); return (Guid, n == 0 ? null : new System.Guid(r.Bytes(16))); }
            case 0x6A: case 0x6C:
                {
                    r.U8(); byte p = r.U8(), s = r.U8(); int n = r.U8();
                    var t = new SqlType(SqlKind.Decimal, 0, p, s);
                    if (n == 0) return (t, null);
                    bool pos = r.U8() == 1;
                    var mag = new BigInteger(r.Bytes(n - 1).Concat(new byte[] { 0 }).ToArray());
                    decimal d = (decimal)mag / Pow10(s);
                    return (t, pos ? d : -d);
                }
            case 0x28: { int n = r.U8(); return (new SqlType(SqlKind.Date), n == 0 ? null : ReadDate3(r)); }
            case 0x29: case 0x2A: case 0x2B:
                {
                    byte scale = r.U8(); int n = r.U8();
                    var t = new SqlType(code == 0x29 ? SqlKind.Time : SqlKind.DateTime2, 0, 0, scale);
                    if (n == 0) return (t, null);
                    int tb = t.TimeBytes; long units = 0;
                    var tbytes = r.Bytes(tb);
                    for (int i = tb - 1; i >= 0; i--) units = (units << 8) | tbytes[i];
                    var time = new TimeSpan(units * (long)Math.Pow(10, 7 - scale));
                    if (code == 0x29) return (t, time);
                    var date = ReadDate3(r).Add(time);
                    // A datetimeoffset parameter has its offset added and then dropped, and it is
                    // typed datetime2, unlike SQL Server, which keeps both the offset and the
                    // datetimeoffset type.
                    if (code == 0x2B) { short offset = r.I16(); date = date.AddMinutes(offset); }
                    return (t, date);
                }
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                {
                    bool text = code != 0xA5 && code != 0xAD, unicode = code == 0xE7 || code == 0xEF;
                    int max = r.U16();
                    // The collation is skipped and single-byte text is decoded as Latin1, unlike
                    // SQL Server, which decodes it by the collation's code page.
                    if (text) r.Bytes(5);
                    byte[] data;
                    if (max == 0xFFFF) data = r.Plp();
                    else { int n = r.U16(); data = n == 0xFFFF ? null : r.Bytes(n); }
                    var t = text ? new SqlType(SqlKind.NVarChar, max == 0xFFFF ? -1 : unicode ? max / 2 : max)
                                 : new SqlType(SqlKind.VarBinary, max == 0xFFFF ? -1 : max);
                    object v = data == null ? null : !text ? data : unicode ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data);
                    return (t, v);
                }
            case 0x63: case 0x23: case 0x22:
                {
                    r.I32();
                    if (code != 0x22) r.Bytes(5);
                    int n = r.I32();
                    byte[] data = n == -1 ? null : r.Bytes(n);
                    if (code == 0x22) return (VarBinaryMax, data);
                    return (NVarCharMax, data == null ? null : code == 0x63 ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data));
                }
            // Parameter types not listed above are rejected with an error here, even where SQL
            // Server would accept them.
            default: throw new TdsError(8016, $"The stand-in does not read parameters of TDS type 0x{code:X2}.");
        }
    }

    static System.DateTime ReadDateTime(TdsReader r, int n)
    {
        var origin = new System.DateTime(1900, 1, 1);
        if (n == 4) return origin.AddDays(r.U16()).AddMinutes(r.U16());
        int days = r.I32(); uint ticks = r.U32();
        return origin.AddDays(days).AddTicks((long)Math.Round(ticks * (double)TimeSpan.TicksPerSecond / 300));
    }

    static System.DateTime ReadDate3(TdsReader r) { var b = r.Bytes(3); return System.DateTime.MinValue.AddDays(b[0] | (b[1] << 8) | (b[2] << 16)); }
}

/// <summary>An error to report to the client as an ERROR token (class 16).</summary>
sealed class TdsError : Exception
{
    public int Number;
    public TdsError(int number, string message) : base(message) { Number = number; }
}

sealed class TdsReader
{
    readonly byte[] buf; public int Pos;
    public TdsReader(byte[] b, int pos = 0) { buf = b; Pos = pos; }
    public bool End => Pos >= buf.Length;
    public byte U8() => buf[Pos++];
    public short I16() { var v = BitConverter.ToInt16(buf, Pos); Pos += 2; return v; }
    public ushort U16() { var v = BitConverter.ToUInt16(buf, Pos); Pos += 2; return v; }
    public int I32() { var v = BitConverter.ToInt32(buf, Pos); Pos += 4; return v; }
    public uint U32() { var v = BitConverter.ToUInt32(buf, Pos); Pos += 4; return v; }
    public long I64() { var v = BitConverter.ToInt64(buf, Pos); Pos += 8; return v; }
    public byte[] Bytes(int n) { var b = buf.AsSpan(Pos, n).ToArray(); Pos += n; return b; }
    public string Unicode(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));
    public string BVarChar() => Unicode(U8());
    public void SkipAllHeaders() { Pos += BitConverter.ToInt32(buf, Pos); }

    public byte[] Plp()
    {
        ulong total = BitConverter.ToUInt64(buf, Pos); Pos += 8;
        if (total == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        for (int n; (n = I32()) != 0;) ms.Write(Bytes(n));
        return ms.ToArray();
    }
}

sealed class TdsWriter
{
    public readonly MemoryStream Buf = new();
    public void U8(int v) => Buf.WriteByte((byte)v);
    public void U16(int v) { U8(v & 0xFF); U8((v >> 8) & 0xFF); }
    public void I32(int v) => Buf.Write(BitConverter.GetBytes(v));
    public void I64(long v) => Buf.Write(BitConverter.GetBytes(v));
    public void Bytes(byte[] b) => Buf.Write(b);
    public void BVarChar(string s) { U8(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void UsVarChar(string s) { U16(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    public void Plp(byte[] data)
    {
        if (data == null) { I64(-1); return; }
        I64(data.Length);
        if (data.Length > 0) { I32(data.Length); Bytes(data); }
        I32(0);
    }

    // ---- tokens ----

    public void ColMetadata(IList<(string Name, SqlType Type)> cols)
    {
        U8(0x81); U16(cols.Count);
        // Every column is sent with the same fixed user type and flags, which mark each one
        // nullable, unlike SQL Server, which reports these per column.
        foreach (var (name, type) in cols) { I32(0); U16(0x0009); type.WriteTypeInfo(this); BVarChar(name); }
    }

    public void Row(IList<(string Name, SqlType Type)> cols, object[] values)
    {
        U8(0xD1);
        for (int i = 0; i < cols.Count; i++) cols[i].Type.WriteValue(this, values[i]);
    }

    public const int DoneMore = 0x1, DoneError = 0x2, DoneCount = 0x10;
    public void Done(byte token, int status, int curCmd, long count) { U8(token); U16(status); U16(curCmd); I64(count); }

    public void Error(int number, string message, int cls = 16)
    {
        var body = new TdsWriter();
        body.I32(number); body.U8(1); body.U8(cls); body.UsVarChar(message); body.BVarChar("SQLSTANDIN"); body.BVarChar(""); body.I32(1);
        U8(0xAA); U16((int)body.Buf.Length); Bytes(body.Buf.ToArray());
    }

    public void EnvChange(int type, byte[] newValue, byte[] oldValue)
    {
        U8(0xE3); U16(3 + newValue.Length + oldValue.Length); U8(type);
        U8(newValue.Length); Bytes(newValue); U8(oldValue.Length); Bytes(oldValue);
    }

    public void EnvChange(int type, string newValue, string oldValue)
    {
        var n = Encoding.Unicode.GetBytes(newValue); var o = Encoding.Unicode.GetBytes(oldValue);
        U8(0xE3); U16(3 + n.Length + o.Length); U8(type); U8(newValue.Length); Bytes(n); U8(oldValue.Length); Bytes(o);
    }

    public void ReturnValue(int ordinal, string name, SqlType type, object value)
    {
        U8(0xAC); U16(ordinal); BVarChar(name); U8(0x01); I32(0); U16(0x0009); type.WriteTypeInfo(this); type.WriteValue(this, value);
    }

    /// <summary>Sends the buffer as one message of type 0x04 in packets no larger than packetSize.</summary>
    public void Send(NetworkStream s, int packetSize)
    {
        var data = Buf.ToArray();
        int pos = 0, id = 1;
        do
        {
            int n = Math.Min(packetSize - 8, data.Length - pos);
            bool last = pos + n >= data.Length;
            var packet = new byte[n + 8];
            packet[0] = 0x04; packet[1] = (byte)(last ? 1 : 0);
            packet[2] = (byte)((n + 8) >> 8); packet[3] = (byte)(n + 8);
            // The SPID is a fixed value here, unlike SQL Server, which sends the session's own id.
            packet[4] = 0; packet[5] = 0x33; packet[6] = (byte)id++; packet[7] = 0;
            Array.Copy(data, pos, packet, 8, n);
            s.Write(packet);
            pos += n;
        } while (pos < data.Length);
        Buf.SetLength(0);
    }
}
