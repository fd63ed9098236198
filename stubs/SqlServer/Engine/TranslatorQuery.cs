// Stand-in for SQL Server on this machine (not SQL Server): translation of queries (SELECT, FROM with
// joins/APPLY/derived tables, TOP/OFFSET, CTEs) and of INSERT/UPDATE/DELETE/MERGE to SQLite.
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn.Engine;

sealed partial class Translator
{
    List<string>? assignVars;   // SELECT @v = ... of the statement being translated

    static List<ColumnInfo> Info(List<(string Name, SqlTypeInfo? Type)> cols) => cols.Select(c => new ColumnInfo(c.Name, c.Type!)).ToList();

    public string Query(QueryExpression q, out List<(string Name, SqlTypeInfo? Type)> cols)
    {
        switch (q)
        {
            case QuerySpecification qs: return Spec(qs, out cols);
            case QueryParenthesisExpression p: return Query(p.QueryExpression, out cols);
            case BinaryQueryExpression b:
                {
                    string Part(QueryExpression x, out List<(string, SqlTypeInfo?)> c)
                    {
                        while (x is QueryParenthesisExpression px) x = px.QueryExpression;
                        var s = Query(x, out c);
                        bool wrap = x is QuerySpecification { TopRowFilter: not null } or QuerySpecification { OrderByClause: not null } or QuerySpecification { OffsetClause: not null } or BinaryQueryExpression;
                        return wrap ? "SELECT * FROM (" + s + ")" : s;
                    }
                    string l = Part(b.FirstQueryExpression, out cols);
                    string r = Part(b.SecondQueryExpression, out var rc);
                    for (int i = 0; i < cols.Count && i < rc.Count; i++) cols[i] = (cols[i].Name, Dominant(cols[i].Type, rc[i].Item2));
                    string op = b.BinaryQueryExpressionType switch
                    {
                        BinaryQueryExpressionType.Union => b.All ? "UNION ALL" : "UNION",
                        BinaryQueryExpressionType.Except => "EXCEPT",
                        _ => "INTERSECT",
                    };
                    var sb = new StringBuilder(l).Append(' ').Append(op).Append(' ').Append(r);
                    if (b.OrderByClause != null)
                    {
                        var outer = scope; scope = new Scope(outer);
                        scope.Sources.Add(new Source { Alias = "", Cols = cols, IsTarget = true });
                        try { sb.Append(' ').Append(OrderBy(b.OrderByClause)); } finally { scope = outer; }
                    }
                    if (b.OffsetClause != null) sb.Append(Offset(null, b.OffsetClause));
                    return sb.ToString();
                }
            default: throw NotSupported(q);
        }
    }

    string Offset(TopRowFilter? top, OffsetClause? off)
    {
        if (off != null)
            return $" LIMIT {(off.FetchExpression != null ? Expr(off.FetchExpression).Sql : "-1")} OFFSET {Expr(off.OffsetExpression).Sql}";
        if (top != null)
        {
            // TOP PERCENT is rejected here, while SQL Server accepts it and returns that share of
            // the rows; only a plain TOP row count becomes a LIMIT.
            if (top.Percent) throw NotSupported(top, "TOP PERCENT");
            return $" LIMIT {Expr(top.Expression).Sql}";
        }
        return "";
    }

