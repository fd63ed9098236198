// Stand-in for SQL Server on this machine (not SQL Server): the engine (one SQLite file per database,
// schema scripts run on first open) and the sessions that interpret translated T-SQL batches on SQLite.
using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using SQLitePCL;

namespace SqlServerStandIn.Engine;

public sealed class SqliteEngine : IEngine
{
    readonly string dataDir, schemaDir;
    readonly ConcurrentDictionary<string, Lazy<Database>> dbs = new(StringComparer.OrdinalIgnoreCase);

    public SqliteEngine(string dataDir, string schemaDir)
    {
        this.dataDir = dataDir; this.schemaDir = schemaDir;
        Directory.CreateDirectory(dataDir);
    }

    public ISession Open(string database)
    {
        string name = string.IsNullOrWhiteSpace(database) ? "master" : database.Trim('[', ']');
        var db = dbs.GetOrAdd(name, n => new Lazy<Database>(() => Create(n))).Value;
        return new Session(db);
    }

    Database Create(string name)
    {
        string safe = string.Concat(name.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) || c is '_' or '-' ? c : '_'));
        var db = new Database(name, Path.Combine(dataDir, safe + ".sqlite"));
        using var s = new Session(db);
        s.Run(Database.CatalogDdl);
        s.Run("CREATE TABLE IF NOT EXISTS __meta(key TEXT PRIMARY KEY, value TEXT)");
        db.Load(s.Connection);
        // each schema script runs once per database (new scripts added later run on the next start)
        bool ran = false;
        foreach (var file in Directory.Exists(schemaDir) ? Directory.GetFiles(schemaDir, "*.sql").OrderBy(f => f, StringComparer.Ordinal) : Enumerable.Empty<string>())
        {
            string text = File.ReadAllText(file), key = "script:" + Path.GetFileName(file).Replace("'", "''");
            string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)));
            if (s.Scalar($"SELECT value FROM __meta WHERE key = '{key}'") is string old)
            {
                if (old != hash) Console.Error.WriteLine($"schema {Path.GetFileName(file)} changed since database '{name}' was made; delete {db.File} to rebuild it.");
                continue;
            }
            foreach (var batch in SplitGo(text))
            {
                var o = s.ExecuteBatch(batch, Array.Empty<SqlParam>(), CancellationToken.None);
                foreach (var e in o.Items.OfType<SqlError>())
                    Console.Error.WriteLine($"schema {Path.GetFileName(file)}: error {e.Number}: {e.Message}");
            }
            s.Run($"INSERT OR REPLACE INTO __meta(key, value) VALUES ('{key}', '{hash}')");
            ran = true;
        }
        if (ran) db.Load(s.Connection);
        return db;
    }

    /// <summary>Batches of a script, split on lines holding only GO (as sqlcmd does).</summary>
    public static IEnumerable<string> SplitGo(string script)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var line in script.Replace("\r\n", "\n").Split('\n'))
        {
            var t = line.Trim();
            // A line holding GO with a count ends the batch just once here, and the count is only
            // checked to be a number; sqlcmd runs the preceding batch that many times.
            if (t.Equals("GO", StringComparison.OrdinalIgnoreCase) || t.StartsWith("GO ", StringComparison.OrdinalIgnoreCase) && int.TryParse(t[3..].Trim(), out _))
            {
                if (sb.ToString().Trim().Length > 0) yield return sb.ToString();
                sb.Clear();
            }
            else sb.Append(line).Append('\n');
        }
        if (sb.ToString().Trim().Length > 0) yield return sb.ToString();
    }
}

sealed class Frame
{
    public Dictionary<string, object?> Vals = new(StringComparer.OrdinalIgnoreCase);
}

sealed class ReturnSignal(object? value) : Exception { public object? Value = value; }
sealed class BreakSignal(bool @continue) : Exception { public bool Continue = @continue; }
sealed class AbortSignal : Exception { }

