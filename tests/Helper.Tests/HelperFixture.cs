using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace QuariRo.AndromedaSetup.Tests
{
    /// <summary>
    /// The folder C: in the working directory stands for drive C: (MONO_IOMAP=all), and one stand-in
    /// SQL Server runs for the whole run, in a temporary DATA folder, on a free port.
    /// </summary>
    public class HelperFixture : IDisposable
    {
        public const string Instance = "HELPERTEST";

        public const string Password = "Setup-2005";

        public readonly string Data = Path.Combine(Path.GetTempPath(), "helper-tests-" + Guid.NewGuid().ToString("N"));

        public readonly string Server;

        private readonly Process server;

        public HelperFixture()
        {
            Directory.CreateDirectory("C:");
            int port = FreePort();
            Server = "127.0.0.1," + port;
            string start = String.Join(" ", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlServer.exe"), Data, port, Password, Instance);
            server = Process.Start(new ProcessStartInfo("mono", start) { UseShellExecute = false, RedirectStandardOutput = true });
            // The server says that it listens.
            server.StandardOutput.ReadLine();
        }

        public static string Log
        {
            get { return File.ReadAllText(Path.Combine("C:", "Andromeda_Install.log"), Encoding.GetEncoding(1251)); }
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            server.Kill();
            server.WaitForExit();
            Directory.Delete(Data, true);
        }
    }

    [CollectionDefinition("Helper")]
    public class HelperCollection : ICollectionFixture<HelperFixture>
    {
    }
}
