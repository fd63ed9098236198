// Stand-in for SQL Server on this machine (not SQL Server): translates T-SQL expressions and queries,
// walking the ScriptDom parse tree, into SQLite SQL over the storage formats of Storage.cs, and infers
// the SQL Server type of every expression (result columns, '+' as concatenation or arithmetic, decimals).
using System.Globalization;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn.Engine;

readonly record struct X(string Sql, SqlTypeInfo? T);

sealed class Source
{
    public string Alias = "";
    public List<(string Name, SqlTypeInfo? Type)>? Cols;      // null: unknown columns
    public Dictionary<string, X>? Replace;                     // APPLY: column -> correlated subquery
    public bool IsTarget;                                      // OUTPUT INSERTED/DELETED: emit bare column names
}

sealed class Scope(Scope? parent)
{
    public Scope? Parent = parent;
    public List<Source> Sources = new();
}

sealed partial class Translator
{
    readonly Database db;
    public readonly Dictionary<string, SqlTypeInfo?> Vars = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, TableDef> LocalTables = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, List<(string Name, SqlTypeInfo? Type)>> ctes = new(StringComparer.OrdinalIgnoreCase);
    Scope? scope;
    HashSet<string> used = new();
    public bool HasDdl;

    public Translator(Database db) { this.db = db; }

    public static string Q(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";
    static string Lit(string s) => "'" + s.Replace("'", "''") + "'";
    static TsqlException NotSupported(TSqlFragment f, string what = "") =>
        new(40000, $"The SQL Server stand-in does not support {what}{(what == "" ? f.GetType().Name : "")} (line {f.StartLine}).");

    public TableDef? Table(string name) => LocalTables.TryGetValue(name, out var t) ? t : db.Tables.TryGetValue(name, out t) ? t : null;

    // ---------- steps ----------
    public Step NewStep(Func<string> build)
    {
        var saved = used; used = new HashSet<string>();
        try { var sql = build(); var s = new Step { Sql = sql }; s.Params.AddRange(used); return s; }
        finally { saved.UnionWith(used); used = saved; }
    }

    string Var(string name)
    {
        string key = name.TrimStart('@').ToLowerInvariant();
        if (!key.StartsWith("__") && !Vars.ContainsKey(key)) throw new TsqlException(137, $"Must declare the scalar variable \"@{name.TrimStart('@')}\".", 15);
        used.Add(key);
        return "@" + Sanitize(key);
    }
    public static string Sanitize(string key)
    {
        var sb = new StringBuilder("v_");
        foreach (char c in key) sb.Append(char.IsLetterOrDigit(c) && c < 128 ? c : '_');
        return sb.ToString();
    }

    // ---------- names ----------
    public static string TableName(SchemaObjectName n)
    {
        string b = n.BaseIdentifier.Value;
        string? s = n.SchemaIdentifier?.Value;
        if (s != null && s.Equals("sys", StringComparison.OrdinalIgnoreCase)) return "__sys_" + b.ToLowerInvariant();
        if (s != null && s.Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase)) return "__is_" + b.ToLowerInvariant();
        return b;
    }

    // ---------- types ----------
    static int Rank(SqlTypeInfo? t) => t?.Type switch
    {
        SqlType.DateTimeOffset => 30, SqlType.DateTime2 => 29, SqlType.DateTime => 28, SqlType.Date => 27, SqlType.Time => 26,
        SqlType.Float => 25, SqlType.Real => 24, SqlType.Decimal => 23, SqlType.Money => 22, SqlType.BigInt => 21, SqlType.Int => 20,
        SqlType.SmallInt => 19, SqlType.TinyInt => 18, SqlType.Bit => 17, SqlType.NText => 16, SqlType.Text => 15, SqlType.Xml => 14,
        SqlType.UniqueIdentifier => 13, SqlType.NVarChar => 12, SqlType.NChar => 11, SqlType.VarChar => 10, SqlType.Char => 9,
        null => 0, _ => 5,
    };

    public static SqlTypeInfo? Dominant(SqlTypeInfo? a, SqlTypeInfo? b)
    {
        if (a == null) return b;
        if (b == null) return a;
        if (Types.IsString(a) && Types.IsString(b))
        {
            bool n = a.Type is SqlType.NVarChar or SqlType.NChar or SqlType.NText || b.Type is SqlType.NVarChar or SqlType.NChar or SqlType.NText;
            int la = Types.CharLength(a), lb = Types.CharLength(b);
            int len = la < 0 || lb < 0 ? -1 : Math.Max(la, lb);
            return n ? new SqlTypeInfo(SqlType.NVarChar, 0, 0, len < 0 ? -1 : Math.Min(len * 2, 8000)) : new SqlTypeInfo(SqlType.VarChar, 0, 0, len < 0 ? -1 : len);
        }
        if (Types.IsDecimal(a) && Types.IsDecimal(b) && a.Type == b.Type)
        {
            int s = Math.Max(a.Scale, b.Scale), ip = Math.Max(a.Precision - a.Scale, b.Precision - b.Scale);
            return new SqlTypeInfo(a.Type, (byte)Math.Min(38, ip + s), (byte)s);
        }
        if (Types.IsDecimal(a) && Types.IsInt(b)) return a;
        if (Types.IsDecimal(b) && Types.IsInt(a)) return b;
        return Rank(a) >= Rank(b) ? a : b;
    }

    static SqlTypeInfo AsDecimal(SqlTypeInfo t) => t.Type switch
    {
        SqlType.Decimal or SqlType.Money => t.Type == SqlType.Money ? new SqlTypeInfo(SqlType.Decimal, 19, 4) : t,
        SqlType.BigInt => new SqlTypeInfo(SqlType.Decimal, 19, 0),
        SqlType.Int => new SqlTypeInfo(SqlType.Decimal, 10, 0),
        SqlType.SmallInt => new SqlTypeInfo(SqlType.Decimal, 5, 0),
        _ => new SqlTypeInfo(SqlType.Decimal, 3, 0),
    };

