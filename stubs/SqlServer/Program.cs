// Stand-in for Microsoft SQL Server, which can't run here: a small server that speaks the part of
// TDS 7.4 that the program's SqlClient uses (pre-login without encryption, login, SQL batches,
// RPC sp_executesql, result sets, row counts, errors) and does the work on SQLite, one file a
// database in its data folder. It keeps the catalog (sys.databases, sys.objects, sys.sql_modules,
// sys.columns, sys.types, sys.default_constraints, sys.indexes, sys.index_columns) from what was
// created. Settings: settings.json beside the program, or --port N and --data DIR.
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace SqlServerStandIn;

public class Settings
{
    public string Address { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 1433;
    public string DataFolder { get; set; } = "data";
    public Dictionary<string, string> Logins { get; set; } = new() { ["sa"] = "sa" };
}

public static class Program
{
    public static int Main(string[] args)
    {
        string file = Path.Combine(AppContext.BaseDirectory, "settings.json");
        Settings settings = File.Exists(file) ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(file)) : new Settings();
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--port") settings.Port = int.Parse(args[i + 1]);
            else if (args[i] == "--data") settings.DataFolder = args[i + 1];
        }
        if (!Path.IsPathRooted(settings.DataFolder))
            settings.DataFolder = Path.GetFullPath(settings.DataFolder);
        var catalog = new Catalog(settings.DataFolder);

        var listener = new TcpListener(IPAddress.Parse(settings.Address), settings.Port);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in listening on {settings.Address}:{settings.Port}, data in {settings.DataFolder}");
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => new TdsSession(client, settings, catalog).Run()) { IsBackground = true }.Start();
        }
    }
}