sealed partial class Session : ISession
{
    public Database Db { get; }
    public SqliteConnection Connection { get; }
    public string Database => Db.Name;
    int tranCount;
    readonly HashSet<string> savepoints = new(StringComparer.OrdinalIgnoreCase);
    object? scopeIdentity;
    long rowCount;
    bool nocount, xactAbort;
    int tryDepth;
    TsqlException? lastError;
    readonly Dictionary<string, TableDef> tempTables = new(StringComparer.OrdinalIgnoreCase);
    readonly List<string> tableVariables = new();
    readonly Dictionary<string, (int Version, ProcedureDef Def)> procs = new(StringComparer.OrdinalIgnoreCase);
    CancellationToken cancel;

    public Session(Database db)
    {
        Db = db;
        Connection = new SqliteConnection($"Data Source={db.File};Pooling=False;Default Timeout=30");
        Connection.Open();
        TsqlFunctions.Register(Connection);
        ExtraFunctions.Register(Connection, db);
        Run("PRAGMA journal_mode=WAL; PRAGMA busy_timeout=10000; PRAGMA foreign_keys=ON; PRAGMA synchronous=NORMAL");
    }

    public void Dispose()
    {
        try { if (tranCount > 0) Run("ROLLBACK"); } catch (SqliteException) { }
        Connection.Dispose();
    }

    public bool InTransaction => tranCount > 0;

    // ---------- transactions ----------
    public void BeginTransaction(string? name)
    {
        if (tranCount == 0) { Run("BEGIN IMMEDIATE"); savepoints.Clear(); }
        tranCount++;
    }