    static SqlTypeInfo DecResult(BinaryExpressionType op, SqlTypeInfo a0, SqlTypeInfo b0)
    {
        if (a0.Type == SqlType.Money && b0.Type == SqlType.Money && op is BinaryExpressionType.Add or BinaryExpressionType.Subtract) return a0;
        var a = AsDecimal(a0); var b = AsDecimal(b0);
        int p1 = a.Precision, s1 = a.Scale, p2 = b.Precision, s2 = b.Scale, p, s;
        switch (op)
        {
            case BinaryExpressionType.Multiply: p = p1 + p2 + 1; s = s1 + s2; break;
            case BinaryExpressionType.Divide: s = Math.Max(6, s1 + p2 + 1); p = p1 - s1 + s2 + s; break;
            default: s = Math.Max(s1, s2); p = Math.Max(p1 - s1, p2 - s2) + s + 1; break;
        }
        if (p > 38) { int ip = p - s; s = Math.Max(38 - ip, Math.Min(s, 6)); p = 38; }
        return new SqlTypeInfo(SqlType.Decimal, (byte)p, (byte)Math.Max(0, s));
    }

    // ---------- scalar expressions ----------
    public X Expr(ScalarExpression e)
    {
        switch (e)
        {
            case IntegerLiteral i:
                // A whole-number literal beyond the int range is typed bigint here, so 3000000000
                // gets bigint. SQL Server types such a constant as a decimal with scale 0.
                return new(i.Value, long.TryParse(i.Value, out var iv) && iv is >= int.MinValue and <= int.MaxValue ? SqlTypeInfo.Int : SqlTypeInfo.BigInt);
            case NumericLiteral n:
                {
                    string v = n.Value; int dot = v.IndexOf('.');
                    int s = dot < 0 ? 0 : v.Length - dot - 1, p = Math.Max(v.Count(char.IsDigit), 1);
                    return new(v.StartsWith('.') ? "0" + v : v, new SqlTypeInfo(SqlType.Decimal, (byte)Math.Max(p, s), (byte)s));
                }
            case RealLiteral r: return new(r.Value, Types.Float);
            case MoneyLiteral m: return new(m.Value.TrimStart('$'), new SqlTypeInfo(SqlType.Money, 19, 4));
            case StringLiteral s:
                return new(Lit(s.Value), s.IsNational ? new SqlTypeInfo(SqlType.NVarChar, 0, 0, Math.Max(1, s.Value.Length) * 2) : new SqlTypeInfo(SqlType.VarChar, 0, 0, Math.Max(1, s.Value.Length)));
            case NullLiteral: return new("NULL", null);
            case BinaryLiteral b: return new("X'" + b.Value.Substring(2) + "'", new SqlTypeInfo(SqlType.VarBinary));
            case DefaultLiteral: throw NotSupported(e, "DEFAULT here");
            case VariableReference v: return new(Var(v.Name), Vars.TryGetValue(v.Name.TrimStart('@'), out var vt) ? vt : null);
            case GlobalVariableExpression g: return Global(g);
            case ParenthesisExpression p: { var x = Expr(p.Expression); return new("(" + x.Sql + ")", x.T); }
            case UnaryExpression u:
                {
                    var x = Expr(u.Expression);
                    return u.UnaryExpressionType switch
                    {
                        UnaryExpressionType.Negative when Types.IsDecimal(x.T) => new("tsql_dec_neg(" + x.Sql + ")", x.T),
                        UnaryExpressionType.Negative => new("-(" + x.Sql + ")", x.T),
                        UnaryExpressionType.BitwiseNot when x.T?.Type == SqlType.Bit => new("(1 - (" + x.Sql + "))", x.T),
                        UnaryExpressionType.BitwiseNot => new("~(" + x.Sql + ")", x.T),
                        _ => x,
                    };
                }
            case BinaryExpression b: return Binary(b);
            case ColumnReferenceExpression c: return Column(c);
            case ScalarSubquery sq: { var q = Query(sq.QueryExpression, out var cols); return new("(" + q + ")", cols.Count > 0 ? cols[0].Type : null); }
            case SearchedCaseExpression sc:
                {
                    var sb = new StringBuilder("CASE"); SqlTypeInfo? t = null;
                    foreach (var w in sc.WhenClauses) { var th = Expr(w.ThenExpression); t = Dominant(t, th.T); sb.Append(" WHEN ").Append(Bool(w.WhenExpression)).Append(" THEN ").Append(th.Sql); }
                    if (sc.ElseExpression != null) { var el = Expr(sc.ElseExpression); t = Dominant(t, el.T); sb.Append(" ELSE ").Append(el.Sql); }
                    return new(sb.Append(" END").ToString(), t);
                }
            case SimpleCaseExpression sc:
                {
                    var input = Expr(sc.InputExpression);
                    var sb = new StringBuilder("CASE ").Append(input.Sql); SqlTypeInfo? t = null;
                    if (Types.IsTextStored(input.T)) sb.Append(" COLLATE TSQL");
                    foreach (var w in sc.WhenClauses) { var th = Expr(w.ThenExpression); t = Dominant(t, th.T); sb.Append(" WHEN ").Append(Expr(w.WhenExpression).Sql).Append(" THEN ").Append(th.Sql); }
                    if (sc.ElseExpression != null) { var el = Expr(sc.ElseExpression); t = Dominant(t, el.T); sb.Append(" ELSE ").Append(el.Sql); }
                    return new(sb.Append(" END").ToString(), t);
                }
            case IIfCall iif:
                {
                    var a = Expr(iif.ThenExpression); var b = Expr(iif.ElseExpression);
                    return new($"CASE WHEN {Bool(iif.Predicate)} THEN {a.Sql} ELSE {b.Sql} END", Dominant(a.T, b.T));
                }
            case CoalesceExpression co:
                {
                    var xs = co.Expressions.Select(Expr).ToList();
                    SqlTypeInfo? t = null; foreach (var x in xs) t = Dominant(t, x.T);
                    return new("coalesce(" + string.Join(", ", xs.Select(x => x.Sql)) + ")", t);
                }
            case NullIfExpression ni:
                {
                    var a = Expr(ni.FirstExpression); var b = Expr(ni.SecondExpression);
                    return new($"nullif({a.Sql}, {b.Sql}{(Types.IsTextStored(a.T) || Types.IsTextStored(b.T) ? " COLLATE TSQL" : "")})", a.T);
                }
            case CastCall c: return Cast(c.Parameter, c.DataType, null, false);
            case TryCastCall c: return Cast(c.Parameter, c.DataType, null, true);
            case ConvertCall c: return Cast(c.Parameter, c.DataType, c.Style, false);
            case TryConvertCall c: return Cast(c.Parameter, c.DataType, c.Style, true);
            case ParseCall c: return Cast(c.StringValue, c.DataType, null, false);
            case TryParseCall c: return Cast(c.StringValue, c.DataType, null, true);
            case LeftFunctionCall l: return new($"tsql_left({Expr(l.Parameters[0]).Sql}, {Expr(l.Parameters[1]).Sql})", StrType(Expr(l.Parameters[0]).T));
            case RightFunctionCall r: return new($"tsql_right({Expr(r.Parameters[0]).Sql}, {Expr(r.Parameters[1]).Sql})", StrType(Expr(r.Parameters[0]).T));
            case ParameterlessCall pc:
                return pc.ParameterlessCallType == ParameterlessCallType.CurrentTimestamp ? new("tsql_now()", Types.DateTime) : new("'dbo'", new SqlTypeInfo(SqlType.NVarChar, 0, 0, 256));
            case NextValueForExpression nv:
                {
                    string name = nv.SequenceName.BaseIdentifier.Value;
                    return new($"tsql_nextval({Lit(name)})", db.Sequences.TryGetValue(name, out var st) ? st : SqlTypeInfo.BigInt);
                }
            case AtTimeZoneCall tz:
                {
                    var d = Expr(tz.DateValue);
                    // For a value without an offset, the zone expression is translated but its
                    // value is not used. SQL Server attaches the offset that the named zone has at
                    // that date.
                    var zone = Expr(tz.TimeZone);
                    if (d.T?.Type == SqlType.DateTimeOffset) return new($"tsql_attimezone({d.Sql}, {zone.Sql})", new SqlTypeInfo(SqlType.DateTimeOffset, 0, 7));
                    return new(d.Sql, new SqlTypeInfo(SqlType.DateTimeOffset, 0, 7));   // marks the value as being in that zone (UTC)
                }
            case FunctionCall f: return Function(f);
            case IdentityFunctionCall: throw NotSupported(e, "IDENTITY()");
            default: throw NotSupported(e);
        }
    }