    string Spec(QuerySpecification qs, out List<(string Name, SqlTypeInfo? Type)> cols)
    {
        if (qs.ForClause is XmlForClause) { cols = new() { ("", SqlTypeInfo.NVarCharMax) }; return ForXmlPath(qs)[1..^1]; }
        if (qs.ForClause != null) throw NotSupported(qs.ForClause, "FOR JSON / FOR BROWSE");
        var outer = scope; scope = new Scope(outer);
        var myAssign = assignVars; assignVars = null;
        try
        {
            string? from = qs.FromClause != null ? From(qs.FromClause) : null;
            var items = new List<string>();
            cols = new();
            foreach (var el in qs.SelectElements)
            {
                switch (el)
                {
                    case SelectScalarExpression se:
                        {
                            var x = Expr(se.Expression);
                            string name = se.ColumnName?.Value ?? (se.Expression is ColumnReferenceExpression cr && cr.MultiPartIdentifier != null ? cr.MultiPartIdentifier.Identifiers[^1].Value : "");
                            items.Add(name != "" ? x.Sql + " AS " + Q(name) : x.Sql);
                            cols.Add((name, x.T));
                            break;
                        }
                    case SelectStarExpression star:
                        {
                            string? qual = star.Qualifier?.Identifiers[^1].Value;
                            var srcs = scope.Sources.Where(s => qual == null || s.Alias.Equals(qual, StringComparison.OrdinalIgnoreCase)).ToList();
                            if (srcs.Count == 0 && qual != null) throw new TsqlException(4104, $"The multi-part identifier \"{qual}\" could not be bound.");
                            foreach (var s in srcs)
                            {
                                if (s.Cols == null && s.Replace == null) { items.Add(Q(s.Alias) + ".*"); cols.Add(("*", null)); continue; }
                                if (s.Replace != null) foreach (var kv in s.Replace) { items.Add(kv.Value.Sql + " AS " + Q(kv.Key)); cols.Add((kv.Key, kv.Value.T)); }
                                else foreach (var c in s.Cols!) { items.Add(Q(s.Alias) + "." + Q(c.Name) + " AS " + Q(c.Name)); cols.Add(c); }
                            }
                            break;
                        }
                    case SelectSetVariable sv:
                        {
                            if (myAssign == null) throw NotSupported(sv, "variable assignment here");
                            var x = Expr(sv.Expression);
                            string key = sv.Variable.Name.TrimStart('@');
                            if (sv.AssignmentKind != AssignmentKind.Equals)
                            {
                                var cur = new X(Var(key), Vars.GetValueOrDefault(key));
                                x = Compound(cur, x, sv.AssignmentKind);
                            }
                            if (Vars.GetValueOrDefault(key) is { } vt) x = new(Coerce(x, vt), vt);
                            items.Add(x.Sql);
                            myAssign.Add(key);
                            cols.Add((key, x.T));
                            break;
                        }
                    default: throw NotSupported(el);
                }
            }
            var sb = new StringBuilder("SELECT ");
            if (qs.UniqueRowFilter == UniqueRowFilter.Distinct) sb.Append("DISTINCT ");
            sb.Append(string.Join(", ", items));
            if (from != null) sb.Append(" FROM ").Append(from);
            if (qs.WhereClause != null) sb.Append(" WHERE ").Append(Bool(qs.WhereClause.SearchCondition));
            // Only plain expression groupings are translated. GROUPING SETS, ROLLUP and CUBE,
            // which SQL Server accepts, raise a not-supported error.
            if (qs.GroupByClause != null)
                sb.Append(" GROUP BY ").Append(string.Join(", ", qs.GroupByClause.GroupingSpecifications.Select(g =>
                    g is ExpressionGroupingSpecification eg ? Expr(eg.Expression).Sql : throw NotSupported(g, "GROUPING SETS / ROLLUP"))));
            if (qs.HavingClause != null) sb.Append(" HAVING ").Append(Bool(qs.HavingClause.SearchCondition));
            if (qs.OrderByClause != null) sb.Append(' ').Append(OrderBy(qs.OrderByClause));
            sb.Append(Offset(qs.TopRowFilter, qs.OffsetClause));
            return sb.ToString();
        }
        finally { scope = outer; assignVars = myAssign; }
    }

    X Compound(X cur, X val, AssignmentKind k)
    {
        var op = k switch
        {
            AssignmentKind.AddEquals => BinaryExpressionType.Add, AssignmentKind.SubtractEquals => BinaryExpressionType.Subtract,
            AssignmentKind.MultiplyEquals => BinaryExpressionType.Multiply, AssignmentKind.DivideEquals => BinaryExpressionType.Divide,
            _ => BinaryExpressionType.Modulo,
        };
        if (op == BinaryExpressionType.Add && (Types.IsString(cur.T) || Types.IsString(val.T))) return new($"({cur.Sql} || {val.Sql})", cur.T);
        if (Types.IsDecimal(cur.T) || Types.IsDecimal(val.T))
            return new($"tsql_dec_{op switch { BinaryExpressionType.Add => "add", BinaryExpressionType.Subtract => "sub", BinaryExpressionType.Multiply => "mul", _ => "div" }}({cur.Sql}, {val.Sql})", cur.T);
        string sym = op switch { BinaryExpressionType.Add => "+", BinaryExpressionType.Subtract => "-", BinaryExpressionType.Multiply => "*", BinaryExpressionType.Divide => "/", _ => "%" };
        return new($"({cur.Sql} {sym} {val.Sql})", cur.T);
    }

    // ---------- FROM ----------
    string From(FromClause f) => string.Join(", ", f.TableReferences.Select(TableRef));

