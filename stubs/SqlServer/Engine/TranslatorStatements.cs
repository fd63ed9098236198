// Stand-in for SQL Server on this machine (not SQL Server): statements of a batch -> plan nodes, and the
// schema DDL (CREATE TABLE/INDEX/SEQUENCE/PROCEDURE/VIEW, ALTER TABLE, DROP) -> SQLite DDL plus catalog rows.
using System.Globalization;
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn.Engine;

sealed partial class Translator
{
    string script = "";

    public static TSqlScript Parse(string sql)
    {
        var parser = new TSql160Parser(true);
        var tree = parser.Parse(new StringReader(sql), out var errors);
        if (errors.Count > 0)
        {
            var e = errors[0];
            string near = e.Message;
            if (near.Contains("closing quotation mark", StringComparison.Ordinal))
                throw new TsqlException(105, "Unclosed quotation mark after the character string" + near[(near.IndexOf("string", StringComparison.Ordinal) + 6)..], 15);
            int i = near.IndexOf("near", StringComparison.Ordinal);
            throw new TsqlException(102, i >= 0 ? "Incorrect syntax " + near[i..].TrimEnd('.') + "." : $"Incorrect syntax near line {e.Line}: {e.Message}", 15) { };
        }
        return (TSqlScript)tree;
    }

    public Node Batch(TSqlBatch batch, string text)
    {
        script = text;
        return Block(batch.Statements);
    }

    BlockNode Block(IEnumerable<TSqlStatement> statements) => new(statements.Select(Statement).Where(n => n != null).ToList()!);

    Node? Statement(TSqlStatement st)
    {
        Node? n;
        try { n = Compile(st); }
        catch (TsqlException e) { n = new ErrorNode(e); }
        if (n != null) n.Line = st.StartLine;
        return n;
    }