    static SqlTypeInfo StrType(SqlTypeInfo? t) => t != null && Types.IsString(t) ? t : SqlTypeInfo.NVarCharMax;

    X Global(GlobalVariableExpression g)
    {
        switch (g.Name.ToUpperInvariant())
        {
            case "@@ROWCOUNT": return new(Var("__rowcount"), SqlTypeInfo.Int);
            case "@@IDENTITY": return new(Var("__identity"), Types.Dec38);
            case "@@TRANCOUNT": return new(Var("__trancount"), SqlTypeInfo.Int);
            case "@@ERROR": return new(Var("__error"), SqlTypeInfo.Int);
            // @@SPID is 51 for every session here. SQL Server gives each connection its own
            // session id.
            case "@@SPID": return new("51", new SqlTypeInfo(SqlType.SmallInt));
            case "@@VERSION": return new("'Microsoft SQL Server 2022 (stand-in on SQLite)'", SqlTypeInfo.NVarCharMax);
            case "@@SERVERNAME": return new("'localhost'", SqlTypeInfo.NVarCharMax);
            // @@FETCH_STATUS stays -1 here whatever a cursor has done, and @@DATEFIRST stays 7
            // even after SET DATEFIRST. In SQL Server both follow the session's state.
            case "@@FETCH_STATUS": return new("-1", SqlTypeInfo.Int);
            case "@@DATEFIRST": return new("7", new SqlTypeInfo(SqlType.TinyInt));
            default: throw NotSupported(g, g.Name);
        }
    }

    X Binary(BinaryExpression b)
    {
        var a = Expr(b.FirstExpression); var c = Expr(b.SecondExpression);
        var op = b.BinaryExpressionType;
        string A = a.Sql, C = c.Sql;
        bool aS = Types.IsString(a.T), cS = Types.IsString(c.T);
        if (op == BinaryExpressionType.Add && (aS || cS) && !Types.IsNumeric(aS ? c.T : a.T) && !Types.IsDate(aS ? c.T : a.T))
        {
            var t = Dominant(aS ? a.T : null, cS ? c.T : null);
            if (t != null && a.T != null && c.T != null && t.Length >= 0)
            {
                int len = Types.CharLength(a.T!) < 0 || Types.CharLength(c.T!) < 0 ? -1 : Types.CharLength(a.T!) + Types.CharLength(c.T!);
                t = t.Type == SqlType.NVarChar ? new SqlTypeInfo(SqlType.NVarChar, 0, 0, len < 0 || len > 4000 ? -1 : len * 2) : new SqlTypeInfo(SqlType.VarChar, 0, 0, len < 0 || len > 8000 ? -1 : len);
            }
            return new($"({A} || {C})", t);
        }
        if (op is BinaryExpressionType.Add or BinaryExpressionType.Subtract && (Types.IsDate(a.T) || Types.IsDate(c.T)) && !(Types.IsDate(a.T) && Types.IsDate(c.T)))
        {
            var (d, n) = Types.IsDate(a.T) ? (a, c) : (c, a);
            // Adding or subtracting a number of days is allowed here for every date type. SQL
            // Server allows it only for datetime and smalldatetime and reports an operand type
            // clash for date, datetime2, time and datetimeoffset.
            return new($"tsql_dateadd('day', {(op == BinaryExpressionType.Subtract ? "-" : "")}({n.Sql}), {d.Sql})", d.T);
        }
        switch (op)
        {
            case BinaryExpressionType.Add: case BinaryExpressionType.Subtract: case BinaryExpressionType.Multiply: case BinaryExpressionType.Divide:
                {
                    string fn = op switch { BinaryExpressionType.Add => "add", BinaryExpressionType.Subtract => "sub", BinaryExpressionType.Multiply => "mul", _ => "div" };
                    string sym = op switch { BinaryExpressionType.Add => "+", BinaryExpressionType.Subtract => "-", BinaryExpressionType.Multiply => "*", _ => "/" };
                    if (Types.IsFloat(a.T) || Types.IsFloat(c.T))
                        return new(op == BinaryExpressionType.Divide ? $"({A} / CAST({C} AS REAL))" : $"({A} {sym} {C})", Types.Float);
                    if (Types.IsDecimal(a.T) || Types.IsDecimal(c.T))
                        return new($"tsql_dec_{fn}({A}, {C})", DecResult(op, a.T ?? AsDecimal(c.T!), c.T ?? AsDecimal(a.T!)));
                    if (Types.IsInt(a.T) && Types.IsInt(c.T))
                    {
                        var t = Rank(a.T) >= Rank(c.T) ? a.T : c.T;
                        if (t!.Type == SqlType.Bit) t = SqlTypeInfo.Int;
                        return new(op == BinaryExpressionType.Divide ? $"tsql_int_div({A}, {C})" : $"({A} {sym} {C})", t);
                    }
                    // unknown operand types: decided when the values are seen
                    return new($"tsql_{(op == BinaryExpressionType.Add ? "add" : op == BinaryExpressionType.Divide ? "div" : fn + "_any")}({A}, {C})", Dominant(a.T, c.T));
                }
            case BinaryExpressionType.Modulo: return new($"({A} % {C})", Dominant(a.T, c.T));
            case BinaryExpressionType.BitwiseAnd: return new($"({A} & {C})", Dominant(a.T, c.T));
            case BinaryExpressionType.BitwiseOr: return new($"({A} | {C})", Dominant(a.T, c.T));
            case BinaryExpressionType.BitwiseXor: return new($"(({A} | {C}) - ({A} & {C}))", Dominant(a.T, c.T));
            default: throw NotSupported(b, op.ToString());
        }
    }