    string TableRef(TableReference t)
    {
        switch (t)
        {
            case NamedTableReference n:
                {
                    string name = TableName(n.SchemaObject);
                    string alias = n.Alias?.Value ?? n.SchemaObject.BaseIdentifier.Value;
                    var src = new Source { Alias = alias };
                    if (n.SchemaObject.SchemaIdentifier == null && ctes.TryGetValue(name, out var cc)) src.Cols = cc;
                    else if (Table(name) is { } td) src.Cols = td.Columns.Select(c => (c.Name, (SqlTypeInfo?)c.Type)).ToList();
                    scope!.Sources.Add(src);
                    return Q(name) + (alias != name ? " AS " + Q(alias) : "");
                }
            case VariableTableReference v:
                {
                    string name = v.Variable.Name;
                    string alias = v.Alias?.Value ?? name;
                    var src = new Source { Alias = alias };
                    if (Table(name) is { } td) src.Cols = td.Columns.Select(c => (c.Name, (SqlTypeInfo?)c.Type)).ToList();
                    scope!.Sources.Add(src);
                    return "temp." + Q(name) + " AS " + Q(alias);
                }
            case QualifiedJoin j:
                {
                    string l = TableRef(j.FirstTableReference);
                    string r = TableRef(j.SecondTableReference);
                    if (j.SecondTableReference is JoinTableReference && j.SecondTableReference is not JoinParenthesisTableReference) r = "(" + r + ")";
                    string kind = j.QualifiedJoinType switch
                    {
                        QualifiedJoinType.Inner => "JOIN", QualifiedJoinType.LeftOuter => "LEFT JOIN",
                        QualifiedJoinType.RightOuter => "RIGHT JOIN", _ => "FULL JOIN",
                    };
                    return $"{l} {kind} {r} ON {Bool(j.SearchCondition)}";
                }
            case UnqualifiedJoin u:
                {
                    string l = TableRef(u.FirstTableReference);
                    if (u.UnqualifiedJoinType == UnqualifiedJoinType.CrossJoin)
                    {
                        string r = TableRef(u.SecondTableReference);
                        return $"{l} CROSS JOIN {r}";
                    }
                    return Apply(l, u);
                }
            case JoinParenthesisTableReference jp: return "(" + TableRef(jp.Join) + ")";
            case QueryDerivedTable d:
                {
                    string sql = Query(d.QueryExpression, out var cols);
                    if (d.Columns.Count > 0) cols = cols.Select((c, i) => (i < d.Columns.Count ? d.Columns[i].Value : c.Name, c.Type)).ToList();
                    string alias = d.Alias?.Value ?? "__d" + scope!.Sources.Count;
                    scope!.Sources.Add(new Source { Alias = alias, Cols = cols });
                    if (d.Columns.Count > 0) sql = $"SELECT {string.Join(", ", cols.Select((c, i) => $"column{i + 1} AS {Q(c.Name)}"))} FROM (VALUES ({string.Join(", ", cols.Select(_ => "NULL"))})) WHERE 0 UNION ALL SELECT * FROM ({sql})";
                    return $"({sql}) AS {Q(alias)}";
                }
            case InlineDerivedTable v:
                {
                    var rows = new List<string>(); List<SqlTypeInfo?>? types = null;
                    foreach (var row in v.RowValues)
                    {
                        var xs = row.ColumnValues.Select(Expr).ToList();
                        types ??= xs.Select(x => x.T).ToList();
                        for (int i = 0; i < xs.Count && i < types.Count; i++) types[i] = Dominant(types[i], xs[i].T);
                        rows.Add("(" + string.Join(", ", xs.Select(x => x.Sql)) + ")");
                    }
                    var names = v.Columns.Select(c => c.Value).ToList();
                    var cols = names.Select((n, i) => (n, types != null && i < types.Count ? types[i] : null)).ToList();
                    string alias = v.Alias.Value;
                    scope!.Sources.Add(new Source { Alias = alias, Cols = cols });
                    return $"(SELECT {string.Join(", ", names.Select((n, i) => $"column{i + 1} AS {Q(n)}"))} FROM (VALUES {string.Join(", ", rows)})) AS {Q(alias)}";
                }
            default: throw NotSupported(t);
        }
    }

