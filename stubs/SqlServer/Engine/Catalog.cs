// Stand-in for SQL Server on this machine (not SQL Server): one database = one SQLite file, its catalog
// of declared T-SQL column types (table __columns), procedures (__procs), sequences (__seqdefs; values in a
// separate file so that drawing one never waits for another connection's transaction), translations cache.
using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn.Engine;

/// <summary>
/// Keeps each database's catalog in memory: Load rebuilds it from the tables that CatalogDdl
/// creates in the database file, the DDL methods keep it in step, and a bumped Version with cleared
/// Plans makes cached plans be rebuilt. Sequence values live in a second SQLite file and are drawn
/// under a lock, each committed at once.
/// </summary>
sealed record ColDef(string Name, SqlTypeInfo Type, bool Nullable, bool Identity);

sealed class TableDef(string name)
{
    public string Name { get; } = name;
    public List<ColDef> Columns { get; } = new();
    public ColDef? Find(string col) => Columns.Find(c => c.Name.Equals(col, StringComparison.OrdinalIgnoreCase));
    public ColDef? IdentityColumn => Columns.Find(c => c.Identity);
}

sealed class Database
{
    public string Name { get; }
    public string File { get; }
    public ConcurrentDictionary<string, TableDef> Tables { get; } = new(StringComparer.OrdinalIgnoreCase);
    public ConcurrentDictionary<string, SqlTypeInfo> Sequences { get; } = new(StringComparer.OrdinalIgnoreCase);
    public ConcurrentDictionary<string, string> Procedures { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Unique indexes made by CREATE UNIQUE INDEX: "table:col,col" -> index name (error 2601 rather than 2627).</summary>
    public ConcurrentDictionary<string, string> UniqueIndexes { get; } = new(StringComparer.OrdinalIgnoreCase);
    public ConcurrentDictionary<string, Plan> Plans { get; } = new();
    public int Version;   // bumped by DDL; plans made under an older version are dropped
    readonly SqliteConnection seq;
    readonly object seqLock = new();

    public Database(string name, string file)
    {
        Name = name; File = file;
        seq = new SqliteConnection($"Data Source={file}.sequences;Pooling=False");
        seq.Open();
        Exec(seq, "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=10000; CREATE TABLE IF NOT EXISTS seq(name TEXT PRIMARY KEY COLLATE NOCASE, next INTEGER, inc INTEGER)");
    }

    public static void Exec(SqliteConnection c, string sql)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    public void Load(SqliteConnection c)
    {
        Tables.Clear(); Sequences.Clear(); Procedures.Clear(); UniqueIndexes.Clear();
        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = "SELECT tbl, col, type, nullable, is_identity FROM __columns ORDER BY tbl, ordinal";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var t = Tables.GetOrAdd(r.GetString(0), n => new TableDef(n));
                t.Columns.Add(new ColDef(r.GetString(1), Types.Deserialize(r.GetString(2)), r.GetInt64(3) != 0, r.GetInt64(4) != 0));
            }
        }
        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = "SELECT name, type FROM __seqdefs";
            using var r = cmd.ExecuteReader();
            while (r.Read()) Sequences[r.GetString(0)] = Types.Deserialize(r.GetString(1));
        }
        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = "SELECT name, text FROM __procs";
            using var r = cmd.ExecuteReader();
            while (r.Read()) Procedures[r.GetString(0)] = r.GetString(1);
        }
        using (var cmd = c.CreateCommand())
        {
            cmd.CommandText = "SELECT key, name FROM __uniqueidx";
            using var r = cmd.ExecuteReader();
            while (r.Read()) UniqueIndexes[r.GetString(0)] = r.GetString(1);
        }
        Interlocked.Increment(ref Version);
        Plans.Clear();
    }

    /// <summary>
    /// These sys and INFORMATION_SCHEMA views know only the dbo schema (schema_id 1), and
    /// TABLE_CATALOG reads 'dbo', where SQL Server gives the database name.
    /// </summary>
    public const string CatalogDdl = """
        CREATE TABLE IF NOT EXISTS __columns(tbl TEXT COLLATE NOCASE, col TEXT COLLATE NOCASE, ordinal INTEGER, type TEXT, nullable INTEGER, is_identity INTEGER, PRIMARY KEY(tbl, col));
        CREATE TABLE IF NOT EXISTS __seqdefs(name TEXT PRIMARY KEY COLLATE NOCASE, type TEXT);
        CREATE TABLE IF NOT EXISTS __procs(name TEXT PRIMARY KEY COLLATE NOCASE, text TEXT);
        CREATE TABLE IF NOT EXISTS __uniqueidx(key TEXT PRIMARY KEY COLLATE NOCASE, name TEXT);
        CREATE VIEW IF NOT EXISTS __sys_objects AS
          SELECT name, tsql_hash(name) AS object_id, CASE type WHEN 'table' THEN 'U' ELSE 'V' END AS type, 1 AS schema_id, 'dbo' AS schema_name
            FROM sqlite_master WHERE type IN ('table','view') AND name NOT LIKE '\_\_%' ESCAPE '\' AND name NOT LIKE 'sqlite%'
          UNION ALL SELECT name, tsql_hash(name), 'P', 1, 'dbo' FROM __procs
          UNION ALL SELECT name, tsql_hash(name), 'SO', 1, 'dbo' FROM __seqdefs;
        CREATE VIEW IF NOT EXISTS __sys_tables AS SELECT name, object_id, type, schema_id FROM __sys_objects WHERE type = 'U';
        CREATE VIEW IF NOT EXISTS __sys_views AS SELECT name, object_id, type, schema_id FROM __sys_objects WHERE type = 'V';
        CREATE VIEW IF NOT EXISTS __sys_procedures AS SELECT name, object_id, type, schema_id FROM __sys_objects WHERE type = 'P';
        CREATE VIEW IF NOT EXISTS __sys_sequences AS SELECT name, object_id, type, schema_id FROM __sys_objects WHERE type = 'SO';
        CREATE VIEW IF NOT EXISTS __sys_schemas AS SELECT 'dbo' AS name, 1 AS schema_id;
        CREATE VIEW IF NOT EXISTS __sys_columns AS SELECT tsql_hash(m.name) AS object_id, p.name AS name, p.cid + 1 AS column_id, 1 - p."notnull" AS is_nullable
          FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table';
        CREATE VIEW IF NOT EXISTS __sys_indexes AS SELECT substr(name, instr(name, '.') + 1) AS name, tsql_hash(tbl_name) AS object_id, CASE WHEN sql LIKE 'CREATE UNIQUE%' THEN 1 ELSE 0 END AS is_unique FROM sqlite_master WHERE type = 'index';
        CREATE VIEW IF NOT EXISTS __is_columns AS SELECT 'dbo' AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, tbl AS TABLE_NAME, col AS COLUMN_NAME, ordinal AS ORDINAL_POSITION,
          CASE WHEN nullable THEN 'YES' ELSE 'NO' END AS IS_NULLABLE, lower(substr(type, 1, instr(type, ':') - 1)) AS DATA_TYPE FROM __columns;
        CREATE VIEW IF NOT EXISTS __is_tables AS SELECT 'dbo' AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, name AS TABLE_NAME, CASE type WHEN 'U' THEN 'BASE TABLE' ELSE 'VIEW' END AS TABLE_TYPE
          FROM __sys_objects WHERE type IN ('U','V');
        CREATE VIEW IF NOT EXISTS __is_routines AS SELECT 'dbo' AS ROUTINE_SCHEMA, name AS ROUTINE_NAME, 'PROCEDURE' AS ROUTINE_TYPE FROM __procs;
        """;

    // ---- sequences: drawn on their own connection, committed at once ----
    public void CreateSequence(string name, SqlTypeInfo type, long start, long inc)
    {
        lock (seqLock)
        {
            using var cmd = seq.CreateCommand();
            cmd.CommandText = "INSERT INTO seq(name, next, inc) VALUES ($n, $s, $i) ON CONFLICT(name) DO UPDATE SET next = $s, inc = $i";
            cmd.Parameters.AddWithValue("$n", name); cmd.Parameters.AddWithValue("$s", start); cmd.Parameters.AddWithValue("$i", inc);
            cmd.ExecuteNonQuery();
        }
        Sequences[name] = type;
    }

    public long NextValue(string name)
    {
        lock (seqLock)
        {
            using var cmd = seq.CreateCommand();
            cmd.CommandText = "UPDATE seq SET next = next + inc WHERE name = $n RETURNING next - inc";
            cmd.Parameters.AddWithValue("$n", name);
            var v = cmd.ExecuteScalar();
            if (v is null) throw new TsqlException(208, $"Invalid object name '{name}'.");
            return (long)v;
        }
    }

    /// <summary>
    /// Object ids come from a case-insensitive hash of the name, so a name always gets the same id
    /// and two names can share one, unlike SQL Server, which assigns ids on creation.
    /// </summary>
    public static int Hash(string name)
    {
        uint h = 2166136261;
        foreach (char ch in name.ToUpperInvariant()) h = (h ^ ch) * 16777619;
        return (int)(h & 0x3FFFFFFF) + 1;
    }
}
