// Stand-in for SQL Server on this machine (not SQL Server): one client connection of the TDS front end.
// A reader task frames incoming packets into messages (and turns attention packets into cancellation);
// the connection's thread answers PRELOGIN, LOGIN7, SQL batches, RPCs and transaction manager requests.
// Set TDS_DEBUG=1 to trace messages on stderr.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

namespace SqlServerStandIn.Tds;

internal sealed class TdsConnection(IEngine engine, Socket socket, ushort spid)
{
    const byte PktBatch = 1, PktRpc = 3, PktReply = 4, PktAttention = 6, PktTransaction = 14, PktLogin = 16, PktPrelogin = 18;
    const byte TokDone = 0xFD, TokDoneProc = 0xFE, TokDoneInProc = 0xFF, TokEnvChange = 0xE3, TokError = 0xAA, TokInfo = 0xAB,
        TokLoginAck = 0xAD, TokFeatureExtAck = 0xAE, TokColMetadata = 0x81, TokRow = 0xD1, TokReturnStatus = 0x79, TokReturnValue = 0xAC;
    const int DoneMore = 0x1, DoneError = 0x2, DoneCount = 0x10, DoneAttn = 0x20;
    const int CmdSelect = 0xC1, CmdInsert = 0xC3;
    static readonly bool Debug = Environment.GetEnvironmentVariable("TDS_DEBUG") == "1";

    sealed record Message(byte Type, byte Status, byte[] Data, CancellationTokenSource? Cancel);

    readonly NetworkStream stream = new(socket, ownsSocket: false);
    readonly BlockingCollection<Message> inbox = new();
    readonly TdsBuffer output = new();
    readonly Dictionary<int, string> prepared = new();
    CancellationTokenSource? lastCancel;
    ISession? session;
    string loginDatabase = "master";
    int packetSize = 4096, nextHandle;
    long transactionId, lastTransactionId;
    string? transactionName;
    volatile bool closed;

    public void Run()
    {
        _ = Task.Run(ReadLoopAsync);
        try
        {
            foreach (var m in inbox.GetConsumingEnumerable())
                if (!Handle(m)) break;
        }
        catch (Exception e)
        {
            if (Debug) Console.Error.WriteLine($"[tds {spid}] connection ends: {e}");
        }
        finally
        {
            Close();
            try { session?.Dispose(); } catch { }
        }
    }

    public void Close()
    {
        if (closed) return;
        closed = true;
        try { socket.Shutdown(SocketShutdown.Both); } catch { }
        socket.Dispose();
        try { inbox.CompleteAdding(); } catch { }
    }

    // ---- incoming packets ----

    async Task ReadLoopAsync()
    {
        var header = new byte[8];
        MemoryStream? message = null;
        byte type = 0, status = 0;
        bool first = true;
        try
        {
            while (await ReadExactAsync(header))
            {
                int length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
                if (first && header[0] != PktPrelogin && header[0] != PktLogin) break; // e.g. a TLS handshake (Encrypt=Strict)
                first = false;
                if (length < 8) break;
                var body = new byte[length - 8];
                if (!await ReadExactAsync(body)) break;
                if (header[0] == PktAttention)
                {
                    lastCancel?.Cancel();
                    inbox.Add(new Message(PktAttention, header[1], [], null));
                    continue;
                }
                if (message is null) { message = new MemoryStream(); type = header[0]; status = header[1]; }
                message.Write(body);
                if ((header[1] & 0x01) == 0) continue;
                if ((header[1] & 0x02) == 0)
                {
                    var cancel = new CancellationTokenSource();
                    lastCancel = cancel;
                    inbox.Add(new Message(type, status, message.ToArray(), cancel));
                }
                message = null;
            }
        }
        catch (Exception) { }
        finally { try { inbox.CompleteAdding(); } catch { } }
    }

    async Task<bool> ReadExactAsync(byte[] buffer)
    {
        for (int read = 0, n; read < buffer.Length; read += n)
            if ((n = await stream.ReadAsync(buffer.AsMemory(read))) == 0) return false;
        return true;
    }