    /// <summary>CROSS/OUTER APPLY: the applied query's columns become correlated scalar subqueries.</summary>
    string Apply(string left, UnqualifiedJoin u)
    {
        // Only APPLY over a derived query is accepted. SQL Server also allows APPLY over
        // table-valued functions and other table sources, which raise a not-supported error here.
        if (u.SecondTableReference is not QueryDerivedTable { QueryExpression: var qe } d) throw NotSupported(u.SecondTableReference, "APPLY of this kind");
        while (qe is QueryParenthesisExpression p) qe = p.QueryExpression;
        // An APPLY whose query is a UNION, EXCEPT or INTERSECT is rejected here, although SQL
        // Server accepts it.
        if (qe is not QuerySpecification qs) throw NotSupported(qe, "APPLY over a set operation");
        var outer = scope; scope = new Scope(outer);
        var repl = new Dictionary<string, X>(StringComparer.OrdinalIgnoreCase);
        string first;
        try
        {
            var tail = new StringBuilder();
            if (qs.FromClause != null) tail.Append(" FROM ").Append(From(qs.FromClause));
            if (qs.WhereClause != null) tail.Append(" WHERE ").Append(Bool(qs.WhereClause.SearchCondition));
            if (qs.GroupByClause != null)
                tail.Append(" GROUP BY ").Append(string.Join(", ", qs.GroupByClause.GroupingSpecifications.Select(g => Expr(((ExpressionGroupingSpecification)g).Expression).Sql)));
            if (qs.HavingClause != null) tail.Append(" HAVING ").Append(Bool(qs.HavingClause.SearchCondition));
            if (qs.OrderByClause != null) tail.Append(' ').Append(OrderBy(qs.OrderByClause));
            tail.Append(Offset(qs.TopRowFilter, qs.OffsetClause));
            // Each applied column becomes its own scalar subquery that yields at most one row. An
            // applied query that matches several rows therefore gives one row per outer row here,
            // where SQL Server repeats the outer row once for each matching row.
            if (qs.TopRowFilter == null && qs.OffsetClause == null) tail.Append(" LIMIT 1");
            int i = 0; first = "1";
            foreach (var el in qs.SelectElements)
            {
                // SELECT * inside an applied query raises a not-supported error, while SQL Server
                // accepts it.
                if (el is not SelectScalarExpression se) throw NotSupported(el, "* in APPLY");
                var x = Expr(se.Expression);
                string name = se.ColumnName?.Value ?? (se.Expression is ColumnReferenceExpression cr ? cr.MultiPartIdentifier.Identifiers[^1].Value : "");
                if (d.Columns.Count > i) name = d.Columns[i].Value;
                string sub = $"(SELECT {x.Sql}{tail})";
                if (i == 0) first = sub;
                repl[name] = new(sub, x.T);
                i++;
            }
        }
        finally { scope = outer; }
        scope!.Sources.Add(new Source { Alias = d.Alias.Value, Replace = repl });
        if (u.UnqualifiedJoinType == UnqualifiedJoinType.OuterApply) return left;
        return $"{left} JOIN (SELECT 1) AS {Q("__apply_" + d.Alias.Value)} ON EXISTS {first}";
    }

    // ---------- CTEs ----------
    string With(WithCtesAndXmlNamespaces? w)
    {
        if (w == null || w.CommonTableExpressions.Count == 0) return "";
        var parts = new List<string>();
        foreach (var cte in w.CommonTableExpressions)
        {
            string name = cte.ExpressionName.Value;
            var names = cte.Columns.Select(c => c.Value).ToList();
            var anchor = cte.QueryExpression;
            while (anchor is BinaryQueryExpression bq) anchor = bq.FirstQueryExpression;
            try
            {
                Query(anchor, out var ac);
                ctes[name] = Rename(ac, names);
            }
            catch (TsqlException) { }
            string sql = Query(cte.QueryExpression, out var cols);
            ctes[name] = Rename(cols, names);
            parts.Add(Q(name) + (names.Count > 0 ? "(" + string.Join(", ", names.Select(Q)) + ")" : "") + " AS (" + sql + ")");
        }
        return "WITH RECURSIVE " + string.Join(", ", parts) + " ";
    }

    static List<(string Name, SqlTypeInfo? Type)> Rename(List<(string Name, SqlTypeInfo? Type)> cols, List<string> names) =>
        names.Count == 0 ? cols : cols.Select((c, i) => (i < names.Count ? names[i] : c.Name, c.Type)).ToList();

    // ---------- statements producing steps ----------
    public Step Select(SelectStatement s)
    {
        var saved = new Dictionary<string, List<(string, SqlTypeInfo?)>>(ctes, StringComparer.OrdinalIgnoreCase);
        try
        {
            var assign = new List<string>();
            Step step = NewStep(() =>
            {
                string w = With(s.WithCtesAndXmlNamespaces);
                assignVars = assign;
                try { return w + Query(s.QueryExpression, out lastCols); } finally { assignVars = null; }
            });
            if (assign.Count > 0) step.Assign = assign.ToArray();
            else step.Columns = Info(lastCols);
            return step;
        }
        finally { ctes.Clear(); foreach (var kv in saved) ctes[kv.Key] = kv.Value; }
    }
    List<(string Name, SqlTypeInfo? Type)> lastCols = new();

    /// <summary>An expression evaluated alone: SELECT expr.</summary>
    public Step Scalar(ScalarExpression e, SqlTypeInfo? target = null) => NewStep(() =>
    {
        var outer = scope; scope = new Scope(outer);
        try { var x = Expr(e); return "SELECT " + (target != null ? Coerce(x, target) : x.Sql); } finally { scope = outer; }
    });

    public Step Condition(BooleanExpression b) => NewStep(() =>
    {
        var outer = scope; scope = new Scope(outer);
        try { return $"SELECT CASE WHEN {Bool(b)} THEN 1 ELSE 0 END"; } finally { scope = outer; }
    });

    (string Name, TableDef? Def) Target(TableReference t)
    {
        switch (t)
        {
            case NamedTableReference n: { string name = TableName(n.SchemaObject); return (name, Table(name)); }
            case VariableTableReference v: return (v.Variable.Name, Table(v.Variable.Name));
            default: throw NotSupported(t, "this DML target");
        }
    }

