// Stand-in for SQL Server on this machine (not SQL Server): the T-SQL built-in functions as SQLite UDFs.
// The translator turns T-SQL calls into calls of these functions; values keep to the formats in Storage.cs.
// Decimal arithmetic runs in System.Decimal (a REAL operand goes through (decimal)double, i.e. 15 significant
// digits), results go back as INTEGER when integral, else REAL. Errors are TsqlException (Types.cs) with SQL Server's
// number; SQLite passes only the message on, so the engine gets the exception back with TsqlFunctions.ErrorOf.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn.Engine;

public static class TsqlFunctions
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture, EnUs = CultureInfo.GetCultureInfo("en-US");
    static readonly CompareInfo Cmp = Inv.CompareInfo;
    const CompareOptions CaseInsensitive = CompareOptions.IgnoreCase | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth;
    static readonly DateTime Base1900 = new(1900, 1, 1);
    static readonly Regex StoredDate = new(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{7}([+-]\d\d:\d\d)?$", RegexOptions.Compiled);
    static readonly Regex StoredTime = new(@"^\d\d:\d\d:\d\d\.\d{7}$", RegexOptions.Compiled);
    static readonly Regex TimeOnly = new(@"^\d{1,2}:\d\d(:\d\d([.:]\d+)?)?\s*([AaPp][Mm])?$", RegexOptions.Compiled);
    static readonly Regex Offset = new(@"(?<=\d)\s*(Z|[+-]\d\d:\d\d)$", RegexOptions.Compiled);

    [ThreadStatic] static TsqlException? lastError;

    /// <summary>The TsqlException a UDF raised behind this SqliteException (SQLite keeps only its message).</summary>
    internal static TsqlException? ErrorOf(Exception e) =>
        e as TsqlException ?? e.InnerException as TsqlException ?? (lastError is { } t && e.Message.Contains(t.Message) ? t : null);

    public static void Register(SqliteConnection c)
    {
        c.CreateCollation(Storage.Collation, (x, y) => Cmp.Compare(x.AsSpan().TrimEnd(' '), y.AsSpan().TrimEnd(' '), CaseInsensitive));

        // dates
        F(c, "tsql_dateadd", a => a[1] is null || a[2] is null ? null : DateAdd(Part(a[0], "dateadd"), ToLong(a[1]!), a[2]!));
        F(c, "tsql_datediff", a => a[1] is null || a[2] is null ? null : DateDiff(Part(a[0], "datediff"), a[1]!, a[2]!, false));
        F(c, "tsql_datediff_big", a => a[1] is null || a[2] is null ? null : DateDiff(Part(a[0], "datediff_big"), a[1]!, a[2]!, true));
        F(c, "tsql_datepart", a => a[1] is null ? null : DatePart(Part(a[0], "datepart"), ToDate(a[1]!)));
        F(c, "tsql_datename", a => a[1] is null ? null : DateName(Part(a[0], "datename"), ToDate(a[1]!)));
        F(c, "tsql_eomonth", a => a[0] is null ? null : EoMonth(ToDate(a[0]!).Dt, Arg(a, 1) is { } m ? ToLong(m) : 0));
        F(c, "tsql_datefromparts", a => a.Take(3).Any(x => x is null) ? null : DateFromParts(ToLong(a[0]!), ToLong(a[1]!), ToLong(a[2]!)));
        F(c, "tsql_now", _ => Storage.FromDateTime(DateTime.Now), false);
        F(c, "tsql_utcnow", _ => Storage.FromDateTime(DateTime.UtcNow), false);
        F(c, "tsql_attimezone", a => a[0] is null || a[1] is null ? null : AtTimeZone(ToDate(a[0]!), Text(a[1])));
        F(c, "tsql_isdate", a => a[0] is string s && s.Trim().Length > 0 && TryDate(s, -1, out var d) && d.Dt.Year >= 1753 ? 1L : 0L);

        // conversion and formatting
        F(c, "tsql_cast", a => Cast(a[0], Text(a[1]).Trim().ToUpperInvariant(), Int(Arg(a, 2)), Int(Arg(a, 3)), Int(Arg(a, 4)),
            Int(Arg(a, 5)) ?? -1, Arg(a, 6) is { } t && ToLong(t) != 0));
        F(c, "tsql_format", a => a[0] is null || a[1] is null ? null : Format(a[0]!, Text(a[1]), Arg(a, 2) is { } cu ? Culture(Text(cu)) : EnUs));
        // ISNUMERIC here drops a leading '$' and then needs a parsable decimal, so a lone '-', '+'
        // or '$' gives 0. SQL Server's ISNUMERIC returns 1 for each of these.
        F(c, "tsql_isnumeric", a => a[0] is long or double || a[0] is string s && decimal.TryParse(s.Trim().TrimStart('$'),
            NumberStyles.Float | NumberStyles.AllowThousands, Inv, out _) ? 1L : 0L);

        // strings
        F(c, "tsql_len", a => a[0] switch { null => null, byte[] b => (long)b.Length, var v => (long)Text(v).TrimEnd(' ').Length });
        F(c, "tsql_left", a => a[0] is null || a[1] is null ? null : Substring(Text(a[0]), 1, Len(a[1]!, "left")));
        F(c, "tsql_right", a => a[0] is null || a[1] is null ? null : Text(a[0]) is var s ? s[Math.Max(0, s.Length - Len(a[1]!, "right"))..] : null);
        F(c, "tsql_substring", a => a.Take(3).Any(x => x is null) ? null : Substring(Text(a[0]), ToLong(a[1]!), Len(a[2]!, "substring")));
        F(c, "tsql_charindex", a => a[0] is null || a[1] is null ? null : CharIndex(Text(a[0]), Text(a[1]), Arg(a, 2) is { } st ? ToLong(st) : 1));
        F(c, "tsql_replicate", a => a[0] is null || a[1] is null || ToLong(a[1]!) < 0 ? null : string.Concat(Enumerable.Repeat(Text(a[0]), (int)ToLong(a[1]!))));
        F(c, "tsql_space", a => a[0] is null || ToLong(a[0]!) < 0 ? null : new string(' ', (int)ToLong(a[0]!)));
        F(c, "tsql_stuff", a => a.Take(3).Any(x => x is null) ? null : Stuff(Text(a[0]), ToLong(a[1]!), ToLong(a[2]!), Text(Arg(a, 3))));
        F(c, "tsql_replace", a => a.Take(3).Any(x => x is null) ? null : Replace(Text(a[0]), Text(a[1]), Text(a[2])));
        F(c, "tsql_reverse", a => a[0] is null ? null : new string(Text(a[0]).Reverse().ToArray()));
        F(c, "tsql_concat", a => string.Concat(a.Select(Text)));
        F(c, "tsql_str_add", a => a[0] is null || a[1] is null ? null : Text(a[0]) + Text(a[1]));
        F(c, "tsql_newid", _ => Storage.FromGuid(Guid.NewGuid()), false);
        F(c, "tsql_ltrim", a => a[0] is null ? null : Text(a[0]).TrimStart(Chars(a)));
        F(c, "tsql_rtrim", a => a[0] is null ? null : Text(a[0]).TrimEnd(Chars(a)));
        F(c, "tsql_trim", a => a[0] is null ? null : Text(a[0]).Trim(Chars(a)));
        F(c, "tsql_upper", a => a[0] is null ? null : Text(a[0]).ToUpperInvariant());
        F(c, "tsql_lower", a => a[0] is null ? null : Text(a[0]).ToLowerInvariant());

        // exact numbers
        F(c, "tsql_dec_add", a => Dec2(a, (x, y) => x + y));
        F(c, "tsql_dec_sub", a => Dec2(a, (x, y) => x - y));
        F(c, "tsql_dec_mul", a => Dec2(a, (x, y) => x * y));
        // The quotient keeps System.Decimal's full scale, so 1 and 3 give
        // 0.3333333333333333333333333333 before it goes back as REAL. SQL Server instead fixes the
        // result's precision and scale from the operands' declared types.
        F(c, "tsql_dec_div", a => Dec2(a, (x, y) => y == 0 ? throw DivideByZero() : x / y));
        F(c, "tsql_dec_mod", a => Dec2(a, (x, y) => y == 0 ? throw DivideByZero() : x % y));
        F(c, "tsql_dec_neg", a => Dec1(a, x => -x));
        F(c, "tsql_abs", a => Dec1(a, Math.Abs));
        F(c, "tsql_ceiling", a => Dec1(a, Math.Ceiling));
        F(c, "tsql_floor", a => Dec1(a, Math.Floor));
        F(c, "tsql_round", a => a[0] is null || a[1] is null ? null : Round(ToDec(a[0]!), (int)ToLong(a[1]!), Arg(a, 2) is { } t && ToLong(t) != 0));
        F(c, "tsql_int_div", a => a[0] is null || a[1] is null ? null : a[0] is long x && a[1] is long y
            ? (y == 0 ? throw DivideByZero() : x == long.MinValue && y == -1 ? throw Overflow("bigint") : x / y)
            : Dec2(a, (x, y) => y == 0 ? throw DivideByZero() : decimal.Truncate(x / y)));

        // aggregates: the seed is shared by all groups, so accumulators are values or created on the first row
        c.CreateAggregate("tsql_dec_sum", (Has: false, Sum: 0m), (acc, a) => N(a[0]) is { } v ? (true, Guard(() => Checked(() => acc.Sum + ToDec(v)))) : acc,
            acc => acc.Has ? FromDec(acc.Sum) : null, true);
        c.CreateAggregate("tsql_dec_avg", (Count: 0L, Sum: 0m, Int: false), (acc, a) => N(a[0]) is { } v
                ? (acc.Count + 1, Guard(() => Checked(() => acc.Sum + ToDec(v))), a.Length > 1 && N(a[1]) is { } i && ToLong(i) != 0) : acc,
            acc => acc.Count == 0 ? null : FromDec(acc.Int ? decimal.Truncate(acc.Sum / acc.Count) : acc.Sum / acc.Count), true);
        c.CreateAggregate("tsql_string_agg", (StringBuilder?)null, (sb, a) =>
        {
            if (N(a[0]) is not { } v) return sb;
            if (sb is null) sb = new StringBuilder(); else sb.Append(Text(a.Length > 1 ? N(a[1]) : null));
            return sb.Append(Text(v));
        }, sb => sb?.ToString(), false);
    }

    // ---- plumbing ----
    static void F(SqliteConnection c, string name, Func<object?[], object?> f, bool deterministic = true) =>
        c.CreateFunction<object?>(name, a =>
        {
            var args = new object?[Math.Max(a.Length, 4)];
            for (int i = 0; i < a.Length; i++) args[i] = N(a[i]);
            return Guard(() => f(args));
        }, deterministic);
    static T Guard<T>(Func<T> f)
    {
        try { return f(); }
        catch (TsqlException e) { lastError = e; throw; }
    }
    static object? N(object? v) => v is DBNull ? null : v;
    static object? Arg(object?[] a, int i) => i < a.Length ? a[i] : null;
    static int? Int(object? v) => v is null ? null : (int)ToLong(v);
    static TsqlException DivideByZero() => new(8134, "Divide by zero error encountered.");
    static TsqlException Overflow(string type) => new(8115, $"Arithmetic overflow error converting expression to data type {type}.");
    static TsqlException ConversionFailed(string value, string type) => new(245, $"Conversion failed when converting the nvarchar value '{value}' to data type {type}.");
    static TsqlException DateConversion() => new(241, "Conversion failed when converting date and/or time from character string.");

    /// <summary>A value as text: numbers without binary residue, dates as stored, NULL as ''.</summary>
    static string Text(object? v) => v switch
    {
        null => "", string s => s, long l => l.ToString(Inv), double d => Num(d),
        byte[] b => Encoding.Unicode.GetString(b), _ => Convert.ToString(v, Inv) ?? ""
    };
    static string Num(double d) => double.IsFinite(d) && Math.Abs(d) < 7.9e27 ? ((decimal)d).ToString(Inv) : d.ToString("R", Inv);

    static long ToLong(object v) => v switch
    {
        long l => l, double d => double.IsFinite(d) && Math.Abs(d) < 9.2e18 ? (long)Math.Truncate(d) : throw Overflow("int"),
        string s when long.TryParse(s.Trim(), NumberStyles.AllowLeadingSign, Inv, out var l) => l,
        string s => decimal.TryParse(s.Trim(), NumberStyles.Float, Inv, out var m) ? (long)decimal.Truncate(m) : throw ConversionFailed(s, "int"),
        _ => Convert.ToInt64(v, Inv)
    };

    static decimal ToDec(object v) => v switch
    {
        long l => l,
        double d => double.IsFinite(d) && Math.Abs(d) < 7.9e28 ? (decimal)d : throw new TsqlException(8115, "Arithmetic overflow error converting float to data type numeric."),
        string s => decimal.TryParse(s.Trim(), NumberStyles.Float, Inv, out var m) ? m : throw new TsqlException(8114, "Error converting data type nvarchar to numeric."),
        bool b => b ? 1 : 0,
        _ => Convert.ToDecimal(v, Inv)
    };
    static object FromDec(decimal d) => d == decimal.Truncate(d) && d >= long.MinValue && d <= long.MaxValue ? (long)d : (object)double.Parse(d.ToString(Inv), Inv);
    static decimal Checked(Func<decimal> f) { try { return f(); } catch (OverflowException) { throw Overflow("numeric"); } }
    static object? Dec1(object?[] a, Func<decimal, decimal> f) => a[0] is null ? null : FromDec(Checked(() => f(ToDec(a[0]!))));
    static object? Dec2(object?[] a, Func<decimal, decimal, decimal> f) => a[0] is null || a[1] is null ? null : FromDec(Checked(() => f(ToDec(a[0]!), ToDec(a[1]!))));
    static decimal Pow10(int n) { decimal r = 1; for (int i = 0; i < n; i++) r *= 10; return r; }

    static object Round(decimal d, int n, bool truncate)
    {
        var mode = truncate ? MidpointRounding.ToZero : MidpointRounding.AwayFromZero;
        if (n >= 0) return FromDec(Math.Round(d, Math.Min(n, 28), mode));
        if (n < -28) return 0L;
        var f = Pow10(-n);
        return FromDec(Checked(() => Math.Round(d / f, 0, mode) * f));
    }

    // ---- strings ----
    static int Len(object v, string fn) => ToLong(v) is var n && n >= 0 ? (int)Math.Min(n, int.MaxValue)
        : throw new TsqlException(536, $"Invalid length parameter passed to the {fn} function.");
    static string Substring(string s, long start, int len)
    {
        long from = Math.Max(start, 1), to = Math.Min(start + len, s.Length + 1L);
        return to <= from ? "" : s.Substring((int)from - 1, (int)(to - from));
    }
    static long CharIndex(string find, string s, long start)
    {
        if (find.Length == 0) return 0;
        var from = (int)Math.Clamp(start - 1, 0, s.Length);
        return s.IndexOf(find, from, StringComparison.OrdinalIgnoreCase) + 1;
    }
    static string? Stuff(string s, long start, long len, string ins) =>
        start < 1 || start > s.Length || len < 0 ? null : s[..(int)(start - 1)] + ins + s[(int)Math.Min(start - 1 + len, s.Length)..];
    static string Replace(string s, string find, string rep) => find.Length == 0 ? s : s.Replace(find, rep, StringComparison.OrdinalIgnoreCase);
    static char[] Chars(object?[] a) => a[1] is null ? [' '] : Text(a[1]).ToCharArray();

    // ---- dates ----
    /// <summary>A date value: local date and time, the offset for DATETIMEOFFSET, whether it was a stored TIME.</summary>
    readonly record struct DateValue(DateTime Dt, TimeSpan? Off = null, bool IsTime = false)
    {
        public DateTime Utc => Off is { } o ? Dt - o : Dt;
        public string Store(DateTime d) => IsTime ? Storage.FromTime(d.TimeOfDay) : Off is { } o
            ? Storage.FromDateTimeOffset(new DateTimeOffset(DateTime.SpecifyKind(d, DateTimeKind.Unspecified), o)) : Storage.FromDateTime(d);
    }

    static string Part(object? p, string fn) => Text(p).Trim().Trim('[', ']', '\'', '"').ToLowerInvariant() switch
    {
        "year" or "yy" or "yyyy" => "year", "quarter" or "qq" or "q" => "quarter", "month" or "mm" or "m" => "month",
        "dayofyear" or "dy" or "y" => "dayofyear", "day" or "dd" or "d" => "day", "week" or "wk" or "ww" => "week",
        "weekday" or "dw" or "w" => "weekday", "hour" or "hh" => "hour", "minute" or "mi" or "n" => "minute",
        "second" or "ss" or "s" => "second", "millisecond" or "ms" => "millisecond", "microsecond" or "mcs" => "microsecond",
        "nanosecond" or "ns" => "nanosecond", "iso_week" or "isowk" or "isoww" => "iso_week", "tzoffset" or "tz" => "tzoffset",
        var x => throw new TsqlException(155, $"'{x}' is not a recognized {fn} option.")
    };

    static DateValue ToDate(object v, int style = -1) => v switch
    {
        string s => TryDate(s, style, out var d) ? d : throw DateConversion(),
        long or double => new(Base1900.AddDays(v is long l ? l : (double)v)),
        _ => throw DateConversion()
    };

    static readonly string[] Times = ["", " H:mm", " H:mm:ss", " H:mm:ss.FFFFFFF", " H:mm:ss:FFF", "TH:mm", "TH:mm:ss", "TH:mm:ss.FFFFFFF",
        " h:mmtt", " h:mm tt", " h:mm:sstt", " h:mm:ss tt", " h:mm:ss:FFFtt", " h:mm:ss.FFFFFFF tt"];
    static readonly string[] IsoDates = ["yyyy-MM-dd", "yyyy-M-d", "yyyyMMdd", "yyyy/M/d"];
    /// <summary>
    /// Strings without an explicit style are always read month first: the ISO forms, then these
    /// patterns, then en-US DateTime.TryParse. So '03/04/2020' is always March 4 here, while SQL
    /// Server reads it by the session's SET DATEFORMAT and SET LANGUAGE.
    /// </summary>
    static readonly Dictionary<int, string[]> StyleFormats = new()
    {
        [-1] = ["M/d/yyyy", "M-d-yyyy", "M.d.yyyy", "MMM d yyyy", "MMM d, yyyy", "MMMM d yyyy", "MMMM d, yyyy", "d MMM yyyy", "d MMMM yyyy", "M/d/yy"],
        [1] = ["M/d/yyyy"], [2] = ["yyyy.M.d"], [3] = ["d/M/yyyy"], [4] = ["d.M.yyyy"], [5] = ["d-M-yyyy"], [6] = ["d MMM yyyy"],
        [7] = ["MMM d, yyyy"], [10] = ["M-d-yyyy"], [11] = ["yyyy/M/d"], [12] = ["yyyyMMdd"], [13] = ["d MMM yyyy"],
    };
    static readonly Dictionary<int, string[]> FormatCache = new();

    static string[] Formats(int style)
    {
        int key = style is >= 100 and < 115 ? style - 100 : style;
        lock (FormatCache)
        {
            if (FormatCache.TryGetValue(key, out var f)) return f;
            var dates = StyleFormats.GetValueOrDefault(key, StyleFormats[-1]).SelectMany(d => d.Contains("yyyy") ? [d, d.Replace("yyyy", "yy")] : new[] { d });
            return FormatCache[key] = IsoDates.Concat(dates).Distinct().SelectMany(d => Times.Select(t => d + t)).ToArray();
        }
    }

    static bool TryDate(string text, int style, out DateValue d)
    {
        var s = text.Trim();
        d = default;
        if (s.Length == 0) { d = new(Base1900); return true; }
        if (StoredDate.IsMatch(s))
        {
            if (!DateTime.TryParseExact(s[..27], Storage.DateTimeFormat, Inv, DateTimeStyles.None, out var sd)) return false;
            d = new(sd, s.Length > 27 ? ParseOffset(s[27..]) : null);
            return true;
        }
        if (StoredTime.IsMatch(s) || TimeOnly.IsMatch(s))
        {
            if (!DateTime.TryParseExact("1900-01-01 " + s, Formats(-1), EnUs, DateTimeStyles.AllowWhiteSpaces, out var t)) return false;
            d = new(t, null, StoredTime.IsMatch(s));
            return true;
        }
        TimeSpan? off = null;
        if (Offset.Match(s) is { Success: true } m)
        {
            off = ParseOffset(m.Groups[1].Value);
            s = s[..m.Index];
        }
        if (DateTime.TryParseExact(s, Formats(style), EnUs, DateTimeStyles.AllowWhiteSpaces, out var dt)
            || style is -1 or 0 or 100 && DateTime.TryParse(s, EnUs, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.NoCurrentDateDefault, out dt))
        {
            d = new(DateTime.SpecifyKind(dt, DateTimeKind.Unspecified), off);
            return true;
        }
        return false;
    }

    static TimeSpan ParseOffset(string o) =>
        o == "Z" ? TimeSpan.Zero : (o[0] == '-' ? -1 : 1) * new TimeSpan(int.Parse(o[1..3], Inv), int.Parse(o[4..6], Inv), 0);

    static object DateAdd(string part, long n, object v)
    {
        var d = ToDate(v);
        try
        {
            var r = part switch
            {
                "year" => d.Dt.AddYears(checked((int)n)), "quarter" => d.Dt.AddMonths(checked((int)n * 3)), "month" => d.Dt.AddMonths(checked((int)n)),
                "dayofyear" or "day" or "weekday" => d.Dt.AddDays(n), "week" => d.Dt.AddDays(n * 7), "hour" => d.Dt.AddHours(n),
                "minute" => d.Dt.AddMinutes(n), "second" => d.Dt.AddSeconds(n), "millisecond" => d.Dt.AddMilliseconds(n),
                "microsecond" => d.Dt.AddTicks(n * 10), "nanosecond" => d.Dt.AddTicks(n / 100),
                _ => throw new TsqlException(9810, $"The datepart {part} is not supported by date function dateadd for data type datetime.")
            };
            return d.Store(d.IsTime ? Base1900 + r.TimeOfDay : r);
        }
        catch (Exception e) when (e is ArgumentOutOfRangeException or OverflowException)
        {
            throw new TsqlException(517, "Adding a value to a 'datetime' column caused an overflow.");
        }
    }

    static object DateDiff(string part, object start, object end, bool big)
    {
        DateTime a = ToDate(start).Utc, b = ToDate(end).Utc;
        static long Weeks(DateTime x) => (x.Ticks / TimeSpan.TicksPerDay + 1) / 7;   // day 0 is a Monday, so weeks turn on Sundays
        long r;
        try
        {
            r = part switch
            {
                "year" => b.Year - a.Year, "quarter" => (b.Year - a.Year) * 4 + (b.Month - 1) / 3 - (a.Month - 1) / 3,
                "month" => (b.Year - a.Year) * 12 + b.Month - a.Month, "dayofyear" or "day" or "weekday" => (b.Date - a.Date).Days,
                "week" => Weeks(b) - Weeks(a), "hour" => b.Ticks / TimeSpan.TicksPerHour - a.Ticks / TimeSpan.TicksPerHour,
                "minute" => b.Ticks / TimeSpan.TicksPerMinute - a.Ticks / TimeSpan.TicksPerMinute,
                "second" => b.Ticks / TimeSpan.TicksPerSecond - a.Ticks / TimeSpan.TicksPerSecond,
                "millisecond" => b.Ticks / TimeSpan.TicksPerMillisecond - a.Ticks / TimeSpan.TicksPerMillisecond,
                "microsecond" => b.Ticks / 10 - a.Ticks / 10, "nanosecond" => checked((b.Ticks - a.Ticks) * 100),
                _ => throw new TsqlException(9810, $"The datepart {part} is not supported by date function datediff for data type datetime.")
            };
        }
        catch (OverflowException) { r = long.MaxValue; }
        if (!big && (r > int.MaxValue || r < int.MinValue) || r == long.MaxValue)
            throw new TsqlException(535, "The datediff function resulted in an overflow. The number of dateparts separating two date/time instances is too large. Try to use datediff with a less precise datepart.");
        return r;
    }

    static object DatePart(string part, DateValue v)
    {
        var d = v.Dt;
        // Weekday and week always count Sunday as the first day, so a Sunday gives weekday 1. SQL
        // Server takes the first day from SET DATEFIRST, and only its us_english default of 7
        // gives the same numbers.
        long r = part switch
        {
            "year" => d.Year, "quarter" => (d.Month - 1) / 3 + 1, "month" => d.Month, "dayofyear" => d.DayOfYear, "day" => d.Day,
            "week" => (d.DayOfYear - 1 + (int)new DateTime(d.Year, 1, 1).DayOfWeek) / 7 + 1, "weekday" => (int)d.DayOfWeek + 1,
            "hour" => d.Hour, "minute" => d.Minute, "second" => d.Second, "millisecond" => d.Millisecond,
            "microsecond" => (int)(d.Ticks % TimeSpan.TicksPerSecond / 10), "nanosecond" => (int)(d.Ticks % TimeSpan.TicksPerSecond * 100),
            "iso_week" => ISOWeek.GetWeekOfYear(d), "tzoffset" => (long)(v.Off ?? TimeSpan.Zero).TotalMinutes,
            _ => 0L
        };
        return r;
    }

    /// <summary>
    /// Month and weekday names are always English here, while SQL Server's DATENAME uses the
    /// session language.
    /// </summary>
    static object DateName(string part, DateValue v) => part switch
    {
        "month" => EnUs.DateTimeFormat.GetMonthName(v.Dt.Month),
        "weekday" => EnUs.DateTimeFormat.GetDayName(v.Dt.DayOfWeek),
        "tzoffset" => (v.Off ?? TimeSpan.Zero) is var o ? (o < TimeSpan.Zero ? "-" : "+") + o.ToString(@"hh\:mm", Inv) : "",
        _ => Text(DatePart(part, v))
    };

    static object EoMonth(DateTime d, long months)
    {
        try
        {
            var m = new DateTime(d.Year, d.Month, 1).AddMonths(checked((int)months));
            return Storage.FromDateTime(m.AddDays(DateTime.DaysInMonth(m.Year, m.Month) - 1));
        }
        catch (Exception e) when (e is ArgumentOutOfRangeException or OverflowException)
        {
            throw new TsqlException(517, "Adding a value to a 'date' column caused an overflow.");
        }
    }

    static object DateFromParts(long y, long m, long d) =>
        y is >= 1 and <= 9999 && m is >= 1 and <= 12 && d >= 1 && d <= DateTime.DaysInMonth((int)y, (int)m)
            ? Storage.FromDateTime(new DateTime((int)y, (int)m, (int)d))
            : throw new TsqlException(289, "Cannot construct data type date, some of the arguments have values which are not valid.");

    static readonly Dictionary<string, TimeZoneInfo> Zones = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The result is stored as a plain date and time without an offset, while SQL Server's AT TIME
    /// ZONE returns a datetimeoffset. A value with no offset is also taken as UTC and shifted into
    /// the zone. SQL Server treats such a value as already local to the zone and only attaches that
    /// zone's offset.
    /// </summary>
    static object AtTimeZone(DateValue v, string zone)
    {
        TimeZoneInfo tz;
        lock (Zones)
            if (!Zones.TryGetValue(zone, out tz!))
            {
                try { tz = TimeZoneInfo.FindSystemTimeZoneById(zone.Trim()); }
                catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException)
                {
                    throw new TsqlException(9820, $"The time zone parameter '{zone}' provided to AT TIME ZONE clause is invalid.");
                }
                Zones[zone] = tz;
            }
        var utc = DateTime.SpecifyKind(v.Utc, DateTimeKind.Utc);
        return Storage.FromDateTime(tz.BaseUtcOffset == TimeSpan.Zero && !tz.SupportsDaylightSavingTime ? utc : TimeZoneInfo.ConvertTimeFromUtc(utc, tz));
    }

    /// <summary>A date in one of CONVERT's styles (null when the style is not a date style).</summary>
    static string? DateStyle(DateValue v, int style)
    {
        var d = v.Dt;
        string F(string f) => d.ToString(f, Inv);
        string Mon = F("MMM"), H12 = (d.Hour % 12 == 0 ? 12 : d.Hour % 12).ToString(Inv).PadLeft(2), Tt = d.Hour < 12 ? "AM" : "PM";
        string Iso() => F("yyyy-MM-ddTHH:mm:ss") + (d.Millisecond != 0 ? F(".fff") : "");
        return style switch
        {
            0 or 100 => $"{Mon} {d.Day,2} {d.Year} {H12}:{F("mm")}{Tt}",
            9 or 109 => $"{Mon} {d.Day,2} {d.Year} {H12}:{F("mm:ss:fff")}{Tt}",
            1 => F("MM/dd/yy"), 101 => F("MM/dd/yyyy"), 2 => F("yy.MM.dd"), 102 => F("yyyy.MM.dd"), 3 => F("dd/MM/yy"), 103 => F("dd/MM/yyyy"),
            4 => F("dd.MM.yy"), 104 => F("dd.MM.yyyy"), 5 => F("dd-MM-yy"), 105 => F("dd-MM-yyyy"), 6 => F("dd MMM yy"), 106 => F("dd MMM yyyy"),
            7 => F("MMM dd, yy"), 107 => F("MMM dd, yyyy"), 8 or 24 or 108 => F("HH:mm:ss"), 10 => F("MM-dd-yy"), 110 => F("MM-dd-yyyy"),
            11 => F("yy/MM/dd"), 111 => F("yyyy/MM/dd"), 12 => F("yyMMdd"), 112 => F("yyyyMMdd"), 13 or 113 => F("dd MMM yyyy HH:mm:ss:fff"),
            14 or 114 => F("HH:mm:ss:fff"), 20 or 120 => F("yyyy-MM-dd HH:mm:ss"), 21 or 25 or 121 => F("yyyy-MM-dd HH:mm:ss.fff"),
            22 => $"{F("MM/dd/yy")} {H12}:{F("mm:ss")} {Tt}", 23 => F("yyyy-MM-dd"), 126 => Iso(),
            127 => Iso() + (v.Off == TimeSpan.Zero ? "Z" : ""),
            _ => null
        };
    }

    // ---- CAST / CONVERT ----
    static object? Cast(object? v, string type, int? precision, int? scale, int? length, int style, bool isTry)
    {
        if (v is null) return null;
        try { return CastCore(v, type, precision, scale, length, style); }
        catch (TsqlException) when (isTry) { return null; }
    }

    static object CastCore(object v, string type, int? precision, int? scale, int? length, int style)
    {
        var tn = type.ToLowerInvariant();
        switch (type)
        {
            case "INT": return ToInteger(v, tn, int.MinValue, int.MaxValue);
            case "BIGINT": return ToInteger(v, tn, long.MinValue, long.MaxValue);
            case "SMALLINT": return ToInteger(v, tn, short.MinValue, short.MaxValue);
            case "TINYINT": return ToInteger(v, tn, 0, 255);
            case "BIT":
                return v switch
                {
                    double d => d != 0 ? 1L : 0L,
                    string s when s.Trim().ToLowerInvariant() is "true" or "false" => s.Trim().Length == 4 ? 1L : 0L,
                    _ => ToInteger(v, tn, long.MinValue, long.MaxValue) != 0 ? 1L : 0L
                };
            case "DECIMAL" or "NUMERIC": return ToDecimal(v, precision ?? 18, scale ?? 0);
            case "MONEY" or "SMALLMONEY":
            {
                var m = Math.Round(NumberOf(v, "money"), 4, MidpointRounding.AwayFromZero);
                return Math.Abs(m) <= (type == "MONEY" ? 922337203685477.5807m : 214748.3647m) ? FromDec(m) : throw Overflow(tn);
            }
            case "FLOAT" or "REAL":
            {
                double d = v switch
                {
                    long l => l, double x => x,
                    string s when s.Trim().Length == 0 => 0,
                    string s when double.TryParse(s.Trim(), NumberStyles.Float, Inv, out var x) => x,
                    string s when StoredDate.IsMatch(s) => (ToDate(s).Dt - Base1900).TotalDays,
                    _ => throw new TsqlException(8114, $"Error converting data type nvarchar to {tn}.")
                };
                return type == "REAL" ? double.Parse(((float)d).ToString("R", Inv), Inv) : d;
            }
            case "DATE" or "DATETIME" or "DATETIME2" or "SMALLDATETIME" or "TIME" or "DATETIMEOFFSET":
                return ToDateType(v, type, precision, scale, style);
            case "UNIQUEIDENTIFIER":
                return v switch
                {
                    string s when s.Trim().Length is 36 or 38 && Guid.TryParse(s.Trim(), out var g) => Storage.FromGuid(g),
                    byte[] { Length: 16 } b => Storage.FromGuid(new Guid(b)),
                    _ => throw new TsqlException(8169, "Conversion failed when converting from a character string to uniqueidentifier.")
                };
            case "NVARCHAR" or "VARCHAR" or "NCHAR" or "CHAR" or "NTEXT" or "TEXT" or "XML" or "SYSNAME":
                return ToText(v, type, length, style);
            case "VARBINARY" or "BINARY" or "IMAGE":
            {
                byte[] bytes = v switch
                {
                    byte[] b => b,
                    long l when l is >= int.MinValue and <= int.MaxValue => BitConverter.GetBytes((int)l).Reverse().ToArray(),
                    long l => BitConverter.GetBytes(l).Reverse().ToArray(),
                    string s when style is 1 or 2 => Hex(s, style),
                    string s => Encoding.Unicode.GetBytes(s),
                    _ => throw new TsqlException(529, $"Explicit conversion from data type float to {tn} is not allowed.")
                };
                if (length > 0 && bytes.Length > length) bytes = bytes[..length.Value];
                if (type == "BINARY" && length > bytes.Length) bytes = [.. bytes, .. new byte[length.Value - bytes.Length]];
                return bytes;
            }
            default: throw new TsqlException(243, $"Type {type} is not a defined system type.");
        }
    }

    static byte[] Hex(string s, int style)
    {
        var h = s.Trim();
        if (style == 1 && h.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) h = h[2..];
        try { return Convert.FromHexString(h); }
        catch (FormatException) { throw new TsqlException(8114, "Error converting data type nvarchar to varbinary."); }
    }

    static long ToInteger(object v, string tn, long min, long max)
    {
        switch (v)
        {
            case long l: return l >= min && l <= max ? l : throw Overflow(tn);
            case double d:
                return d > min - 1.0 && d < max + 1.0 ? Math.Clamp((long)Math.Truncate(d), min, max)
                    : throw new TsqlException(8115, $"Arithmetic overflow error converting float to data type {tn}.");
            case string s:
                var t = s.Trim();
                if (t.Length == 0) return 0;
                if (StoredDate.IsMatch(t) && tn != "bit") return ToInteger(Math.Round((ToDate(t).Dt - Base1900).TotalDays, MidpointRounding.AwayFromZero), tn, min, max);
                if (!Regex.IsMatch(t, @"^[+-]?\d+$")) throw ConversionFailed(s, tn);
                return long.TryParse(t, NumberStyles.AllowLeadingSign, Inv, out var r) && r >= min && r <= max ? r
                    : throw new TsqlException(248, $"The conversion of the nvarchar value '{s}' overflowed an {tn} column.");
            case byte[] b:
                long x = 0;
                foreach (var by in b.TakeLast(8)) x = x << 8 | by;
                return x;
            default: return ToInteger(ToLong(v), tn, min, max);
        }
    }

    static decimal NumberOf(object v, string tn) => v switch
    {
        long l => l,
        double d => double.IsFinite(d) && Math.Abs(d) < 7.9e28 ? (decimal)d : throw Overflow(tn),
        string s when decimal.TryParse(s.Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingWhite
            | NumberStyles.AllowTrailingWhite | (tn == "money" ? NumberStyles.AllowCurrencySymbol | NumberStyles.AllowThousands : 0), tn == "money" ? EnUs : Inv, out var m) => m,
        string s when tn == "money" && s.Trim().Length == 0 => 0,
        string => throw new TsqlException(8114, $"Error converting data type nvarchar to {tn}."),
        _ => ToDec(v)
    };

    static object ToDecimal(object v, int p, int s)
    {
        var d = Math.Round(NumberOf(v, "numeric"), Math.Clamp(s, 0, 28), MidpointRounding.AwayFromZero);
        if (p - s < 29 && Math.Abs(d) >= Pow10(Math.Max(p - s, 0)))
            throw new TsqlException(8115, $"Arithmetic overflow error converting {(v is string ? "nvarchar" : "numeric")} to data type numeric.");
        return FromDec(d);
    }

    static object ToDateType(object v, string type, int? precision, int? scale, int style)
    {
        if (v is long or double && type != "DATETIME" && type != "SMALLDATETIME")
            throw new TsqlException(529, $"Explicit conversion from data type {(v is long ? "int" : "float")} to {type.ToLowerInvariant()} is not allowed.");
        var d = ToDate(v, style);
        int digits = scale is >= 0 and <= 7 ? scale.Value : 7;   // fractional seconds of DATETIME2(n), TIME(n), DATETIMEOFFSET(n)
        var dt = d.Dt;
        switch (type)
        {
            case "DATE": return Storage.FromDateTime(dt.Date);
            case "TIME": return Storage.FromTime(RoundTicks(dt, digits).TimeOfDay);
            case "DATETIMEOFFSET":
                return Storage.FromDateTimeOffset(new DateTimeOffset(DateTime.SpecifyKind(RoundTicks(dt, digits), DateTimeKind.Unspecified), d.Off ?? TimeSpan.Zero));
            case "DATETIME2": return Storage.FromDateTime(RoundTicks(dt, digits));
            case "DATETIME":
            {
                long units = (long)Math.Round(dt.TimeOfDay.Ticks * 300m / TimeSpan.TicksPerSecond, MidpointRounding.AwayFromZero);
                dt = dt.Date.AddTicks((long)Math.Round(units * 10m / 3m, MidpointRounding.AwayFromZero) * TimeSpan.TicksPerMillisecond);
                return dt.Year >= 1753 ? Storage.FromDateTime(dt) : throw OutOfRange(v, type);
            }
            default: // SMALLDATETIME
                dt = dt.Date.AddMinutes(Math.Round(dt.TimeOfDay.TotalMinutes, MidpointRounding.AwayFromZero));
                return dt >= Base1900 && dt < new DateTime(2079, 6, 7) ? Storage.FromDateTime(dt) : throw OutOfRange(v, type);
        }
    }
    static TsqlException OutOfRange(object v, string type) =>
        new(242, $"The conversion of a {(v is string ? "nvarchar" : "numeric")} data type to a {type.ToLowerInvariant()} data type resulted in an out-of-range value.");
    static DateTime RoundTicks(DateTime d, int digits)
    {
        if (digits >= 7) return d;
        long unit = (long)Math.Pow(10, 7 - digits), t = (d.Ticks + unit / 2) / unit * unit;
        return new DateTime(Math.Min(t, DateTime.MaxValue.Ticks / unit * unit));
    }

    /// <summary>
    /// A REAL converted with no style, or style 0, is written in full through Text, so 1234567.0
    /// gives '1234567'. SQL Server's style 0 for float keeps at most six significant digits and
    /// gives '1.23457e+006'.
    /// </summary>
    static object ToText(object v, string type, int? length, int style)
    {
        string s;
        bool number = v is long or double;
        if (v is byte[] b)
            s = style is 1 or 2 ? (style == 1 ? "0x" : "") + Convert.ToHexString(b) : type.StartsWith('N') ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b);
        else if (v is string t && style >= 0 && StoredDate.IsMatch(t))
            s = DateStyle(ToDate(t), style) ?? t;
        else if (v is string u && style is 8 or 24 or 108 or 14 or 114 && StoredTime.IsMatch(u))
            s = DateStyle(ToDate(u), style)!;
        else if (v is string w && style < 0 && StoredDate.IsMatch(w) && w.Length > 27)
            s = w[..27] + " " + w[27..];   // DATETIMEOFFSET shows its offset after a space
        else if (v is double d && style is 1 or 2 or 3)
            s = d.ToString(style == 1 ? "0.0000000e+000" : "0.000000000000000e+000", Inv);
        else
            s = Text(v);
        if (length > 0 && s.Length > length)
        {
            if (!number) s = s[..length.Value];
            else if (type.StartsWith('N')) throw Overflow(type.ToLowerInvariant());
            else s = "*";
        }
        if (type is "CHAR" or "NCHAR" && length > s.Length) s = s.PadRight(length.Value);
        return s;
    }

    // ---- FORMAT ----
    static CultureInfo Culture(string name)
    {
        try { return CultureInfo.GetCultureInfo(name.Trim(), predefinedOnly: true); }
        catch (CultureNotFoundException) { throw new TsqlException(9818, $"The culture parameter '{name}' provided in the function call is not supported."); }
    }

    static object? Format(object v, string format, CultureInfo culture)
    {
        try
        {
            return v switch
            {
                long l => l.ToString(format, culture),
                double d => double.IsFinite(d) && Math.Abs(d) < 7.9e27 ? ((decimal)d).ToString(format, culture) : d.ToString(format, culture),
                string s when StoredTime.IsMatch(s) => TimeSpan.ParseExact(s, Storage.TimeFormat, Inv).ToString(format, culture),
                string s when StoredDate.IsMatch(s) && ToDate(s) is { Off: { } o } d => new DateTimeOffset(d.Dt, o).ToString(format, culture),
                string s when decimal.TryParse(s.Trim(), NumberStyles.Float, Inv, out var m) => m.ToString(format, culture),
                string s when TryDate(s, -1, out var d) => d.Dt.ToString(format, culture),
                _ => throw new TsqlException(8116, "Argument data type nvarchar is invalid for argument 1 of format function.")
            };
        }
        catch (FormatException) { return null; }
    }
}