    X Cast(ScalarExpression arg, DataTypeReference dt, ScalarExpression? style, bool @try)
    {
        var t = Types.FromDataType(dt);
        var x = Expr(arg);
        if (x.Sql == "NULL") return new("NULL", t);
        if (arg is IntegerLiteral il && style == null)
        {
            if (t.Type == SqlType.Bit) return new(long.Parse(il.Value) != 0 ? "1" : "0", t);
            if (Types.IsInt(t)) return new(il.Value, t);
        }
        if (style == null && x.T != null && Types.IsInt(x.T) && Types.IsInt(t) && t.Type != SqlType.Bit && Rank(t) >= Rank(x.T)) return new(x.Sql, t);
        if (style == null && x.T != null && x.T.Type == t.Type && t.Type is SqlType.Date or SqlType.UniqueIdentifier) return new(x.Sql, t);
        string st = style == null ? "-1" : Expr(style).Sql;
        if (Types.IsString(t) && Types.IsDecimal(x.T)) x = new(DecText(x), SqlTypeInfo.NVarCharMax);
        return new($"tsql_cast({x.Sql}, '{Types.CastName(t)}', {t.Precision}, {t.Scale}, {Types.CharLength(t)}, {st}, {(@try ? 1 : 0)})", t);
    }

    /// <summary>A decimal as SQL Server writes it as text: with all the digits of its scale.</summary>
    static string DecText(X x) => $"tsql_format({x.Sql}, 'F{(x.T!.Type == SqlType.Money ? 2 : x.T.Scale)}', 'en-US')";

    /// <summary>A value made to fit a target column type where the storage formats differ, and a decimal rounded to its scale.</summary>
    public static string Coerce(X x, SqlTypeInfo target)
    {
        if (x.Sql == "NULL" || x.T == null && !Types.IsDate(target) && !Types.IsDecimal(target)) return x.Sql;
        var s = x.T;
        bool need = target.Type switch
        {
            SqlType.Date => s?.Type != SqlType.Date,
            SqlType.DateTime or SqlType.DateTime2 => !Types.IsDate(s) || s!.Type == SqlType.DateTimeOffset,
            SqlType.DateTimeOffset => s?.Type != SqlType.DateTimeOffset,
            SqlType.Time => s?.Type != SqlType.Time,
            SqlType.UniqueIdentifier => s?.Type != SqlType.UniqueIdentifier,
            _ when Types.IsString(target) => !Types.IsString(s) && s?.Type != SqlType.UniqueIdentifier,
            _ when Types.IsInt(target) => !Types.IsInt(s) && !(x.Sql.Length > 0 && char.IsDigit(x.Sql[0]) && !x.Sql.Contains('.')),
            _ when Types.IsDecimal(target) => !Types.IsInt(s) && !(Types.IsDecimal(s) && s!.Scale <= target.Scale),   // stored at the column's scale
            _ when Types.IsFloat(target) => Types.IsString(s) || Types.IsDate(s),
            _ => false,
        };
        if (!need) return x.Sql;
        if (x.T == null) return $"tsql_cast({x.Sql}, '{Types.CastName(target)}', {target.Precision}, {target.Scale}, -1, -1, 0)";
        var t = Types.IsString(target) ? SqlTypeInfo.NVarCharMax : target;
        return $"tsql_cast({x.Sql}, '{Types.CastName(t)}', {t.Precision}, {t.Scale}, {Types.CharLength(t)}, -1, 0)";
    }

    static string PartName(ScalarExpression e) => e switch
    {
        ColumnReferenceExpression c => c.MultiPartIdentifier.Identifiers[^1].Value.ToLowerInvariant(),
        StringLiteral s => s.Value.ToLowerInvariant(),
        IdentifierLiteral i => i.Value.ToLowerInvariant(),
        _ => throw NotSupported(e, "date part " + e.GetType().Name),
    };

