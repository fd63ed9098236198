// Stand-in for SQL Server on this machine (not SQL Server): TDS data types of the front end — TYPE_INFO
// and values on the wire, read from RPC parameters and written for columns and output parameters.
using System.Globalization;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn.Tds;

/// <summary>A TDS type: Token, Len (value size of fixed/byte-length types; max bytes of (n)var types,
/// -1 = MAX sent as PLP), Precision and Scale (decimal; Scale also for time types).</summary>
internal sealed record WireType(byte Token, int Len, byte Precision = 0, byte Scale = 0)
{
    public const byte Null = 0x1F, Int1 = 0x30, Bit = 0x32, Int2 = 0x34, Int4 = 0x38, Int8 = 0x7F, Flt4 = 0x3B, Flt8 = 0x3E,
        Money = 0x3C, Money4 = 0x7A, DateTime = 0x3D, DateTim4 = 0x3A, Guid = 0x24, IntN = 0x26, BitN = 0x68,
        Decimal = 0x37, Numeric = 0x3F, DecimalN = 0x6A, NumericN = 0x6C, FltN = 0x6D, MoneyN = 0x6E, DateTimN = 0x6F,
        DateN = 0x28, TimeN = 0x29, DateTime2N = 0x2A, DateTimeOffsetN = 0x2B, BigVarBin = 0xA5, BigVarChr = 0xA7,
        BigBinary = 0xAD, BigChar = 0xAF, NVarChar = 0xE7, NChar = 0xEF, Xml = 0xF1, Text = 0x23, NText = 0x63, Image = 0x22;

    /// <summary>SQL_Latin1_General_CP1_CI_AS (LCID 0x0409, CI/AI-off/KI/WI flags, sort id 52).</summary>
    public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    static readonly Encoding Ansi = GetAnsi();
    static readonly System.DateTime Base1900 = new(1900, 1, 1);
    static readonly string[] DateFormats = ["yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-dd", "yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mm"];