    Node? Compile(TSqlStatement st)
    {
        switch (st)
        {
            case SelectStatement { Into: not null } s: return SelectInto(s);
            case SelectStatement s: return new SqlNode(Select(s));
            case InsertStatement s: return new SqlNode(Insert(s));
            case UpdateStatement s: return new SqlNode(Update(s));
            case DeleteStatement s: return new SqlNode(Delete(s));
            case MergeStatement s: return Merge(s);
            case BeginEndBlockStatement b: return Block(b.StatementList.Statements);
            case IfStatement i: return new IfNode(Condition(i.Predicate), Statement(i.ThenStatement) ?? new BlockNode(new()), i.ElseStatement != null ? Statement(i.ElseStatement) : null);
            case WhileStatement w: return new WhileNode(Condition(w.Predicate), Statement(w.Statement) ?? new BlockNode(new()));
            case BreakStatement: return new BreakNode(false);
            case ContinueStatement: return new BreakNode(true);
            case TryCatchStatement t: return new TryNode(Block(t.TryStatements.Statements), Block(t.CatchStatements.Statements));
            case ReturnStatement r: return new ReturnNode(r.Expression != null ? Scalar(r.Expression, SqlTypeInfo.Int) : null);
            case ThrowStatement t: return new ThrowNode(t.ErrorNumber != null ? Scalar(t.ErrorNumber) : null, t.Message != null ? Scalar(t.Message) : null, t.State != null ? Scalar(t.State) : null);
            case RaiseErrorStatement r: return new RaiseNode(Scalar(r.FirstParameter), Scalar(r.SecondParameter), Scalar(r.ThirdParameter), r.OptionalParameters.Select(p => Scalar(p)).ToList());
            // PRINT compiles to nothing, so no message text is produced, unlike SQL Server, which
            // returns the printed string to the client as an informational message.
            case PrintStatement: return null;
            case DeclareVariableStatement d:
                {
                    var nodes = new List<Node>();
                    foreach (var v in d.Declarations)
                    {
                        var t = Types.FromDataType(v.DataType);
                        string key = v.VariableName.Value.TrimStart('@');
                        Vars[key] = t;
                        nodes.Add(new SetNode(key, t, v.Value != null ? Scalar(v.Value, t) : null, true));
                    }
                    return nodes.Count == 1 ? nodes[0] : new BlockNode(nodes);
                }
            case DeclareTableVariableStatement dt: return TableVariable(dt.Body);
            case SetVariableStatement sv:
                {
                    // SET @var = expression on a cursor variable is rejected here, while SQL
                    // Server accepts cursor assignment.
                    if (sv.Expression == null) throw NotSupported(st, "cursors");
                    string key = sv.Variable.Name.TrimStart('@');
                    var t = Vars.GetValueOrDefault(key);
                    Step value;
                    if (sv.AssignmentKind == AssignmentKind.Equals) value = Scalar(sv.Expression, t);
                    else value = NewStep(() => { var outer = scope; scope = new Scope(outer); try { var x = Compound(new X(Var(key), t), Expr(sv.Expression), sv.AssignmentKind); return "SELECT " + x.Sql; } finally { scope = outer; } });
                    return new SetNode(key, t, value, false);
                }
            case PredicateSetStatement ps:
                return ps.Options.HasFlag(SetOptions.NoCount) ? new SetOptionNode("NOCOUNT", ps.IsOn) : ps.Options.HasFlag(SetOptions.XactAbort) ? new SetOptionNode("XACT_ABORT", ps.IsOn) : null;
            // These SET forms (for example ROWCOUNT, IDENTITY_INSERT and isolation level) and USE
            // compile to nothing and change no behaviour here, unlike SQL Server, where for
            // example SET ROWCOUNT caps the rows a statement affects.
            case SetCommandStatement or SetTransactionIsolationLevelStatement or SetIdentityInsertStatement or SetStatisticsStatement or SetOnOffStatement or UseStatement or SetRowCountStatement or SetErrorLevelStatement:
                return null;
            case BeginTransactionStatement b: return new TranNode("begin", b.Name?.Value);
            case CommitTransactionStatement: return new TranNode("commit", null);
            case RollbackTransactionStatement r: return new TranNode("rollback", r.Name?.Value);
            case SaveTransactionStatement s: return new TranNode("save", s.Name?.Value);
            case ExecuteStatement e: return Exec(e);
            case CreateTableStatement c: return CreateTable(c);
            case AlterTableAddTableElementStatement a: return AlterAdd(a);
            case AlterTableDropTableElementStatement a: return AlterDrop(a);
            case AlterTableAlterColumnStatement a: return AlterColumn(a);
            // ALTER TABLE ... CHECK/NOCHECK CONSTRAINT and ALTER TABLE ... SET are dropped without
            // effect, unlike SQL Server, which enables or disables the named constraints or
            // changes the table option.
            case AlterTableConstraintModificationStatement or AlterTableSetStatement: return null;
            case CreateIndexStatement c: return CreateIndex(c);
            case DropTableStatement d: return DropTables(d);
            case DropIndexStatement d: return DropIndexes(d);
            case DropViewStatement d: return Ddl(d.Objects.Select(o => $"DROP VIEW {(d.IsIfExists ? "IF EXISTS " : "")}{Q(TableName(o))}").ToList(), s => { foreach (var o in d.Objects) s.ForgetTable(TableName(o)); });
            case CreateSequenceStatement c: return CreateSequence(c);
            case DropSequenceStatement d: return new DdlNode(s => { foreach (var o in d.Objects) s.DropSequence(o.BaseIdentifier.Value); }) { };
            case CreateProcedureStatement or CreateOrAlterProcedureStatement or AlterProcedureStatement:
                {
                    var p = (ProcedureStatementBody)st;
                    string name = p.ProcedureReference.Name.BaseIdentifier.Value;
                    string text = script.Substring(st.StartOffset, st.FragmentLength);
                    bool create = st is CreateProcedureStatement;
                    HasDdl = true;
                    return new DdlNode(s => s.SaveProcedure(name, text, create));
                }
            case DropProcedureStatement d: HasDdl = true; return new DdlNode(s => { foreach (var o in d.Objects) s.DropProcedure(o.BaseIdentifier.Value, d.IsIfExists); });
            case CreateViewStatement or CreateOrAlterViewStatement or AlterViewStatement: return CreateView((ViewStatementBody)st);
            // Schema, login, user, permission, statistics, CHECKPOINT and DBCC statements are
            // accepted and do nothing here, so permissions are never enforced.
            case CreateSchemaStatement or CreateLoginStatement or CreateUserStatement or GrantStatement or DenyStatement or RevokeStatement or CreateStatisticsStatement or UpdateStatisticsStatement or CheckpointStatement or DbccStatement:
                return null;
            // WAITFOR compiles to nothing, so WAITFOR DELAY returns at once, unlike SQL Server,
            // which blocks the batch for the given time.
            case WaitForStatement: return null;
            default: throw NotSupported(st);
        }
    }