    X Function(FunctionCall f)
    {
        string name = f.FunctionName.Value.ToUpperInvariant();
        var ps = f.Parameters;
        if (f.CallTarget is ExpressionCallTarget ect && name == "VALUE") return XmlValue(ect.Expression, f);
        if (f.CallTarget is MultiPartIdentifierCallTarget mp && mp.MultiPartIdentifier.Identifiers.Count > 0 && !mp.MultiPartIdentifier.Identifiers[^1].Value.Equals("dbo", StringComparison.OrdinalIgnoreCase))
            throw NotSupported(f, "method calls");
        string Args(int from = 0) => string.Join(", ", ps.Skip(from).Select(p => Expr(p).Sql));
        X A(int i) => Expr(ps[i]);
        SqlTypeInfo nv = SqlTypeInfo.NVarCharMax;
        string over = f.OverClause != null ? Over(f.OverClause) : "";
        string distinct = f.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "";
        switch (name)
        {
            case "ISNULL": { var a = A(0); var b = A(1); return new($"ifnull({a.Sql}, {(a.T != null ? Coerce(b, a.T) : b.Sql)})", a.T ?? b.T); }
            case "COUNT": return new($"count({distinct}{(ps.Count == 1 && ps[0] is ColumnReferenceExpression { ColumnType: ColumnType.Wildcard } ? "*" : Args())}){over}", SqlTypeInfo.Int);
            case "COUNT_BIG": return new($"count({distinct}{(ps.Count == 1 && ps[0] is ColumnReferenceExpression { ColumnType: ColumnType.Wildcard } ? "*" : Args())}){over}", SqlTypeInfo.BigInt);
            case "SUM":
                {
                    var a = A(0);
                    if (Types.IsDecimal(a.T)) return new(over == "" ? $"tsql_dec_sum({distinct}{a.Sql})" : $"sum({distinct}{a.Sql}){over}", a.T!.Type == SqlType.Money ? a.T : new SqlTypeInfo(SqlType.Decimal, 38, a.T.Scale));
                    var t = a.T == null ? null : Types.IsInt(a.T) ? (a.T.Type == SqlType.BigInt ? SqlTypeInfo.BigInt : SqlTypeInfo.Int) : Types.IsFloat(a.T) ? Types.Float : a.T;
                    return new($"sum({distinct}{a.Sql}){over}", t);
                }
            case "AVG":
                {
                    var a = A(0);
                    if (Types.IsDecimal(a.T)) return new(over == "" ? $"tsql_dec_avg({distinct}{a.Sql})" : $"avg({distinct}{a.Sql}){over}", new SqlTypeInfo(SqlType.Decimal, 38, Math.Max((byte)6, a.T!.Scale)));
                    if (Types.IsInt(a.T)) return new($"CAST(avg({distinct}{a.Sql}){over} AS INTEGER)", a.T!.Type == SqlType.BigInt ? SqlTypeInfo.BigInt : SqlTypeInfo.Int);
                    return new($"avg({distinct}{a.Sql}){over}", a.T ?? Types.Float);
                }
            case "MIN": case "MAX": { var a = A(0); return new($"{name.ToLowerInvariant()}({distinct}{a.Sql}){over}", a.T); }
            case "ROW_NUMBER": case "RANK": case "DENSE_RANK": return new($"{name.ToLowerInvariant()}(){over}", SqlTypeInfo.BigInt);
            case "NTILE": return new($"ntile({Args()}){over}", SqlTypeInfo.BigInt);
            case "LAG": case "LEAD": case "FIRST_VALUE": case "LAST_VALUE": return new($"{name.ToLowerInvariant()}({Args()}){over}", A(0).T);
            case "STRING_AGG":
                {
                    string order = f.WithinGroupClause != null ? " " + OrderBy(f.WithinGroupClause.OrderByClause) : "";
                    var a = A(0);
                    return new($"group_concat({(Types.IsString(a.T) ? a.Sql : $"tsql_cast({a.Sql}, 'NVARCHAR', 0, 0, -1, -1, 0)")}, {A(1).Sql}{order}){over}", SqlTypeInfo.NVarCharMax);
                }
            // In this function form CURRENT_TIMESTAMP is typed datetime2. SQL Server types it as
            // datetime, as the ParameterlessCall branch does.
            case "GETDATE": case "SYSDATETIME": case "CURRENT_TIMESTAMP": return new("tsql_now()", name == "GETDATE" ? Types.DateTime : SqlTypeInfo.DateTime2);
            case "GETUTCDATE": case "SYSUTCDATETIME": return new("tsql_utcnow()", name == "GETUTCDATE" ? Types.DateTime : SqlTypeInfo.DateTime2);
            // The value is built from the UTC time here. SQL Server gives the server's local time
            // with the server's offset.
            case "SYSDATETIMEOFFSET": return new("tsql_attimezone(tsql_utcnow(), 'UTC')", new SqlTypeInfo(SqlType.DateTimeOffset, 0, 7));
            case "DATEADD":
                {
                    var d = A(2);
                    var t = d.T == null || Types.IsString(d.T) ? Types.DateTime : d.T;
                    string ds = Types.IsString(d.T) ? $"tsql_cast({d.Sql}, 'DATETIME', 0, 0, -1, -1, 0)" : d.Sql;
                    return new($"tsql_dateadd('{PartName(ps[0])}', {A(1).Sql}, {ds})", t);
                }
            case "DATEDIFF": return new($"tsql_datediff('{PartName(ps[0])}', {DateArg(ps[1])}, {DateArg(ps[2])})", SqlTypeInfo.Int);
            case "DATEDIFF_BIG": return new($"tsql_datediff('{PartName(ps[0])}', {DateArg(ps[1])}, {DateArg(ps[2])})", SqlTypeInfo.BigInt);
            case "DATEPART": return new($"tsql_datepart('{PartName(ps[0])}', {DateArg(ps[1])})", SqlTypeInfo.Int);
            case "DATENAME": return new($"tsql_datename('{PartName(ps[0])}', {DateArg(ps[1])})", new SqlTypeInfo(SqlType.NVarChar, 0, 0, 60));
            case "YEAR": case "MONTH": case "DAY": return new($"tsql_datepart('{name.ToLowerInvariant()}', {DateArg(ps[0])})", SqlTypeInfo.Int);
            case "EOMONTH": return new($"tsql_eomonth({DateArg(ps[0])}{(ps.Count > 1 ? ", " + A(1).Sql : "")})", Types.Date);
            case "DATEFROMPARTS": return new($"tsql_datefromparts({Args()})", Types.Date);
            case "ISDATE": return new($"(tsql_cast({A(0).Sql}, 'DATETIME', 0, 0, -1, -1, 1) IS NOT NULL)", SqlTypeInfo.Int);
            case "ISNUMERIC": return new($"(tsql_cast({A(0).Sql}, 'FLOAT', 0, 0, -1, -1, 1) IS NOT NULL)", SqlTypeInfo.Int);
            case "FORMAT": return new($"tsql_format({Args()})", SqlTypeInfo.NVarCharMax);
            case "NEWID": case "NEWSEQUENTIALID": return new("tsql_newid()", Types.Guid);
            case "LEN": return new($"tsql_len({A(0).Sql})", SqlTypeInfo.Int);
            // The byte count is that of the value's SQLite text encoding, for example 3 for N'abc'
            // in UTF-8. SQL Server counts 2 bytes per nvarchar character and gives 6.
            case "DATALENGTH": return new($"length(CAST({A(0).Sql} AS BLOB))", SqlTypeInfo.Int);
            case "CHARINDEX": return new($"tsql_charindex({Args()})", SqlTypeInfo.Int);
            case "PATINDEX": throw NotSupported(f, "PATINDEX");
            case "REPLICATE": return new($"tsql_replicate({Args()})", StrType(A(0).T) with { Length = -1 });
            case "STUFF": return new($"tsql_stuff({Args()})", StrType(A(0).T) with { Length = -1 });
            case "CONCAT": return new($"tsql_concat({string.Join(", ", ps.Select(p => { var x = Expr(p); return Types.IsDecimal(x.T) ? DecText(x) : x.Sql; }))})", SqlTypeInfo.NVarCharMax);
            case "CONCAT_WS": return new($"concat_ws({Args()})", SqlTypeInfo.NVarCharMax);
            case "SUBSTRING": return new($"substr({Args()})", StrType(A(0).T));
            case "LTRIM": case "RTRIM": case "TRIM": case "UPPER": case "LOWER":
                return new($"{name.ToLowerInvariant()}({Args()})", StrType(A(0).T));
            case "REPLACE": return new($"replace({Args()})", StrType(A(0).T) with { Length = -1 });
            case "REVERSE": return new($"tsql_reverse({A(0).Sql})", StrType(A(0).T));
            case "SPACE": return new($"tsql_replicate(' ', {A(0).Sql})", new SqlTypeInfo(SqlType.VarChar, 0, 0, -1));
            // Both functions are typed as a one-character nvarchar here, and codes above 255 still
            // give a character. SQL Server types CHAR as char(1) and NCHAR as nchar(1), and CHAR
            // gives NULL outside 0 to 255.
            case "CHAR": case "NCHAR": return new($"char({A(0).Sql})", new SqlTypeInfo(SqlType.NVarChar, 0, 0, 2));
            case "ASCII": case "UNICODE": return new($"unicode({A(0).Sql})", SqlTypeInfo.Int);
            // Only square brackets are used here, and a second argument naming another quote
            // character is not read. SQL Server honours that argument and gives NULL for input
            // longer than 128 characters.
            case "QUOTENAME": return new($"('[' || replace({A(0).Sql}, ']', ']]') || ']')", new SqlTypeInfo(SqlType.NVarChar, 0, 0, 516));
            case "ROUND": { var a = A(0); return new($"tsql_round({Args()})", Types.IsInt(a.T) ? a.T : Types.IsDecimal(a.T) ? new SqlTypeInfo(SqlType.Decimal, (byte)Math.Min(38, a.T!.Precision + 1), a.T.Scale) : a.T); }
            case "ABS": { var a = A(0); return new($"abs({a.Sql})", a.T); }
            case "CEILING": case "FLOOR":
                {
                    var a = A(0); string fn = name == "CEILING" ? "ceil" : "floor";
                    if (Types.IsInt(a.T)) return a;
                    return new(Types.IsDecimal(a.T) ? $"CAST({fn}({a.Sql}) AS INTEGER)" : $"{fn}({a.Sql})", Types.IsDecimal(a.T) ? new SqlTypeInfo(SqlType.Decimal, a.T!.Precision, 0) : a.T);
                }
            case "SIGN": { var a = A(0); return new($"sign({a.Sql})", a.T); }
            case "POWER": return new($"pow({Args()})", A(0).T ?? Types.Float);
            case "SQRT": case "EXP": case "LOG": case "LOG10": case "SIN": case "COS": case "TAN": case "PI":
                return new($"{(name == "LOG" && ps.Count == 1 ? "ln" : name.ToLowerInvariant())}({Args()})", Types.Float);
            case "SCOPE_IDENTITY": return new(Var("__scope_identity"), Types.Dec38);
            case "IDENT_CURRENT": return new($"(SELECT seq FROM sqlite_sequence WHERE name = tsql_objname({A(0).Sql}) COLLATE NOCASE)", Types.Dec38);
            case "OBJECT_ID":
                return new($"(SELECT object_id FROM __sys_objects WHERE name = tsql_objname({A(0).Sql}) COLLATE NOCASE{(ps.Count > 1 ? $" AND type = trim({A(1).Sql}) COLLATE NOCASE" : "")} LIMIT 1)", SqlTypeInfo.Int);
            case "OBJECT_NAME": return new($"(SELECT name FROM __sys_objects WHERE object_id = {A(0).Sql})", new SqlTypeInfo(SqlType.NVarChar, 0, 0, 256));
            case "COL_LENGTH":
                // For an existing column this gives 1. SQL Server gives the column's defined
                // length in bytes, for example 100 for nvarchar(50).
                return new($"(SELECT 1 FROM __columns WHERE tbl = tsql_objname({A(0).Sql}) AND col = {A(1).Sql})", new SqlTypeInfo(SqlType.SmallInt));
            // DB_NAME gives the current database name whatever its argument, and DB_ID is always
            // 5. In SQL Server both look up the database that is named or numbered.
            case "DB_NAME": return new(Lit(db.Name), new SqlTypeInfo(SqlType.NVarChar, 0, 0, 256));
            case "DB_ID": return new("5", new SqlTypeInfo(SqlType.SmallInt));
            case "SCHEMA_NAME": return new("'dbo'", new SqlTypeInfo(SqlType.NVarChar, 0, 0, 256));
            // All four functions give 'sa' here. SQL Server gives the actual login or user name.
            case "SUSER_SNAME": case "SUSER_NAME": case "USER_NAME": case "ORIGINAL_LOGIN": return new("'sa'", new SqlTypeInfo(SqlType.NVarChar, 0, 0, 256));
            // SESSION_CONTEXT is always NULL here. SQL Server gives the value stored for the key.
            case "SESSION_CONTEXT": return new("NULL", null);
            // These functions give an empty string here. SQL Server gives the names the client
            // supplied.
            case "APP_NAME": case "HOST_NAME": return new("''", new SqlTypeInfo(SqlType.NVarChar, 0, 0, 256));
            case "ERROR_MESSAGE": return new(Var("__error_message"), new SqlTypeInfo(SqlType.NVarChar, 0, 0, 8000));
            case "ERROR_NUMBER": return new(Var("__error"), SqlTypeInfo.Int);
            case "ERROR_SEVERITY": return new(Var("__error_severity"), SqlTypeInfo.Int);
            case "ERROR_STATE": return new(Var("__error_state"), SqlTypeInfo.Int);
            case "ERROR_LINE": return new(Var("__error_line"), SqlTypeInfo.Int);
            // ERROR_PROCEDURE is always NULL here. SQL Server gives the name of the procedure
            // where the error occurred.
            case "ERROR_PROCEDURE": return new("NULL", new SqlTypeInfo(SqlType.NVarChar, 0, 0, 256));
            // XACT_STATE is 0 or 1 here and never -1. SQL Server gives -1 when the open
            // transaction has become uncommittable.
            case "XACT_STATE": return new($"min({Var("__trancount")}, 1)", new SqlTypeInfo(SqlType.SmallInt));
            case "CHOOSE":
                {
                    var sb = new StringBuilder($"CASE {A(0).Sql}"); SqlTypeInfo? t = null;
                    for (int i = 1; i < ps.Count; i++) { var x = A(i); t = Dominant(t, x.T); sb.Append($" WHEN {i} THEN {x.Sql}"); }
                    return new(sb.Append(" END").ToString(), t);
                }
            case "GREATEST": case "LEAST":
                {
                    SqlTypeInfo? t = null; foreach (var p in ps) t = Dominant(t, Expr(p).T);
                    return new($"{(name == "GREATEST" ? "max" : "min")}({Args()})", t);
                }
            case "TRANSLATE": throw NotSupported(f, "TRANSLATE");
            default: throw NotSupported(f, "function " + name);
        }
    }

