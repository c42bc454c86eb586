// Stand-in for SQL Server and Azure SQL, for running and testing the migration program on a machine
// without them. From one config file it hosts several servers, each with its TCP port (or a named
// instance that the SQL Browser answer on UDP 1434 announces), its logins and its in-memory
// databases, each optionally filled at start from a SQL script. Started by start.sh.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace SqlServerStandIn;

public static class Program
{
    public static void Main(string[] args)
    {
        string config = Path.GetFullPath(args.Length > 0 ? args[0] : "config.json");
        TdsConnection.Certificate = X509Certificate2.CreateFromPemFile("cert.pem", "key.pem");
        var servers = new List<Server>();
        foreach (JsonElement e in JsonDocument.Parse(File.ReadAllText(config)).RootElement.GetProperty("servers").EnumerateArray())
        {
            var server = new Server
            {
                Name = e.GetProperty("name").GetString(),
                Instance = e.TryGetProperty("instance", out var instance) ? instance.GetString() : null,
                Port = e.GetProperty("port").GetInt32(),
            };
            foreach (JsonProperty login in e.GetProperty("logins").EnumerateObject())
                server.Logins[login.Name] = login.Value.GetString();
            foreach (JsonProperty db in e.GetProperty("databases").EnumerateObject())
            {
                var session = new Session { Server = server, Db = server.Databases[db.Name] = new Database { Name = db.Name } };
                if (db.Value.ValueKind == JsonValueKind.String)
                    new Batch(session, new TdsWriter(), File.ReadAllText(Path.Combine(Path.GetDirectoryName(config), db.Value.GetString()))).Run();
            }
            servers.Add(server);
            foreach (IPAddress address in new[] { IPAddress.Loopback, IPAddress.IPv6Loopback })
                Listen(address, server);
        }
        foreach (IPAddress address in new[] { IPAddress.Loopback, IPAddress.IPv6Loopback })
            Browse(address, servers);
        Console.WriteLine("Ready: " + string.Join(", ", servers.Select(x => $"{x.Name} on port {x.Port}" + (x.Instance == null ? "" : $" as localhost\\{x.Instance}"))));
        Thread.Sleep(Timeout.Infinite);
    }

    static void Listen(IPAddress address, Server server)
    {
        var listener = new TcpListener(address, server.Port);
        try
        {
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
        }
        catch (SocketException) when (address.Equals(IPAddress.IPv6Loopback))
        {
            return; // no IPv6 on this machine
        }
        new Thread(() =>
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(new TdsConnection(server, client).Run) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
    }

    /// <summary>The SQL Browser: CLNT_BCAST_EX and CLNT_UCAST_EX list every named instance, CLNT_UCAST_INST the one asked for.</summary>
    static void Browse(IPAddress address, List<Server> servers)
    {
        UdpClient udp;
        try
        {
            udp = new UdpClient(new IPEndPoint(address, 1434));
        }
        catch (SocketException) when (address.Equals(IPAddress.IPv6Loopback))
        {
            return;
        }
        new Thread(() =>
        {
            while (true)
            {
                IPEndPoint from = null;
                byte[] request = udp.Receive(ref from);
                string asked = request[0] == 4 ? Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0') : null;
                // Servers with no instance name in the config are never announced, whereas the
                // real SQL Browser also lists a default instance as MSSQLSERVER. Each announced
                // instance carries the fixed server name localhost, IsClustered No and version
                // 12.0.2000.8, unlike the real Browser, which reports the machine's own name and
                // each instance's actual version.
                string answer = string.Concat(servers
                    .Where(x => x.Instance != null && (request[0] is 2 or 3 || string.Equals(x.Instance, asked, StringComparison.OrdinalIgnoreCase)))
                    .Select(x => $"ServerName;localhost;InstanceName;{x.Instance};IsClustered;No;Version;12.0.2000.8;tcp;{x.Port};;"));
                if (answer.Length == 0 || request[0] is not (2 or 3 or 4))
                    continue;
                byte[] body = Encoding.ASCII.GetBytes(answer);
                udp.Send(new byte[] { 5, (byte)body.Length, (byte)(body.Length >> 8) }.Concat(body).ToArray(), body.Length + 3, from);
            }
        }) { IsBackground = true }.Start();
    }
}
