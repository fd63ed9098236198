// Stand-in for SQL Server on this machine (not SQL Server): start it with
//   dotnet run --project stubs/SqlServer -- --port 14330 --data <folder> --schema src/Database
// or runs one batch on a database of that folder and prints what it gives:
//   dotnet run --project stubs/SqlServer -- --data <folder> --schema src/Database --exec "<T-SQL>" [--database TalriVan]
using SqlServerStandIn;
using SqlServerStandIn.Engine;

int port = 14330;
string data = Path.Combine(Path.GetTempPath(), "sqlserver-standin");
string schema = Path.Combine("src", "Database");
string? exec = null, database = "TalriVan";
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--data": data = args[i + 1]; break;
        case "--schema": schema = args[i + 1]; break;
        case "--exec": exec = args[i + 1]; break;
        case "--database": database = args[i + 1]; break;
    }
}
if (exec != null)
{
    using var session = new SqliteEngine(data, schema).Open(database);
    foreach (var item in session.ExecuteBatch(exec, [], CancellationToken.None).Items)
        Console.WriteLine(item is ResultSet rs
            ? string.Join(Environment.NewLine, rs.Rows.Select(r => string.Join(" | ", r)).Prepend(string.Join(" | ", rs.Columns.Select(c => c.Name))))
            : item.ToString());
    return;
}
var server = new TdsServer(new SqliteEngine(data, schema));
server.Start(port);
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{server.Port}, data in {data}");
var done = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => done.Set();
done.Wait();
server.Stop();