    static string TableSql(string name) => name.StartsWith('@') ? "temp." + Q(name) : Q(name);

    string Returning(OutputClause? o, TableDef? def, Step step, bool merge = false, string? sourceAlias = null)
    {
        if (o == null) return "";
        var outer = scope; scope = new Scope(outer);
        var tcols = def?.Columns.Select(c => (c.Name, (SqlTypeInfo?)c.Type)).ToList();
        scope.Sources.Add(new Source { Alias = "inserted", Cols = tcols, IsTarget = true });
        scope.Sources.Add(new Source { Alias = "deleted", Cols = tcols, IsTarget = true });
        try
        {
            var items = new List<string>(); var cols = new List<(string, SqlTypeInfo?)>();
            foreach (var el in o.SelectColumns)
            {
                if (el is SelectStarExpression)
                {
                    if (tcols == null) { items.Add("*"); continue; }
                    foreach (var c in tcols) { items.Add(Q(c.Name)); cols.Add(c); }
                    continue;
                }
                if (el is not SelectScalarExpression se) throw NotSupported(el);
                string name = se.ColumnName?.Value ?? (se.Expression is ColumnReferenceExpression cr ? cr.MultiPartIdentifier.Identifiers[^1].Value : "");
                if (merge && se.Expression is ColumnReferenceExpression sr && sr.MultiPartIdentifier.Identifiers.Count == 2
                    && sr.MultiPartIdentifier.Identifiers[0].Value.Equals(sourceAlias, StringComparison.OrdinalIgnoreCase))
                {
                    step.PositionColumn = items.Count; items.Add("NULL"); cols.Add((name, SqlTypeInfo.Int)); continue;
                }
                var x = Expr(se.Expression);
                items.Add(x.Sql + (name != "" ? " AS " + Q(name) : "")); cols.Add((name, x.T));
            }
            step.Columns = Info(cols);
            return " RETURNING " + string.Join(", ", items);
        }
        finally { scope = outer; }
    }

    public Step Insert(InsertStatement s)
    {
        var spec = s.InsertSpecification;
        if (spec.OutputIntoClause != null) throw NotSupported(s, "OUTPUT INTO");
        if (spec.TopRowFilter != null) throw NotSupported(s, "INSERT TOP");
        var (name, def) = Target(spec.Target);
        var step = new Step();
        var built = NewStep(() =>
        {
            var sb = new StringBuilder(With(s.WithCtesAndXmlNamespaces));
            var colNames = spec.Columns.Count > 0 ? spec.Columns.Select(c => c.MultiPartIdentifier.Identifiers[^1].Value).ToList()
                : def?.Columns.Where(c => !c.Identity).Select(c => c.Name).ToList() ?? new List<string>();
            var targetTypes = colNames.Select(c => def?.Find(c)?.Type).ToList();
            if (def != null) foreach (var c in colNames) if (def.Find(c) == null) throw new TsqlException(207, $"Invalid column name '{c}'.");
            sb.Append("INSERT INTO ").Append(TableSql(name));
            var outer = scope; scope = new Scope(outer);
            try
            {
                switch (spec.InsertSource)
                {
                    case ValuesInsertSource v when v.IsDefaultValues: sb.Append(" DEFAULT VALUES"); break;
                    case ValuesInsertSource v:
                        {
                            var rows = new List<string>();
                            var usedCols = new List<int>();
                            // DEFAULT in VALUES: leave the column out (all rows must agree)
                            for (int i = 0; i < colNames.Count; i++)
                                if (!v.RowValues.All(r => i < r.ColumnValues.Count && r.ColumnValues[i] is DefaultLiteral)) usedCols.Add(i);
                            foreach (var row in v.RowValues)
                            {
                                // Any mismatch between the value count and the column count raises
                                // error 110 with the "fewer columns" text. SQL Server reports
                                // error 109 when there are fewer values than columns.
                                if (row.ColumnValues.Count != colNames.Count) throw new TsqlException(110, "There are fewer columns in the INSERT statement than values specified in the VALUES clause. The number of values in the VALUES clause must match the number of columns specified in the INSERT statement.");
                                rows.Add("(" + string.Join(", ", usedCols.Select(i => { var x = Expr(row.ColumnValues[i]); return targetTypes[i] != null ? Coerce(x, targetTypes[i]!) : x.Sql; })) + ")");
                            }
                            sb.Append(" (").Append(string.Join(", ", usedCols.Select(i => Q(colNames[i])))).Append(')');
                            sb.Append(" VALUES ").Append(string.Join(", ", rows));
                            break;
                        }
                    case SelectInsertSource si:
                        {
                            sb.Append(" (").Append(string.Join(", ", colNames.Select(Q))).Append(") ");
                            string q = Query(si.Select, out var qc);
                            bool need = false; var items = new List<string>();
                            for (int i = 0; i < qc.Count && i < targetTypes.Count; i++)
                            {
                                var x = new X($"__s.column{i + 1}", qc[i].Type);
                                string c = targetTypes[i] != null ? Coerce(x, targetTypes[i]!) : x.Sql;
                                need |= c != x.Sql; items.Add(c);
                            }
                            if (need) q = $"SELECT {string.Join(", ", items)} FROM (SELECT * FROM (VALUES({string.Join(", ", qc.Select(_ => "NULL"))})) WHERE 0 UNION ALL SELECT * FROM ({q})) AS __s";
                            sb.Append(q);
                            break;
                        }
                    // INSERT ... EXEC, which SQL Server supports, is not accepted here.
                    default: throw NotSupported(spec.InsertSource, "INSERT ... EXEC");
                }
            }
            finally { scope = outer; }
            sb.Append(Returning(spec.OutputClause, def, step));
            return sb.ToString();
        });
        step.Sql = built.Sql; step.Params = built.Params; step.Dml = true;
        if (def?.IdentityColumn != null) step.IdentityTable = name;
        return step;
    }

