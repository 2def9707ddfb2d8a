using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;
using static Brironix.BraraLia.EnvironmentDetection.Tests.TestFiles;

namespace Brironix.BraraLia.EnvironmentDetection.Tests
{
    /// <summary>Runs the SQL Server stand-in on a free port, answering from files the tests write.</summary>
    public class DatabaseFactsTests : IDisposable
    {
        readonly string data = NewFolder();
        readonly int port;
        readonly Process server;

        public DatabaseFactsTests()
        {
            // Binding to port 0 makes the system choose a free port, which is read back and
            // released at once so the spawned process can listen on it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var serverPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlServer.exe");
            server = Process.Start(new ProcessStartInfo("mono", $"\"{serverPath}\" {port} \"{data}\"") { UseShellExecute = false });
            // Polls every 100 ms until a connection succeeds. From the hundredth attempt the
            // SocketException is no longer caught, so the constructor throws after about ten
            // seconds.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    return;
                }
                catch (SocketException) when (attempt < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose() => server.Kill();

        E10Environment EnvironmentOn(string database) => new E10Environment(database,
            WebConfig(ErpContext($"Data Source=127.0.0.1,{port};Initial Catalog={database};User ID=sa;Password=test")));

        [Fact]
        public void DatabaseFactsComeFromTheEnvironmentsDatabase()
        {
            File.WriteAllText(Path.Combine(data, "version.txt"), "Microsoft SQL Server 2017 (RTM) - 14.0.1000.169 (X64)\n\tDeveloper Edition");
            File.WriteAllText(Path.Combine(data, "Unicode.sql"), "CREATE TABLE [dbo].[Company] ([Company] nvarchar(8) NOT NULL, [Name] varchar(30))");
            File.WriteAllText(Path.Combine(data, "Ansi.sql"), "CREATE TABLE Company (Name nvarchar(30), Company varchar(8))");

            // Unicode.sql declares Company.Company as nvarchar and Ansi.sql as varchar, while the
            // Name columns are the other way round. These assertions therefore hold only if the
            // Company column is the one asked about.
            Assert.True(EnvironmentOn("Unicode").HasUnicodeDb);
            Assert.False(EnvironmentOn("Ansi").HasUnicodeDb);
            Assert.Equal("Microsoft SQL Server 2017", EnvironmentOn("Unicode").SqlServerVersion);

            File.WriteAllText(Path.Combine(data, "version.txt"), "Other SQL Engine 1.0 (X64)\r\n\tOn Linux");
            Assert.Equal("Other SQL Engine 1.0 (X64)", EnvironmentOn("Ansi").SqlServerVersion);
        }
    }
}
