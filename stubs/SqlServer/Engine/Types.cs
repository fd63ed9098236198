// Stand-in for SQL Server on this machine (not SQL Server): T-SQL type names, their SQLite column
// declarations, and conversions of values between .NET, the storage formats (Storage.cs) and results.
using System.Globalization;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn.Engine;

static class Types
{
    public static readonly SqlTypeInfo VarChar = new(SqlType.VarChar, 0, 0, 8000);
    public static readonly SqlTypeInfo Float = new(SqlType.Float);
    public static readonly SqlTypeInfo Date = new(SqlType.Date);
    public static readonly SqlTypeInfo DateTime = new(SqlType.DateTime);
    public static readonly SqlTypeInfo Guid = new(SqlType.UniqueIdentifier);
    public static readonly SqlTypeInfo Dec38 = new(SqlType.Decimal, 38, 0);

    public static bool IsString(SqlTypeInfo? t) => t != null && t.Type is SqlType.NVarChar or SqlType.VarChar or SqlType.NChar or SqlType.Char or SqlType.NText or SqlType.Text or SqlType.Xml;
    public static bool IsInt(SqlTypeInfo? t) => t != null && t.Type is SqlType.Int or SqlType.BigInt or SqlType.SmallInt or SqlType.TinyInt or SqlType.Bit;
    public static bool IsDecimal(SqlTypeInfo? t) => t != null && t.Type is SqlType.Decimal or SqlType.Money;
    public static bool IsFloat(SqlTypeInfo? t) => t != null && t.Type is SqlType.Float or SqlType.Real;
    public static bool IsNumeric(SqlTypeInfo? t) => IsInt(t) || IsDecimal(t) || IsFloat(t);
    public static bool IsDate(SqlTypeInfo? t) => t != null && t.Type is SqlType.DateTime or SqlType.DateTime2 or SqlType.Date or SqlType.DateTimeOffset;
    public static bool IsTextStored(SqlTypeInfo? t) => IsString(t) || t?.Type == SqlType.UniqueIdentifier;

    /// <summary>T-SQL type by name and its arguments (length in characters, -1 = MAX).</summary>
    public static SqlTypeInfo FromName(string name, int? a = null, int? b = null)
    {
        switch (name.ToUpperInvariant())
        {
            case "INT": case "INTEGER": return SqlTypeInfo.Int;
            case "BIGINT": return SqlTypeInfo.BigInt;
            case "SMALLINT": return new(SqlType.SmallInt);
            case "TINYINT": return new(SqlType.TinyInt);
            case "BIT": return SqlTypeInfo.Bit;
            case "DECIMAL": case "NUMERIC": return new(SqlType.Decimal, (byte)(a ?? 18), (byte)(b ?? 0));
            case "MONEY": return new(SqlType.Money, 19, 4);
            case "SMALLMONEY": return new(SqlType.Money, 10, 4);
            case "FLOAT": return Float;
            case "REAL": return new(SqlType.Real);
            // SMALLDATETIME gets the DATETIME type in this stub, whereas SQL Server keeps
            // smalldatetime as its own type with minute precision.
            case "DATETIME": case "SMALLDATETIME": return DateTime;
            case "DATETIME2": return new(SqlType.DateTime2, 0, (byte)(a ?? 7));
            case "DATE": return Date;
            case "TIME": return new(SqlType.Time, 0, (byte)(a ?? 7));
            case "DATETIMEOFFSET": return new(SqlType.DateTimeOffset, 0, (byte)(a ?? 7));
            case "UNIQUEIDENTIFIER": return Guid;
            case "SYSNAME": return new(SqlType.NVarChar, 0, 0, 256);
            // Without a length, NVARCHAR gets 30 characters here in every context. SQL Server uses
            // 30 only in CAST and CONVERT, and 1 in variable and column declarations.
            case "NVARCHAR": return new(SqlType.NVarChar, 0, 0, a == -1 ? -1 : (a ?? 30) * 2);
            case "VARCHAR": return new(SqlType.VarChar, 0, 0, a ?? 30);   // no length: 30 in CAST, as SQL Server
            case "NCHAR": return new(SqlType.NChar, 0, 0, (a ?? 1) * 2);
            case "CHAR": return new(SqlType.Char, 0, 0, a ?? 1);
            case "NTEXT": return new(SqlType.NText);
            case "TEXT": return new(SqlType.Text);
            case "XML": return new(SqlType.Xml);
            // VARBINARY without a length gets 30 bytes everywhere in this stub. SQL Server uses 30
            // only in CAST and CONVERT, and 1 in declarations.
            case "VARBINARY": return new(SqlType.VarBinary, 0, 0, a ?? 30);
            case "BINARY": return new(SqlType.Binary, 0, 0, a ?? 1);
            case "IMAGE": return new(SqlType.Image);
            // ROWVERSION and TIMESTAMP become a plain BINARY(8) in this stub, while SQL Server
            // gives such a column a value it sets itself on every insert and update.
            case "ROWVERSION": case "TIMESTAMP": return new(SqlType.Binary, 0, 0, 8);
            default: throw new TsqlException(2715, $"Column, parameter, or variable: Cannot find data type {name}.");
        }
    }