    public Node Merge(MergeStatement s)
    {
        var spec = s.MergeSpecification;
        var (name, def) = Target(spec.Target);
        if (spec.SearchCondition is not BooleanComparisonExpression { FirstExpression: IntegerLiteral a, SecondExpression: IntegerLiteral b } || a.Value == b.Value
            || spec.ActionClauses.Count != 1 || spec.ActionClauses[0].Action is not InsertMergeAction ins || spec.TableReference is not InlineDerivedTable src)
            return MergeGeneral(s, name, def);
        var step = new Step();
        var built = NewStep(() =>
        {
            var outer = scope; scope = new Scope(outer);
            try
            {
                string from = TableRef(src);
                var cols = ins.Columns.Select(c => c.MultiPartIdentifier.Identifiers[^1].Value).ToList();
                var vals = ((ValuesInsertSource)ins.Source).RowValues[0].ColumnValues.Select((e, i) => { var x = Expr(e); var t = def?.Find(cols[i])?.Type; return t != null ? Coerce(x, t) : x.Sql; });
                string order = src.Columns.Any(c => c.Value == "_Position") ? $" ORDER BY {Q(src.Alias.Value)}.\"_Position\"" : "";
                string sql = $"INSERT INTO {TableSql(name)} ({string.Join(", ", cols.Select(Q))}) SELECT {string.Join(", ", vals)} FROM {from}{order}";
                return sql + Returning(spec.OutputClause, def, step, true, src.Alias.Value);
            }
            finally { scope = outer; }
        });
        step.Sql = built.Sql; step.Params = built.Params; step.Dml = true;
        if (def?.IdentityColumn != null) step.IdentityTable = name;
        return new SqlNode(step);
    }