    Node SelectInto(SelectStatement s)
    {
        string name = TableName(s.Into);
        bool temp = name.StartsWith('#');
        var into = s.Into; s.Into = null;
        Step step;
        try { step = Select(s); } finally { s.Into = into; }
        var def = new TableDef(name);
        def.Columns.AddRange(step.Columns!.Select(c => new ColDef(c.Name, c.Type ?? SqlTypeInfo.NVarCharMax, true, false)));
        step.Sql = $"CREATE {(temp ? "TEMP " : "")}TABLE {Q(name)} AS {step.Sql}";
        step.Columns = null;
        LocalTables[name] = def;
        HasDdl = true;
        return new BlockNode(new() { new SqlNode(step), new DdlNode(x => { if (temp) x.AddTempTable(def); else x.SaveTable(def); }) });
    }

    Node Exec(ExecuteStatement e)
    {
        var spec = e.ExecuteSpecification;
        // EXEC of a string (dynamic SQL) throws here, unlike SQL Server, which runs the string as
        // a batch.
        if (spec.ExecutableEntity is not ExecutableProcedureReference pr) throw NotSupported(e, "EXEC of a string");
        if (pr.ProcedureReference.ProcedureReference == null) throw NotSupported(e, "EXEC @procedure_variable");
        string name = pr.ProcedureReference.ProcedureReference.Name.BaseIdentifier.Value;
        var args = new List<ExecArg>();
        foreach (var p in pr.Parameters)
        {
            string? outVar = p.IsOutput && p.ParameterValue is VariableReference ov ? ov.Name.TrimStart('@') : null;
            Step? value = p.ParameterValue is DefaultLiteral ? null : Scalar(p.ParameterValue);
            args.Add(new ExecArg(p.Variable?.Name.TrimStart('@'), value, outVar));
        }
        return new ExecNode(name, args, spec.Variable?.Name.TrimStart('@'));
    }

    Node TableVariable(DeclareTableVariableBody b)
    {
        string name = b.VariableName.Value;
        var (sql, def, after) = TableDdl(name, b.Definition, true);
        LocalTables[name] = def;
        return new DdlNode(s => { s.Run($"DROP TABLE IF EXISTS temp.{Q(name)}"); s.Run(sql.Replace("CREATE TABLE ", "CREATE TEMP TABLE ")); foreach (var a in after) s.Run(a); s.AddTempTable(def); });
    }

    DdlNode Ddl(List<string> sqls, Action<Session>? then = null)
    {
        HasDdl = true;
        return new DdlNode(s => { foreach (var q in sqls) s.Run(q); then?.Invoke(s); s.DdlDone(); });
    }

    // ---------- CREATE TABLE ----------
    Node CreateTable(CreateTableStatement c)
    {
        string name = TableName(c.SchemaObjectName);
        // CREATE TABLE AS FILETABLE is refused here, while SQL Server can create it where
        // FILESTREAM is set up.
        if (c.AsFileTable || c.SelectStatement != null) throw NotSupported(c, "this CREATE TABLE form");
        bool temp = name.StartsWith('#');
        var (sql, def, after) = TableDdl(name, c.Definition, false);
        LocalTables[name] = def;
        HasDdl = true;
        if (temp) return new DdlNode(s => { s.Run(sql.Replace("CREATE TABLE ", "CREATE TEMP TABLE ")); foreach (var a in after) s.Run(a); s.AddTempTable(def); });
        return new DdlNode(s =>
        {
            if (s.Db.Tables.ContainsKey(name) || s.Exists("table", name)) throw new TsqlException(2714, $"There is already an object named '{name}' in the database.");
            s.Run(sql);
            foreach (var a in after) s.Run(a);
            s.SaveTable(def);
        });
    }

