// Stand-in for SQL Server on this machine (not SQL Server): running translated statements on SQLite,
// reading typed results, mapping SQLite errors to SQL Server error numbers, and catalog upkeep for DDL.
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStandIn.Engine;

sealed partial class Session
{
    /// <summary>
    /// Runs translated steps on the session's SQLite connection. It binds the session's system
    /// values and frame variables as parameters, and turns reader rows into typed result sets and
    /// row counts. It maps SQLite errors to SQL Server error numbers. Catalog changes are written
    /// both to the database file and to the shared Database object, and each one bumps its version.
    /// </summary>
    public void Run(string sql)
    {
        using var cmd = Connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    public object? Scalar(string sql)
    {
        using var cmd = Connection.CreateCommand();
        cmd.CommandText = sql;
        var v = cmd.ExecuteScalar();
        return v is DBNull ? null : v;
    }

    SqliteCommand Command(Step step, Frame f)
    {
        var cmd = Connection.CreateCommand();
        cmd.CommandText = step.Sql;
        foreach (var key in step.Params)
        {
            // ERROR_LINE is always 1 here, where SQL Server reports the line of the failing
            // statement.
            object? v = key switch
            {
                "__rowcount" => rowCount,
                "__scope_identity" or "__identity" => scopeIdentity,
                "__trancount" => (long)tranCount,
                "__error" => (long)(lastError?.Number ?? 0),
                "__error_message" => lastError?.Message,
                "__error_severity" => (long)(lastError?.Severity ?? 0),
                "__error_state" => (long)(lastError?.State ?? 0),
                "__error_line" => 1L,
                _ => f.Vals.TryGetValue(key, out var x) ? x : null,
            };
            cmd.Parameters.AddWithValue("@" + Translator.Sanitize(key), v ?? DBNull.Value);
        }
        return cmd;
    }

    /// <summary>The first column of the first row of a step (IF conditions, SET values).</summary>
    object? Eval(Step step, Frame f)
    {
        using var cmd = Command(step, f);
        using var r = cmd.ExecuteReader();
        object? v = r.Read() ? r.GetValue(0) : null;
        return v is DBNull ? null : v;
    }

    void Exec(Step step, Frame f, BatchOutcome o)
    {
        using var cmd = Command(step, f);
        if (step.Assign != null)
        {
            using var r = cmd.ExecuteReader();
            long n = 0;
            while (r.Read())
            {
                n++;
                for (int i = 0; i < step.Assign.Length; i++) { var v = r.GetValue(i); f.Vals[step.Assign[i]] = v is DBNull ? null : v; }
            }
            rowCount = n;
            o.Items.Add(new StatementDone(null));
            return;
        }
        long count;
        if (step.Columns != null)
        {
            var rows = new List<object?[]>();
            using (var r = cmd.ExecuteReader())
            {
                int nc = r.FieldCount;
                while (r.Read())
                {
                    var row = new object?[nc];
                    for (int i = 0; i < nc; i++) { var v = r.GetValue(i); row[i] = v is DBNull ? null : v; }
                    if (step.PositionColumn >= 0 && step.PositionColumn < nc) row[step.PositionColumn] = (long)rows.Count;
                    rows.Add(row);
                    if ((rows.Count & 1023) == 0) cancel.ThrowIfCancellationRequested();
                }
                count = step.Dml ? r.RecordsAffected : rows.Count;
                var cols = new List<ColumnInfo>();
                for (int i = 0; i < nc; i++)
                {
                    var c = i < step.Columns.Count ? step.Columns[i] : new ColumnInfo(r.GetName(i), null!);
                    var t = c.Type ?? Types.FromValue(rows.Select(x => x[i]).FirstOrDefault(x => x != null));
                    string name = c.Name == "*" || i >= step.Columns.Count ? r.GetName(i) : c.Name;
                    cols.Add(new ColumnInfo(name, t));
                }
                foreach (var row in rows)
                    for (int i = 0; i < nc; i++) row[i] = Types.FromStorage(row[i], cols[i].Type);
                o.Items.Add(new ResultSet(cols, rows));
            }
        }
        else count = cmd.ExecuteNonQuery();
        if (step.IdentityTable != null && count > 0) scopeIdentity = IdentityValue(step.IdentityTable);
        rowCount = step.Dml || step.Columns != null ? Math.Max(count, 0) : 0;
        o.Items.Add(new StatementDone(step.Dml && !nocount ? count : null));
    }

    /// <summary>The IDENTITY value of the row just inserted (the rowid, or the column a trigger filled).</summary>
    object? IdentityValue(string table)
    {
        long rowid = raw.sqlite3_last_insert_rowid(Connection.Handle);
        var def = tempTables.GetValueOrDefault(table) ?? Db.Tables.GetValueOrDefault(table);
        if (def?.IdentityColumn is not { } col) return rowid;
        using var cmd = Connection.CreateCommand();
        cmd.CommandText = $"SELECT {Translator.Q(col.Name)} FROM {(table.StartsWith('@') || table.StartsWith('#') ? "temp." : "")}{Translator.Q(table)} WHERE rowid = {rowid}";
        return cmd.ExecuteScalar() is long v ? v : rowid;
    }

    // ---------- SQLite errors -> SQL Server errors ----------
    TsqlException Map(SqliteException e)
    {
        if (cancel.IsCancellationRequested || e.SqliteErrorCode == 9) throw new OperationCanceledException(cancel);
        if (TsqlFunctions.ErrorOf(e) is { } te) return te;
        string m = e.Message;
        int a = m.IndexOf('\''), b = m.LastIndexOf('\'');
        if (a >= 0 && b > a) m = m.Substring(a + 1, b - a - 1);
        string db = Db.Name;
        // Duplicate-key messages show '(...)' instead of the key value, and 2627 names columns
        // rather than the constraint, unlike SQL Server.
        if (m.StartsWith("UNIQUE constraint failed: ", StringComparison.Ordinal))
        {
            string rest = m["UNIQUE constraint failed: ".Length..];
            if (rest.StartsWith("index '", StringComparison.Ordinal))
            {
                string ix = rest[7..].TrimEnd('\'');
                int dot = ix.IndexOf('.');
                return new(2601, $"Cannot insert duplicate key row in object 'dbo.{(dot > 0 ? ix[..dot] : ix)}' with unique index '{(dot > 0 ? ix[(dot + 1)..] : ix)}'.", 14);
            }
            var parts = rest.Split(", ").Select(p => p.Split('.')).ToList();
            string table = parts[0][0];
            string key = table + ":" + string.Join(",", parts.Select(p => p[^1]));
            if (Db.UniqueIndexes.TryGetValue(key, out var ixName))
                return new(2601, $"Cannot insert duplicate key row in object 'dbo.{table}' with unique index '{ixName}'. The duplicate key value is (...).", 14);
            return new(2627, $"Violation of PRIMARY KEY or UNIQUE KEY constraint on {string.Join(", ", parts.Select(p => p[^1]))}. Cannot insert duplicate key in object 'dbo.{table}'. The duplicate key value is (...).", 14);
        }
        if (m.StartsWith("NOT NULL constraint failed: ", StringComparison.Ordinal))
        {
            var p = m["NOT NULL constraint failed: ".Length..].Split('.');
            return new(515, $"Cannot insert the value NULL into column '{p[^1]}', table '{db}.dbo.{p[0]}'; column does not allow nulls. INSERT fails.");
        }
        // Foreign key conflicts name no constraint, table or column, as SQL Server's message
        // would.
        if (m.StartsWith("FOREIGN KEY constraint failed", StringComparison.Ordinal))
            return new(547, $"The statement conflicted with the FOREIGN KEY constraint. The conflict occurred in database '{db}'.");
        if (m.StartsWith("CHECK constraint failed", StringComparison.Ordinal))
            return new(547, $"The statement conflicted with the CHECK constraint \"{m.Split(':').Last().Trim()}\". The conflict occurred in database '{db}'.");
        if (m.StartsWith("no such table: ", StringComparison.Ordinal))
            return new(208, $"Invalid object name '{m["no such table: ".Length..].Replace("temp.", "").Replace("main.", "")}'.");
        if (m.StartsWith("no such column: ", StringComparison.Ordinal))
            return new(207, $"Invalid column name '{m["no such column: ".Length..].Split('.').Last()}'.");
        // A busy or locked SQLite file is reported as deadlock 1205 with a fixed process ID 51,
        // where SQL Server names the real session.
        if (e.SqliteErrorCode is 5 or 6)
            return new(1205, "Transaction (Process ID 51) was deadlocked on lock resources with another process and has been chosen as the deadlock victim. Rerun the transaction.", 13, 51);
        if (m.StartsWith("Invalid object name", StringComparison.Ordinal)) return new(208, m);
        if (m.StartsWith("Conversion failed", StringComparison.Ordinal)) return new(245, m);
        if (m.StartsWith("Error converting", StringComparison.Ordinal)) return new(8114, m);
        if (m.StartsWith("Arithmetic overflow", StringComparison.Ordinal)) return new(8115, m);
        if (m.StartsWith("Divide by zero", StringComparison.Ordinal)) return new(8134, m);
        if (m.StartsWith("String or binary data", StringComparison.Ordinal)) return new(2628, m);
        // SQLite syntax errors become 102 and anything unrecognized becomes 50000, both carrying
        // SQLite's text rather than a SQL Server message.
        if (m.Contains("syntax error", StringComparison.Ordinal)) return new(102, "Incorrect syntax (stand-in translation): " + m);
        return new(50000, m);
    }

    // ---------- DDL upkeep ----------
    public bool Exists(string type, string name, bool temp = false)
    {
        using var cmd = Connection.CreateCommand();
        cmd.CommandText = $"SELECT 1 FROM {(temp ? "sqlite_temp_master" : "sqlite_master")} WHERE type = $t AND name = $n COLLATE NOCASE";
        cmd.Parameters.AddWithValue("$t", type); cmd.Parameters.AddWithValue("$n", name);
        return cmd.ExecuteScalar() != null;
    }

    public void DdlDone()
    {
        Interlocked.Increment(ref Db.Version);
        Db.Plans.Clear();
    }

    void SaveColumns(TableDef def, int start)
    {
        for (int i = start; i < def.Columns.Count; i++)
        {
            var c = def.Columns[i];
            using var cmd = Connection.CreateCommand();
            cmd.CommandText = "INSERT OR REPLACE INTO __columns(tbl, col, ordinal, type, nullable, is_identity) VALUES ($t, $c, $o, $ty, $n, $i)";
            cmd.Parameters.AddWithValue("$t", def.Name); cmd.Parameters.AddWithValue("$c", c.Name); cmd.Parameters.AddWithValue("$o", i + 1);
            cmd.Parameters.AddWithValue("$ty", Types.Serialize(c.Type)); cmd.Parameters.AddWithValue("$n", c.Nullable ? 1 : 0); cmd.Parameters.AddWithValue("$i", c.Identity ? 1 : 0);
            cmd.ExecuteNonQuery();
        }
    }

    public void SaveTable(TableDef def)
    {
        Run($"DELETE FROM __columns WHERE tbl = '{def.Name.Replace("'", "''")}'");
        SaveColumns(def, 0);
        Db.Tables[def.Name] = def;
        DdlDone();
    }

    public void AddTempTable(TableDef def)
    {
        tempTables[def.Name] = def;
        if (def.Name.StartsWith('@')) tableVariables.Add(def.Name);
    }

    public void ForgetTable(string name)
    {
        if (tempTables.Remove(name)) return;
        Run($"DELETE FROM __columns WHERE tbl = '{name.Replace("'", "''")}'");
        Db.Tables.TryRemove(name, out _);
        DdlDone();
    }

    public void AddColumns(string table, List<ColDef> cols)
    {
        if (!Db.Tables.TryGetValue(table, out var def)) return;
        var copy = new TableDef(def.Name); copy.Columns.AddRange(def.Columns);
        int start = copy.Columns.Count;
        foreach (var c in cols) if (copy.Find(c.Name) == null) copy.Columns.Add(c);
        SaveColumns(copy, start);
        Db.Tables[table] = copy;
    }

    public void DropColumns(string table, List<string> cols)
    {
        if (!Db.Tables.TryGetValue(table, out var def)) return;
        var copy = new TableDef(def.Name);
        copy.Columns.AddRange(def.Columns.Where(c => !cols.Contains(c.Name, StringComparer.OrdinalIgnoreCase)));
        SaveTable(copy);
    }

    public void ChangeColumnType(string table, string col, SqlTypeInfo t)
    {
        if (!Db.Tables.TryGetValue(table, out var def)) return;
        var copy = new TableDef(def.Name);
        copy.Columns.AddRange(def.Columns.Select(c => c.Name.Equals(col, StringComparison.OrdinalIgnoreCase) ? c with { Type = t } : c));
        SaveTable(copy);
    }

    public void SaveUniqueIndex(string table, List<string> cols, string name)
    {
        string key = table + ":" + string.Join(",", cols);
        using var cmd = Connection.CreateCommand();
        cmd.CommandText = "INSERT OR REPLACE INTO __uniqueidx(key, name) VALUES ($k, $n)";
        cmd.Parameters.AddWithValue("$k", key); cmd.Parameters.AddWithValue("$n", name);
        cmd.ExecuteNonQuery();
        Db.UniqueIndexes[key] = name;
    }

    public void SaveSequence(string name, SqlTypeInfo type, long start, long inc)
    {
        // Only another sequence raises 2714 here; SQL Server also refuses a name taken by a table,
        // view or procedure.
        if (Scalar($"SELECT 1 FROM __seqdefs WHERE name = '{name.Replace("'", "''")}'") != null)
            throw new TsqlException(2714, $"There is already an object named '{name}' in the database.");
        using var cmd = Connection.CreateCommand();
        cmd.CommandText = "INSERT INTO __seqdefs(name, type) VALUES ($n, $t)";
        cmd.Parameters.AddWithValue("$n", name); cmd.Parameters.AddWithValue("$t", Types.Serialize(type));
        cmd.ExecuteNonQuery();
        Db.CreateSequence(name, type, start, inc);
        DdlDone();
    }

    public void DropSequence(string name)
    {
        Run($"DELETE FROM __seqdefs WHERE name = '{name.Replace("'", "''")}'");
        Db.Sequences.TryRemove(name, out _);
        DdlDone();
    }

    public void SaveProcedure(string name, string text, bool create)
    {
        if (create && Db.Procedures.ContainsKey(name)) throw new TsqlException(2714, $"There is already an object named '{name}' in the database.");
        using var cmd = Connection.CreateCommand();
        cmd.CommandText = "INSERT OR REPLACE INTO __procs(name, text) VALUES ($n, $t)";
        cmd.Parameters.AddWithValue("$n", name); cmd.Parameters.AddWithValue("$t", text);
        cmd.ExecuteNonQuery();
        Db.Procedures[name] = text;
        DdlDone();
    }

    public void DropProcedure(string name, bool ifExists)
    {
        if (!Db.Procedures.ContainsKey(name) && !ifExists) throw new TsqlException(3701, $"Cannot drop the procedure '{name}', because it does not exist or you do not have permission.");
        Run($"DELETE FROM __procs WHERE name = '{name.Replace("'", "''")}'");
        Db.Procedures.TryRemove(name, out _);
        DdlDone();
    }
}