    /// <summary>MERGE as its parts: UPDATE/DELETE of matched rows, DELETE of rows not matched by source, INSERT of the rest.</summary>
    Node MergeGeneral(MergeStatement s, string name, TableDef? def)
    {
        var spec = s.MergeSpecification;
        // In SQL Server a MERGE can carry an OUTPUT clause whatever its shape. Here OUTPUT works
        // only on the single-INSERT shortcut above and raises a not-supported error on this
        // general path.
        if (spec.OutputClause != null || spec.OutputIntoClause != null) throw NotSupported(s, "MERGE ... OUTPUT");
        string alias = spec.TableAlias?.Value ?? (spec.Target as NamedTableReference)?.Alias?.Value ?? name;
        var tcols = def?.Columns.Select(c => (c.Name, (SqlTypeInfo?)c.Type)).ToList();
        var nodes = new List<Node>();
        Step Part(Func<string, string, string> build) => NewStep(() =>
        {
            var outer = scope; scope = new Scope(outer);
            try
            {
                string w = With(s.WithCtesAndXmlNamespaces);
                string src = TableRef(spec.TableReference);
                scope.Sources.Add(new Source { Alias = alias, Cols = tcols });
                return w + build(src, Bool(spec.SearchCondition));
            }
            finally { scope = outer; }
        });
        string T = TableSql(name) + " AS " + Q(alias);
        // Each MERGE action runs as a separate statement: matched and not-matched-by-source
        // actions run first, then inserts. Later actions therefore see rows already changed by
        // earlier ones, unlike SQL Server, which matches all rows once against the table as it was
        // before the MERGE.
        foreach (var ac in spec.ActionClauses.OrderBy(c => c.Condition == MergeCondition.NotMatched || c.Condition == MergeCondition.NotMatchedByTarget ? 1 : 0))
        {
            Step step;
            string extra() => ac.SearchCondition != null ? " AND (" + Bool(ac.SearchCondition) + ")" : "";
            bool matched = ac.Condition == MergeCondition.Matched, bySource = ac.Condition == MergeCondition.NotMatchedBySource;
            switch (ac.Action)
            {
                case UpdateMergeAction u when matched || bySource:
                    step = Part((src, on) =>
                    {
                        var sets = u.SetClauses.OfType<AssignmentSetClause>().Select(sc =>
                        {
                            string col = sc.Column.MultiPartIdentifier.Identifiers[^1].Value;
                            var x = Expr(sc.NewValue);
                            var ct = def?.Find(col)?.Type;
                            return Q(col) + " = " + (ct != null ? Coerce(x, ct) : x.Sql);
                        }).ToList();
                        return matched ? $"UPDATE {T} SET {string.Join(", ", sets)} FROM {src} WHERE {on}{extra()}"
                            : $"UPDATE {T} SET {string.Join(", ", sets)} WHERE NOT EXISTS (SELECT 1 FROM {src} WHERE {on}){extra()}";
                    });
                    break;
                case DeleteMergeAction:
                    step = Part((src, on) => $"DELETE FROM {T} WHERE {(matched ? "" : "NOT ")}EXISTS (SELECT 1 FROM {src} WHERE {on}){extra()}");
                    break;
                case InsertMergeAction ins when !matched && !bySource:
                    step = Part((src, on) =>
                    {
                        var cols = ins.Columns.Select(c => c.MultiPartIdentifier.Identifiers[^1].Value).ToList();
                        var vals = ((ValuesInsertSource)ins.Source).RowValues[0].ColumnValues.Select((e, i) => { var x = Expr(e); var t = def?.Find(cols[i])?.Type; return t != null ? Coerce(x, t) : x.Sql; }).ToList();
                        return $"INSERT INTO {TableSql(name)} ({string.Join(", ", cols.Select(Q))}) SELECT {string.Join(", ", vals)} FROM {src} WHERE NOT EXISTS (SELECT 1 FROM {T} WHERE {on}){extra()}";
                    });
                    if (def?.IdentityColumn != null) step.IdentityTable = name;
                    break;
                // Any other action raises a not-supported error. One example is an UPDATE or
                // DELETE placed under a not-matched-by-target clause.
                default: throw NotSupported(ac, "this MERGE action");
            }
            step.Dml = true;
            nodes.Add(new SqlNode(step));
        }
        return new BlockNode(nodes);
    }

    /// <summary>Finds the FROM entry that names the UPDATE/DELETE target (by alias or table name).</summary>
    static NamedTableReference? FindTarget(TableReference t, string target)
    {
        switch (t)
        {
            case NamedTableReference n:
                return (n.Alias?.Value ?? n.SchemaObject.BaseIdentifier.Value).Equals(target, StringComparison.OrdinalIgnoreCase) ? n : null;
            case JoinTableReference j: return FindTarget(j.FirstTableReference, target) ?? FindTarget(j.SecondTableReference, target);
            case JoinParenthesisTableReference jp: return FindTarget(jp.Join, target);
            default: return null;
        }
    }