    (string Sql, TableDef Def, List<string> After) TableDdl(string name, TableDefinition td, bool variable)
    {
        var def = new TableDef(name);
        var after = new List<string>();
        // primary key columns (column- or table-level)
        var pk = new List<string>();
        // (a column's PRIMARY KEY with a column list, "c T CONSTRAINT pk PRIMARY KEY (k)" after a missing comma, is a table constraint)
        foreach (var cd in td.ColumnDefinitions)
            foreach (var u in cd.Constraints.OfType<UniqueConstraintDefinition>().Where(u => u.IsPrimaryKey))
                pk.AddRange(u.Columns.Count > 0 ? u.Columns.Select(x => x.Column.MultiPartIdentifier.Identifiers[^1].Value) : [cd.ColumnIdentifier.Value]);
        foreach (var tc in td.TableConstraints.OfType<UniqueConstraintDefinition>().Where(u => u.IsPrimaryKey))
            pk.AddRange(tc.Columns.Select(x => x.Column.MultiPartIdentifier.Identifiers[^1].Value));
        var identity = td.ColumnDefinitions.FirstOrDefault(cd => cd.IdentityOptions != null);
        bool identityIsPk = identity != null && pk.Count == 1 && pk[0].Equals(identity.ColumnIdentifier.Value, StringComparison.OrdinalIgnoreCase);

        var outer = scope; scope = new Scope(outer);
        var src = new Source { Alias = name, Cols = new(), IsTarget = true };
        scope.Sources.Add(src);
        try
        {
            foreach (var cd in td.ColumnDefinitions)
                if (cd.DataType != null) src.Cols!.Add((cd.ColumnIdentifier.Value, Types.FromDataType(cd.DataType)));
            var parts = new List<string>();
            foreach (var cd in td.ColumnDefinitions)
            {
                string col = cd.ColumnIdentifier.Value;
                if (cd.ComputedColumnExpression != null)
                {
                    var cx = Expr(cd.ComputedColumnExpression);
                    var ctype = cx.T ?? SqlTypeInfo.NVarCharMax;
                    def.Columns.Add(new ColDef(col, ctype, true, false));
                    parts.Add($"{Q(col)} {Types.SqliteDecl(ctype)} GENERATED ALWAYS AS ({cx.Sql}) VIRTUAL");
                    continue;
                }
                var t = Types.FromDataType(cd.DataType);
                bool isPk = pk.Any(p => p.Equals(col, StringComparison.OrdinalIgnoreCase));
                bool nullable = !isPk && cd.IdentityOptions == null && !cd.Constraints.OfType<NullableConstraintDefinition>().Any(n => !n.Nullable);
                def.Columns.Add(new ColDef(col, t, nullable, cd.IdentityOptions != null));
                var sb = new StringBuilder(Q(col)).Append(' ');
                if (cd.IdentityOptions != null && identityIsPk) sb.Append("INTEGER PRIMARY KEY AUTOINCREMENT");
                else
                {
                    sb.Append(Types.SqliteDecl(t));
                    if (!nullable && cd.IdentityOptions == null) sb.Append(" NOT NULL");
                }
                if (cd.DefaultConstraint != null) sb.Append(" DEFAULT (").Append(Coerce(Expr(cd.DefaultConstraint.Expression), t)).Append(')');
                foreach (var k in cd.Constraints)
                {
                    switch (k)
                    {
                        case UniqueConstraintDefinition u when !u.IsPrimaryKey: sb.Append(" UNIQUE"); break;
                        case CheckConstraintDefinition ck: sb.Append(" CHECK (").Append(Bool(ck.CheckCondition)).Append(')'); break;
                        case ForeignKeyConstraintDefinition fk:
                            sb.Append(" REFERENCES ").Append(Q(TableName(fk.ReferenceTableName)));
                            if (fk.ReferencedTableColumns.Count > 0) sb.Append('(').Append(string.Join(", ", fk.ReferencedTableColumns.Select(x => Q(x.Value)))).Append(')');
                            sb.Append(FkActions(fk));
                            break;
                    }
                }
                parts.Add(sb.ToString());
                // The identity seed is never applied for table variables (variable is true),
                // unlike SQL Server, which honours IDENTITY(seed, increment) in table variables as
                // well.
                if (cd.IdentityOptions?.IdentitySeed is { } seed && !variable)
                {
                    long sv = long.Parse(Expr(seed).Sql.Trim('(', ')'), CultureInfo.InvariantCulture);
                    if (identityIsPk && sv != 1) after.Add($"INSERT INTO sqlite_sequence(name, seq) VALUES ({Lit(name)}, {sv - 1})");
                }
            }
            if (pk.Count > 0 && !identityIsPk) parts.Add("PRIMARY KEY (" + string.Join(", ", pk.Select(Q)) + ")");
            foreach (var tc in td.TableConstraints)
            {
                switch (tc)
                {
                    case UniqueConstraintDefinition u when !u.IsPrimaryKey:
                        parts.Add("UNIQUE (" + string.Join(", ", u.Columns.Select(x => Q(x.Column.MultiPartIdentifier.Identifiers[^1].Value))) + ")"); break;
                    case CheckConstraintDefinition ck: parts.Add("CHECK (" + Bool(ck.CheckCondition) + ")"); break;
                    case ForeignKeyConstraintDefinition fk:
                        parts.Add($"FOREIGN KEY ({string.Join(", ", fk.Columns.Select(x => Q(x.Value)))}) REFERENCES {Q(TableName(fk.ReferenceTableName))}" +
                            (fk.ReferencedTableColumns.Count > 0 ? "(" + string.Join(", ", fk.ReferencedTableColumns.Select(x => Q(x.Value))) + ")" : "") + FkActions(fk));
                        break;
                    case DefaultConstraintDefinition: break;
                }
            }
            if (identity != null && !identityIsPk && !variable)
            {
                string ic = Q(identity.ColumnIdentifier.Value);
                string seed = identity.IdentityOptions.IdentitySeed != null ? Expr(identity.IdentityOptions.IdentitySeed).Sql : "1";
                string inc = identity.IdentityOptions.IdentityIncrement != null ? Expr(identity.IdentityOptions.IdentityIncrement).Sql : "1";
                // A non-key identity column is filled by a trigger as max of the column plus the
                // increment, so after the top rows are deleted their values are issued again,
                // unlike SQL Server, whose identity counter does not go back after deletes.
                after.Add($"CREATE TRIGGER {Q("__identity_" + name)} AFTER INSERT ON {Q(name)} WHEN NEW.{ic} IS NULL BEGIN UPDATE {Q(name)} SET {ic} = " +
                    $"(SELECT ifnull(max({ic}), ({seed}) - ({inc})) + ({inc}) FROM {Q(name)}) WHERE rowid = NEW.rowid; END");
            }
            foreach (var ix in td.Indexes)
                after.Add($"CREATE {(ix.Unique ? "UNIQUE " : "")}INDEX IF NOT EXISTS {Q(name + "." + ix.Name.Value)} ON {Q(name)} ({string.Join(", ", ix.Columns.Select(x => Q(x.Column.MultiPartIdentifier.Identifiers[^1].Value) + (x.SortOrder == SortOrder.Descending ? " DESC" : "")))})");
            return ($"CREATE TABLE {Q(name)} ({string.Join(", ", parts)})", def, after);
        }
        finally { scope = outer; }
    }