    string DateArg(ScalarExpression e)
    {
        var x = Expr(e);
        return Types.IsString(x.T) ? $"tsql_cast({x.Sql}, 'DATETIME2', 0, 7, -1, -1, 0)" : x.Sql;
    }

    /// <summary>(SELECT ... FOR XML PATH(''), TYPE).value('.', 'NVARCHAR(MAX)') -> an ordered group_concat.</summary>
    X XmlValue(ScalarExpression target, FunctionCall f)
    {
        while (target is ParenthesisExpression pe) target = pe.Expression;
        if (target is ScalarSubquery sq) return new(ForXmlPath(sq.QueryExpression), SqlTypeInfo.NVarCharMax);
        throw NotSupported(f, "xml methods");
    }

    string ForXmlPath(QueryExpression q)
    {
        if (q is not QuerySpecification qs || qs.SelectElements.Count != 1 || qs.SelectElements[0] is not SelectScalarExpression el) throw NotSupported(q, "this FOR XML form");
        var outer = scope; scope = new Scope(outer);
        try
        {
            var sb = new StringBuilder("(SELECT ");
            string from = qs.FromClause != null ? From(qs.FromClause) : "";
            var x = Expr(el.Expression);
            sb.Append("group_concat(").Append(x.Sql).Append(", ''");
            if (qs.OrderByClause != null) sb.Append(' ').Append(OrderBy(qs.OrderByClause));
            sb.Append(')');
            if (from != "") sb.Append(" FROM ").Append(from);
            if (qs.WhereClause != null) sb.Append(" WHERE ").Append(Bool(qs.WhereClause.SearchCondition));
            return sb.Append(')').ToString();
        }
        finally { scope = outer; }
    }