    public static SqlTypeInfo FromDataType(DataTypeReference dt)
    {
        if (dt is XmlDataTypeReference) return new(SqlType.Xml);
        string name = dt.Name.BaseIdentifier.Value;
        int? a = null, b = null;
        if (dt is ParameterizedDataTypeReference p && p.Parameters.Count > 0)
        {
            a = p.Parameters[0] is MaxLiteral ? -1 : int.Parse(p.Parameters[0].Value, CultureInfo.InvariantCulture);
            if (p.Parameters.Count > 1) b = int.Parse(p.Parameters[1].Value, CultureInfo.InvariantCulture);
        }
        return FromName(name, a, b);
    }

    /// <summary>Upper-case T-SQL name for tsql_cast.</summary>
    public static string CastName(SqlTypeInfo t) => t.Type switch
    {
        SqlType.UniqueIdentifier => "UNIQUEIDENTIFIER",
        _ => t.Type.ToString().ToUpperInvariant(),
    };

    /// <summary>Length in characters for tsql_cast (-1 = MAX / none).</summary>
    public static int CharLength(SqlTypeInfo t) => t.Length < 0 ? -1 : t.Type is SqlType.NVarChar or SqlType.NChar ? t.Length / 2 : t.Length;

    /// <summary>The SQLite column declaration (type name and collation) for a T-SQL type.</summary>
    public static string SqliteDecl(SqlTypeInfo t) =>
        IsInt(t) ? "INTEGER" : IsDecimal(t) ? "NUMERIC" : IsFloat(t) ? "REAL" :
        IsTextStored(t) ? "TEXT COLLATE TSQL" : t.Type is SqlType.VarBinary or SqlType.Binary or SqlType.Image ? "BLOB" : "TEXT";

    public static string Serialize(SqlTypeInfo t) => $"{t.Type}:{t.Precision}:{t.Scale}:{t.Length}";
    public static SqlTypeInfo Deserialize(string s)
    {
        var p = s.Split(':');
        return new(Enum.Parse<SqlType>(p[0]), byte.Parse(p[1]), byte.Parse(p[2]), int.Parse(p[3]));
    }