    static string FkActions(ForeignKeyConstraintDefinition fk)
    {
        static string A(DeleteUpdateAction a) => a switch
        {
            DeleteUpdateAction.Cascade => "CASCADE", DeleteUpdateAction.SetNull => "SET NULL", DeleteUpdateAction.SetDefault => "SET DEFAULT", _ => "",
        };
        string d = A(fk.DeleteAction), u = A(fk.UpdateAction);
        return (d != "" ? " ON DELETE " + d : "") + (u != "" ? " ON UPDATE " + u : "");
    }

    Node AlterAdd(AlterTableAddTableElementStatement a)
    {
        string name = TableName(a.SchemaObjectName);
        var td = a.Definition;
        var sqls = new List<string>(); var cols = new List<ColDef>();
        var outer = scope; scope = new Scope(outer);
        scope.Sources.Add(new Source { Alias = name, Cols = Table(name)?.Columns.Select(c => (c.Name, (SqlTypeInfo?)c.Type)).ToList(), IsTarget = true });
        try
        {
            foreach (var cd in td.ColumnDefinitions)
            {
                string col = cd.ColumnIdentifier.Value;
                if (cd.ComputedColumnExpression != null)
                {
                    var cx = Expr(cd.ComputedColumnExpression);
                    cols.Add(new ColDef(col, cx.T ?? SqlTypeInfo.NVarCharMax, true, false));
                    sqls.Add($"ALTER TABLE {Q(name)} ADD COLUMN {Q(col)} {Types.SqliteDecl(cx.T ?? SqlTypeInfo.NVarCharMax)} GENERATED ALWAYS AS ({cx.Sql}) VIRTUAL");
                    continue;
                }
                var t = Types.FromDataType(cd.DataType);
                bool notNull = cd.Constraints.OfType<NullableConstraintDefinition>().Any(n => !n.Nullable);
                cols.Add(new ColDef(col, t, !notNull, cd.IdentityOptions != null));
                var sb = new StringBuilder($"ALTER TABLE {Q(name)} ADD COLUMN {Q(col)} {Types.SqliteDecl(t)}");
                string? dflt = cd.DefaultConstraint != null ? Coerce(Expr(cd.DefaultConstraint.Expression), t) : null;
                if (dflt != null && !dflt.Contains('(')) sb.Append(" DEFAULT (").Append(dflt).Append(')');
                // NOT NULL on an added column is written only when a default without parentheses
                // is present, so otherwise storage accepts NULL, unlike SQL Server, which enforces
                // NOT NULL on the new column.
                if (notNull && dflt != null && !dflt.Contains('(')) sb.Append(" NOT NULL");
                sqls.Add(sb.ToString());
                if (dflt != null && dflt.Contains('(')) sqls.Add($"UPDATE {Q(name)} SET {Q(col)} = {dflt}");
            }
            foreach (var tc in td.TableConstraints)
                if (tc is UniqueConstraintDefinition u)
                    sqls.Add($"CREATE UNIQUE INDEX IF NOT EXISTS {Q(name + "." + (tc.ConstraintIdentifier?.Value ?? "uq" + sqls.Count))} ON {Q(name)} ({string.Join(", ", u.Columns.Select(x => Q(x.Column.MultiPartIdentifier.Identifiers[^1].Value)))})");
        }
        finally { scope = outer; }
        if (Table(name) is { } cur)
        {
            var copy = new TableDef(cur.Name); copy.Columns.AddRange(cur.Columns); copy.Columns.AddRange(cols);
            LocalTables[name] = copy;
        }
        return Ddl(sqls, s => s.AddColumns(name, cols));
    }