    string Over(OverClause o)
    {
        var parts = new List<string>();
        if (o.Partitions.Count > 0) parts.Add("PARTITION BY " + string.Join(", ", o.Partitions.Select(p => Expr(p).Sql)));
        if (o.OrderByClause != null) parts.Add(OrderBy(o.OrderByClause));
        if (o.WindowFrameClause is { } w)
        {
            string D(WindowDelimiter d) => d.WindowDelimiterType switch
            {
                WindowDelimiterType.UnboundedPreceding => "UNBOUNDED PRECEDING",
                WindowDelimiterType.UnboundedFollowing => "UNBOUNDED FOLLOWING",
                WindowDelimiterType.CurrentRow => "CURRENT ROW",
                WindowDelimiterType.ValuePreceding => Expr(d.OffsetValue).Sql + " PRECEDING",
                _ => Expr(d.OffsetValue).Sql + " FOLLOWING",
            };
            string kind = w.WindowFrameType == WindowFrameType.Rows ? "ROWS" : "RANGE";
            parts.Add(w.Bottom == null ? $"{kind} {D(w.Top)}" : $"{kind} BETWEEN {D(w.Top)} AND {D(w.Bottom)}");
        }
        return " OVER (" + string.Join(" ", parts) + ")";
    }

    public string OrderBy(OrderByClause o) =>
        "ORDER BY " + string.Join(", ", o.OrderByElements.Select(e => OrderItem(e)));

    string OrderItem(ExpressionWithSortOrder e)
    {
        var x = Expr(e.Expression);
        string s = x.Sql;
        if (e.Expression is IntegerLiteral) s = x.Sql; // ordinal
        return s + (e.SortOrder == SortOrder.Descending ? " DESC" : "");
    }

    // ---------- column references ----------
    X Column(ColumnReferenceExpression c)
    {
        if (c.ColumnType == ColumnType.Wildcard) return new("*", null);
        var ids = c.MultiPartIdentifier?.Identifiers;
        if (ids == null || ids.Count == 0)
        {
            if (c.ColumnType is ColumnType.IdentityCol or ColumnType.RowGuidCol) throw NotSupported(c, "$IDENTITY");
            throw NotSupported(c);
        }
        string col = ids[^1].Value;
        string? qual = ids.Count >= 2 ? ids[^2].Value : null;
        for (var s = scope; s != null; s = s.Parent)
        {
            if (qual == null && !s.Sources.Any(x => x.Replace?.ContainsKey(col) == true || x.Cols?.Any(c => c.Name.Equals(col, StringComparison.OrdinalIgnoreCase)) == true)
                && s.Sources.Any(x => x.Cols == null && x.Replace == null)) return new(Q(col), null);   // an inner source of unknown columns
            foreach (var src in s.Sources)
            {
                if (qual != null && !src.Alias.Equals(qual, StringComparison.OrdinalIgnoreCase)) continue;
                if (src.Replace != null)
                {
                    if (src.Replace.TryGetValue(col, out var rx)) return rx;
                    if (qual != null) throw new TsqlException(207, $"Invalid column name '{col}'.");
                    continue;
                }
                if (src.Cols == null)
                {
                    if (qual != null) return new((src.IsTarget ? "" : Q(qual) + ".") + Q(col), null);
                    continue;
                }
                var hit = src.Cols.FindIndex(x => x.Name.Equals(col, StringComparison.OrdinalIgnoreCase));
                if (hit >= 0) return new((src.IsTarget ? "" : Q(src.Alias) + ".") + Q(col), src.Cols[hit].Type);
                if (qual != null) return new(Q(qual) + "." + Q(col), null);
            }
        }
        return new((qual != null ? Q(qual) + "." : "") + Q(col), null);
    }