    /// <summary>A .NET parameter value in the storage format of its declared type.</summary>
    public static object? ToStorage(object? v, SqlTypeInfo? t)
    {
        switch (v)
        {
            case null: case DBNull: return null;
            case string s:
                if (t?.Type == SqlType.UniqueIdentifier && System.Guid.TryParse(s, out var g0)) return Storage.FromGuid(g0);
                if (t?.Type is SqlType.Date && System.DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d0)) return Storage.FromDateTime(d0.Date);
                if (IsDate(t) && t!.Type != SqlType.DateTimeOffset && System.DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d1)) return Storage.FromDateTime(d1);
                return s;
            case bool b: return b ? 1L : 0L;
            case DateTime d: return Storage.FromDateTime(t?.Type == SqlType.Date ? d.Date : d);
            case DateTimeOffset o: return t?.Type == SqlType.DateTimeOffset ? Storage.FromDateTimeOffset(o) : Storage.FromDateTime(o.DateTime);
            case DateOnly d: return Storage.FromDateTime(d.ToDateTime(TimeOnly.MinValue));
            case TimeOnly tm: return Storage.FromTime(tm.ToTimeSpan());
            case TimeSpan ts: return Storage.FromTime(ts);
            case Guid g: return Storage.FromGuid(g);
            case decimal m: return m == decimal.Truncate(m) && Math.Abs(m) < 1e15m ? (IsFloat(t) ? (double)m : (object)(long)m) : (double)m;
            case double or float: return Convert.ToDouble(v, CultureInfo.InvariantCulture);
            case byte[] bytes: return bytes;
            case char c: return c.ToString();
            case sbyte or byte or short or ushort or int or uint or long: return Convert.ToInt64(v, CultureInfo.InvariantCulture);
            case ulong ul: return (long)ul;
            default: return v.ToString();
        }
    }

    /// <summary>A value read from SQLite as the .NET value of the result column type.</summary>
    public static object? FromStorage(object? v, SqlTypeInfo t)
    {
        if (v is null or DBNull) return null;
        try
        {
            switch (t.Type)
            {
                case SqlType.Int: return v is string s1 ? int.Parse(s1.Trim(), CultureInfo.InvariantCulture) : (int)Convert.ToInt64(Num(v));
                case SqlType.BigInt: return v is string s2 ? long.Parse(s2.Trim(), CultureInfo.InvariantCulture) : Convert.ToInt64(Num(v));
                case SqlType.SmallInt: return (short)Convert.ToInt64(Num(v));
                case SqlType.TinyInt: return (byte)Convert.ToInt64(Num(v));
                case SqlType.Bit: return v is string sb ? sb is "1" || sb.Equals("true", StringComparison.OrdinalIgnoreCase) : Convert.ToDouble(v, CultureInfo.InvariantCulture) != 0;
                case SqlType.Decimal: case SqlType.Money:
                    {
                        decimal d = v switch { long l => l, double x => (decimal)x, string s => decimal.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture), _ => Convert.ToDecimal(v, CultureInfo.InvariantCulture) };
                        return Math.Round(d, t.Scale, MidpointRounding.AwayFromZero);
                    }
                case SqlType.Float: return Convert.ToDouble(v, CultureInfo.InvariantCulture);
                case SqlType.Real: return Convert.ToSingle(v, CultureInfo.InvariantCulture);
                case SqlType.DateTime: case SqlType.DateTime2: case SqlType.Date:
                    return v is string ds ? ParseDate(ds) : v;
                case SqlType.DateTimeOffset:
                    return v is string dos ? DateTimeOffset.Parse(dos, CultureInfo.InvariantCulture) : v;
                case SqlType.Time:
                    if (v is string ts) return ts.Length > 10 && ts[4] == '-' ? ParseDate(ts).TimeOfDay : TimeSpan.Parse(ts, CultureInfo.InvariantCulture);
                    return v;
                case SqlType.UniqueIdentifier: return v is string g ? System.Guid.Parse(g) : v is byte[] gb ? new Guid(gb) : v;
                case SqlType.VarBinary: case SqlType.Binary: case SqlType.Image:
                    return v is byte[] ? v : System.Text.Encoding.UTF8.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture)!);
                default:
                    return v switch { string s => s, double x => FormatFloat(x), long l => l.ToString(CultureInfo.InvariantCulture), byte[] b => System.Text.Encoding.UTF8.GetString(b), _ => v.ToString() };
            }
        }
        catch (Exception e) when (e is FormatException or OverflowException or InvalidCastException)
        {
            throw new TsqlException(245, $"Conversion failed when converting the value '{v}' to data type {t.Type.ToString().ToLowerInvariant()}.");
        }
    }

    static object Num(object v) => v is string s ? double.Parse(s, CultureInfo.InvariantCulture) : v is double d ? Math.Truncate(d) : v;

    static string FormatFloat(double x) => x == Math.Floor(x) && Math.Abs(x) < 1e15 ? ((long)x).ToString(CultureInfo.InvariantCulture) : x.ToString("R", CultureInfo.InvariantCulture);

    public static DateTime ParseDate(string s)
    {
        if (System.DateTime.TryParseExact(s, Storage.DateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d;
        return System.DateTime.Parse(s, CultureInfo.InvariantCulture);
    }

    /// <summary>Result type for a column whose expression type is unknown: from the first value.</summary>
    public static SqlTypeInfo FromValue(object? v) => v switch
    {
        long l => l is >= int.MinValue and <= int.MaxValue ? SqlTypeInfo.Int : SqlTypeInfo.BigInt,
        double => Float,
        byte[] => new SqlTypeInfo(SqlType.VarBinary),
        _ => SqlTypeInfo.NVarCharMax,
    };
}

/// <summary>An error to report with a SQL Server error number.</summary>
sealed class TsqlException(int number, string message, byte severity = 16, byte state = 1) : Exception(message)
{
    public int Number { get; } = number;
    public byte Severity { get; } = severity;
    public byte State { get; } = state;
    /// <summary>Aborts the rest of the batch (SQL Server does so for conversion and compile errors).</summary>
    public bool AbortsBatch => Terminates || Number is 245 or 8114 or 8115 or 102 or 207 or 208 or 2812 or 137;
    public bool Terminates { get; init; }   // THROW ends the batch
}
