// Stand-in for SQL Server on this machine (not SQL Server): the contract between the TDS front end
// (Tds/*.cs, which speaks SQL Server's wire protocol to the real SqlClient) and the engine
// (Engine/*.cs, which runs T-SQL on SQLite). Values travel as plain .NET objects.
namespace SqlServerStandIn;

/// <summary>SQL Server column / parameter types that the stand-in sends and receives.</summary>
public enum SqlType
{
    Int, BigInt, SmallInt, TinyInt, Bit, Decimal, Money, Float, Real,
    DateTime, DateTime2, Date, Time, DateTimeOffset,
    UniqueIdentifier, NVarChar, VarChar, NChar, Char, NText, Text, VarBinary, Binary, Image, Xml
}

/// <summary>A result column or parameter type. Length: max bytes for (n)var types, -1 = MAX.</summary>
public sealed record SqlTypeInfo(SqlType Type, byte Precision = 0, byte Scale = 0, int Length = -1)
{
    public static readonly SqlTypeInfo Int = new(SqlType.Int);
    public static readonly SqlTypeInfo BigInt = new(SqlType.BigInt);
    public static readonly SqlTypeInfo Bit = new(SqlType.Bit);
    public static readonly SqlTypeInfo NVarCharMax = new(SqlType.NVarChar);
    public static readonly SqlTypeInfo DateTime2 = new(SqlType.DateTime2, 0, 7);
}

/// <summary>A parameter of an RPC call (sp_executesql or a stored procedure). Name keeps its '@'.</summary>
public sealed class SqlParam
{
    public required string Name { get; init; }
    public required SqlTypeInfo Type { get; init; }
    public object? Value { get; set; }          // null = SQL NULL
    public bool IsOutput { get; init; }
}

public sealed record ColumnInfo(string Name, SqlTypeInfo Type, bool Nullable = true);

/// <summary>Items of a batch's outcome, in the order the TDS front end sends them.</summary>
public abstract record BatchItem;
/// <summary>A result set; Rows hold .NET values fitting each column's type (int, long, short, byte, bool,
/// decimal, double, float, DateTime, DateTimeOffset, TimeSpan, Guid, string, byte[]) or null.</summary>
public sealed record ResultSet(IReadOnlyList<ColumnInfo> Columns, IReadOnlyList<object?[]> Rows) : BatchItem;
/// <summary>End of one statement. RowCount null = no count (as SQL Server sends for statements without DML).</summary>
public sealed record StatementDone(long? RowCount) : BatchItem;
/// <summary>An error raised by a statement (SQL Server error number, severity class, state, message, line).</summary>
public sealed record SqlError(int Number, string Message, byte Class = 16, byte State = 1, int Line = 1) : BatchItem;

public sealed class BatchOutcome
{
    public List<BatchItem> Items { get; } = new();
    /// <summary>Output parameter values by parameter name (with '@'), for RETURNVALUE tokens.</summary>
    public Dictionary<string, object?> OutputParameters { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Return status of a stored procedure call (RETURNSTATUS token), else null.</summary>
    public int? ReturnStatus { get; set; }
}

/// <summary>The engine: one per server, owning the data folder and the schema scripts.</summary>
public interface IEngine
{
    /// <summary>Opens a session on database <paramref name="database"/>; the first open of a database
    /// creates its SQLite file and runs the schema scripts.</summary>
    ISession Open(string database);
}

/// <summary>One client connection's state (its SQLite connection, transaction and savepoints).</summary>
public interface ISession : IDisposable
{
    string Database { get; }
    /// <summary>A SQL batch (no parameters) or sp_executesql (parameters bound by name).</summary>
    BatchOutcome ExecuteBatch(string sql, IReadOnlyList<SqlParam> parameters, CancellationToken cancel);
    /// <summary>A stored procedure call by name (e.g. "dbo.usp_X" or "sp_getapplock").</summary>
    BatchOutcome ExecuteProcedure(string name, IReadOnlyList<SqlParam> parameters, CancellationToken cancel);
    bool InTransaction { get; }
    void BeginTransaction(string? name);
    void Commit();
    /// <summary>Rolls back the whole transaction (savepoint null) or to a savepoint.</summary>
    void Rollback(string? savepoint);
    void Save(string savepoint);
}