    // ---------- boolean expressions ----------
    public string Bool(BooleanExpression b)
    {
        switch (b)
        {
            case BooleanBinaryExpression bb:
                return $"({Bool(bb.FirstExpression)} {(bb.BinaryExpressionType == BooleanBinaryExpressionType.And ? "AND" : "OR")} {Bool(bb.SecondExpression)})";
            case BooleanNotExpression n: return $"NOT ({Bool(n.Expression)})";
            case BooleanParenthesisExpression p: return "(" + Bool(p.Expression) + ")";
            case BooleanIsNullExpression isn: return $"{Expr(isn.Expression).Sql} IS {(isn.IsNot ? "NOT " : "")}NULL";
            case BooleanComparisonExpression cmp:
                {
                    var (l, r, coll) = Compare(cmp.FirstExpression, cmp.SecondExpression);
                    string op = cmp.ComparisonType switch
                    {
                        BooleanComparisonType.Equals => "=", BooleanComparisonType.GreaterThan => ">", BooleanComparisonType.LessThan => "<",
                        BooleanComparisonType.GreaterThanOrEqualTo => ">=", BooleanComparisonType.LessThanOrEqualTo => "<=",
                        BooleanComparisonType.NotEqualToBrackets or BooleanComparisonType.NotEqualToExclamation => "<>",
                        BooleanComparisonType.NotLessThan => ">=", BooleanComparisonType.NotGreaterThan => "<=",
                        _ => throw NotSupported(cmp, cmp.ComparisonType.ToString()),
                    };
                    return $"{l} {op} {r}{coll}";
                }
            case LikePredicate like:
                {
                    var a = Expr(like.FirstExpression); var p = Expr(like.SecondExpression);
                    string esc = like.EscapeExpression != null ? " ESCAPE " + Expr(like.EscapeExpression).Sql : "";
                    return $"{a.Sql} {(like.NotDefined ? "NOT " : "")}LIKE {p.Sql}{esc}";
                }
            case InPredicate inp:
                {
                    var a = Expr(inp.Expression);
                    string coll = Types.IsTextStored(a.T) ? " COLLATE TSQL" : "";
                    string list;
                    if (inp.Subquery != null) list = Query(inp.Subquery.QueryExpression, out _);
                    else list = string.Join(", ", inp.Values.Select(v => Types.IsDate(a.T) ? DateLiteral(v) ?? Expr(v).Sql : Expr(v).Sql));
                    return $"{a.Sql}{coll} {(inp.NotDefined ? "NOT " : "")}IN ({list})";
                }
            case ExistsPredicate ex: return $"EXISTS ({Query(ex.Subquery.QueryExpression, out _)})";
            case BooleanTernaryExpression t:
                {
                    var (a, lo, coll) = Compare(t.FirstExpression, t.SecondExpression);
                    var (_, hi, _) = Compare(t.FirstExpression, t.ThirdExpression);
                    return $"{a} {(t.TernaryExpressionType == BooleanTernaryExpressionType.NotBetween ? "NOT " : "")}BETWEEN {lo}{coll} AND {hi}{coll}";
                }
            case SubqueryComparisonPredicate sc:
                {
                    var a = Expr(sc.Expression);
                    string sub = Query(sc.Subquery.QueryExpression, out _);
                    string op = sc.ComparisonType switch { BooleanComparisonType.Equals => "=", BooleanComparisonType.GreaterThan => ">", BooleanComparisonType.LessThan => "<", BooleanComparisonType.GreaterThanOrEqualTo => ">=", BooleanComparisonType.LessThanOrEqualTo => "<=", _ => "<>" };
                    if (sc.SubqueryComparisonPredicateType == SubqueryComparisonPredicateType.All)
                        return $"NOT EXISTS (SELECT 1 FROM ({sub}) AS __s(v) WHERE NOT ({a.Sql} {op} __s.v))";
                    return $"EXISTS (SELECT 1 FROM ({sub}) AS __s(v) WHERE {a.Sql} {op} __s.v)";
                }
            default: throw NotSupported(b);
        }
    }

    /// <summary>Both sides of a comparison; string literals compared with dates become dates; text compares with TSQL.</summary>
    (string L, string R, string Coll) Compare(ScalarExpression le, ScalarExpression re)
    {
        var l = Expr(le); var r = Expr(re);
        string ls = l.Sql, rs = r.Sql;
        if (Types.IsDate(l.T) && !Types.IsDate(r.T)) rs = DateLiteral(re) ?? (Types.IsString(r.T) ? $"tsql_cast({rs}, '{Types.CastName(l.T!)}', 0, 7, -1, -1, 0)" : rs);
        else if (Types.IsDate(r.T) && !Types.IsDate(l.T)) ls = DateLiteral(le) ?? (Types.IsString(l.T) ? $"tsql_cast({ls}, '{Types.CastName(r.T!)}', 0, 7, -1, -1, 0)" : ls);
        else if (l.T?.Type == SqlType.Time && Types.IsString(r.T)) rs = $"tsql_cast({rs}, 'TIME', 0, 7, -1, -1, 0)";
        else if (r.T?.Type == SqlType.Time && Types.IsString(l.T)) ls = $"tsql_cast({ls}, 'TIME', 0, 7, -1, -1, 0)";
        string coll = Types.IsTextStored(l.T) || Types.IsTextStored(r.T) ? " COLLATE TSQL" : "";
        return (ls, rs, coll);
    }

    static string? DateLiteral(ScalarExpression e)
    {
        if (e is StringLiteral s && DateTime.TryParse(s.Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return Lit(Storage.FromDateTime(d));
        return null;
    }
}