    // ---- outgoing messages ----

    void Send()
    {
        var data = output.Data;
        if (Debug) Console.Error.WriteLine($"[tds {spid}] reply {data.Length} bytes");
        var packet = new byte[Math.Min(packetSize, data.Length + 8)];
        byte id = 1;
        foreach (var (start, count) in output.Packets())
        {
            bool last = start + count >= data.Length;
            packet[0] = PktReply; packet[1] = (byte)(last ? 1 : 0);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)(count + 8));
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), spid);
            packet[6] = id++; packet[7] = 0;
            data.Slice(start, count).CopyTo(packet.AsSpan(8));
            stream.Write(packet, 0, count + 8);
        }
        output.Clear();
    }

    void Done(byte token, int status, int command, long count)
    {
        output.U8(token); output.U16(status); output.U16(command); output.I64(count);
    }

    void Error(int number, string message, byte @class = 16, byte state = 1, int line = 1, string? proc = null)
    {
        output.U8(@class > 10 ? TokError : TokInfo);
        int at = output.Length;
        output.U16(0);
        output.I32(number); output.U8(state); output.U8(@class);
        // The server name in every error and info token is the fixed text STANDIN, whereas SQL
        // Server sends its own server name.
        output.UsVarChar(message); output.BVarChar("STANDIN"); output.BVarChar(proc); output.I32(line);
        output.PatchU16(at, output.Length - at - 2);
    }

    void EnvChange(byte type, string newValue, string oldValue)
    {
        output.U8(TokEnvChange);
        int at = output.Length;
        output.U16(0); output.U8(type); output.BVarChar(newValue); output.BVarChar(oldValue);
        output.PatchU16(at, output.Length - at - 2);
    }

    void EnvChange(byte type, ReadOnlySpan<byte> newValue, ReadOnlySpan<byte> oldValue)
    {
        output.U8(TokEnvChange);
        output.U16(3 + newValue.Length + oldValue.Length); output.U8(type);
        output.U8(newValue.Length); output.Bytes(newValue); output.U8(oldValue.Length); output.Bytes(oldValue);
    }

    static byte[] Descriptor(long id) => BitConverter.GetBytes(id);

    // ---- dispatch ----

    bool Handle(Message m)
    {
        if (Debug) Console.Error.WriteLine($"[tds {spid}] message type {m.Type} status {m.Status} length {m.Data.Length}");
        switch (m.Type)
        {
            case PktPrelogin: Prelogin(m.Data); return true;
            case PktLogin: return Login(m.Data);
            case PktAttention: Done(TokDone, DoneAttn, 0, 0); Send(); return true;
        }
        if (session is null) return false;
        var token = m.Cancel?.Token ?? CancellationToken.None;
        output.Clear();
        try
        {
            if ((m.Status & 0x18) != 0 && !ResetConnection((m.Status & 0x10) != 0)) { Send(); return false; }
            if (token.IsCancellationRequested) { output.Clear(); return true; } // cancelled before it started; the attention is answered next
            switch (m.Type)
            {
                case PktBatch: Batch(m.Data, token); break;
                case PktRpc: Rpc(m.Data, token); break;
                case PktTransaction: TransactionRequest(m.Data); break;
                // Any other message type gets this error. That includes bulk load, which SQL
                // Server accepts over TDS.
                default: Error(40000, $"The stand-in does not support TDS packet type {m.Type}."); Done(TokDone, DoneError, 0, 0); break;
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { output.Clear(); return true; }
        catch (Exception e)
        {
            output.Clear();
            var err = ToSqlError(e);
            Error(err.Number, err.Message, err.Class, err.State, err.Line);
            Done(TokDone, DoneError, 0, 0);
        }
        Send();
        return true;
    }

    static SqlError ToSqlError(Exception e)
    {
        var ex = e is AggregateException { InnerException: { } inner } ? inner : e;
        object? Prop(string name) => ex.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance)?.GetValue(ex);
        int number = Prop("Number") is int n && n > 0 ? n : 50000;
        byte @class = (Prop("Class") ?? Prop("Severity")) is byte c && c > 10 ? c : (byte)16;
        byte state = Prop("State") is byte s ? s : (byte)1;
        int line = (Prop("Line") ?? Prop("LineNumber")) is int l && l > 0 ? l : 1;
        return new SqlError(number, ex.Message, @class, state, line);
    }

    // ---- PRELOGIN and LOGIN7 ----

    void Prelogin(byte[] data)
    {
        // answer VERSION, ENCRYPTION (not supported: a client that insists on encryption gives up by itself), INSTOPT, THREADID, MARS
        (byte Option, byte[] Value)[] options =
        [
            (0, [16, 0, 0x03, 0xE8, 0, 0]), (1, [2]), (2, [0]), (3, []), (4, [0]),
        ];
        int offset = options.Length * 5 + 1;
        foreach (var (option, value) in options)
        {
            output.U8(option); output.U16BE(offset); output.U16BE(value.Length);
            offset += value.Length;
        }
        output.U8(0xFF);
        foreach (var (_, value) in options) output.Bytes(value);
        Send();
    }

    bool Login(byte[] d)
    {
        string Field(int at)
        {
            int offset = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(at)), chars = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(at + 2));
            return chars == 0 || offset + chars * 2 > d.Length ? "" : Encoding.Unicode.GetString(d, offset, chars * 2);
        }
        int requestedSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(8));
        bool hasFeatures = (d[27] & 0x10) != 0;
        // Only the database field of LOGIN7 is read. The user name and password are ignored, so a
        // login succeeds whenever the database opens, whereas SQL Server authenticates them.
        string database = Field(68);
        if (database.Length == 0) database = "master";
        try { session = engine.Open(database); }
        catch (Exception e)
        {
            Error(4060, $"Cannot open database \"{database}\" requested by the login. The login failed. ({e.Message})", 11);
            Done(TokDone, DoneError, 0, 0);
            Send();
            return false;
        }
        loginDatabase = database;
        int size = requestedSize < 512 ? 4096 : Math.Min(requestedSize, 32767);
        EnvChange(1, session.Database, "master");
        Error(5701, $"Changed database context to '{session.Database}'.", 0, 2);
        EnvChange(7, WireType.Collation, []);
        // The language is always reported as us_english here, while SQL Server reports the login's
        // own default language.
        EnvChange(2, "us_english", "");
        output.U8(TokLoginAck);
        int at = output.Length;
        output.U16(0); output.U8(1); output.Bytes([0x74, 0x00, 0x00, 0x04]);
        output.BVarChar("SQL Server stand-in"); output.Bytes([16, 0, 0x03, 0xE8]);
        output.PatchU16(at, output.Length - at - 2);
        EnvChange(4, size.ToString(), packetSize.ToString());
        // The acknowledgement holds only the terminator, so none of the features the client asked
        // for is acknowledged. SQL Server acknowledges those it supports.
        if (hasFeatures) { output.U8(TokFeatureExtAck); output.U8(0xFF); }
        Done(TokDone, 0, 0, 0);
        Send();
        packetSize = size;
        output.PacketData = size - 8;
        return true;
    }

    /// <summary>sp_reset_connection: roll back, fresh session on the login database (unless keeping the transaction).</summary>
    bool ResetConnection(bool keepTransaction)
    {
        prepared.Clear();
        if (!(keepTransaction && session!.InTransaction))
        {
            string oldDatabase = session!.Database;
            try { if (session.InTransaction) session.Rollback(null); } catch { }
            try { session.Dispose(); } catch { }
            session = null;
            transactionId = 0; transactionName = null;
            try { session = engine.Open(loginDatabase); }
            catch (Exception e)
            {
                Error(4060, $"Cannot open database \"{loginDatabase}\" requested by the login. The login failed. ({e.Message})", 11);
                Done(TokDone, DoneError, 0, 0);
                return false;
            }
            if (!string.Equals(oldDatabase, session.Database, StringComparison.OrdinalIgnoreCase)) EnvChange(1, session.Database, oldDatabase);
        }
        EnvChange(18, [], []);
        return true;
    }

    // ---- SQL batch and RPC ----

    void Batch(byte[] data, CancellationToken cancel)
    {
        var r = new TdsReader(data);
        r.AllHeaders();
        string sql = r.Utf16(r.Remaining / 2);
        var before = (session!.InTransaction, session.Database);
        var outcome = Execute(() => session.ExecuteBatch(sql, [], cancel), cancel);
        bool error = WriteItems(outcome, TokDone);
        StateChanges(before, sql, error);
        Done(TokDone, error ? DoneError : 0, 0, 0);
    }

    static BatchOutcome Execute(Func<BatchOutcome> run, CancellationToken cancel)
    {
        try { return run() ?? new BatchOutcome(); }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch (Exception e)
        {
            var outcome = new BatchOutcome();
            outcome.Items.Add(ToSqlError(e));
            return outcome;
        }
    }

    /// <summary>Writes result sets, counts and errors; true if an error (class > 10) was among them.</summary>
    bool WriteItems(BatchOutcome outcome, byte doneToken)
    {
        bool anyError = false;
        foreach (var item in outcome.Items)
        {
            switch (item)
            {
                case ResultSet rs when rs.Columns.Count > 0:
                    int start = output.Length;
                    try { WriteResultSet(rs); }
                    catch (Exception e)
                    {
                        output.Truncate(start);
                        Error(245, $"Conversion failed when sending a result value: {e.Message}");
                        anyError = true;
                        Done(doneToken, DoneMore | DoneError, 0, 0);
                        continue;
                    }
                    Done(doneToken, DoneMore | DoneCount, CmdSelect, rs.Rows.Count);
                    break;
                case StatementDone { RowCount: long count }:
                    // Every row count goes out with the INSERT command code, whatever the
                    // statement was. SQL Server puts the statement's own command there.
                    Done(doneToken, DoneMore | DoneCount, CmdInsert, count);
                    break;
                case SqlError e:
                    Error(e.Number, e.Message, e.Class, e.State, e.Line);
                    if (e.Class > 10) { anyError = true; Done(doneToken, DoneMore | DoneError, 0, 0); }
                    break;
            }
        }
        return anyError;
    }

    void WriteResultSet(ResultSet rs)
    {
        var types = new WireType[rs.Columns.Count];
        for (int i = 0; i < types.Length; i++)
        {
            int c = i;
            types[i] = WireType.For(rs.Columns[i].Type, rs.Rows.Select(row => c < row.Length ? row[c] : null));
            if (!rs.Columns[i].Nullable && rs.Rows.All(row => c < row.Length && row[c] is not null and not DBNull)) types[i] = types[i].NotNull();
        }
        output.U8(TokColMetadata);
        output.U16(types.Length);
        for (int i = 0; i < types.Length; i++)
        {
            output.U32(0);
            output.U16(rs.Columns[i].Nullable || types[i].NotNull() != types[i] ? 0x01 : 0x00);
            types[i].Write(output);
            output.BVarChar(rs.Columns[i].Name);
        }
        foreach (var row in rs.Rows)
        {
            output.U8(TokRow);
            for (int i = 0; i < types.Length; i++) types[i].WriteValue(output, i < row.Length ? row[i] : null);
        }
    }

    /// <summary>ENVCHANGEs for a transaction begun or ended, or a database changed, by the statements themselves.</summary>
    void StateChanges((bool InTransaction, string Database) before, string sql, bool error)
    {
        var s = session!;
        if (!string.Equals(before.Database, s.Database, StringComparison.Ordinal)) EnvChange(1, s.Database, before.Database);
        if (before.InTransaction == s.InTransaction) return;
        if (s.InTransaction) { BeganTransaction(null); return; }
        // Commit or rollback is judged from whether the batch text contains COMMIT and had no
        // error. SQL Server reports the transaction's actual outcome.
        bool committed = !error && sql.Contains("COMMIT", StringComparison.OrdinalIgnoreCase);
        EndedTransaction(committed);
    }

    void BeganTransaction(string? name)
    {
        transactionId = ++lastTransactionId;
        transactionName = name;
        EnvChange(8, Descriptor(transactionId), []);
    }

    void EndedTransaction(bool committed)
    {
        EnvChange(committed ? (byte)9 : (byte)10, [], Descriptor(transactionId));
        transactionId = 0;
        transactionName = null;
    }

    static readonly string[] ProcNames =
    [
        "", "sp_cursor", "sp_cursoropen", "sp_cursorprepare", "sp_cursorexecute", "sp_cursorprepexec", "sp_cursorunprepare",
        "sp_cursorfetch", "sp_cursoroption", "sp_cursorclose", "sp_executesql", "sp_prepare", "sp_execute", "sp_prepexec",
        "sp_prepexecrpc", "sp_unprepare",
    ];

    sealed record RpcParam(SqlParam Param, WireType Type);

    void Rpc(byte[] data, CancellationToken cancel)
    {
        var r = new TdsReader(data);
        r.AllHeaders();
        while (r.More)
        {
            int nameLength = r.U16();
            string name = nameLength == 0xFFFF ? (r.U16() is var id && id < ProcNames.Length ? ProcNames[id] : $"proc#{id}") : r.Utf16(nameLength);
            r.U16(); // option flags
            var ps = new List<RpcParam>();
            while (r.More)
            {
                if (r.Peek() is 0xFF or 0xFE) { r.U8(); break; }
                string pname = r.BVarChar();
                byte status = r.U8();
                var type = WireType.Read(r);
                var value = type.ReadValue(r);
                ps.Add(new RpcParam(new SqlParam { Name = pname, Type = type.ToInfo(), Value = value, IsOutput = (status & 1) != 0 }, type));
            }
            RunRpc(name, ps, cancel, last: !r.More);
        }
    }

    void RunRpc(string name, List<RpcParam> ps, CancellationToken cancel, bool last)
    {
        var s = session!;
        var before = (s.InTransaction, s.Database);
        string bare = name.Trim().Replace("[", "").Replace("]", "");
        if (bare.StartsWith("sys.", StringComparison.OrdinalIgnoreCase) || bare.StartsWith("master..", StringComparison.OrdinalIgnoreCase))
            bare = bare[(bare.LastIndexOf('.') + 1)..];
        bare = bare.ToLowerInvariant();
        string? Text(int i) => i < ps.Count ? ps[i].Param.Value as string : null;
        IReadOnlyList<SqlParam> Args(int skip) => ps.Skip(skip).Select(p => p.Param).ToList();
        BatchOutcome outcome;
        string sql = "";
        int handleIndex = -1, handle = 0;
        bool isProcedure = false;
        switch (bare)
        {
            case "sp_executesql":
                sql = Text(0) ?? "";
                outcome = Execute(() => s.ExecuteBatch(sql, Args(2), cancel), cancel);
                break;
            case "sp_prepexec" or "sp_prepare":
                sql = Text(2) ?? "";
                handle = ++nextHandle; handleIndex = 0;
                prepared[handle] = sql;
                outcome = bare == "sp_prepare" ? new BatchOutcome() : Execute(() => s.ExecuteBatch(sql, Args(3), cancel), cancel);
                break;
            case "sp_execute":
                if (ps.Count > 0 && ps[0].Param.Value is { } h && prepared.TryGetValue((int)WireType.ToInt64(h), out var stmt))
                    outcome = Execute(() => s.ExecuteBatch(sql = stmt, Args(1), cancel), cancel);
                else { outcome = new BatchOutcome(); outcome.Items.Add(new SqlError(8179, "Could not find prepared statement with handle.")); }
                break;
            case "sp_unprepare":
                if (ps.Count > 0 && ps[0].Param.Value is { } u) prepared.Remove((int)WireType.ToInt64(u));
                outcome = new BatchOutcome();
                break;
            default:
                isProcedure = true;
                sql = name;
                outcome = Execute(() => s.ExecuteProcedure(name, Args(0), cancel), cancel);
                break;
        }
        bool error = WriteItems(outcome, TokDoneInProc);
        StateChanges(before, sql, error);
        if (isProcedure || outcome.ReturnStatus is not null) { output.U8(TokReturnStatus); output.I32(outcome.ReturnStatus ?? (error ? -6 : 0)); }
        for (int i = 0; i < ps.Count; i++)
        {
            var p = ps[i].Param;
            if (!p.IsOutput) continue;
            object? value = i == handleIndex ? handle : outcome.OutputParameters.TryGetValue(p.Name, out var v) ? v : p.Value;
            var type = ps[i].Type.ForOutput();
            if (type.Token == WireType.Null) type = WireType.For(p.Type, [value]);
            else if (type.Len > 0 && type.Token is WireType.NVarChar or WireType.NChar or WireType.BigVarChr or WireType.BigChar or WireType.BigVarBin or WireType.BigBinary)
            {
                var wide = WireType.For(type.ToInfo(), [value]);
                if (wide.Len != type.Len) type = type with { Token = wide.Token, Len = wide.Len };
            }
            int start = output.Length;
            try
            {
                output.U8(TokReturnValue); output.U16(i); output.BVarChar(p.Name); output.U8(1);
                output.U32(0); output.U16(1);
                type.Write(output);
                type.WriteValue(output, value);
            }
            catch (Exception e)
            {
                output.Truncate(start);
                Error(245, $"Conversion failed for output parameter {p.Name}: {e.Message}");
                error = true;
            }
        }
        Done(TokDoneProc, (last ? 0 : DoneMore) | (error ? DoneError : 0), 0, 0);
    }

    // ---- transaction manager requests ----

    void TransactionRequest(byte[] data)
    {
        var r = new TdsReader(data);
        r.AllHeaders();
        var s = session!;
        int request = r.U16();
        string Name() => Encoding.Unicode.GetString(r.Span(r.U8())); // SqlClient sends the name's length in bytes
        try
        {
            switch (request)
            {
                case 5: // begin
                    r.U8();
                    Begin(Name());
                    break;
                case 7 or 8: // commit / rollback, optionally beginning a new transaction
                    {
                        string name = Name();
                        bool beginNew = (r.U8() & 1) != 0;
                        if (!s.InTransaction)
                        {
                            Error(request == 7 ? 3902 : 3903, $"The {(request == 7 ? "COMMIT" : "ROLLBACK")} TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                            Done(TokDone, DoneError, 0, 0);
                            return;
                        }
                        if (request == 7) s.Commit();
                        else if (name.Length == 0 || string.Equals(name, transactionName, StringComparison.OrdinalIgnoreCase)) s.Rollback(null);
                        else s.Rollback(name);
                        if (!s.InTransaction) EndedTransaction(request == 7);
                        if (beginNew) { r.U8(); Begin(r.More ? Name() : ""); }
                        break;
                    }
                case 9: // save
                    {
                        string name = Name();
                        if (!s.InTransaction)
                        {
                            Error(628, "Cannot issue SAVE TRANSACTION when there is no active transaction.");
                            Done(TokDone, DoneError, 0, 0);
                            return;
                        }
                        s.Save(name);
                        break;
                    }
                default:
                    // Transaction manager requests other than begin, commit, rollback and save are
                    // refused here, including those for distributed transactions, which SQL Server
                    // can serve.
                    Error(8509, "Distributed transactions are not supported by the stand-in.");
                    Done(TokDone, DoneError, 0, 0);
                    return;
            }
        }
        catch (Exception e)
        {
            var err = ToSqlError(e);
            Error(err.Number, err.Message, err.Class, err.State, err.Line);
            bool wasOpen = transactionId != 0;
            if (wasOpen && !s.InTransaction) EndedTransaction(false);
            Done(TokDone, DoneError, 0, 0);
            return;
        }
        Done(TokDone, 0, 0, 0);
    }

    void Begin(string name)
    {
        var s = session!;
        bool was = s.InTransaction;
        s.BeginTransaction(name.Length == 0 ? null : name);
        if (!was && s.InTransaction) BeganTransaction(name.Length == 0 ? null : name);
    }
}
