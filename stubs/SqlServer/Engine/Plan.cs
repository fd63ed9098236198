// Stand-in for SQL Server on this machine (not SQL Server): the translated form of a T-SQL batch. SQL
// statements become Steps (one SQLite statement each); control flow stays as nodes that the session runs.
namespace SqlServerStandIn.Engine;

sealed class Step
{
    public string Sql = "";
    public List<string> Params = new();            // variable keys (lower case, without '@') bound by name
    public List<ColumnInfo>? Columns;              // a result set is sent (null: none)
    public bool Dml;                               // rows affected are counted
    public string? IdentityTable;                  // INSERT into a table with an IDENTITY column
    public string[]? Assign;                       // SELECT @a = ..., @b = ...: variables set from the last row
    public int PositionColumn = -1;
}

abstract class Node { public int Line = 1; }
sealed class SqlNode(Step step) : Node { public Step Step = step; }
sealed class BlockNode(List<Node> items) : Node { public List<Node> Items = items; }
sealed class IfNode(Step cond, Node then, Node? @else) : Node { public Step Cond = cond; public Node Then = then; public Node? Else = @else; }
sealed class WhileNode(Step cond, Node body) : Node { public Step Cond = cond; public Node Body = body; }
sealed class SetNode(string var, SqlTypeInfo? type, Step? value, bool declare) : Node
{ public string Var = var; public SqlTypeInfo? Type = type; public Step? Value = value; public bool Declare = declare; }
sealed class TryNode(Node @try, Node @catch) : Node { public Node Try = @try; public Node Catch = @catch; }
sealed class ReturnNode(Step? value) : Node { public Step? Value = value; }
sealed class BreakNode(bool @continue) : Node { public bool Continue = @continue; }
sealed class ThrowNode(Step? number, Step? message, Step? state) : Node { public Step? Number = number, Message = message, State = state; }
sealed class RaiseNode(Step message, Step severity, Step state, List<Step> args) : Node
{ public Step Message = message, Severity = severity, State = state; public List<Step> Args = args; }
sealed class ExecArg(string? name, Step? value, string? outVar) { public string? Name = name; public Step? Value = value; public string? OutVar = outVar; }
sealed class ExecNode(string proc, List<ExecArg> args, string? returnVar) : Node
{ public string Proc = proc; public List<ExecArg> Args = args; public string? ReturnVar = returnVar; }
sealed class TranNode(string kind, string? name) : Node { public string Kind = kind; public string? Name = name; }
sealed class DdlNode(Action<Session> run) : Node { public Action<Session> Run = run; }
sealed class ErrorNode(TsqlException error) : Node { public TsqlException Error = error; }
sealed class SetOptionNode(string option, bool on) : Node { public string Option = option; public bool On = on; }

sealed class Plan(Node root, int version, bool cacheable)
{
    public Node Root = root;
    public int Version = version;
    public bool Cacheable = cacheable;
}

sealed class ProcedureDef(string name, List<(string Name, SqlTypeInfo Type, Step? Default, bool Output)> parameters, Node body)
{
    public string Name = name;
    public List<(string Name, SqlTypeInfo Type, Step? Default, bool Output)> Parameters = parameters;
    public Node Body = body;
}
