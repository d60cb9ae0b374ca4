/*
 * Tests GetPath's Program in three ways: its entry point runs with no arguments and its printed
 * lines are checked, GetSharedPath is given connection strings that name an instance or a port,
 * and GetSharedPath asks a real server over TCP. LocalServer starts SqlServerStub once for the
 * test class, and LocalServerTests reach it by the host name or by 127.0.0.1. A local server that
 * holds the database gives a folder path, while a missing database or a closed port gives a
 * backslash and the name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace GetPath.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void MainPrintsThePathOfEachConnectionString()
        {
            TextWriter output = Console.Out;
            StringWriter printed = new StringWriter();
            Console.SetOut(printed);
            // Standard input is an empty reader, so any read from it ends at once rather than
            // waiting on the console.
            Console.SetIn(new StringReader(""));

            try
            {
                typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                // Restoring the console in finally keeps later tests from printing into this
                // writer if the entry point throws.
                Console.SetOut(output);
            }

            // Blank lines are dropped before the count, so only the ten printed paths are
            // compared.
            string[] lines = printed.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(10, lines.Length);
            Assert.Equal(@"\\10.7.2.149\ufportal$", lines[0]);
            Assert.Equal(@"\\host1.example\ufportal$", lines[1]);
            Assert.Equal(@"\\host1.example\ufportal$", lines[4]);
            Assert.Equal(@"\\10.7.2.149\ufportal$", lines[5]);
            Assert.Equal(@"\\host1.example\ufportal$", lines[8]);
        }

        [Fact]
        public void InstanceAndPortAreDroppedFromTheMachineName()
        {
            Assert.Equal(@"\\db7\ufportal$", Program.GetSharedPath(@"data source=db7\sql2019;password=x;user id=sa", "ufportal"));
            Assert.Equal(@"\\db7\ufportal$", Program.GetSharedPath("data source=db7,1533;password=x;user id=sa", "ufportal"));
        }
    }

    // The SQL Server stand-in, started once for the tests of a server on this machine, holding two
    // databases on a port it chooses.
    public sealed class LocalServer : IDisposable
    {
        readonly Process process;

        public LocalServer()
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(typeof(SqlServerStub.Program).Assembly.Location);
            // With port 0 the system picks a free port, and the stub prints the port it got on its
            // first output line, which is read below.
            start.ArgumentList.Add("0");
            start.ArgumentList.Add(@"sales=C:\Data\sales.mdf");
            start.ArgumentList.Add(@"hr=D:\SQL\hr_data.mdf");
            process = Process.Start(start);
            Port = int.Parse(process.StandardOutput.ReadLine().Substring("listening on port ".Length));
        }

        public int Port { get; }

        public void Dispose()
        {
            // Kill is needed because the stub accepts connections in an endless loop and never
            // exits by itself.
            process.Kill();
            process.Dispose();
        }
    }

    public class LocalServerTests : IClassFixture<LocalServer>
    {
        readonly LocalServer server;

        public LocalServerTests(LocalServer server)
        {
            this.server = server;
        }

        static string ConnectionString(string machine, int port)
        {
            // The connect timeout of 2 keeps the attempt on a closed port short.
            return "data source=" + machine + "," + port + ";password=x;user id=sa;connect timeout=2";
        }

        [Fact]
        public void LocalServerGivesTheFolderOfTheDataFile()
        {
            Assert.Equal(@"C:\Data\sales", Program.GetSharedPath(ConnectionString(Dns.GetHostName(), server.Port), "sales"));
            // The folder of the data file is joined with the database name, not the file name:
            // D:\SQL\hr_data.mdf for hr gives D:\SQL\hr.
            Assert.Equal(@"D:\SQL\hr", Program.GetSharedPath(ConnectionString(Dns.GetHostName(), server.Port), "hr"));
            Assert.Equal(@"D:\SQL\hr", Program.GetSharedPath(ConnectionString("127.0.0.1", server.Port), "hr"));
        }

        [Fact]
        public void LocalServerWithoutTheDatabaseGivesTheDatabaseAlone()
        {
            Assert.Equal(@"\payroll", Program.GetSharedPath(ConnectionString("127.0.0.1", server.Port), "payroll"));

            TcpListener unused = new TcpListener(IPAddress.Any, 0);
            unused.Start();
            // The port is taken and then released at once, so nothing is listening on it when
            // GetSharedPath connects.
            int closed = ((IPEndPoint)unused.LocalEndpoint).Port;
            unused.Stop();
            Assert.Equal(@"\sales", Program.GetSharedPath(ConnectionString("127.0.0.1", closed), "sales"));
        }
    }
}