    public void Commit()
    {
        if (tranCount == 0) throw new TsqlException(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        if (--tranCount == 0) { Run("COMMIT"); savepoints.Clear(); }
    }

    public void Rollback(string? savepoint)
    {
        // Any name that is not a known savepoint rolls back the whole transaction here. SQL Server
        // accepts only the outermost transaction's name for that and raises error 6401 for any
        // other name.
        if (savepoint != null && savepoints.Contains(savepoint)) { Run($"ROLLBACK TO {Translator.Q(savepoint)}"); return; }
        if (tranCount == 0) throw new TsqlException(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        Run("ROLLBACK");
        tranCount = 0; savepoints.Clear();
    }

    public void Save(string savepoint)
    {
        if (tranCount == 0) throw new TsqlException(628, "Cannot issue SAVE TRANSACTION when there is no active transaction.");
        Run($"SAVEPOINT {Translator.Q(savepoint)}");
        savepoints.Add(savepoint);
    }

    // ---------- batches ----------
    public BatchOutcome ExecuteBatch(string sql, IReadOnlyList<SqlParam> parameters, CancellationToken cancel)
    {
        var outcome = new BatchOutcome();
        var frame = new Frame();
        foreach (var p in parameters) frame.Vals[p.Name.TrimStart('@')] = Types.ToStorage(p.Value, p.Type);
        // NOCOUNT is switched off at the start of every batch here. In SQL Server a SET NOCOUNT
        // issued in a batch stays in force for the rest of the session.
        nocount = false;
        Plan plan;
        try { plan = GetPlan(sql, parameters); }
        catch (TsqlException e) { outcome.Items.Add(new SqlError(e.Number, e.Message, e.Severity, e.State)); return outcome; }
        RunTop(plan.Root, frame, outcome, cancel);
        foreach (var p in parameters)
            if (p.IsOutput && frame.Vals.TryGetValue(p.Name.TrimStart('@'), out var v)) outcome.OutputParameters[p.Name] = Types.FromStorage(v, p.Type);
        return outcome;
    }

    void RunTop(Node root, Frame frame, BatchOutcome outcome, CancellationToken token)
    {
        cancel = token;
        using var reg = token.Register(() => raw.sqlite3_interrupt(Connection.Handle));
        try { Run(root, frame, outcome); }
        catch (ReturnSignal) { }
        catch (AbortSignal) { }
        catch (BreakSignal) { }
        finally
        {
            foreach (var t in tableVariables) { try { Run($"DROP TABLE IF EXISTS temp.{Translator.Q(t)}"); } catch (SqliteException) { } tempTables.Remove(t); }
            tableVariables.Clear();
            tryDepth = 0;
        }
        token.ThrowIfCancellationRequested();
    }

    public BatchOutcome ExecuteProcedure(string name, IReadOnlyList<SqlParam> parameters, CancellationToken cancel)
    {
        var outcome = new BatchOutcome();
        var caller = new Frame();
        var args = new List<(string? Name, object? Value, string? OutVar)>();
        foreach (var p in parameters)
        {
            string key = p.Name.TrimStart('@');
            caller.Vals[key] = Types.ToStorage(p.Value, p.Type);
            args.Add((key == "" ? null : key, caller.Vals[key], p.IsOutput ? key : null));
        }
        nocount = false;
        this.cancel = cancel;
        using var reg = cancel.Register(() => raw.sqlite3_interrupt(Connection.Handle));
        try { outcome.ReturnStatus = Call(name, args, caller, outcome); }
        catch (TsqlException e) { outcome.Items.Add(new SqlError(e.Number, e.Message, e.Severity, e.State)); }
        catch (AbortSignal) { }
        finally { tryDepth = 0; }
        cancel.ThrowIfCancellationRequested();
        foreach (var p in parameters)
            if (p.IsOutput && caller.Vals.TryGetValue(p.Name.TrimStart('@'), out var v)) outcome.OutputParameters[p.Name] = Types.FromStorage(v, p.Type);
        return outcome;
    }

    Plan GetPlan(string sql, IReadOnlyList<SqlParam> parameters)
    {
        string key = sql + "\u0001" + string.Join(",", parameters.Select(p => p.Name.ToLowerInvariant() + ":" + Types.Serialize(p.Type)))
            + (tempTables.Count > 0 ? "\u0001" + string.Join(",", tempTables.Keys) : "");
        int version = Db.Version;
        if (Db.Plans.TryGetValue(key, out var cached) && cached.Version == version) return cached;
        var tree = Translator.Parse(sql);
        var tr = NewTranslator();
        foreach (var p in parameters) tr.Vars[p.Name.TrimStart('@')] = p.Type;
        var nodes = new List<Node>();
        foreach (var b in tree.Batches) nodes.Add(tr.Batch(b, sql));
        var plan = new Plan(nodes.Count == 1 ? nodes[0] : new BlockNode(nodes), version, !tr.HasDdl);
        if (plan.Cacheable)
        {
            if (Db.Plans.Count > 5000) Db.Plans.Clear();
            Db.Plans[key] = plan;
        }
        return plan;
    }

    Translator NewTranslator()
    {
        var tr = new Translator(Db);
        foreach (var kv in tempTables) tr.LocalTables[kv.Key] = kv.Value;
        return tr;
    }

    // ---------- the interpreter ----------
    void Run(Node node, Frame f, BatchOutcome o)
    {
        cancel.ThrowIfCancellationRequested();
        switch (node)
        {
            case BlockNode b: foreach (var n in b.Items) Run(n, f, o); return;
            case IfNode i:
                if (Guard(i, o, () => Truth(Eval(i.Cond, f)))) Run(i.Then, f, o);
                else if (i.Else != null) Run(i.Else, f, o);
                return;
            case WhileNode w:
                while (Guard(w, o, () => Truth(Eval(w.Cond, f))))
                {
                    cancel.ThrowIfCancellationRequested();
                    try { Run(w.Body, f, o); }
                    catch (BreakSignal bs) { if (!bs.Continue) break; }
                }
                return;
            case BreakNode br: throw new BreakSignal(br.Continue);
            case TryNode t:
                {
                    tryDepth++;
                    TsqlException? caught = null;
                    try { Run(t.Try, f, o); }
                    catch (TsqlException e) { caught = e; }
                    finally { tryDepth--; }
                    if (caught != null)
                    {
                        lastError = caught;
                        Run(t.Catch, f, o);
                    }
                    return;
                }
            case ReturnNode r: throw new ReturnSignal(r.Value != null ? Guard(r, o, () => Eval(r.Value, f)) : 0L);
            default: Guard(node, o, () => { Leaf(node, f, o); return true; }); return;
        }
    }

    /// <summary>Runs one statement; its errors go to the outcome (statement-level abort) or to the enclosing CATCH.</summary>
    T Guard<T>(Node node, BatchOutcome o, Func<T> run)
    {
        try { return run(); }
        catch (SqliteException e) { return Fail<T>(Map(e), node, o); }
        catch (TsqlException e) { return Fail<T>(e, node, o); }
    }

    T Fail<T>(TsqlException e, Node node, BatchOutcome o)
    {
        if (cancel.IsCancellationRequested) throw new OperationCanceledException(cancel);
        if (tranCount > 0 && raw.sqlite3_get_autocommit(Connection.Handle) != 0) { tranCount = 0; savepoints.Clear(); }   // SQLite rolled back
        lastError = e;
        if (tryDepth > 0) throw e;
        o.Items.Add(new SqlError(e.Number, e.Message, e.Severity, e.State, node.Line));
        if (e.AbortsBatch || xactAbort && tranCount > 0)
        {
            if (xactAbort && tranCount > 0) { try { Rollback(null); } catch (Exception) { } }
            throw new AbortSignal();
        }
        return default!;
    }

    static bool Truth(object? v) => v switch { long l => l != 0, double d => d != 0, string s => s != "0" && s != "", _ => false };

    void Leaf(Node node, Frame f, BatchOutcome o)
    {
        switch (node)
        {
            case SqlNode s: Exec(s.Step, f, o); return;
            case SetNode s:
                if (s.Value == null) { if (s.Declare) f.Vals[s.Var] = null; return; }
                f.Vals[s.Var] = Eval(s.Value, f);
                return;
            case ThrowNode t:
                if (t.Number == null)
                {
                    if (lastError == null) throw new TsqlException(10704, "To rethrow an error, a THROW statement must be used inside a CATCH block.");
                    throw new TsqlException(lastError.Number, lastError.Message, lastError.Severity, lastError.State) { Terminates = true };
                }
                throw new TsqlException((int)Convert.ToInt64(Eval(t.Number, f)), Convert.ToString(Eval(t.Message!, f)) ?? "", 16, (byte)Convert.ToInt64(Eval(t.State!, f) ?? 1L)) { Terminates = true };
            case RaiseNode r:
                {
                    var msg = Eval(r.Message, f);
                    long sev = Convert.ToInt64(Eval(r.Severity, f) ?? 16L), state = Convert.ToInt64(Eval(r.State, f) ?? 1L);
                    // A message number gives the text "Error n." here. SQL Server takes the text
                    // for that number from sys.messages.
                    string text = msg is long id ? $"Error {id}." : Format(Convert.ToString(msg) ?? "", r.Args.Select(a => Eval(a, f)).ToList());
                    // At severity 10 or lower the statement ends with no output here. SQL Server
                    // sends the formatted text to the client as an informational message.
                    if (sev <= 10) return;
                    throw new TsqlException(msg is long n ? (int)n : 50000, text, (byte)Math.Min(sev, 25), (byte)state);
                }
            case ExecNode e:
                {
                    var args = e.Args.Select(a => (a.Name, a.Value != null ? Eval(a.Value, f) : null, a.OutVar)).ToList();
                    int rc = Call(e.Proc, args, f, o);
                    if (e.ReturnVar != null) f.Vals[e.ReturnVar] = (long)rc;
                    return;
                }
            case TranNode t:
                switch (t.Kind)
                {
                    case "begin": BeginTransaction(t.Name); break;
                    case "commit": Commit(); break;
                    case "rollback": Rollback(t.Name); break;
                    default: Save(t.Name ?? "sp"); break;
                }
                return;
            case DdlNode d: d.Run(this); return;
            case ErrorNode e: throw e.Error;
            case SetOptionNode so:
                if (so.Option == "NOCOUNT") nocount = so.On; else xactAbort = so.On;
                return;
            default: throw new TsqlException(40000, "Unknown plan node " + node.GetType().Name);
        }
    }

    static string Format(string fmt, List<object?> args)
    {
        var sb = new System.Text.StringBuilder(); int k = 0;
        for (int i = 0; i < fmt.Length; i++)
        {
            if (fmt[i] == '%' && i + 1 < fmt.Length)
            {
                int j = i + 1;
                while (j < fmt.Length && !char.IsLetter(fmt[j]) && fmt[j] != '%') j++;
                if (j < fmt.Length && fmt[j] == '%') { sb.Append('%'); i = j; continue; }
                if (j < fmt.Length) { sb.Append(k < args.Count ? Convert.ToString(args[k++], System.Globalization.CultureInfo.InvariantCulture) ?? "(null)" : ""); i = j; continue; }
            }
            sb.Append(fmt[i]);
        }
        return sb.ToString();
    }

    // ---------- procedures ----------
    int Call(string name, List<(string? Name, object? Value, string? OutVar)> args, Frame caller, BatchOutcome o)
    {
        name = name.Split('.').Last().Trim().Trim('[', ']');
        switch (name.ToLowerInvariant())
        {
            // These four calls do nothing here and report success, so sp_getapplock takes no lock.
            // In SQL Server it takes an application lock, and a later SESSION_CONTEXT sees values
            // stored by sp_set_session_context.
            case "sp_getapplock": case "sp_releaseapplock": case "sp_set_session_context": case "sp_reset_connection": return 0;
        }
        var def = ProcedureDefinition(name);
        var frame = new Frame();
        for (int i = 0; i < def.Parameters.Count; i++)
        {
            var p = def.Parameters[i];
            int k = args.FindIndex(a => a.Name != null && a.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase));
            if (k < 0 && i < args.Count && args[i].Name == null) k = i;
            if (k >= 0) frame.Vals[p.Name] = args[k].Value;
            else if (p.Default != null) frame.Vals[p.Name] = Eval(p.Default, frame);
            else throw new TsqlException(201, $"Procedure or function '{def.Name}' expects parameter '@{p.Name}', which was not supplied.");
        }
        foreach (var a in args)
            if (a.Name != null && !def.Parameters.Any(p => p.Name.Equals(a.Name, StringComparison.OrdinalIgnoreCase)))
                throw new TsqlException(8145, $"@{a.Name} is not a parameter for procedure {def.Name}.");
        var savedNocount = nocount;
        int rc = 0;
        try { Run(def.Body, frame, o); }
        catch (ReturnSignal r) { rc = r.Value is long l ? (int)l : 0; }
        finally { nocount = savedNocount; }
        for (int i = 0; i < def.Parameters.Count; i++)
        {
            var p = def.Parameters[i];
            if (!p.Output) continue;
            int k = args.FindIndex(a => a.Name != null && a.Name.Equals(p.Name, StringComparison.OrdinalIgnoreCase));
            if (k < 0 && i < args.Count && args[i].Name == null) k = i;
            if (k >= 0 && args[k].OutVar is { } ov) caller.Vals[ov] = frame.Vals.GetValueOrDefault(p.Name);
        }
        return rc;
    }

    ProcedureDef ProcedureDefinition(string name)
    {
        int version = Db.Version;
        if (procs.TryGetValue(name, out var c) && c.Version == version) return c.Def;
        if (!Db.Procedures.TryGetValue(name, out var text)) throw new TsqlException(2812, $"Could not find stored procedure '{name}'.");
        var tree = Translator.Parse(text);
        var body = tree.Batches.SelectMany(b => b.Statements).OfType<ProcedureStatementBody>().FirstOrDefault()
            ?? throw new TsqlException(2812, $"Could not find stored procedure '{name}'.");
        var def = NewTranslator().Procedure(body, text);
        procs[name] = (version, def);
        return def;
    }
}
