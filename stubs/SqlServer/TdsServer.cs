// Stand-in for SQL Server on this machine (not SQL Server): the TDS 7.4 listener on 127.0.0.1 that
// SqlClient connects to; each connection gets its own thread and its own engine session.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using SqlServerStandIn.Tds;

namespace SqlServerStandIn;

public sealed class TdsServer(IEngine engine)
{
    readonly ConcurrentDictionary<int, TdsConnection> connections = new();
    readonly CancellationTokenSource stopping = new();
    TcpListener? listener;
    int nextId;

    /// <summary>The port actually listened on (after Start).</summary>
    public int Port { get; private set; }

    /// <summary>Starts listening on 127.0.0.1:<paramref name="port"/> (0 = any free port).</summary>
    public void Start(int port)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start(512);
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _ = AcceptLoopAsync(listener);
    }

    async Task AcceptLoopAsync(TcpListener l)
    {
        while (!stopping.IsCancellationRequested)
        {
            Socket socket;
            try { socket = await l.AcceptSocketAsync(stopping.Token); }
            catch (Exception) when (stopping.IsCancellationRequested) { return; }
            catch (SocketException) { continue; }
            socket.NoDelay = true;
            int id = Interlocked.Increment(ref nextId);
            var c = new TdsConnection(engine, socket, (ushort)(51 + id % 32000));
            connections[id] = c;
            new Thread(() => { try { c.Run(); } finally { connections.TryRemove(id, out _); } })
            { IsBackground = true, Name = $"tds-connection-{id}" }.Start();
        }
    }

    /// <summary>Stops listening and closes every open connection.</summary>
    public void Stop()
    {
        stopping.Cancel();
        try { listener?.Stop(); } catch (SocketException) { }
        foreach (var c in connections.Values) c.Close();
    }
}
