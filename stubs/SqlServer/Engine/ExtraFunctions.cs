// Stand-in for SQL Server on this machine (not SQL Server): engine-side SQLite functions besides
// TsqlFunctions: sequences, object ids/names for the sys views, and '+', '-', '*', '/' for operands
// whose type is only known at run time.
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn.Engine;

/// <summary>
/// Registers SQLite functions through which translated statements draw sequence values, compute
/// object ids and names, and do arithmetic typed at run time.
/// </summary>
static class ExtraFunctions
{
    public static void Register(SqliteConnection c, Database db)
    {
        c.CreateFunction("tsql_nextval", (string name) => db.NextValue(name), false);
        c.CreateFunction("tsql_hash", (string name) => (long)Database.Hash(name), true);
        c.CreateFunction("tsql_objname", (string? name) => ObjName(name), true);
        c.CreateFunction("tsql_add", (object? a, object? b) => Arith('+', a, b), true);
        c.CreateFunction("tsql_sub_any", (object? a, object? b) => Arith('-', a, b), true);
        c.CreateFunction("tsql_mul_any", (object? a, object? b) => Arith('*', a, b), true);
        c.CreateFunction("tsql_div", (object? a, object? b) => Arith('/', a, b), true);
        c.CreateFunction("tsql_reverse", (string? s) => s == null ? null : new string(s.Reverse().ToArray()), true);
    }

    /// <summary>'dbo.X', '[dbo].[X]', 'X' -> X.</summary>
    static string? ObjName(string? name)
    {
        if (name == null) return null;
        var last = name.Split('.').Last().Trim();
        return last.Trim('[', ']', '"');
    }

    static object? Arith(char op, object? a, object? b)
    {
        if (a is null or DBNull || b is null or DBNull) return null;
        // A string operand always makes '+' concatenate here, even against a number, where SQL
        // Server converts the string to the numeric type.
        if (op == '+' && (a is string || b is string) && !(IsNum(a) && IsNum(b)))
            return Convert.ToString(a, CultureInfo.InvariantCulture) + Convert.ToString(b, CultureInfo.InvariantCulture);
        if (a is long x && b is long y)
            return op switch
            {
                '+' => x + y, '-' => x - y, '*' => x * y,
                _ => y == 0 ? throw new InvalidOperationException("Divide by zero error encountered.") : x / y,
            };
        decimal p = Dec(a), q = Dec(b);
        decimal r = op switch
        {
            '+' => p + q, '-' => p - q, '*' => p * q,
            _ => q == 0 ? throw new InvalidOperationException("Divide by zero error encountered.") : p / q,
        };
        // Non-integer results come back as double, not decimal as in SQL Server.
        return (double)r;
    }

    static bool IsNum(object v) => v is long or double || v is string s && decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _) && false;

    static decimal Dec(object v) => v switch
    {
        long l => l,
        double d => (decimal)d,
        string s => decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var m) ? m
            : throw new InvalidOperationException($"Conversion failed when converting the varchar value '{s}' to data type int."),
        _ => Convert.ToDecimal(v, CultureInfo.InvariantCulture),
    };
}
