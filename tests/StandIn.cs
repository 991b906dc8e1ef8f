using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

/// <summary>
/// Starts the SQL Server stand-in of stubs/ on a free loopback port for the database tests, and stops it after.
/// </summary>
public class StandIn : IDisposable
{
    public const String User = "sa", Password = "StandIn#2026", Catalog = "Tests";
    public readonly String Server;
    readonly Process process;

    public StandIn()
    {
        // Tests run from tests/bin/<Configuration>/net48/; the stand-in is built beside them by the same command.
        var here = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        String root = here.Parent.Parent.Parent.Parent.FullName;
        String program = Path.Combine(root, "stubs", "SqlServerStandIn", "bin", here.Parent.Name, "net10.0", "SqlServerStandIn.dll");
        String folder = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
        Int32 port = FreePort();
        Server = "127.0.0.1," + port;
        process = Process.Start(new ProcessStartInfo("dotnet", "\"" + program + "\" " + port + " \"" + folder + "\" " + User + " " + Password)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        });
        // The stand-in prints one line once it listens.
        process.StandardOutput.ReadLine();
    }

    public static Int32 FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Int32 port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        process.Kill();
        process.Dispose();
    }
}

[CollectionDefinition("SQL Server")]
public class SqlServerCollection : ICollectionFixture<StandIn>
{
}