    Node AlterDrop(AlterTableDropTableElementStatement a)
    {
        string name = TableName(a.SchemaObjectName);
        var drop = a.AlterTableDropTableElements.Where(e => e.TableElementType == TableElementType.Column).Select(e => e.Name.Value).ToList();
        if (Table(name) is { } cur)
        {
            var copy = new TableDef(cur.Name); copy.Columns.AddRange(cur.Columns.Where(c => !drop.Contains(c.Name, StringComparer.OrdinalIgnoreCase)));
            LocalTables[name] = copy;
        }
        return Ddl(drop.Select(c => $"ALTER TABLE {Q(name)} DROP COLUMN {Q(c)}").ToList(), s => s.DropColumns(name, drop));
    }

    Node AlterColumn(AlterTableAlterColumnStatement a)
    {
        string name = TableName(a.SchemaObjectName);
        string col = a.ColumnIdentifier.Value;
        // ALTER COLUMN without a data type (the ADD/DROP property forms) does nothing here, while
        // SQL Server changes that column property.
        if (a.DataType == null) return new BlockNode(new());
        var t = Types.FromDataType(a.DataType);
        // No SQLite statement runs and the statement's NULL/NOT NULL is never read, so the stated
        // nullability is not applied, unlike SQL Server, which applies it and converts existing
        // values to the new type.
        return Ddl(new(), s => s.ChangeColumnType(name, col, t));
    }

    Node CreateIndex(CreateIndexStatement c)
    {
        string table = TableName(c.OnName);
        string ix = c.Name.Value;
        var cols = c.Columns.Select(x => x.Column.MultiPartIdentifier.Identifiers[^1].Value).ToList();
        string where = "";
        if (c.FilterPredicate != null)
        {
            var outer = scope; scope = new Scope(outer);
            scope.Sources.Add(new Source { Alias = table, Cols = Table(table)?.Columns.Select(x => (x.Name, (SqlTypeInfo?)x.Type)).ToList(), IsTarget = true });
            try { where = " WHERE " + Bool(c.FilterPredicate); } finally { scope = outer; }
        }
        string sql = $"CREATE {(c.Unique ? "UNIQUE " : "")}INDEX {Q(table + "." + ix)} ON {Q(table)} ({string.Join(", ", c.Columns.Select(x => Q(x.Column.MultiPartIdentifier.Identifiers[^1].Value) + (x.SortOrder == SortOrder.Descending ? " DESC" : "")))}){where}";
        return Ddl(new() { sql }, s => { if (c.Unique) s.SaveUniqueIndex(table, cols, ix); });
    }

