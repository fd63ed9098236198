// Stand-in for SQL Server on this machine (not SQL Server): start it with
//   dotnet run --project stubs/SqlServer -- --port 14330 --data <folder> --schema src/Database
using SqlServerStandIn;
using SqlServerStandIn.Engine;

int port = 14330;
string data = Path.Combine(Path.GetTempPath(), "sqlserver-standin");
string schema = Path.Combine("src", "Database");
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--data": data = args[i + 1]; break;
        case "--schema": schema = args[i + 1]; break;
    }
}
var server = new TdsServer(new SqliteEngine(data, schema));
server.Start(port);
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{server.Port}, data in {data}");
var done = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => done.Set();
done.Wait();
server.Stop();