    static Encoding GetAnsi()
    {
        // All varchar, char and text data is encoded with code page 1252 in this stub, falling
        // back to Latin-1, and any collation sent with a parameter is skipped; SQL Server uses the
        // code page of each column's or parameter's collation.
        try { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); return Encoding.GetEncoding(1252); }
        catch { return Encoding.Latin1; }
    }

    /// <summary>The fixed-length form SQL Server uses for a NOT NULL column (SqlClient reads non-nullable
    /// INTN/BITN/FLTN/MONEYN/DATETIMN columns without a length byte), else this type.</summary>
    public WireType NotNull() => (Token, Len) switch
    {
        (IntN, 1) => new(Int1, 1), (IntN, 2) => new(Int2, 2), (IntN, 4) => new(Int4, 4), (IntN, 8) => new(Int8, 8),
        (BitN, _) => new(Bit, 1), (FltN, 4) => new(Flt4, 4), (FltN, 8) => new(Flt8, 8), (MoneyN, 8) => new(Money, 8),
        (DateTimN, 8) => new(DateTime, 8), _ => this,
    };

    /// <summary>The nullable form of a parameter's type, for its RETURNVALUE.</summary>
    public WireType ForOutput() => Token switch
    {
        Int1 or Int2 or Int4 or Int8 => new(IntN, Len), Bit => new(BitN, 1), Flt4 or Flt8 => new(FltN, Len),
        Money or Money4 or MoneyN => new(MoneyN, 8), DateTime or DateTim4 or DateTimN => new(DateTimN, 8),
        Decimal or Numeric or NumericN => new(DecimalN, 17, Precision, Scale),
        Text => new(BigVarChr, -1), NText => new(NVarChar, -1), Image => new(BigVarBin, -1), _ => this,
    };

    bool IsUShortLen => Token is BigVarBin or BigVarChr or BigBinary or BigChar or NVarChar or NChar;
    bool IsPlp => Token == Xml || (IsUShortLen && Len < 0);
    bool IsChar => Token is BigVarChr or BigChar or NVarChar or NChar or Text or NText;

    // ---- mapping between the contract's SqlTypeInfo and wire types ----

    /// <summary>The wire type for a result column or output parameter of <paramref name="info"/>, widened
    /// where the values would not fit (longer strings, decimals with more scale than declared).</summary>
    public static WireType For(SqlTypeInfo info, IEnumerable<object?> values)
    {
        // A declared scale of 0 becomes 7 in this stub, so time, datetime2 and datetimeoffset are
        // never sent with scale 0; SQL Server keeps a declared scale of 0, as in time(0), and
        // sends that scale on the wire.
        byte Sc(byte s) => s == 0 ? (byte)7 : Math.Min(s, (byte)7);
        switch (info.Type)
        {
            case SqlType.Int: return new(IntN, 4);
            case SqlType.BigInt: return new(IntN, 8);
            case SqlType.SmallInt: return new(IntN, 2);
            case SqlType.TinyInt: return new(IntN, 1);
            case SqlType.Bit: return new(BitN, 1);
            case SqlType.Money: return new(MoneyN, 8);
            case SqlType.Float: return new(FltN, 8);
            case SqlType.Real: return new(FltN, 4);
            case SqlType.DateTime: return new(DateTimN, 8);
            case SqlType.Date: return new(DateN, 3);
            case SqlType.Time: return new(TimeN, 0, 0, Sc(info.Scale));
            case SqlType.DateTime2: return new(DateTime2N, 0, 0, Sc(info.Scale));
            case SqlType.DateTimeOffset: return new(DateTimeOffsetN, 0, 0, Sc(info.Scale));
            case SqlType.UniqueIdentifier: return new(Guid, 16);
            case SqlType.Decimal:
                if (info.Precision is > 0 and <= 38) return new(DecimalN, 17, info.Precision, Math.Min(info.Scale, info.Precision));
                int scale = info.Scale;
                foreach (var v in values)
                    if (v is not null) try { scale = Math.Max(scale, (decimal.GetBits(ToDecimal(v))[3] >> 16) & 0xFF); } catch { }
                return new(DecimalN, 17, 38, (byte)Math.Min(scale, 28));
        }
        var (token, unit) = info.Type switch
        {
            SqlType.NChar => (NChar, 2), SqlType.VarChar or SqlType.Text => (BigVarChr, 1), SqlType.Char => (BigChar, 1),
            SqlType.VarBinary or SqlType.Image => (BigVarBin, 1), SqlType.Binary => (BigBinary, 1), _ => (NVarChar, 2),
        };
        int len = info.Type is SqlType.Text or SqlType.NText or SqlType.Image or SqlType.Xml || info.Length <= 0 || info.Length > 8000 ? -1 : info.Length;
        if (unit == 2 && len > 0) len = (len + 1) & ~1;
        if (len > 0)
            foreach (var v in values)
            {
                if (v is null) continue;
                int n = token is BigVarBin or BigBinary ? ToBytes(v).Length : unit == 2 ? ToStr(v).Length * 2 : Ansi.GetByteCount(ToStr(v));
                if (n > len) { len = n > 8000 ? -1 : n; token = token switch { NChar => NVarChar, BigChar => BigVarChr, BigBinary => BigVarBin, _ => token }; }
            }
        return new(token, len);
    }

    /// <summary>The contract's view of a wire type (for RPC parameters).</summary>
    public SqlTypeInfo ToInfo() => Token switch
    {
        Int1 => new(SqlType.TinyInt), Int2 => new(SqlType.SmallInt), Int4 => SqlTypeInfo.Int, Int8 => SqlTypeInfo.BigInt,
        IntN => Len switch { 1 => new(SqlType.TinyInt), 2 => new(SqlType.SmallInt), 8 => SqlTypeInfo.BigInt, _ => SqlTypeInfo.Int },
        Bit or BitN => SqlTypeInfo.Bit,
        Flt4 => new(SqlType.Real), Flt8 => new(SqlType.Float), FltN => new(Len == 4 ? SqlType.Real : SqlType.Float),
        Money or Money4 or MoneyN => new(SqlType.Money, 19, 4),
        DateTime or DateTim4 or DateTimN => new(SqlType.DateTime),
        DateN => new(SqlType.Date), TimeN => new(SqlType.Time, 0, Scale), DateTime2N => new(SqlType.DateTime2, 0, Scale),
        DateTimeOffsetN => new(SqlType.DateTimeOffset, 0, Scale),
        Guid => new(SqlType.UniqueIdentifier),
        Decimal or Numeric or DecimalN or NumericN => new(SqlType.Decimal, Precision, Scale),
        NVarChar => new(SqlType.NVarChar, 0, 0, Len), NChar => new(SqlType.NChar, 0, 0, Len),
        BigVarChr => new(SqlType.VarChar, 0, 0, Len), BigChar => new(SqlType.Char, 0, 0, Len),
        BigVarBin => new(SqlType.VarBinary, 0, 0, Len), BigBinary => new(SqlType.Binary, 0, 0, Len),
        Text => new(SqlType.Text), NText => new(SqlType.NText), Image => new(SqlType.Image), Xml => new(SqlType.Xml),
        _ => SqlTypeInfo.NVarCharMax,
    };

    // ---- TYPE_INFO ----

    public static WireType Read(TdsReader r)
    {
        byte t = r.U8();
        switch (t)
        {
            case Null: return new(t, 0);
            case Int1 or Bit: return new(t, 1);
            case Int2: return new(t, 2);
            case Int4 or Flt4 or Money4 or DateTim4: return new(t, 4);
            case Int8 or Flt8 or Money or DateTime: return new(t, 8);
            case Guid or IntN or BitN or FltN or MoneyN or DateTimN: return new(t, r.U8());
            case Decimal or Numeric or DecimalN or NumericN: { int len = r.U8(); byte p = r.U8(); return new(t, len, p, r.U8()); }
            case DateN: return new(t, 3);
            case TimeN or DateTime2N or DateTimeOffsetN: return new(t, 0, 0, r.U8());
            case BigVarBin or BigBinary: { int len = r.U16(); return new(t, len == 0xFFFF ? -1 : len); }
            case BigVarChr or BigChar or NVarChar or NChar: { int len = r.U16(); r.Skip(5); return new(t, len == 0xFFFF ? -1 : len); }
            case Text or NText or Image: { int len = r.I32(); if (t != Image) r.Skip(5); return new(t, len); }
            case Xml:
                // The schema collection name of a typed XML parameter is read and discarded in
                // this stub; SQL Server validates the value against that XML schema collection.
                if (r.U8() != 0) { r.BVarChar(); r.BVarChar(); r.UsVarChar(); }
                return new(t, -1);
            // Types outside this list, such as sql_variant, user-defined types and table-valued
            // parameters, throw in this stub, though SQL Server accepts them.
            default: throw new NotSupportedException($"TDS data type 0x{t:X2} is not supported by the stand-in.");
        }
    }

    public void Write(TdsBuffer b)
    {
        b.U8(Token);
        switch (Token)
        {
            case Guid or IntN or BitN or FltN or MoneyN or DateTimN: b.U8(Len); break;
            case DecimalN or NumericN: b.U8(17); b.U8(Precision); b.U8(Scale); break;
            case TimeN or DateTime2N or DateTimeOffsetN: b.U8(Scale); break;
            case BigVarBin or BigBinary: b.U16(Len < 0 ? 0xFFFF : Len); break;
            // Every character column and output parameter is sent with the same fixed collation in
            // this stub, whatever its declared collation; SQL Server sends each column's own
            // collation.
            case BigVarChr or BigChar or NVarChar or NChar: b.U16(Len < 0 ? 0xFFFF : Len); b.Bytes(Collation); break;
            case Xml: b.U8(0); break;
            case DateN or Int1 or Int2 or Int4 or Int8 or Bit or Flt4 or Flt8 or Money or DateTime: break;
            default: throw new NotSupportedException($"Cannot send TDS type 0x{Token:X2}.");
        }
    }

    // ---- values ----

    public object? ReadValue(TdsReader r)
    {
        switch (Token)
        {
            case Null: return null;
            case Int1: return r.U8();
            case Bit: return r.U8() != 0;
            case Int2: return (short)r.U16();
            case Int4: return r.I32();
            case Int8: return r.I64();
            case Flt4: return r.F32();
            case Flt8: return r.F64();
            case Money: return ReadMoney(r, 8);
            case Money4: return ReadMoney(r, 4);
            case DateTime: return ReadDateTime(r, 8);
            case DateTim4: return ReadDateTime(r, 4);
        }
        if (IsPlp) { var bytes = ReadPlp(r); return bytes is null ? null : Decode(bytes); }
        if (IsUShortLen) { int n = r.U16(); return n == 0xFFFF ? null : Decode(r.Bytes(n)); }
        if (Token is Text or NText or Image) { int n = r.I32(); return n < 0 ? null : Decode(r.Bytes(n)); }
        int len = r.U8();
        if (len == 0) return null;
        switch (Token)
        {
            case IntN: return len switch { 1 => r.U8(), 2 => (short)r.U16(), 4 => r.I32(), _ => (object)r.I64() };
            case BitN: return r.U8() != 0;
            case FltN: return len == 4 ? r.F32() : r.F64();
            case MoneyN: return ReadMoney(r, len);
            case DateTimN: return ReadDateTime(r, len);
            case Guid: return new System.Guid(r.Span(16));
            case Decimal or Numeric or DecimalN or NumericN: return ReadDecimal(r, len);
            case DateN: return ReadDate(r);
            case TimeN: return ReadTime(r, len);
            case DateTime2N: { var t = ReadTime(r, len - 3); return ReadDate(r).Add(t); }
            case DateTimeOffsetN:
                {
                    var t = ReadTime(r, len - 5);
                    var utc = ReadDate(r).Add(t);
                    var off = TimeSpan.FromMinutes((short)r.U16());
                    return new DateTimeOffset(utc + off, off);
                }
        }
        throw new NotSupportedException($"TDS data type 0x{Token:X2} is not supported by the stand-in.");
    }

    object Decode(byte[] bytes) => Token switch
    {
        NVarChar or NChar or NText => Encoding.Unicode.GetString(bytes),
        Xml => Encoding.Unicode.GetString(bytes).TrimStart('\uFEFF'),
        BigVarChr or BigChar or Text => Ansi.GetString(bytes),
        _ => bytes,
    };

    static byte[]? ReadPlp(TdsReader r)
    {
        ulong total = r.U64();
        if (total == ulong.MaxValue) return null;
        var ms = new MemoryStream(total < int.MaxValue ? (int)total : 0);
        for (int n; (n = (int)r.U32()) != 0;) ms.Write(r.Span(n));
        return ms.ToArray();
    }

    static decimal ReadMoney(TdsReader r, int len) =>
        (len == 4 ? r.I32() : ((long)r.I32() << 32) | r.U32()) / 10000m;

    static System.DateTime ReadDateTime(TdsReader r, int len)
    {
        if (len == 4) { int d = r.U16(), m = r.U16(); return Base1900.AddDays(d).AddMinutes(m); }
        int days = r.I32(); uint ticks = r.U32();
        return Base1900.AddDays(days).AddMilliseconds(Math.Round(ticks / 0.3));
    }

    static System.DateTime ReadDate(TdsReader r)
    {
        var s = r.Span(3);
        return System.DateTime.MinValue.AddDays(s[0] | s[1] << 8 | s[2] << 16);
    }

    TimeSpan ReadTime(TdsReader r, int len)
    {
        var s = r.Span(len);
        long units = 0;
        for (int i = len - 1; i >= 0; i--) units = units << 8 | s[i];
        return new TimeSpan(units * Pow10(7 - Scale));
    }

    decimal ReadDecimal(TdsReader r, int len)
    {
        bool positive = r.U8() != 0;
        var mag = new BigInteger(r.Span(len - 1), isUnsigned: true);
        return ToDecimal(positive ? mag : -mag, Scale);
    }

    static decimal ToDecimal(BigInteger v, int scale)
    {
        while (scale > 28 || BigInteger.Abs(v) > MaxDecimalMagnitude) { v /= 10; scale--; }
        bool neg = v.Sign < 0;
        var bytes = BigInteger.Abs(v).ToByteArray(isUnsigned: true);
        Span<byte> m = stackalloc byte[12];
        bytes.AsSpan(0, Math.Min(12, bytes.Length)).CopyTo(m);
        int lo = BitConverter.ToInt32(m[..4]), mid = BitConverter.ToInt32(m[4..8]), hi = BitConverter.ToInt32(m[8..12]);
        return new decimal(lo, mid, hi, neg, (byte)Math.Max(scale, 0));
    }

    static readonly BigInteger MaxDecimalMagnitude = (BigInteger.One << 96) - 1;

    public void WriteValue(TdsBuffer b, object? v)
    {
        if (Token is Int1 or Int2 or Int4 or Int8 or Bit or Flt4 or Flt8 or Money or DateTime)
        {
            if (v is null or DBNull) throw new InvalidOperationException("NULL value in a NOT NULL column.");
            int at = b.Length;
            (Token switch { Bit => new WireType(BitN, 1), Flt4 or Flt8 => new(FltN, Len), Money => new(MoneyN, 8), DateTime => new(DateTimN, 8), _ => new(IntN, Len) }).WriteValue(b, v);
            b.Remove(at, 1);
            return;
        }
        if (v is null or DBNull)
        {
            if (IsPlp) b.I64(-1);
            else if (IsUShortLen) b.U16(0xFFFF);
            else b.U8(0);
            return;
        }
        switch (Token)
        {
            case IntN:
                long i = ToInt64(v);
                b.U8(Len);
                switch (Len) { case 1: b.U8((byte)i); break; case 2: b.U16((short)i); break; case 4: b.I32((int)i); break; default: b.I64(i); break; }
                return;
            case BitN: b.U8(1); b.U8(ToBool(v) ? 1 : 0); return;
            case FltN:
                if (Len == 4) { b.U8(4); b.F32((float)ToDouble(v)); } else { b.U8(8); b.F64(ToDouble(v)); }
                return;
            case MoneyN:
                long money = (long)Math.Round(ToDecimal(v) * 10000m, MidpointRounding.AwayFromZero);
                b.U8(8); b.I32((int)(money >> 32)); b.U32((uint)money);
                return;
            case DateTimN:
                {
                    var dt = ToDateTime(v);
                    int days = (dt.Date - Base1900).Days;
                    long ticks = (long)Math.Round(dt.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                    if (ticks >= 300L * 86400) { days++; ticks = 0; }
                    b.U8(8); b.I32(days); b.U32((uint)ticks);
                    return;
                }
            case DateN: b.U8(3); WriteDate(b, ToDateTime(v)); return;
            case TimeN: b.U8(TimeLen); WriteTime(b, ToTime(v).Ticks); return;
            case DateTime2N:
                {
                    var dt = ToDateTime(v);
                    b.U8(TimeLen + 3); WriteTime(b, dt.TimeOfDay.Ticks); WriteDate(b, dt);
                    return;
                }
            case DateTimeOffsetN:
                {
                    var dto = ToDateTimeOffset(v);
                    var utc = dto.UtcDateTime;
                    b.U8(TimeLen + 5); WriteTime(b, utc.TimeOfDay.Ticks); WriteDate(b, utc); b.U16((short)dto.Offset.TotalMinutes);
                    return;
                }
            case Guid: b.U8(16); b.Bytes(ToGuid(v).ToByteArray()); return;
            case DecimalN or NumericN: WriteDecimal(b, ToDecimal(v)); return;
        }
        byte[] bytes = Token switch
        {
            NVarChar or NChar or Xml => Encoding.Unicode.GetBytes(ToStr(v)),
            BigVarChr or BigChar => Ansi.GetBytes(ToStr(v)),
            _ => ToBytes(v),
        };
        if (IsPlp)
        {
            // chunks never straddle packets: each length-prefixed chunk ends by the end of its packet
            if (b.SpaceInPacket() < 14) b.BreakPacket();
            b.I64(bytes.Length);
            for (int pos = 0; pos < bytes.Length;)
            {
                int space = b.SpaceInPacket();
                if (space < 6) { b.BreakPacket(); space = b.PacketData; }
                int n = Math.Min(bytes.Length - pos, space - 4);
                if (n < bytes.Length - pos) n &= ~1;
                b.U32((uint)n); b.Bytes(bytes.AsSpan(pos, n));
                pos += n;
            }
            if (b.SpaceInPacket() < 4) b.BreakPacket();
            b.U32(0);
        }
        else
        {
            if (bytes.Length > 0xFFFE) throw new InvalidOperationException("Value is too long for its column type.");
            b.U16(bytes.Length); b.Bytes(bytes);
        }
    }

    int TimeLen => Scale <= 2 ? 3 : Scale <= 4 ? 4 : 5;

    void WriteTime(TdsBuffer b, long ticks)
    {
        long units = ticks / Pow10(7 - Scale);
        for (int i = 0; i < TimeLen; i++, units >>= 8) b.U8((byte)units);
    }

    static void WriteDate(TdsBuffer b, System.DateTime d)
    {
        int days = (int)(d.Date.Ticks / TimeSpan.TicksPerDay);
        b.U8(days); b.U8(days >> 8); b.U8(days >> 16);
    }

    void WriteDecimal(TdsBuffer b, decimal d)
    {
        d = Math.Round(d, Math.Min((int)Scale, 28), MidpointRounding.AwayFromZero);
        var bits = decimal.GetBits(d);
        int vs = (bits[3] >> 16) & 0xFF;
        var mag = ((BigInteger)(uint)bits[2] << 64) | ((BigInteger)(uint)bits[1] << 32) | (uint)bits[0];
        if (vs < Scale) mag *= BigInteger.Pow(10, Scale - vs);
        else if (vs > Scale) mag /= BigInteger.Pow(10, vs - Scale);
        var bytes = mag.ToByteArray(isUnsigned: true);
        int len = Precision <= 9 ? 4 : Precision <= 19 ? 8 : Precision <= 28 ? 12 : 16;
        while (len < bytes.Length && len < 16) len += 4;
        b.U8(len + 1); b.U8(d < 0 && !mag.IsZero ? 0 : 1);
        for (int i = 0; i < len; i++) b.U8(i < bytes.Length ? bytes[i] : 0);
    }

    static long Pow10(int n) { long p = 1; while (n-- > 0) p *= 10; return p; }

    // ---- lenient conversions of engine values ----

    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static long ToInt64(object v) => v switch
    {
        long l => l, int i => i, short s => s, byte b => b, bool f => f ? 1 : 0, sbyte sb => sb, ushort us => us, uint ui => ui,
        ulong ul => (long)ul, decimal d => (long)d, double db => (long)db, float fl => (long)fl,
        string s => long.TryParse(s.Trim(), NumberStyles.Integer, Inv, out var l) ? l : (long)decimal.Parse(s.Trim(), NumberStyles.Float, Inv),
        _ => Convert.ToInt64(v, Inv),
    };

    public static decimal ToDecimal(object v) => v switch
    {
        decimal d => d, double db => (decimal)db, float f => (decimal)f, string s => decimal.Parse(s.Trim(), NumberStyles.Float, Inv),
        bool b => b ? 1 : 0, _ => Convert.ToDecimal(v, Inv),
    };

    public static double ToDouble(object v) => v switch
    {
        double d => d, float f => f, string s => double.Parse(s.Trim(), NumberStyles.Float, Inv), bool b => b ? 1 : 0,
        _ => Convert.ToDouble(v, Inv),
    };

    public static bool ToBool(object v) => v switch
    {
        bool b => b,
        string s => s.Trim() is var t && (t == "1" || t.Equals("true", StringComparison.OrdinalIgnoreCase)
            || (!t.Equals("false", StringComparison.OrdinalIgnoreCase) && t != "0" && ToDouble(t) != 0)),
        _ => ToDouble(v) != 0,
    };

    public static System.DateTime ToDateTime(object v) => v switch
    {
        System.DateTime d => d,
        DateTimeOffset o => o.DateTime,
        DateOnly d => d.ToDateTime(TimeOnly.MinValue),
        string s => System.DateTime.TryParseExact(s.Trim(), DateFormats, Inv, DateTimeStyles.None, out var d) ? d
            : System.DateTime.Parse(s, Inv, DateTimeStyles.RoundtripKind),
        long ticks => new System.DateTime(ticks),
        _ => Convert.ToDateTime(v, Inv),
    };

    public static DateTimeOffset ToDateTimeOffset(object v) => v switch
    {
        DateTimeOffset o => o,
        System.DateTime d => new DateTimeOffset(System.DateTime.SpecifyKind(d, DateTimeKind.Unspecified), TimeSpan.Zero),
        string s => DateTimeOffset.Parse(s, Inv, DateTimeStyles.AssumeUniversal),
        _ => new DateTimeOffset(System.DateTime.SpecifyKind(ToDateTime(v), DateTimeKind.Unspecified), TimeSpan.Zero),
    };

    public static TimeSpan ToTime(object v) => v switch
    {
        TimeSpan t => t,
        TimeOnly t => t.ToTimeSpan(),
        System.DateTime d => d.TimeOfDay,
        DateTimeOffset o => o.TimeOfDay,
        string s => TimeSpan.TryParse(s.Trim(), Inv, out var t) ? t : ToDateTime(s).TimeOfDay,
        long ticks => new TimeSpan(ticks),
        _ => TimeSpan.Parse(Convert.ToString(v, Inv)!, Inv),
    };

    public static System.Guid ToGuid(object v) => v switch
    {
        System.Guid g => g, string s => System.Guid.Parse(s), byte[] b when b.Length == 16 => new System.Guid(b),
        _ => System.Guid.Parse(Convert.ToString(v, Inv)!),
    };

    public static string ToStr(object v) => v switch
    {
        string s => s,
        System.Guid g => g.ToString().ToUpperInvariant(),
        bool b => b ? "1" : "0",
        System.DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.fffffff", Inv),
        byte[] b => Encoding.UTF8.GetString(b),
        IFormattable f => f.ToString(null, Inv),
        _ => v.ToString() ?? "",
    };

    public static byte[] ToBytes(object v) => v switch
    {
        byte[] b => b,
        ReadOnlyMemory<byte> m => m.ToArray(),
        System.Guid g => g.ToByteArray(),
        string s => Encoding.UTF8.GetBytes(s),
        long l => BitConverter.GetBytes(l).Reverse().ToArray(),
        int i => BitConverter.GetBytes(i).Reverse().ToArray(),
        _ => Encoding.UTF8.GetBytes(ToStr(v)),
    };
}