    Node DropTables(DropTableStatement d)
    {
        var names = d.Objects.Select(TableName).ToList();
        HasDdl = true;
        return new DdlNode(s =>
        {
            foreach (var n in names)
            {
                bool temp = n.StartsWith('#');
                if (!d.IsIfExists && !s.Exists("table", n, temp)) throw new TsqlException(3701, $"Cannot drop the table '{n}', because it does not exist or you do not have permission.");
                s.Run($"DROP TABLE IF EXISTS {(temp ? "temp." : "")}{Q(n)}");
                s.ForgetTable(n);
            }
            s.DdlDone();
        });
    }

    Node DropIndexes(DropIndexStatement d)
    {
        var sqls = new List<string>();
        foreach (var c in d.DropIndexClauses)
        {
            // Every DROP INDEX is issued with IF EXISTS, so dropping a missing index gives no
            // error here, unlike SQL Server, which raises error 3701 unless IF EXISTS was written.
            if (c is DropIndexClause dc) sqls.Add($"DROP INDEX IF EXISTS {Q(TableName(dc.Object) + "." + dc.Index.Value)}");
            else if (c is BackwardsCompatibleDropIndexClause bc) sqls.Add($"DROP INDEX IF EXISTS {Q(bc.Index.BaseIdentifier.Value + "." + bc.Index.ChildIdentifier?.Value)}");
        }
        return Ddl(sqls);
    }

    Node CreateSequence(CreateSequenceStatement c)
    {
        string name = c.Name.BaseIdentifier.Value;
        SqlTypeInfo t = SqlTypeInfo.BigInt; long? start = null, inc = 1;
        foreach (var o in c.SequenceOptions)
        {
            if (o is DataTypeSequenceOption dto) t = Types.FromDataType(dto.DataType);
            else if (o is ScalarExpressionSequenceOption so && so.OptionValue != null)
            {
                long v = long.Parse(Expr(so.OptionValue).Sql.Replace("(", "").Replace(")", "").Replace(" ", ""), CultureInfo.InvariantCulture);
                if (o.OptionKind == SequenceOptionKind.Start) start = v;
                else if (o.OptionKind == SequenceOptionKind.Increment) inc = v;
            }
        }
        start ??= t.Type switch { SqlType.Int => int.MinValue, SqlType.SmallInt => short.MinValue, SqlType.TinyInt => 0, _ => long.MinValue };
        db.Sequences.TryAdd(name, t);
        HasDdl = true;
        return new DdlNode(s => s.SaveSequence(name, t, start.Value, inc.Value));
    }

    Node CreateView(ViewStatementBody v)
    {
        string name = TableName(v.SchemaObjectName);
        var step = Select(v.SelectStatement);
        if (step.Params.Count > 0) throw NotSupported(v, "variables in a view");
        var cols = step.Columns!.Select((c, i) => new ColDef(i < v.Columns.Count ? v.Columns[i].Value : c.Name, c.Type ?? SqlTypeInfo.NVarCharMax, true, false)).ToList();
        var def = new TableDef(name); def.Columns.AddRange(cols);
        LocalTables[name] = def;
        string colList = v.Columns.Count > 0 ? "(" + string.Join(", ", v.Columns.Select(c => Q(c.Value))) + ")" : "";
        bool replace = v is not CreateViewStatement;
        HasDdl = true;
        return new DdlNode(s =>
        {
            if (replace) { s.Run($"DROP VIEW IF EXISTS {Q(name)}"); s.ForgetTable(name); }
            s.Run($"CREATE VIEW {Q(name)}{colList} AS {step.Sql}");
            s.SaveTable(def);
        });
    }

    // ---------- procedures ----------
    public ProcedureDef Procedure(ProcedureStatementBody p, string text)
    {
        script = text;
        var ps = new List<(string, SqlTypeInfo, Step?, bool)>();
        foreach (var pp in p.Parameters)
        {
            string key = pp.VariableName.Value.TrimStart('@');
            var t = Types.FromDataType(pp.DataType);
            Vars[key] = t;
            ps.Add((key, t, pp.Value != null ? Scalar(pp.Value, t) : null, pp.Modifier == ParameterModifier.Output));
        }
        var body = Block(p.StatementList?.Statements ?? (IEnumerable<TSqlStatement>)Array.Empty<TSqlStatement>());
        return new ProcedureDef(p.ProcedureReference.Name.BaseIdentifier.Value, ps, body);
    }
}
