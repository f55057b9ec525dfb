using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

/// <summary>
/// Starts the SQL Server stand-in (stubs/SqlServerStandIn) on a free port of 127.0.0.1 with a
/// fresh database made from db/schema.sql, and stops it when the test class is done.
/// </summary>
public class SqlServerStandIn : IDisposable
{
    public readonly string ConnStr;
    private readonly Process server;

    public SqlServerStandIn()
    {
        DirectoryInfo root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "appDC.sln")))
        {
            root = root.Parent;
        }
        string dll = Directory.GetFiles(Path.Combine(root.FullName, "stubs", "SqlServerStandIn", "bin"), "SqlServerStandIn.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();

        int port = FreePort();

        server = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" " + port + " \"" + Path.Combine(root.FullName, "db", "schema.sql") + "\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        });
        if (server.StandardOutput.ReadLine() == null)
        {
            throw new InvalidOperationException("El stand-in de SQL Server no arrancó");
        }
        ConnStr = "Data Source=127.0.0.1," + port + ";Initial Catalog=cynovo;User ID=cynovo;Password=cynovo;Pooling=false";
    }

    /// <summary>A port of 127.0.0.1 that nothing listens on</summary>
    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose()
    {
        server.Kill();
        server.WaitForExit();
    }
}