    public Step Update(UpdateStatement s)
    {
        var spec = s.UpdateSpecification;
        if (spec.OutputIntoClause != null) throw NotSupported(s, "OUTPUT INTO");
        // Only a named table is accepted as the UPDATE target. SQL Server can also update a table
        // variable or a CTE, and both raise a not-supported error here.
        var tgt = (NamedTableReference)(spec.Target as NamedTableReference ?? throw NotSupported(spec.Target, "this UPDATE target"));
        var step = new Step();
        var built = NewStep(() =>
        {
            var outer = scope; scope = new Scope(outer);
            try
            {
                string w = With(s.WithCtesAndXmlNamespaces);
                NamedTableReference? inFrom = null;
                foreach (var tr in spec.FromClause?.TableReferences ?? (IList<TableReference>)Array.Empty<TableReference>())
                    inFrom ??= FindTarget(tr, tgt.SchemaObject.BaseIdentifier.Value);
                string table = TableName((inFrom ?? tgt).SchemaObject);
                var def = Table(table);
                string? from = null; string? where;
                if (spec.FromClause == null)
                {
                    scope.Sources.Add(new Source { Alias = table, Cols = def?.Columns.Select(c => (c.Name, (SqlTypeInfo?)c.Type)).ToList() });
                }
                else
                {
                    if (inFrom == null) scope.Sources.Add(new Source { Alias = table, Cols = def?.Columns.Select(c => (c.Name, (SqlTypeInfo?)c.Type)).ToList() });
                    from = From(spec.FromClause);
                }
                where = spec.WhereClause?.SearchCondition != null ? Bool(spec.WhereClause.SearchCondition) : null;
                var sets = new List<string>();
                string alias = inFrom != null ? (inFrom.Alias?.Value ?? inFrom.SchemaObject.BaseIdentifier.Value) : table;
                foreach (var sc in spec.SetClauses)
                {
                    // SET @variable = expression inside UPDATE is rejected here, although SQL
                    // Server supports it, including the @v = column = expression form.
                    if (sc is not AssignmentSetClause asc || asc.Column == null) throw NotSupported(sc, "SET @variable in UPDATE");
                    string col = asc.Column.MultiPartIdentifier.Identifiers[^1].Value;
                    var ct = def?.Find(col)?.Type;
                    if (def != null && ct == null) throw new TsqlException(207, $"Invalid column name '{col}'.");
                    var x = Expr(asc.NewValue);
                    if (asc.AssignmentKind != AssignmentKind.Equals) x = Compound(Expr(asc.Column), x, asc.AssignmentKind);
                    string v = ct != null ? Coerce(x, ct) : x.Sql;
                    if (from != null && inFrom != null)
                        v = $"(SELECT {v} FROM {from} WHERE {Q(alias)}.rowid = \"__upd\".rowid{(where != null ? " AND (" + where + ")" : "")} LIMIT 1)";
                    else if (from != null)
                        v = $"(SELECT {v} FROM {from}{(where != null ? " WHERE " + where : "")} LIMIT 1)";
                    sets.Add(Q(col) + " = " + v);
                }
                var sb = new StringBuilder(w).Append("UPDATE ").Append(TableSql(table));
                if (from != null && inFrom != null) sb.Append(" AS \"__upd\"");
                sb.Append(" SET ").Append(string.Join(", ", sets));
                string? filter;
                if (from != null && inFrom != null)
                    filter = $"\"__upd\".rowid IN (SELECT {Q(alias)}.rowid FROM {from}{(where != null ? " WHERE " + where : "")}{Offset(spec.TopRowFilter, null)})";
                else if (from != null)
                    filter = $"EXISTS (SELECT 1 FROM {from}{(where != null ? " WHERE " + where : "")})";
                else if (spec.TopRowFilter != null)
                    filter = $"rowid IN (SELECT rowid FROM {TableSql(table)}{(where != null ? " WHERE " + where : "")}{Offset(spec.TopRowFilter, null)})";
                else filter = where;
                if (filter != null) sb.Append(" WHERE ").Append(filter);
                sb.Append(Returning(spec.OutputClause, def, step));
                return sb.ToString();
            }
            finally { scope = outer; }
        });
        step.Sql = built.Sql; step.Params = built.Params; step.Dml = true;
        return step;
    }

    public Step Delete(DeleteStatement s)
    {
        var spec = s.DeleteSpecification;
        if (spec.OutputIntoClause != null) throw NotSupported(s, "OUTPUT INTO");
        var step = new Step();
        var built = NewStep(() =>
        {
            var outer = scope; scope = new Scope(outer);
            try
            {
                string w = With(s.WithCtesAndXmlNamespaces);
                NamedTableReference? inFrom = null; string table; string alias;
                if (spec.Target is NamedTableReference nt)
                {
                    foreach (var tr in spec.FromClause?.TableReferences ?? (IList<TableReference>)Array.Empty<TableReference>())
                        inFrom ??= FindTarget(tr, nt.SchemaObject.BaseIdentifier.Value);
                    table = TableName((inFrom ?? nt).SchemaObject);
                    alias = inFrom != null ? (inFrom.Alias?.Value ?? inFrom.SchemaObject.BaseIdentifier.Value) : table;
                }
                else if (spec.Target is VariableTableReference vt) { table = vt.Variable.Name; alias = table; }
                else throw NotSupported(spec.Target, "this DELETE target");
                var def = Table(table);
                if (inFrom == null) scope.Sources.Add(new Source { Alias = alias, Cols = def?.Columns.Select(c => (c.Name, (SqlTypeInfo?)c.Type)).ToList() });
                string? from = spec.FromClause != null ? From(spec.FromClause) : null;
                string? where = spec.WhereClause?.SearchCondition != null ? Bool(spec.WhereClause.SearchCondition) : null;
                var sb = new StringBuilder(w).Append("DELETE FROM ").Append(TableSql(table));
                string? filter;
                if (from != null && inFrom != null) filter = $"rowid IN (SELECT {Q(alias)}.rowid FROM {from}{(where != null ? " WHERE " + where : "")}{Offset(spec.TopRowFilter, null)})";
                else if (from != null) filter = $"EXISTS (SELECT 1 FROM {from}{(where != null ? " WHERE " + where : "")})";
                else if (spec.TopRowFilter != null) filter = $"rowid IN (SELECT rowid FROM {TableSql(table)}{(where != null ? " WHERE " + where : "")}{Offset(spec.TopRowFilter, null)})";
                else filter = where;
                if (filter != null) sb.Append(" WHERE ").Append(filter);
                sb.Append(Returning(spec.OutputClause, def, step));
                return sb.ToString();
            }
            finally { scope = outer; }
        });
        step.Sql = built.Sql; step.Params = built.Params; step.Dml = true;
        return step;
    }
}
